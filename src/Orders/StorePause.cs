using System.Globalization;
using System.Text.Json.Nodes;
using BrareTec.Data;
using BrareTec.Locations;
using Garvora.Core.Signal;
using Garvora.Sync;

namespace BrareTec.Orders;

/// <summary>Closed: no new orders; Busy: orders come with extra preparation time.</summary>
public enum PauseMode { None, Closed, Busy }

public enum PauseChannel { Qr, Web, Delivery, Phone }

/// <summary>The step that failed, for the failure bar.</summary>
public enum PauseAction { Apply, Resume, Undo }

/// <summary>How long a pause lasts.</summary>
public abstract record PauseTerm;
public sealed record PauseTermEod : PauseTerm;
public sealed record PauseTermForMinutes(int Minutes) : PauseTerm;

/// <summary>A location's pause as stored in its profile (<c>pause</c>); empty channels mean all.</summary>
public sealed record PauseState(PauseMode Mode, DateTimeOffset? UntilAt, int ExtraPrepMinutes, IReadOnlySet<PauseChannel> Channels,
    string? Reason)
{
    public static readonly PauseState Open = new(PauseMode.None, null, 0, new HashSet<PauseChannel>(), null);
}

public sealed record PauseRequest(string LocationId, PauseState State);

/// <summary>A location's pause on screen: the state, a write under way, the undo of a resume and a
/// failed step with its retry.</summary>
public sealed record PauseEntry(PauseState State)
{
    public bool Pending { get; init; }
    public PauseState? Undo { get; init; }
    public long UndoUntilMs { get; init; }
    public string? Failure { get; init; }
    public PauseAction FailedAction { get; init; }
    public Func<CancellationToken, Task>? Retry { get; init; }
}

public static class PauseWire
{
    public static readonly IReadOnlyList<PauseChannel> Channels = Enum.GetValues<PauseChannel>();
    public static string Wire(PauseMode m) => m.ToString().ToLowerInvariant();
    public static string Wire(PauseChannel c) => c.ToString().ToLowerInvariant();
}

public static class StorePauseRights
{
    /// <summary>Only the account owner pauses a store; <paramref name="role"/> is kept for staff rights.</summary>
    public static bool CanPause(bool accountOwner, string? role) => accountOwner || role is "admin";
}

public static class StorePauseDefaults
{
    public static readonly IReadOnlyList<int> BusyExtraOptions = [10, 15, 20, 30, 45];
    public static readonly IReadOnlyList<int> TermPresets = [15, 30, 60, 120];

    /// <summary>The sheet's location: the tapped bar's, else the list filter's, else the only one.</summary>
    public static string? InitialLocation(IReadOnlyList<string> ids, string? filter, string? tapped) =>
        tapped is not null && ids.Contains(tapped) ? tapped
        : filter is not null && ids.Contains(filter) ? filter
        : ids.Count == 1 ? ids[0] : null;
}

public static partial class StorePauseCodec
{
    public static bool Active(PauseState s, DateTimeOffset now) => s.Mode != PauseMode.None && (s.UntilAt is not { } u || u > now);

    public static string LocalTime(DateTimeOffset until) => until.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);

    public static PauseRequest RequestFor(string locationId, PauseMode mode, PauseTerm term, IReadOnlySet<PauseChannel> channels,
        int extraMinutes, string? reason, DateTimeOffset now)
    {
        DateTimeOffset until = term switch
        {
            PauseTermForMinutes m => now.AddMinutes(m.Minutes),
            _ => new DateTimeOffset(now.ToLocalTime().Date.AddDays(1), now.ToLocalTime().Offset),
        };
        return new PauseRequest(locationId, new PauseState(mode, until, mode == PauseMode.Busy ? extraMinutes : 0,
            channels.ToHashSet(), string.IsNullOrWhiteSpace(reason) ? null : reason.Trim()));
    }

    public static PauseState Read(JsonObject? profile)
    {
        if (profile?["pause"] is not JsonObject p || !Enum.TryParse<PauseMode>((string?)p["mode"], true, out var mode)) return PauseState.Open;
        var channels = (p["channels"] as JsonArray ?? []).Select(c => Enum.TryParse<PauseChannel>((string?)c, true, out var ch) ? ch : (PauseChannel?)null)
            .OfType<PauseChannel>().ToHashSet();
        return new PauseState(mode, ParseInstant((string?)p["untilAt"]), (int?)p["extraPrepMinutes"] ?? 0, channels, (string?)p["reason"]);
    }

    /// <summary>The profile patch: the pause, or its removal.</summary>
    public static JsonObject Patch(PauseState s) => new()
    {
        ["pause"] = s.Mode == PauseMode.None ? null : new JsonObject
        {
            ["mode"] = PauseWire.Wire(s.Mode), ["untilAt"] = s.UntilAt?.ToUniversalTime().ToString("O"),
            ["extraPrepMinutes"] = s.ExtraPrepMinutes, ["reason"] = s.Reason,
            ["channels"] = new JsonArray(s.Channels.Select(c => (JsonNode?)PauseWire.Wire(c)).ToArray()),
        },
    };
}

/// <summary>Reads and writes the pause in each location's profile (writes as sync signals).</summary>
public sealed class StorePauseRepository(BusinessEnv env)
{
    public async Task<PauseState> ReadAsync(string locationId, CancellationToken ct)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        return StorePauseCodec.Read(BusinessEnv.ParseObject(
            await env.ReadOrNullAsync(LocationsRepository.LocProfileKey(owner, locationId), ct).ConfigureAwait(false)));
    }

    public async Task<Garvora.Core.Models.SignalResult> WriteAsync(string locationId, PauseState state, CancellationToken ct)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        return await env.Signals.SendAsync(SyncQueueKind.Locations, LocationsRepository.LocProfileKey(owner, locationId),
            StorePauseCodec.Patch(state), ct).ConfigureAwait(false);
    }

    public long NowMs() => env.NowMs();
}

/// <summary>
/// The pause of each location, shared by the session's screens: a change shows at once and is
/// written; a refused write puts the old state back with a failure and its retry; a resume can be
/// undone for a few seconds. <see cref="Changed"/> may be raised off the UI thread.
/// </summary>
public sealed class StorePauseController(StorePauseRepository repo)
{
    private const long UndoMs = 8_000;
    private readonly Lock _gate = new();
    private Dictionary<string, PauseEntry> _entries = [];

    public event Action? Changed;

    public IReadOnlyDictionary<string, PauseEntry> Entries
    {
        get { lock (_gate) return _entries; }
    }

    public async Task RefreshAsync(IReadOnlyList<string> locationIds, CancellationToken ct)
    {
        foreach (var id in locationIds)
        {
            var state = await repo.ReadAsync(id, ct).ConfigureAwait(false);
            Update(id, e => e is { Pending: true } ? e : (e ?? new PauseEntry(state)) with { State = state });
        }
    }

    public Task ApplyAsync(PauseRequest request, CancellationToken ct) =>
        WriteAsync(request.LocationId, request.State, PauseAction.Apply, null, ct);

    public Task ResumeAsync(string locationId, CancellationToken ct)
    {
        var before = Entries.GetValueOrDefault(locationId)?.State;
        return WriteAsync(locationId, PauseState.Open, PauseAction.Resume, before, ct);
    }

    /// <summary>Puts back the pause a resume ended.</summary>
    public Task UndoAsync(string locationId, CancellationToken ct) =>
        Entries.GetValueOrDefault(locationId)?.Undo is { } undo
            ? WriteAsync(locationId, undo, PauseAction.Undo, null, ct) : Task.CompletedTask;

    public Task RetryAsync(string locationId, CancellationToken ct) =>
        Entries.GetValueOrDefault(locationId)?.Retry is { } retry ? retry(ct) : Task.CompletedTask;

    public void DismissFailure(string locationId) => Update(locationId, e => e is null ? null : e with { Failure = null, Retry = null });

    private async Task WriteAsync(string id, PauseState state, PauseAction action, PauseState? undo, CancellationToken ct)
    {
        var before = Entries.GetValueOrDefault(id)?.State ?? PauseState.Open;
        Update(id, e => (e ?? new PauseEntry(state)) with { State = state, Pending = true, Failure = null, Retry = null, Undo = null });
        Garvora.Core.Models.SignalResult r;
        try { r = await repo.WriteAsync(id, state, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { r = new(false, SignalResults.Failed, Error: e.Message); }
        Update(id, e => r.Success
            ? e! with { Pending = false, Undo = undo, UndoUntilMs = undo is null ? 0 : repo.NowMs() + UndoMs }
            : e! with
            {
                State = before, Pending = false, Failure = r.Error ?? r.Reason ?? SignalResults.Failed, FailedAction = action,
                Retry = c => WriteAsync(id, state, action, undo, c),
            });
    }

    private void Update(string id, Func<PauseEntry?, PauseEntry?> change)
    {
        lock (_gate)
        {
            var next = new Dictionary<string, PauseEntry>(_entries);
            if (change(next.GetValueOrDefault(id)) is { } e) next[id] = e;
            else next.Remove(id);
            _entries = next;
        }
        Changed?.Invoke();
    }
}
