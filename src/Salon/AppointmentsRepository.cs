using System.Text.Json;
using System.Text.Json.Nodes;
using BrareTec.Data;

namespace BrareTec.Salon;

/// <summary>A location's appointment journal through the backend's /salon/{location}: bookings
/// (a booking that overlaps another of the same specialist is refused), status changes and the
/// specialist roster. The last journal read is kept in the local cache.</summary>
public sealed class AppointmentsRepository(BusinessEnv env, ISalonLocalCache cache)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The journal kept from the last read, if any.</summary>
    public SalonJournal? Cached(string locationId) => Parse(cache.Peek(Key(locationId)));

    public async Task<SalonJournal> LoadAsync(string locationId, CancellationToken ct)
    {
        var body = await env.ApiOkAsync(HttpMethod.Get, Path(locationId), null, ct).ConfigureAwait(false);
        cache.Put(Key(locationId), body);
        return Parse(body)!;
    }

    public Task<Reservation> BookAsync(string locationId, NewReservationInput input, CancellationToken ct) =>
        SendAsync<Reservation>(HttpMethod.Post, Path(locationId) + "/reservations", JsonSerializer.SerializeToNode(input, Json), ct);

    public Task<Reservation> SetStatusAsync(string locationId, string id, string status, CancellationToken ct) =>
        SendAsync<Reservation>(HttpMethod.Patch, Path(locationId) + "/reservations/" + Uri.EscapeDataString(id), new JsonObject { ["status"] = status }, ct);

    public Task<Specialist> AddSpecialistAsync(string locationId, string name, CancellationToken ct) =>
        SendAsync<Specialist>(HttpMethod.Post, Path(locationId) + "/specialists", new JsonObject { ["name"] = name }, ct);

    public Task<Specialist> UpdateSpecialistAsync(string locationId, Specialist s, CancellationToken ct) =>
        SendAsync<Specialist>(HttpMethod.Patch, Path(locationId) + "/specialists/" + Uri.EscapeDataString(s.Id),
            new JsonObject { ["name"] = s.Name, ["active"] = s.Active }, ct);

    public async Task RemoveSpecialistAsync(string locationId, string id, CancellationToken ct) =>
        await env.ApiOkAsync(HttpMethod.Delete, Path(locationId) + "/specialists/" + Uri.EscapeDataString(id), null, ct).ConfigureAwait(false);

    /// <summary>The reply as T; a refused call throws <see cref="SalonRefusedException"/> with the server's error code.</summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, JsonNode? body, CancellationToken ct)
    {
        var r = await env.ApiAsync(method, path, body, ct).ConfigureAwait(false);
        if (!r.Ok) throw new SalonRefusedException((string?)BusinessEnv.ParseObject(r.Body)?["error"] ?? "http_" + r.Status, r.Status);
        return JsonSerializer.Deserialize<T>(r.Body, Json)!;
    }

    private static SalonJournal? Parse(string? body) => BusinessEnv.ParseObject(body) is not { } o ? null
        : new SalonJournal(o["reservations"].Deserialize<List<Reservation>>(Json) ?? [],
            o["specialists"].Deserialize<List<Specialist>>(Json) ?? [], (bool?)o["doctorMode"] ?? false);

    private static string Path(string locationId) => "/salon/" + Uri.EscapeDataString(locationId);
    private static string Key(string locationId) => "salon-journal/" + locationId;
}

/// <summary>The backend refused a change; Code is its error ("slot_taken", "invalid_transition", …).</summary>
public sealed class SalonRefusedException(string code, int status) : Exception(code)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
}
