using System.Text.Json;
using System.Text.Json.Nodes;
using BrareTec.Data;

namespace BrareTec.Leads;

/// <summary>A request a guest left on a location's site. Channel is "callback", "form", "popup" or
/// "message"; State is "new", "in_work", "done" or "dismissed"; Mine when the caller holds it.</summary>
public sealed record Lead
{
    public string Id { get; init; } = "";
    public string Channel { get; init; } = "form";
    public string State { get; init; } = "new";
    public string? Name { get; init; }
    public string? Phone { get; init; }
    public string? Email { get; init; }
    public string? Page { get; init; }
    public string? Message { get; init; }
    public string? CallbackAt { get; init; }
    public string? CreatedAt { get; init; }
    public string? HolderName { get; init; }
    public bool Mine { get; init; }
    public bool Unsubscribed { get; init; }

    public bool Open => State is "new" or "in_work";
}

/// <summary>The leads API (/leads/{location}): the list, and take / release / close.</summary>
public sealed class LeadsRepository(BusinessEnv env)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<IReadOnlyList<Lead>> ListAsync(string locationId, CancellationToken ct = default)
    {
        var r = await env.ApiAsync(HttpMethod.Get, Path(locationId), null, ct).ConfigureAwait(false);
        if (!r.Ok) throw new LeadRefusedException(Code(r.Body, r.Status), r.Status, null);
        return BusinessEnv.ParseObject(r.Body)?["leads"].Deserialize<List<Lead>>(Json) ?? [];
    }

    /// <summary>Takes the lead; one held by someone else needs <paramref name="force"/>.</summary>
    public Task<Lead> ClaimAsync(string locationId, string id, bool force, CancellationToken ct = default) =>
        PostAsync(locationId, id, "claim", new JsonObject { ["force"] = force }, ct);

    public Task<Lead> ReleaseAsync(string locationId, string id, CancellationToken ct = default) =>
        PostAsync(locationId, id, "release", new JsonObject(), ct);

    /// <summary>Closes the lead as "done" or "dismissed".</summary>
    public Task<Lead> MarkAsync(string locationId, string id, string state, CancellationToken ct = default) =>
        PostAsync(locationId, id, "state", new JsonObject { ["state"] = state }, ct);

    private async Task<Lead> PostAsync(string locationId, string id, string op, JsonObject body, CancellationToken ct)
    {
        var r = await env.ApiAsync(HttpMethod.Post, Path(locationId) + "/" + Uri.EscapeDataString(id) + "/" + op, body, ct).ConfigureAwait(false);
        if (!r.Ok) throw new LeadRefusedException(Code(r.Body, r.Status), r.Status, (string?)BusinessEnv.ParseObject(r.Body)?["holderName"]);
        return JsonSerializer.Deserialize<Lead>(r.Body, Json)!;
    }

    private static string Code(string body, int status) => (string?)BusinessEnv.ParseObject(body)?["error"] ?? "http_" + status;
    private static string Path(string locationId) => "/leads/" + Uri.EscapeDataString(locationId);
}

/// <summary>The API refused: Code is its error ("claimed", "not_holder", "not_found", …); Holder
/// names who holds a lead that is already taken.</summary>
public sealed class LeadRefusedException(string code, int status, string? holder) : Exception(code)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
    public string? Holder { get; } = holder;
}
