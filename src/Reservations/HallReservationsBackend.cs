using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Storage;
using Garvora.Orders.Hall;

namespace BrareTec.Reservations;

/// <summary>The hall's bookings of a location ("reservations.json" in its hall folder, beside the
/// class sessions; the bookings by id), read and changed under the booking rules, and the tables of
/// its floor plan ("tables.json" in the location's folder under the public base, where the admin
/// web's editor publishes it for the guest pages).</summary>
public sealed class HallReservationsBackend(HallRepository hall, Func<string, string> prefixOf, IS3Storing storage, string publicBase)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const string Doc = "reservations.json";

    public HallRepository Hall { get; } = hall;

    public string FolderOf(string locationId) => prefixOf(locationId);

    public async Task<(IReadOnlyList<HallTable> Tables, IReadOnlyList<Reservation> Bookings)> LoadAsync(string locationId, CancellationToken ct = default)
    {
        var folder = FolderOf(locationId);
        var doc = await Hall.ReadAsync(folder, Doc, ct: ct).ConfigureAwait(false);
        return (await TablesAsync(folder, ct).ConfigureAwait(false), Bookings(doc, locationId));
    }

    /// <summary>The floor plan's tables; none until a plan is published. The public base addresses
    /// its bucket by name, which the storage reads under the session.</summary>
    private async Task<List<HallTable>> TablesAsync(string folder, CancellationToken ct)
    {
        try
        {
            var plan = await storage.DownloadTextAsync(publicBase.TrimEnd('/').Split('/')[^1], $"{folder.Trim('/')}/tables.json", ct).ConfigureAwait(false);
            return (JsonNode.Parse(plan) as JsonObject)?["tables"].Deserialize<List<HallTable>>(Json) ?? [];
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound) { return []; }
    }

    /// <summary>Applies a change to one booking and stores it. The change returns the new booking or
    /// a refusal code; a live booking that would share its table with another at the same time is
    /// refused ("table_conflict"). The change goes as a signal on the last bookings read when there
    /// is no network, and waits in the queue.</summary>
    public async Task<RsvWrite> ChangeAsync(string locationId, string id, Func<Reservation, (Reservation? Next, string? Refusal)> change, CancellationToken ct = default)
    {
        var folder = FolderOf(locationId);
        var all = Bookings(await Hall.ReadAsync(folder, Doc, orLast: true, ct).ConfigureAwait(false), locationId);
        if (all.FirstOrDefault(r => r.Id == id) is not { } current) return new RsvWrite(null, null, NotFound: true);
        var (next, refusal) = change(current);
        if (next is null) return new RsvWrite(null, refusal ?? "invalid_transition");
        if (ReservationsBook.IsLive(next) && ReservationsBook.Clashes(next, next.CodeId, next.Start, ReservationsBook.Duration(next), all))
            return new RsvWrite(null, "table_conflict");
        var sent = await Hall.SendAsync(folder, Doc, new JsonObject { ["reservations"] = new JsonObject { [id] = JsonSerializer.SerializeToNode(next, Json) } }, ct).ConfigureAwait(false);
        return sent.Success ? new RsvWrite(next, null) : new RsvWrite(null, sent.Reason ?? "failed");
    }

    private static List<Reservation> Bookings(JsonObject? doc, string locationId) =>
        (doc?["reservations"] as JsonObject ?? []).Select(p => p.Value.Deserialize<Reservation>(Json)! with { Id = p.Key })
            .Select(r => r with { LocationId = r.LocationId ?? locationId }).ToList();
}

/// <summary>The outcome of a change: the stored booking, or the refusal code, or not found.</summary>
public sealed record RsvWrite(Reservation? Saved, string? Refusal, bool NotFound = false);
