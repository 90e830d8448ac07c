using System.Windows;
using System.Windows.Threading;
using Garvora.Mail.UI.Core;
using Garvora.Mail.UI.Screens;

namespace Garvora.Mail.UI.Host;

/// <summary>
/// The mail module of one session, bound to the window's dispatcher: it keeps the summary fresh
/// (on start and whenever the window is activated), raises <see cref="SummaryChanged"/> on the UI
/// thread, builds the mail screen and routes targets and pushes into it. The work is
/// <see cref="Core"/>'s.
/// </summary>
public sealed class MailSection : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private Window? _window;
    private WeakReference<MailScreen>? _screen;
    private bool _disposed;

    public MailSection(MailSectionConfig config, Dispatcher dispatcher)
    {
        Core = new MailCore(config);
        _dispatcher = dispatcher;
        Core.SummaryChanged += () => _dispatcher.BeginInvoke(() => { if (!_disposed) SummaryChanged?.Invoke(); });
    }

    public MailCore Core { get; }
    public bool HasMailboxes => Core.HasMailboxes;

    /// <summary>Mailboxes or unread counts changed (raised on the UI thread).</summary>
    public event Action? SummaryChanged;

    public void Start(Window window)
    {
        _window = window;
        window.Activated += OnActivated;
        _ = Core.RefreshAsync();
    }

    private void OnActivated(object? sender, EventArgs e) => _ = Core.RefreshAsync();

    private MailScreen? Screen => _screen is not null && _screen.TryGetTarget(out var s) ? s : null;

    /// <summary>Opens a target in the mail screen built last (nothing when there is none).</summary>
    public Task OpenAsync(MailPushTarget target) => Screen?.OpenAsync(target) ?? Task.CompletedTask;

    /// <summary>A new mail screen; <paramref name="back"/> leaves it, <paramref name="settings"/> opens the settings.</summary>
    public MailScreen CreateScreen(Action back, Action settings, MailPushTarget? target = null)
    {
        var screen = new MailScreen(this, back, settings, target);
        _screen = new WeakReference<MailScreen>(screen);
        return screen;
    }

    /// <summary>A mail push arrived (UI thread). While the window is in front and the mail screen
    /// shows that box, the screen reloads instead of a notification; otherwise the toast to post.</summary>
    public MailToast? OnPush(MailPushEvent mail, bool foreground)
    {
        _ = Core.RefreshAsync();
        if (foreground && Screen is { IsLoaded: true } screen && screen.Shows(mail.Box))
        {
            _ = screen.ReloadAsync();
            return null;
        }
        return Core.Toast(mail);
    }

    /// <summary>Forgets what this device keeps of the account's mail.</summary>
    public void SignOut() => Core.SignOut();

    public void Dispose()
    {
        _disposed = true;
        if (_window is { } w) _dispatcher.BeginInvoke(() => w.Activated -= OnActivated);
        _window = null;
    }
}
