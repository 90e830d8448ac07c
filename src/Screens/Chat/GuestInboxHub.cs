using System.Runtime.CompilerServices;
using BrareTec.Session;
using Garvora.Chat.Guest;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Chat;

/// <summary>
/// The guest inbox of a session (one per session, kept no longer than it): its state lives in
/// <see cref="Inbox"/>, which every inbox screen of the session shows.
/// </summary>
public sealed class GuestInboxHub
{
    private static readonly ConditionalWeakTable<BusinessSession, GuestInboxHub> Hubs = new();

    private readonly BusinessWindow _window;
    private readonly BusinessSession _session;

    private GuestInboxHub(BusinessWindow window, BusinessSession session)
    {
        _window = window;
        _session = session;
        Inbox = new GuestInbox(new GuestChatClient(session.Auth.Sessions), () => session.MySub);
    }

    public static GuestInboxHub For(BusinessWindow window, BusinessSession session) =>
        Hubs.GetValue(session, s => new GuestInboxHub(window, s));

    public GuestInbox Inbox { get; }

    /// <summary>Reads the list again (a notification brought news) and opens the conversation;
    /// null or empty only refreshes the list.</summary>
    public void OpenConversation(string? conversationId) => _ = OpenAsync(conversationId);

    private async Task OpenAsync(string? conversationId)
    {
        await Inbox.RefreshAsync();
        await Inbox.OpenAsync(conversationId);
    }

    /// <summary>Pushes the inbox screen unless it is the one shown.</summary>
    internal void Show()
    {
        if (_window.Content is ScreenScaffold { Content: GuestInboxScreen } || _window.Content is GuestInboxScreen) return;
        _window.Push(new GuestInboxScreen(_window, _session, this), "guest-chat");
    }
}
