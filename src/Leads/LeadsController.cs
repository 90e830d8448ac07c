/*
 * Holds the leads screen's state for one location as immutable LeadsUi snapshots; each change is
 * stored and announced through Set and Changed. RefreshAsync reads the list, and WriteAsync runs
 * the claim, release and close calls through LeadsRepository, both against the location in the
 * current snapshot. After each await they build on the newest Ui, and a read reply is dropped once
 * the location has changed.
 */
namespace BrareTec.Leads;

public enum LeadNotice { SavedDone, SavedDismissed, SavedClaim, SavedRelease, NotFound, WriteDenied, WriteDeniedMark, WriteFailed }

/// <summary>Why the list could not be read.</summary>
public enum LeadsLoad { Unavailable, Denied }

/// <summary>What the leads screen shows.</summary>
public sealed record LeadsUi
{
    public string? LocationId { get; init; }
    public bool Loading { get; init; }
    public LeadsLoad? LoadError { get; init; }
    /// <summary>Null until the first read.</summary>
    public IReadOnlyList<Lead>? Leads { get; init; }
    /// <summary>The channel shown; null for all.</summary>
    public string? Channel { get; init; }
    public bool OnlyOpen { get; init; } = true;
    public string? FocusId { get; init; }
    public LeadNotice? Notice { get; init; }
    /// <summary>
    /// Ids of leads with a write in flight. WriteAsync copies it into a new set on every change, so
    /// earlier snapshots keep theirs.
    /// </summary>
    public IReadOnlySet<string> Busy { get; init; } = new HashSet<string>();

    /// <summary>Newest first; the focused lead is shown even when closed.</summary>
    public IReadOnlyList<Lead> Visible => (Leads ?? [])
        .Where(l => (Channel is null || l.Channel == Channel) && (!OnlyOpen || l.Open || l.Id == FocusId))
        .OrderByDescending(l => l.CreatedAt, StringComparer.Ordinal).ToList();
}

/// <summary>The leads screen's state and actions for one location.</summary>
public sealed class LeadsController(LeadsRepository repo)
{
    public LeadsUi Ui { get; private set; } = new();
    public event Action<LeadsUi>? Changed;

    private void Set(LeadsUi ui) { Ui = ui; Changed?.Invoke(ui); }

    public void DismissNotice() => Set(Ui with { Notice = null });
    public void SetChannel(string? channel) => Set(Ui with { Channel = channel });
    public void SetOnlyOpen(bool on) => Set(Ui with { OnlyOpen = on });

    public Task SelectAsync(string? locationId)
    {
        // Selecting a new location clears the leads, focus, notice and busy ids, keeping only the
        // channel and open-only filters. Selecting the same location keeps everything and just
        // reloads.
        if (locationId != Ui.LocationId) Set(new LeadsUi { LocationId = locationId, Channel = Ui.Channel, OnlyOpen = Ui.OnlyOpen });
        return RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        if (Ui.LocationId is not { } loc) return;
        Set(Ui with { Loading = true });
        try
        {
            var leads = await repo.ListAsync(loc).ConfigureAwait(false);
            // If another location was selected while the read ran, loc no longer matches, and the
            // old location's list is dropped.
            if (loc == Ui.LocationId) Set(Ui with { Loading = false, LoadError = null, Leads = leads });
        }
        catch (Exception e) when (e is LeadRefusedException or HttpRequestException or IOException or System.Text.Json.JsonException)
        {
            // A refusal with status 403 shows as Denied; every other listed failure, including
            // other refusals, shows as Unavailable.
            if (loc == Ui.LocationId)
                Set(Ui with { Loading = false, LoadError = e is LeadRefusedException { Status: 403 } ? LeadsLoad.Denied : LeadsLoad.Unavailable });
        }
    }

    /// <summary>Opens the lead a link names, in its location (else the given one), in focus.</summary>
    public async Task OpenTargetAsync(LeadTarget target, string? locationId)
    {
        await SelectAsync(target.LocationId ?? locationId).ConfigureAwait(false);
        // Null here means no list was read for this location, so there is nothing to search.
        if (Ui.Leads is null) return;
        Set(Ui.Leads.Any(l => l.Id == target.LeadId) ? Ui with { FocusId = target.LeadId } : Ui with { Notice = LeadNotice.NotFound });
    }

    /// <summary>Takes the lead. When someone else holds it and <paramref name="force"/> is off,
    /// nothing changes and their name is returned, so the screen can ask first.</summary>
    public async Task<string?> ClaimAsync(Lead lead, bool force = false)
    {
        string? holder = null;
        // A "claimed" refusal records the holder, or "" when the server gave no name, and returns
        // false so that WriteAsync shows no notice. Any other refusal leaves holder null and gets
        // the normal notice.
        await WriteAsync(lead, LeadNotice.SavedClaim, (loc, ct) => repo.ClaimAsync(loc, lead.Id, force, ct),
            e => { holder = e.Code == "claimed" ? e.Holder ?? "" : null; return holder is null; }).ConfigureAwait(false);
        return holder;
    }

    public Task ReleaseAsync(Lead lead) =>
        WriteAsync(lead, LeadNotice.SavedRelease, (loc, ct) => repo.ReleaseAsync(loc, lead.Id, ct));

    /// <summary>Closes the lead as "done" or "dismissed".</summary>
    public Task MarkAsync(Lead lead, string state) =>
        WriteAsync(lead, state == "done" ? LeadNotice.SavedDone : LeadNotice.SavedDismissed, (loc, ct) => repo.MarkAsync(loc, lead.Id, state, ct));

    private async Task WriteAsync(Lead lead, LeadNotice done, Func<string, CancellationToken, Task<Lead>> call, Func<LeadRefusedException, bool>? showRefusal = null)
    {
        // With no location, or while this lead already has a write running, the call does nothing.
        if (Ui.LocationId is not { } loc || Ui.Busy.Contains(lead.Id)) return;
        Set(Ui with { Busy = new HashSet<string>(Ui.Busy) { lead.Id } });
        LeadNotice? notice;
        try
        {
            var saved = await call(loc, CancellationToken.None).ConfigureAwait(false);
            notice = done;
            // The lead the server returned replaces the one with the same id, keeping the list
            // order; when no id matches, the list is unchanged.
            if (Ui.Leads is { } leads) Set(Ui with { Leads = leads.Select(l => l.Id == saved.Id ? saved : l).ToList() });
        }
        catch (LeadRefusedException e)
        {
            // The cases are checked in order, so a 404 gives NotFound even when the code is
            // "not_holder", and a 403 without that code gives WriteDenied.
            notice = showRefusal?.Invoke(e) == false ? null : e switch
            {
                { Status: 404 } => LeadNotice.NotFound,
                { Code: "not_holder" } => LeadNotice.WriteDeniedMark,
                { Status: 403 } => LeadNotice.WriteDenied,
                _ => LeadNotice.WriteFailed,
            };
        }
        catch (Exception e) when (e is HttpRequestException or IOException or System.Text.Json.JsonException)
        {
            notice = LeadNotice.WriteFailed;
        }
        var busy = new HashSet<string>(Ui.Busy); busy.Remove(lead.Id);
        Set(Ui with { Busy = busy, Notice = notice });
        // Both of these notices mean the shown list is out of date, so it is read again.
        if (notice is LeadNotice.NotFound or LeadNotice.WriteDeniedMark) await RefreshAsync().ConfigureAwait(false);
    }
}
