using System.Text.Json.Nodes;

namespace Garvora.Chat.Guest;

/// <summary>The inbox's lists: open, mine, unassigned, pending, snoozed, resolved.</summary>
public enum GuestChatView
{
    Open,
    Mine,
    Unassigned,
    Pending,
    Snoozed,
    Resolved,
}

public enum GuestSnooze
{
    OneHour,
    FourHours,
    Tomorrow,
    Monday,
}

/// <summary>What went wrong last: loading the list, a conversation not found, a send, an action.</summary>
public enum GuestInboxError
{
    None,
    Load,
    NotFound,
    Send,
    Action,
}

/// <summary>
/// The guest inbox without its view: the conversations of the chosen list, the open conversation
/// with its messages, replies and internal notes, and the conversation actions (take, release,
/// resolve, reopen, pending, snooze). Each change raises <see cref="Changed"/> on the caller's
/// context; a failure leaves the state as it was and sets <see cref="Error"/>.
/// </summary>
public sealed class GuestInbox(GuestChatClient client, Func<string> mySub, Func<DateTimeOffset>? clock = null)
{
    private IReadOnlyList<GuestConversation> _all = [];

    public GuestChatView View { get; private set; } = GuestChatView.Open;
    public bool Loading { get; private set; }
    public GuestInboxError Error { get; private set; }
    public GuestConversation? Selected { get; private set; }
    public IReadOnlyList<GuestMessage> Messages { get; private set; } = [];

    public event Action? Changed;

    private DateTimeOffset Now => clock?.Invoke() ?? DateTimeOffset.Now;

    /// <summary>The conversations of the chosen list, the latest first.</summary>
    public IReadOnlyList<GuestConversation> Visible
    {
        get
        {
            var now = Now;
            var me = mySub();
            return _all.Where(c => InView(c, View, me, now)).OrderByDescending(c => c.LastAt).ToList();
        }
    }

    public void SetView(GuestChatView view)
    {
        View = view;
        Changed?.Invoke();
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        Loading = true;
        Changed?.Invoke();
        try
        {
            _all = await client.ConversationsAsync(ct);
            Error = GuestInboxError.None;
            if (Selected is { } open)
            {
                Selected = _all.FirstOrDefault(c => c.Id == open.Id);
                Messages = Selected is null ? [] : await client.MessagesAsync(open.Id, ct);
            }
        }
        catch (Exception e) when (Failed(e, ct)) { Error = GuestInboxError.Load; }
        finally
        {
            Loading = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Opens a conversation (the list is read first if it was not yet); an empty id does nothing.</summary>
    public async Task OpenAsync(string? conversationId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(conversationId)) return;
        if (_all.All(c => c.Id != conversationId)) await RefreshAsync(ct);
        if (_all.FirstOrDefault(c => c.Id == conversationId) is not { } conversation)
        {
            if (Error == GuestInboxError.None) Error = GuestInboxError.NotFound;
            Changed?.Invoke();
            return;
        }
        try
        {
            Messages = await client.MessagesAsync(conversationId, ct);
            Selected = conversation;
            Error = GuestInboxError.None;
        }
        catch (Exception e) when (Failed(e, ct)) { Error = GuestInboxError.Load; }
        Changed?.Invoke();
    }

    public void Close()
    {
        Selected = null;
        Messages = [];
        Changed?.Invoke();
    }

    /// <summary>Sends a reply, or an internal note, to the open conversation; false when nothing was sent.</summary>
    public async Task<bool> SendAsync(string text, bool note, CancellationToken ct = default)
    {
        text = text.Trim();
        if (text.Length == 0 || Selected is not { } open) return false;
        try
        {
            var message = await client.SendAsync(open.Id, text, note, ct);
            Messages = [.. Messages, message];
            if (!note) Replace(open with { LastText = text, LastAt = message.At });
            Error = GuestInboxError.None;
            return true;
        }
        catch (Exception e) when (Failed(e, ct))
        {
            Error = GuestInboxError.Send;
            return false;
        }
        finally { Changed?.Invoke(); }
    }

    public Task<bool> TakeAsync(CancellationToken ct = default) => UpdateAsync(new JsonObject { ["assignee"] = mySub() }, ct);
    public Task<bool> UnassignAsync(CancellationToken ct = default) => UpdateAsync(new JsonObject { ["assignee"] = null }, ct);
    public Task<bool> ResolveAsync(CancellationToken ct = default) => UpdateAsync(new JsonObject { ["status"] = "resolved" }, ct);
    public Task<bool> ReopenAsync(CancellationToken ct = default) => UpdateAsync(new JsonObject { ["status"] = "open" }, ct);

    /// <summary>Marks the conversation as waiting for the guest, or back to open.</summary>
    public Task<bool> SetPendingAsync(bool pending, CancellationToken ct = default) =>
        UpdateAsync(new JsonObject { ["status"] = pending ? "pending" : "open" }, ct);

    /// <summary>Snoozes the conversation, or wakes it with null.</summary>
    public Task<bool> SnoozeAsync(GuestSnooze? snooze, CancellationToken ct = default) =>
        UpdateAsync(new JsonObject { ["snoozedUntil"] = snooze is { } s ? SnoozeUntil(s, Now).ToUnixTimeMilliseconds() : null }, ct);

    /// <summary>Whether a conversation belongs to a list. A snoozed one shows only under Snoozed
    /// until its time has come; a resolved one only under Resolved.</summary>
    public static bool InView(GuestConversation c, GuestChatView view, string mySub, DateTimeOffset now)
    {
        var snoozed = c.Status != GuestConversationStatus.Resolved && c.SnoozedUntil > now;
        return view switch
        {
            GuestChatView.Open => c.Status == GuestConversationStatus.Open && !snoozed,
            GuestChatView.Mine => c.Status != GuestConversationStatus.Resolved && !snoozed && mySub.Length > 0 && c.AssigneeSub == mySub,
            GuestChatView.Unassigned => c.Status == GuestConversationStatus.Open && !snoozed && c.AssigneeSub is null,
            GuestChatView.Pending => c.Status == GuestConversationStatus.Pending && !snoozed,
            GuestChatView.Snoozed => snoozed,
            _ => c.Status == GuestConversationStatus.Resolved,
        };
    }

    /// <summary>When a snooze ends: in one or four hours, tomorrow at 9:00, or next Monday at 9:00
    /// (a week on when it is Monday already), in the clock's own offset.</summary>
    public static DateTimeOffset SnoozeUntil(GuestSnooze snooze, DateTimeOffset now)
    {
        DateTimeOffset NineOn(int days) => new(now.Date.AddDays(days).AddHours(9), now.Offset);
        return snooze switch
        {
            GuestSnooze.OneHour => now.AddHours(1),
            GuestSnooze.FourHours => now.AddHours(4),
            GuestSnooze.Tomorrow => NineOn(1),
            _ => NineOn(((int)DayOfWeek.Monday - (int)now.DayOfWeek + 6) % 7 + 1),
        };
    }

    private async Task<bool> UpdateAsync(JsonObject change, CancellationToken ct)
    {
        if (Selected is not { } open) return false;
        try
        {
            Replace(await client.UpdateAsync(open.Id, change, ct));
            Error = GuestInboxError.None;
            return true;
        }
        catch (Exception e) when (Failed(e, ct))
        {
            Error = GuestInboxError.Action;
            return false;
        }
        finally { Changed?.Invoke(); }
    }

    private void Replace(GuestConversation updated)
    {
        _all = [.. _all.Select(c => c.Id == updated.Id ? updated : c)];
        if (Selected?.Id == updated.Id) Selected = updated;
    }

    private static bool Failed(Exception e, CancellationToken ct) =>
        e is HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested);
}
