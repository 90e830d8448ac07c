/*
 * Builds the navigation strip's button that shows the guest inbox screen for a session.
 */
using System.Windows;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;

namespace BrareTec.Screens.Chat;

/// <summary>The strip button that opens the guest inbox.</summary>
public static class GuestInboxEntry
{
    public static UIElement Create(HomeScreen home) => Create(home.Window, home.Session);

    /// <summary>
    /// Each click fetches the session's single hub, created on first use, which pushes the inbox
    /// screen unless it is already shown.
    /// </summary>
    public static UIElement Create(BusinessWindow window, BusinessSession session) =>
        Ux.IconButton("\uE8BD", GuestChatStrings.EntryLabel, "nav-guest-chat", () => GuestInboxHub.For(window, session).Show());
}
