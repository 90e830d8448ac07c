/*
 * Keeps one location's shift-task board in memory and in step with the backend. RefreshAsync
 * replaces the whole board from a GET. Each edit goes through SendAsync and then patches Board
 * locally from the reply instead of reloading. Changed is raised around loads, sends and board
 * changes so screens redraw. A failed edit raises Notice; a failed load sets LoadFailure and keeps
 * the previous board. A LocationId must be chosen through SetLocations or SetLocationAsync first,
 * since loads and sends do nothing without one.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrareTec.Data;
using BrareTec.Locations;

namespace BrareTec.ShiftTasks;

/// <summary>The shift-tasks board of one location (the backend's /shift-tasks/{location}): load,
/// filter, add, edit, move, delete, and the location's tags. A failed action becomes a
/// <see cref="Notice"/>; a failed load keeps the last board.</summary>
public sealed class ShiftTasksController(BusinessEnv env)
{
    /// <summary>
    /// Web defaults use camelCase names with case-insensitive matching, so "dueDate" in JSON fills
    /// DueDate.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public event Action? Changed;
    public event Action<ShiftNotice>? Notice;

    public string? LocationId { get; private set; }
    public IReadOnlyList<LocationInfo> Locations { get; private set; } = [];
    public LocationInfo? CurrentLocation => Locations.FirstOrDefault(l => l.Id == LocationId);
    /// <summary>
    /// Holds either "list" or "kanban"; ToggleView flips between the two.
    /// </summary>
    public string View { get; private set; } = "list";
    public ShiftFailure? LoadFailure { get; private set; }
    /// <summary>When the shown board was read, while a newer read failed.</summary>
    public DateTimeOffset? SnapshotAt { get; private set; }
    /// <summary>
    /// Null before the first successful read, and again right after switching location.
    /// </summary>
    public ShiftBoard? Board { get; private set; }
    public bool HideDone { get; private set; }
    public IReadOnlyList<ShiftTag> Tags => Board?.Tags ?? [];
    public string? TagFilter { get; private set; }
    public bool Loading { get; private set; }
    public bool Busy { get; private set; }
    public IReadOnlyList<ShiftTask> AllTasks => Board?.Tasks ?? [];
    /// <summary>
    /// Recomputed on every read. Done tasks are dropped while HideDone is on, and only tasks
    /// carrying TagFilter are kept when a filter is set. For example, with HideDone and filter
    /// "tag-a", only not-done tasks tagged "tag-a" remain.
    /// </summary>
    public IReadOnlyList<ShiftTask> Filtered =>
        [.. AllTasks.Where(t => !(HideDone && t.IsDone) && (TagFilter is null || t.Tags.Contains(TagFilter)))];
    public DateOnly Today => DateOnly.FromDateTime(env.Clock.GetLocalNow().DateTime);

    /// <summary>
    /// The read time of the current Board. Fail copies it into SnapshotAt so the age of a kept
    /// board can be shown.
    /// </summary>
    private DateTimeOffset _readAt;

    public void SetLocations(IReadOnlyList<LocationInfo> locations)
    {
        Locations = locations;
        // Keeps the current location if it is still listed. Otherwise it picks the first active
        // location, then the first of any, or null for an empty list. No load starts here.
        if (LocationId is null || locations.All(l => l.Id != LocationId))
            LocationId = (locations.FirstOrDefault(l => l.Active) ?? locations.FirstOrDefault())?.Id;
        Changed?.Invoke();
    }

    public Task LoadAsync(CancellationToken ct) => RefreshAsync(ct);

    public async Task RefreshAsync(CancellationToken ct)
    {
        // With no location there is nothing to read, but Changed still fires.
        if (LocationId is not { } loc) { Changed?.Invoke(); return; }
        Loading = true;
        Changed?.Invoke();
        try
        {
            var r = await env.ApiAsync(HttpMethod.Get, Path(loc), null, ct);
            // The location may have changed while the request ran, so a reply for the old location
            // is dropped. The finally block still clears Loading.
            if (loc != LocationId) return;
            if (!r.Ok) { Fail(Classify(r.Status)); return; }
            var o = JsonNode.Parse(r.Body)!;
            // A missing "tasks" or "tags" key gives an empty list, and a missing "translation" key
            // gives a null TrInfo.
            Board = new ShiftBoard(o["tasks"].Deserialize<List<ShiftTask>>(Json) ?? [], o["tags"].Deserialize<List<ShiftTag>>(Json) ?? [], o["translation"].Deserialize<ShiftTrInfo>(Json));
            _readAt = env.Clock.GetUtcNow();
            LoadFailure = null;
            SnapshotAt = null;
        }
        catch (HttpRequestException) { Fail(ShiftFailure.Offline); }
        finally
        {
            Loading = false;
            Changed?.Invoke();
        }

        // The old board stays. SnapshotAt gets its read time only when there is a board to show.
        void Fail(ShiftFailure f)
        {
            LoadFailure = f;
            SnapshotAt = Board is null ? null : _readAt;
        }
    }

    public async Task SetLocationAsync(string id, CancellationToken ct)
    {
        // Choosing the same location neither resets nor reloads.
        if (id == LocationId) return;
        LocationId = id;
        // The previous location's board and tag filter are cleared before loading, so they never
        // appear under the new location.
        Board = null;
        TagFilter = null;
        LoadFailure = null;
        await RefreshAsync(ct);
    }

    public void ToggleView() { View = View == "kanban" ? "list" : "kanban"; Changed?.Invoke(); }
    public void ToggleHideDone() { HideDone = !HideDone; Changed?.Invoke(); }
    public void ToggleTagFilter(string id) { TagFilter = TagFilter == id ? null : id; Changed?.Invoke(); }

    public Task AddAsync(string title, CancellationToken cancellationToken = default) =>
        SendTaskAsync(HttpMethod.Post, "", new JsonObject { ["title"] = title }, cancellationToken);

    public Task ToggleDoneAsync(ShiftTask task, CancellationToken ct) =>
        UpdateAsync(task.Id, status: task.IsDone ? "open" : "done", cancellationToken: ct);

    /// <summary>
    /// Only the status field is sent; a null status goes out as JSON null.
    /// </summary>
    public Task UpdateAsync(string id, string? status = null, CancellationToken cancellationToken = default) =>
        SendTaskAsync(HttpMethod.Patch, "/" + Uri.EscapeDataString(id), new JsonObject { ["status"] = status }, cancellationToken);

    public Task SaveEditorAsync(ShiftTask task, bool isNew, string title, string note, List<string> tags, string priority, string dueIso, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["title"] = title, ["note"] = note, ["tags"] = new JsonArray([.. tags.Select(t => (JsonNode?)t)]),
            ["priority"] = priority, ["dueDate"] = dueIso,
        };
        // A new task is created with POST, and the passed task's id is not used. Otherwise that
        // task is PATCHed with all editable fields.
        return isNew ? SendTaskAsync(HttpMethod.Post, "", body, ct)
            : SendTaskAsync(HttpMethod.Patch, "/" + Uri.EscapeDataString(task.Id), body, ct);
    }

    public async Task DeleteAsync(string id, CancellationToken ct)
    {
        // The task is removed locally only after the server accepted the delete and a board
        // exists.
        if (await SendAsync(HttpMethod.Delete, "/" + Uri.EscapeDataString(id), null, ct) is null || Board is null) return;
        Board = Board with { Tasks = [.. Board.Tasks.Where(t => t.Id != id)] };
        Changed?.Invoke();
    }

    /// <summary>Replaces the location's tags; tasks lose the ids of deleted tags.</summary>
    public async Task SaveTagsAsync(List<ShiftTag> tags, CancellationToken ct)
    {
        var body = new JsonObject { ["tags"] = JsonSerializer.SerializeToNode(tags, Json) };
        // The reply's tag list is taken as the saved one, rather than the list that was sent.
        if (await SendAsync(HttpMethod.Put, "/tags", body, ct) is not { } reply || Board is null) return;
        var saved = reply["tags"].Deserialize<List<ShiftTag>>(Json) ?? [];
        var ids = saved.Select(t => t.Id).ToHashSet();
        // Tasks whose tags all survive are kept as they are; others keep only the surviving ids.
        // For example, saved ids {a, c} turn a task tagged [a, b] into [a].
        Board = Board with
        {
            Tags = saved,
            Tasks = [.. Board.Tasks.Select(t => t.Tags.All(ids.Contains) ? t : t with { Tags = [.. t.Tags.Where(ids.Contains)] })],
        };
        // A filter on a deleted tag would hide every task, so it is cleared.
        if (TagFilter is { } f && !ids.Contains(f)) TagFilter = null;
        Changed?.Invoke();
    }

    private async Task SendTaskAsync(HttpMethod method, string sub, JsonObject body, CancellationToken ct)
    {
        // The reply is the created or updated task itself.
        if (await SendAsync(method, sub, body, ct) is not { } reply || Board is null) return;
        var task = reply.Deserialize<ShiftTask>(Json)!;
        // An id already on the board is replaced in place, keeping the order. A new id is appended
        // at the end.
        Board = Board with
        {
            Tasks = Board.Tasks.Any(t => t.Id == task.Id)
                ? [.. Board.Tasks.Select(t => t.Id == task.Id ? task : t)]
                : [.. Board.Tasks, task],
        };
        Changed?.Invoke();
    }

    /// <summary>One call on the current location; null (and a notice) when it did not go through.</summary>
    private async Task<JsonNode?> SendAsync(HttpMethod method, string sub, JsonNode? body, CancellationToken ct)
    {
        if (LocationId is not { } loc) return null;
        Busy = true;
        Changed?.Invoke();
        try
        {
            var r = await env.ApiAsync(method, Path(loc) + sub, body, ct);
            // An empty success body becomes an empty object, which keeps success distinct from the
            // null failure value.
            if (r.Ok) return r.Body.Length == 0 ? new JsonObject() : JsonNode.Parse(r.Body);
            // The error text comes from the body's "error" field, when the body parses as an
            // object.
            Notice?.Invoke(new ShiftNotice(Classify(r.Status), (string?)BusinessEnv.ParseObject(r.Body)?["error"], r.Status));
            return null;
        }
        catch (HttpRequestException e)
        {
            // A network failure carries status 0, the value Classify also maps to Offline.
            Notice?.Invoke(new ShiftNotice(ShiftFailure.Offline, e.Message, 0));
            return null;
        }
        finally
        {
            Busy = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// 401 and 403 mean sign-in is needed; 0, 503 and 504 count as offline; any other status is a
    /// server failure. For example, 500 gives Server.
    /// </summary>
    private static ShiftFailure Classify(int status) => status switch
    {
        (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.Forbidden => ShiftFailure.AuthRequired,
        0 or (int)HttpStatusCode.ServiceUnavailable or (int)HttpStatusCode.GatewayTimeout => ShiftFailure.Offline,
        _ => ShiftFailure.Server,
    };

    /// <summary>
    /// The location id is escaped so it stays a single path segment even when it contains "/" or
    /// spaces.
    /// </summary>
    private static string Path(string loc) => "/shift-tasks/" + Uri.EscapeDataString(loc);
}
