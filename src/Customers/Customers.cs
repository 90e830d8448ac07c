using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using BrareTec.Analytics;
using BrareTec.Data;
using Garvora.Core.Storage;

namespace BrareTec.Customers;

/// <summary>A guest of the directory, with what their orders add up to.</summary>
public sealed record CustomerEntry(string Phone, string? DisplayName)
{
    public int OrdersCount { get; init; }
    public decimal TotalSpent { get; init; }
    public string? LastOrderAt { get; init; }
    /// <summary>"orders" when built from orders, "manual" when staff added the guest.</summary>
    public string? Source { get; init; }
}

/// <summary>The captions a row's figures go with.</summary>
public sealed record CustomersLabels(string Orders, string Spent, string LastOrder);

public static class CustomersLogic
{
    /// <summary>Added by staff and never ordered: there are no figures to show.</summary>
    public static bool IsManuallyAdded(CustomerEntry e) => e.Source == "manual" && e.OrdersCount == 0;

    /// <summary>Guests whose name or phone matches the query (phone by digits).</summary>
    public static IReadOnlyList<CustomerEntry> Filter(IReadOnlyList<CustomerEntry> all, string query)
    {
        var q = query.Trim();
        if (q.Length == 0) return all;
        var digits = new string(q.Where(char.IsDigit).ToArray());
        return all.Where(e => (e.DisplayName ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)
                              || (digits.Length > 0 && new string(e.Phone.Where(char.IsDigit).ToArray()).Contains(digits)))
            .ToList();
    }
}

public static class CustomersFormat
{
    public static string Stats(CustomerEntry e, CustomersLabels labels) =>
        $"{labels.Orders}: {e.OrdersCount} · {labels.Spent}: {e.TotalSpent.ToString("0.##", CultureInfo.CurrentCulture)}";

    public static string? LastOrder(CustomerEntry e, CustomersLabels labels) =>
        DateTimeOffset.TryParse(e.LastOrderAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? $"{labels.LastOrder}: {at.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)}" : null;
}

/// <summary>
/// The customers directory: the backend exports it from the orders (<c>POST /customers/export</c>
/// names the object), the object is read from storage and kept under the app folder, and the kept
/// copy is what is shown when the network is gone.
/// </summary>
public sealed class CustomersRepository(BusinessEnv env, DbObjectReader reader, string root)
{
    public async Task<IReadOnlyList<CustomerEntry>> LoadAsync(CancellationToken ct)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        var kept = Path.Combine(root, "customers", owner + ".json");
        string text;
        try
        {
            var where = BusinessEnv.ParseObject(await env.ApiOkAsync(HttpMethod.Post, "/customers/export", null, ct).ConfigureAwait(false));
            var bytes = await reader.ReadAsync((string?)where?["bucket"] ?? "", (string?)where?["key"] ?? "", ct).ConfigureAwait(false);
            text = System.Text.Encoding.UTF8.GetString(bytes);
            Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
            await File.WriteAllTextAsync(kept, text, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException && StorageReadFailures.Classify(e) == StorageReadFailure.Network
                                  && File.Exists(kept))
        {
            text = await File.ReadAllTextAsync(kept, ct).ConfigureAwait(false);
        }
        return Parse(text);
    }

    public static IReadOnlyList<CustomerEntry> Parse(string text) =>
        (BusinessEnv.ParseObject(text)?["customers"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(c => (string?)c["phone"] is { Length: > 0 })
            .Select(c => new CustomerEntry((string)c["phone"]!, (string?)c["displayName"])
            {
                OrdersCount = (int?)c["ordersCount"] ?? 0, TotalSpent = (decimal?)c["totalSpent"] ?? 0,
                LastOrderAt = (string?)c["lastOrderAt"], Source = (string?)c["source"],
            })
            .OrderByDescending(c => c.LastOrderAt, StringComparer.Ordinal)
            .ToList();
}

/// <summary>
/// The directory as a screen shows it: the loaded list, the query and the loading state, shared by
/// every screen of a session. <see cref="Changed"/> may be raised off the UI thread.
/// </summary>
public sealed class CustomersController(Func<CancellationToken, Task<IReadOnlyList<CustomerEntry>>> load, Action<Exception> failed)
{
    private readonly Lock _gate = new();
    private IReadOnlyList<CustomerEntry>? _all;
    private string _query = "";
    private int _loads;

    public event Action? Changed;

    public bool Loading { get; private set; }
    /// <summary>The matching guests; null while nothing has been loaded.</summary>
    public IReadOnlyList<CustomerEntry>? Shown { get; private set; }
    /// <summary>Loaded, and the directory has nobody.</summary>
    public bool Empty => _all is { Count: 0 };
    /// <summary>The directory has guests but none matches the query.</summary>
    public bool NothingFound => _all is { Count: > 0 } && Shown is { Count: 0 };

    public void SetQuery(string query)
    {
        lock (_gate)
        {
            _query = query;
            Shown = _all is null ? null : CustomersLogic.Filter(_all, _query);
        }
        Changed?.Invoke();
    }

    /// <summary>Loads the directory again. A quiet refresh (on opening) keeps a shown list without
    /// a spinner; a loud one (the refresh button) shows loading either way.</summary>
    public async Task RefreshAsync(bool loud, CancellationToken ct)
    {
        int my;
        lock (_gate)
        {
            my = ++_loads;
            Loading = loud || _all is null;
        }
        Changed?.Invoke();
        try
        {
            var all = await load(ct).ConfigureAwait(false);
            lock (_gate)
            {
                if (my != _loads) return;
                _all = all;
                Shown = CustomersLogic.Filter(all, _query);
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e) { failed(e); }
        finally
        {
            lock (_gate) if (my == _loads) Loading = false;
        }
        Changed?.Invoke();
    }
}
