/*
 * Loads and changes the account's staff through the /staff endpoints of the business environment,
 * and reads a month's shifts from the owner's document in the data bucket. ListAsync and the
 * writes go through CallAsync, which turns transport failures and non-success replies into
 * StaffResult error codes instead of exceptions. LoadAsync and ShiftsAsync return parsed data
 * directly. Replies are read leniently: missing arrays become empty lists and most missing strings
 * become empty, so callers rarely see nulls.
 */
using System.Text.Json.Nodes;
using BrareTec.Data;

namespace BrareTec.Staff;

/// <summary>The account's staff through the staff function; the month's shifts are a document
/// <c>users/{owner}/staff/shifts-{yyyy-MM}.json</c> in the data bucket.</summary>
public sealed class StaffRepository(BusinessEnv env)
{
    public async Task<(IReadOnlyList<StaffEmployee> Employees, IReadOnlyList<StaffRole> Roles)> LoadAsync(CancellationToken ct)
    {
        // Goes through ApiOkAsync rather than CallAsync, so a failed call is not turned into an
        // error code here.
        var o = JsonNode.Parse(await env.ApiOkAsync(HttpMethod.Get, "/staff", null, ct).ConfigureAwait(false)) as JsonObject;
        // Roles come from the same reply as employees. A name entry whose value is null is
        // dropped, and a missing id or tier becomes an empty string.
        var roles = (o?["roles"] as JsonArray ?? []).OfType<JsonObject>().Select(r => new StaffRole(
            (string?)r["id"] ?? "", (string?)r["tier"] ?? "",
            (r["names"] as JsonObject ?? []).Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => (string?)kv.Value ?? ""))).ToList();
        return ((o?["employees"] as JsonArray ?? []).OfType<JsonObject>().Select(EmployeeOf).ToList(), roles);
    }

    public async Task<IReadOnlyList<StaffShift>> ShiftsAsync(string month, CancellationToken ct)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        // The month is put into the key unchanged, so it has to match the yyyy-MM part of the
        // document name.
        var doc = BusinessEnv.ParseObject(await env.ReadOrNullAsync($"users/{owner}/staff/shifts-{month}.json", ct).ConfigureAwait(false));
        // A shift without sub, start or end is skipped, and a missing id becomes empty. Absent
        // clockIn and clockOut stay null, which StateOf reads as not clocked in or not clocked
        // out.
        return (doc?["shifts"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(s => (string?)s["sub"] is not null && (long?)s["start"] is not null && (long?)s["end"] is not null)
            .Select(s => new StaffShift((string?)s["id"] ?? "", (string)s["sub"]!, (long)s["start"]!, (long)s["end"]!,
                (long?)s["clockIn"], (long?)s["clockOut"])).ToList();
    }

    /// <summary>The account's employees; an error code when the staff function can't answer.</summary>
    public Task<StaffResult<IReadOnlyList<StaffEmployee>>> ListAsync(CancellationToken ct) =>
        CallAsync<IReadOnlyList<StaffEmployee>>(HttpMethod.Get, "/staff", null,
            o => (o["employees"] as JsonArray ?? []).OfType<JsonObject>().Select(EmployeeOf).ToList(), ct);

    /// <summary>
    /// The password is sent only when the employee gets a login; otherwise the field is null.
    /// attachExisting is the retry for an Err whose Attachable flag was set.
    /// </summary>
    public Task<StaffResult<StaffEmployee>> CreateAsync(string name, string email, string role, string password, bool hasLogin,
        bool attachExisting, CancellationToken ct) =>
        CallAsync(HttpMethod.Post, "/staff", new JsonObject
        {
            ["name"] = name, ["email"] = email, ["role"] = role, ["password"] = hasLogin ? password : null,
            ["hasLogin"] = hasLogin, ["attachExisting"] = attachExisting,
        }, o => EmployeeOf(o["employee"] as JsonObject ?? []), ct);

    public Task<StaffResult<StaffInvite>> InviteAsync(string sub, CancellationToken ct) =>
        CallAsync(HttpMethod.Post, $"/staff/{Uri.EscapeDataString(sub)}/invite", null,
            o => new StaffInvite((bool?)o["manual"] ?? false, (string?)o["tempPassword"] ?? "", (string?)o["sentTo"] ?? ""), ct);

    public Task<StaffResult<StaffUpdate>> SetActiveAsync(string sub, bool active, CancellationToken ct) =>
        CallAsync(HttpMethod.Post, $"/staff/{Uri.EscapeDataString(sub)}/active", new JsonObject { ["active"] = active },
            o => new StaffUpdate((o["unreturnedProperty"] as JsonArray ?? []).Select(n => (string?)n ?? "").ToList()), ct);

    public Task<StaffResult<bool>> DeleteAsync(string sub, CancellationToken ct) =>
        CallAsync(HttpMethod.Delete, $"/staff/{Uri.EscapeDataString(sub)}", null, _ => true, ct);

    /// <summary>
    /// An employee without an active flag counts as active, and one without loginEnabled counts as
    /// having no login.
    /// </summary>
    private static StaffEmployee EmployeeOf(JsonObject o) => new(
        (string?)o["sub"] ?? "", (string?)o["name"] ?? "", (string?)o["email"], (string?)o["role"] ?? "",
        (bool?)o["active"] ?? true, (bool?)o["loginEnabled"] ?? false, (string?)o["color"], (string?)o["source"]);

    /// <summary>A staff function call: its reply, or its error code ("network" when not reached).</summary>
    private async Task<StaffResult<T>> CallAsync<T>(HttpMethod method, string path, JsonNode? body, Func<JsonObject, T> read, CancellationToken ct)
    {
        ApiResponse r;
        // An OperationCanceledException while the caller's token is not cancelled, such as a
        // timeout, counts as a network failure. Cancellation by the caller still propagates.
        try { r = await env.ApiAsync(method, path, body, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException || (e is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return new StaffResult<T>.Err("network");
        }
        // A null result from ParseObject becomes an empty object, so read sees no fields and its
        // fallbacks apply.
        var o = BusinessEnv.ParseObject(r.Body) ?? [];
        // Without an error field, the code is built from the status. For example, a 503 with no
        // body gives "http_503", which StaffErrors.Kind maps to Generic.
        return r.Ok ? new StaffResult<T>.Ok(read(o))
            : new StaffResult<T>.Err((string?)o["error"] ?? $"http_{r.Status}", (bool?)o["attachable"] ?? false);
    }
}
