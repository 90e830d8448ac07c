/*
 * Ties one mail module instance to each business session and mounts its screens in the window's
 * navigation stack. For creates the section on first request, starts it against the window and
 * registers its disposal with the session's lifetime. Existing only looks a section up, so
 * sign-out never creates one just to shut it. The header helpers show a Mail cell only while
 * mailboxes exist and rerender a screen when that changes. Open pushes the mail screen or, when
 * one is already showing, routes a deep-link target into it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using BrareTec.Session;
using BrareTec.Ui;
using Garvora.Core.Session;
using Garvora.Mail.UI.Core;
using Garvora.Mail.UI.Host;
using Garvora.Mail.UI.Screens;
using Garvora.Platform;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Mail;

/// <summary>
/// Composes the mail module for business: one <see cref="MailSection"/> per session, created on first need and
/// disposed with the session.
/// </summary>
public static class BusinessMail {
    /// <summary>
    /// Keyed weakly on the session, so this table alone does not keep a finished session or its
    /// section alive; later lookups for the same session return the stored section.
    /// </summary>
    private static readonly ConditionalWeakTable<BusinessSession, MailSection> Sections = new();

    /// <summary>The venue's mail section (created on demand, owner of the module for that session).</summary>
    public static MailSection For(BusinessWindow window, BusinessSession session) =>
        Sections.GetValue(session, s => Create(window, s));

    /// <summary>The venue's mail section only if one already exists (no creation) — watchers must not spin it up.</summary>
    public static MailSection? Existing(BusinessSession session) =>
        Sections.TryGetValue(session, out var section) ? section : null;

    private static MailSection Create(BusinessWindow window, BusinessSession session) {
        // The delegates read the session and window each time they are called, so owner status,
        // owner id and the notification setting follow later changes instead of being fixed at
        // creation.
        var section = new MailSection(new MailSectionConfig {
            Sessions = session.Auth.Sessions,
            Layout = session.Layout,
            Secrets = DpapiSecretStore.For(session.Layout, "business-mail"),
            App = "business",
            IsAccountOwner = () => session.IsAccountOwner,
            OwnerId = () => session.OwnerSub,
            WebUrl = (box, msg, part) => MailWebLink.Url(session.Brand.AdminWebBase, session.Locale, box, msg, part),
            NotifyThisDeviceDefault = MailDeviceNotify.Default(sound: false),
            SystemNotificationsOff = () => window.SystemNotificationsOff,
            Log = session.Log
        }, window.Dispatcher);
        section.Start(window);
        // Disposal follows the session's lifetime, not the window's.
        session.Life.Register(section.Dispose);
        return section;
    }

    /// <summary>The "Mail" cell for the menu header — null while the venue has no mailbox (no ghost cells).</summary>
    public static UIElement? Entry(BusinessWindow window, BusinessSession session) {
        // Asking for the entry creates the section if needed; only the cell is withheld while
        // there are no mailboxes.
        var section = For(window, session);
        return section.HasMailboxes ? MailEntry.Create(section, () => Open(window, session)) : null;
    }

    /// <summary>Keeps a screen's header cells in step with mailbox existence (debounced to actual changes).</summary>
    public static void HeaderWatch(FrameworkElement screen, BusinessWindow window, BusinessSession session, Action rerender) {
        var section = For(window, session);
        // The baseline is taken once here, and Check calls rerender only when mailbox existence
        // actually flips against it.
        var had = section.HasMailboxes;
        screen.Loaded += (_, _) => {
            // Removing before adding keeps a single handler even if the screen loads several
            // times, and the immediate Check catches changes made while it was unloaded.
            section.SummaryChanged -= Check;
            section.SummaryChanged += Check;
            Check();
        };
        // Unhooking on unload stops the session-long section from keeping a reference to a screen
        // that has left.
        screen.Unloaded += (_, _) => section.SummaryChanged -= Check;
        void Check() {
            if (section.HasMailboxes == had) return;
            had = section.HasMailboxes;
            rerender();
        }
    }

    /// <summary>Opens the mailbox over <see cref="MailScreen"/>. A deep-link <paramref name="target"/> reuses a
    /// mail screen already on the stack (a notification click must not stack boxes).</summary>
    public static void Open(BusinessWindow window, BusinessSession session, MailPushTarget? target = null) {
        var section = For(window, session);
        // Mail settings lie over the mail screen: they are closed, so that screen is the one reused.
        if (window.Content is ScreenScaffold { Content: MailSettingsView }) window.Pop();
        // When the mail screen already shows, nothing is pushed: a target is opened in it without
        // awaiting, and a plain open does nothing.
        if (window.Content is ScreenScaffold { Content: MailScreen }) {
            if (target is not null) _ = section.OpenAsync(target);
            return;
        }
        var host = new ScreenScaffold { ShowHeader = false };
        var screen = section.CreateScreen(() => window.Pop(), () => OpenSettings(window, section), target);
        host.Content = screen;
        // Back goes to the mail screen first, which may handle it internally; the host is popped
        // only when the screen declines.
        host.BackCommand = new RelayCommand(() => { if (!screen.HandleBack()) window.Pop(); });
        window.Push(host, "mail");
    }

    private static void OpenSettings(BusinessWindow window, MailSection section) {
        var host = new ScreenScaffold { ShowHeader = false };
        host.Content = new MailSettingsView(section, () => window.Pop());
        host.BackCommand = new RelayCommand(() => window.Pop());
        window.Push(host, "mail-settings");
    }

    public static void SignOut(BusinessSession? session) {
        // A null session, or one that never created a section, does nothing.
        if (session is not null && Existing(session) is { } section) section.SignOut();
    }
}
