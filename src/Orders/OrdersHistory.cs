using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Garvora.Auth.Orders;
using Garvora.Core.Models;
using Garvora.Core.Storage;
using Garvora.Orders.Data;

namespace BrareTec.Orders;

public enum HistoryRange { Last24Hours, Today, Yesterday, Last7Days, Last30Days }

public enum HistoryStatusGroup { All, Completed, Cancelled }

/// <summary>Why a history read failed.</summary>
public enum HistoryFailure { Offline, Denied, Server }

/// <summary>Whether the server searches orders by phone: unknown yet, yes, or no (star-out: only
/// the local number filter is offered).</summary>
public enum PhoneSearchSupport { Unknown, Supported, Star }

/// <summary>What the history asks for: a period, a location (null: all) and a status group.</summary>
public sealed record HistoryQuery(HistoryRange Range, string? LocationId, HistoryStatusGroup Status);

/// <summary>The fixed period a query was first sent with; its continuations reuse it.</summary>
public sealed record HistoryWindow(DateTimeOffset From, DateTimeOffset To);

/// <summary>One past order as the history lists it.</summary>
public sealed record HistoryRow(string OrderId, string? OrderNumber, string Status, string? OrderType, string? CreatedAt,
    string? Channel, string? Source, string LocationId, decimal Total, int ItemsCount);

/// <summary>A page of rows; <see cref="NextCursor"/> null when the window is exhausted.</summary>
public sealed record HistoryPage(IReadOnlyList<HistoryRow> Rows, string? NextCursor, bool Partial, bool IndexMissing);

/// <summary>A page as loaded: <see cref="CachedAtMs"/> is set when it is the kept copy (offline).</summary>
public sealed record HistoryLoad(HistoryPage Page, long? CachedAtMs);

/// <summary>The names the history sends and the chips it offers.</summary>
public static class HistoryWire
{
    public static readonly IReadOnlyList<HistoryRange> Ranges = Enum.GetValues<HistoryRange>();
    public static readonly IReadOnlyList<HistoryStatusGroup> Statuses = Enum.GetValues<HistoryStatusGroup>();

    public static string Wire(HistoryRange r) => r switch
    {
        HistoryRange.Last24Hours => "24h", HistoryRange.Today => "today", HistoryRange.Yesterday => "yesterday",
        HistoryRange.Last7Days => "7d", _ => "30d",
    };

    public static string Wire(HistoryStatusGroup g) => g.ToString().ToLowerInvariant();

    /// <summary>The stored statuses a group stands for; null for all.</summary>
    public static string? StatusList(HistoryStatusGroup g) => g switch
    {
        HistoryStatusGroup.Completed => "completed,paid,delivered",
        HistoryStatusGroup.Cancelled => "cancelled,rejected",
        _ => null,
    };
}

/// <summary>Reads the order history from the orders API, page by page; a first page is kept and
/// shown when the network is gone.</summary>
public sealed class OrdersHistoryRepository(SessionOrdersListAuth auth, SwrOrdersStore store, HttpClient http)
{
    private const int PageSize = 50;

    /// <summary>The window of a query, fixed now: periods end now (today/yesterday by local days).</summary>
    public HistoryWindow WindowFor(HistoryQuery q)
    {
        var now = DateTimeOffset.Now;
        var today = new DateTimeOffset(now.Date, now.Offset);
        return q.Range switch
        {
            HistoryRange.Today => new(today, now),
            HistoryRange.Yesterday => new(today.AddDays(-1), today),
            HistoryRange.Last7Days => new(now.AddDays(-7), now),
            HistoryRange.Last30Days => new(now.AddDays(-30), now),
            _ => new(now.AddHours(-24), now),
        };
    }

    public async Task<HistoryLoad> LoadAsync(HistoryQuery q, HistoryWindow w, string? cursor, CancellationToken ct)
    {
        var cacheKey = $"history.{HistoryWire.Wire(q.Range)}.{q.LocationId ?? "all"}.{HistoryWire.Wire(q.Status)}.json";
        try
        {
            var text = await GetAsync(Query(q, w, cursor, null), ct).ConfigureAwait(false);
            if (cursor is null) store.Save(cacheKey, text);
            return new HistoryLoad(ParsePage(text), null);
        }
        catch (Exception e) when (cursor is null && e is not OperationCanceledException
                                  && StorageReadFailures.Classify(e) == StorageReadFailure.Network)
        {
            if (store.Peek(cacheKey) is not { } kept) throw;
            return new HistoryLoad(ParsePage(kept.Text), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - kept.AgeMs);
        }
    }

    /// <summary>Orders of the window whose customer phone ends with <paramref name="phone"/>.</summary>
    public async Task<HistoryPage> SearchPhoneAsync(HistoryQuery q, HistoryWindow w, string phone, string? cursor, CancellationToken ct) =>
        ParsePage(await GetAsync(Query(q, w, cursor, phone), ct).ConfigureAwait(false));

    private static string Query(HistoryQuery q, HistoryWindow w, string? cursor, string? phone)
    {
        var parts = new List<string>
        {
            "from=" + Uri.EscapeDataString(w.From.ToString("O")), "to=" + Uri.EscapeDataString(w.To.ToString("O")),
            "limit=" + PageSize,
        };
        if (q.LocationId is { } l) parts.Add("locationId=" + Uri.EscapeDataString(l));
        if (HistoryWire.StatusList(q.Status) is { } s) parts.Add("status=" + Uri.EscapeDataString(s));
        if (cursor is not null) parts.Add("cursor=" + Uri.EscapeDataString(cursor));
        if (phone is not null) parts.Add("phone=" + Uri.EscapeDataString(phone));
        return "/orders/history?" + string.Join('&', parts);
    }

    private async Task<string> GetAsync(string path, CancellationToken ct)
    {
        var sessions = auth.Sessions;
        var brand = await sessions.BrandAsync(ct).ConfigureAwait(false);
        using var req = new HttpRequestMessage(HttpMethod.Get, brand.ApiBase.TrimEnd('/') + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false));
        using var r = await http.SendAsync(req, ct).ConfigureAwait(false);
        if (r.StatusCode == HttpStatusCode.Unauthorized) sessions.ReportRefused();
        var body = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!r.IsSuccessStatusCode) throw new HttpRequestException($"history → {(int)r.StatusCode} {body}", null, r.StatusCode);
        return body;
    }

    public static HistoryPage ParsePage(string text)
    {
        var o = JsonNode.Parse(text) as JsonObject ?? [];
        var rows = (o["rows"] as JsonArray ?? []).OfType<JsonObject>().Select(r => new HistoryRow(
            (string?)r["orderId"] ?? "", (string?)r["orderNumber"], (string?)r["status"] ?? "", (string?)r["orderType"],
            (string?)r["createdAt"], (string?)r["channel"], (string?)r["source"], (string?)r["locationId"] ?? "",
            (decimal?)r["total"] ?? 0, (int?)r["itemsCount"] ?? 0)).Where(r => r.OrderId.Length > 0).ToList();
        return new HistoryPage(rows, (string?)o["nextCursor"], (bool?)o["partial"] ?? false, (bool?)o["indexMissing"] ?? false);
    }
}

/// <summary>The history's rules over loaded rows: search, merge, totals.</summary>
public static class OrdersHistoryCodec
{
    public static readonly IReadOnlySet<string> ClosedStatuses =
        new HashSet<string> { "completed", "paid", "delivered", "cancelled", "rejected", "closed" };

    /// <summary>Statuses whose orders bring no money.</summary>
    private static readonly HashSet<string> Void = ["cancelled", "rejected"];

    /// <summary>The number asked for: trimmed, without a leading '#'.</summary>
    public static string NormalizeNumberQuery(string? q) => (q ?? "").Trim().TrimStart('#').Trim();

    public static HistoryFailure FailureOf(Exception e) => StorageReadFailures.Classify(e) switch
    {
        StorageReadFailure.Network => HistoryFailure.Offline,
        StorageReadFailure.Denied => HistoryFailure.Denied,
        _ => HistoryFailure.Server,
    };

    /// <summary>The loaded rows followed by the next page's, each order once.</summary>
    public static IReadOnlyList<HistoryRow> Merge(IReadOnlyList<HistoryRow> rows, IReadOnlyList<HistoryRow> more)
    {
        var seen = rows.Select(r => r.OrderId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return [.. rows, .. more.Where(r => seen.Add(r.OrderId))];
    }

    /// <summary>Rows whose number (or id) contains the query.</summary>
    public static IReadOnlyList<HistoryRow> SearchRows(IReadOnlyList<HistoryRow> rows, string? q)
    {
        var n = NormalizeNumberQuery(q);
        if (n.Length == 0) return rows;
        return rows.Where(r => (r.OrderNumber ?? "").Contains(n, StringComparison.OrdinalIgnoreCase)
                               || r.OrderId.StartsWith(n, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Enough digits to be a phone number rather than an order number.</summary>
    public static bool LooksLikePhone(string? q) => OrdersPhoneSearch.Normalize(q) is not null;

    public static string? TypeIcon(string? orderType) => orderType?.Trim().ToLowerInvariant() switch
    {
        "delivery" => "🛵",
        "takeaway" or "pickup" or "takeout" => "🥡",
        "dine_in" or "dinein" => "🍽",
        _ => null,
    };

    /// <summary>Orders and money per currency over complete rows (cancelled and rejected orders
    /// bring none); null when the rows are not the whole period.</summary>
    public static HistoryTotal? Total(IReadOnlyList<HistoryRow> rows, bool complete, Func<string, string> currencyOf)
    {
        if (!complete) return null;
        var counted = rows.Where(r => !Void.Contains(r.Status.Trim().ToLowerInvariant())).ToList();
        return new HistoryTotal(counted.Count, counted.GroupBy(r => currencyOf(r.LocationId))
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Total)));
    }

    /// <summary>A past order as the order card shows it read-only.</summary>
    public static OrderSummary ToSummary(HistoryRow r) => new()
    {
        OrderId = r.OrderId, OrderNumber = r.OrderNumber, Status = r.Status, OrderType = r.OrderType, Source = r.Source,
        LocationId = r.LocationId, SessionStart = r.CreatedAt, ItemsCount = r.ItemsCount, TotalAmount = r.Total,
    };
}

public sealed record HistoryTotal(int Count, IReadOnlyDictionary<string, decimal> ByCurrency);

/// <summary>What a phone search gave.</summary>
public abstract record PhoneSearchOutcome
{
    public sealed record Found(IReadOnlyList<HistoryRow> Rows, string? NextCursor) : PhoneSearchOutcome;
    public sealed record Unsupported : PhoneSearchOutcome;
    public sealed record InvalidPhone : PhoneSearchOutcome;
    public sealed record Failed(HistoryFailure Failure) : PhoneSearchOutcome;
}

/// <summary>The server's search of the history by a guest's phone.</summary>
public static class OrdersPhoneSearch
{
    private const int MinDigits = 5;

    /// <summary>The digits of a phone-like query (at least five, '+' and separators dropped); else null.</summary>
    public static string? Normalize(string? q)
    {
        var text = OrdersHistoryCodec.NormalizeNumberQuery(q);
        if (text.Any(c => !char.IsDigit(c) && c is not ('+' or ' ' or '-' or '(' or ')'))) return null;
        var digits = new string(text.Where(char.IsDigit).ToArray());
        return digits.Length >= MinDigits ? digits : null;
    }

    /// <summary>Whether to offer a server search for the query.</summary>
    public static bool Offer(string? q, PhoneSearchSupport support) => support != PhoneSearchSupport.Star && Normalize(q) is not null;

    public static async Task<PhoneSearchOutcome> RunAsync(OrdersHistoryRepository repo, HistoryQuery q, string asked,
        HistoryWindow window, string? cursor, CancellationToken ct)
    {
        try
        {
            var page = await repo.SearchPhoneAsync(q, window, asked, cursor, ct).ConfigureAwait(false);
            return new PhoneSearchOutcome.Found(page.Rows, page.NextCursor);
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.BadRequest) { return new PhoneSearchOutcome.InvalidPhone(); }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NotImplemented)
        {
            return new PhoneSearchOutcome.Unsupported();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new PhoneSearchOutcome.Failed(OrdersHistoryCodec.FailureOf(e));
        }
    }

    public static PhoneSearchOutcome.Found Merge(PhoneSearchOutcome.Found a, PhoneSearchOutcome.Found b) =>
        new(OrdersHistoryCodec.Merge(a.Rows, b.Rows), b.NextCursor);

    /// <summary>The search went through the whole window.</summary>
    public static bool Complete(PhoneSearchOutcome.Found f) => f.NextCursor is null;

    /// <summary>What each data bucket's server was seen to support, for this run.</summary>
    public static class Support
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, PhoneSearchSupport> Known = new();

        public static PhoneSearchSupport Get(string key) => Known.GetValueOrDefault(key, PhoneSearchSupport.Unknown);

        public static void Learn(string key, PhoneSearchOutcome outcome)
        {
            if (outcome is PhoneSearchOutcome.Unsupported) Known[key] = PhoneSearchSupport.Star;
            else if (outcome is PhoneSearchOutcome.Found or PhoneSearchOutcome.InvalidPhone) Known[key] = PhoneSearchSupport.Supported;
        }
    }
}

/// <summary>Store pause values the history shares: instants as stored.</summary>
public static partial class StorePauseCodec
{
    public static DateTimeOffset? ParseInstant(string? s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;
}
