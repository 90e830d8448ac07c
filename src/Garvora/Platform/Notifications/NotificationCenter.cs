using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Garvora.Core.Support;

namespace Garvora.Platform.Notifications;

/// <summary>A notification to show: its payload (sent back on a click), texts, the key that
/// replaces an earlier one with the same key, and whether it should sound.</summary>
public sealed record AppNotification
{
    public IReadOnlyDictionary<string, string> Data { get; init; } = new Dictionary<string, string>();
    public string? Title { get; init; }
    public string? Body { get; init; }
    public string? CollapseKey { get; init; }
    public bool High { get; init; }

    /// <summary>Texts, collapse key and priority as the payload carries them ("title", "body",
    /// "collapseKey", "priority": "high"); a given collapse key or <paramref name="high"/> wins.</summary>
    public static AppNotification FromData(IReadOnlyDictionary<string, string> data, string? collapseKey = null, bool high = false) => new()
    {
        Data = data,
        Title = data.GetValueOrDefault("title"),
        Body = data.GetValueOrDefault("body"),
        CollapseKey = collapseKey ?? data.GetValueOrDefault("collapseKey"),
        High = high || data.GetValueOrDefault("priority") == "high",
    };

    public static AppNotification FromInbox(InboxEvent e) => new()
    {
        Data = e.Data, Title = e.Title, Body = e.Body, CollapseKey = e.CollapseKey, High = e.High,
    };
}

/// <summary>A click on a notification: its payload and the payload's "type".</summary>
public sealed record NotificationActivation(IReadOnlyDictionary<string, string> Data, string? Type);

/// <summary>Shows and removes system notifications (toast XML, tag and group as Windows has them).</summary>
public interface INotificationPresenter
{
    void Show(string toastXml, string tag, string group, DateTimeOffset? expiresAt);
    void Remove(string tag, string group);
}

/// <summary>
/// One app's notifications: posts them through the presenter with a launch string of the app's
/// protocol, turns such a launch back into <see cref="Activated"/>, and passes push messages that
/// arrive (<see cref="Deliver"/>) on as <see cref="Signal"/>. With a push installation, the
/// notifications it showed are taken down when that installation signs out.
/// </summary>
public sealed class NotificationCenter
{
    private readonly string _app;
    private readonly INotificationPresenter _presenter;
    private readonly ICoreLog? _log;
    private readonly HashSet<string> _shown = new(StringComparer.Ordinal);

    public NotificationCenter(string app, INotificationPresenter presenter, PushInstallations? push = null, ICoreLog? log = null)
    {
        _app = app;
        _presenter = presenter;
        _log = log;
        if (push is not null) push.SignedOut += RemoveShown;
    }

    public event Action<NotificationActivation>? Activated;

    /// <summary>A push message arrived.</summary>
    public event Action<AppNotification>? Signal;

    /// <summary>Shows the notification; one with neither title nor body shows nothing.</summary>
    public Task PostAsync(AppNotification n, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrEmpty(n.Title) && string.IsNullOrEmpty(n.Body)) return Task.CompletedTask;
        var tag = TagOf(n.CollapseKey);
        var binding = new XElement("binding", new XAttribute("template", "ToastGeneric"));
        if (!string.IsNullOrEmpty(n.Title)) binding.Add(new XElement("text", n.Title));
        if (!string.IsNullOrEmpty(n.Body)) binding.Add(new XElement("text", n.Body));
        var toast = new XElement("toast",
            new XAttribute("launch", PushContract.Launch(_app, n.Data)),
            new XAttribute("activationType", "protocol"),
            new XElement("visual", binding),
            n.High ? null : new XElement("audio", new XAttribute("silent", "true")));
        lock (_shown) _shown.Add(tag);
        _presenter.Show(toast.ToString(SaveOptions.DisableFormatting), tag, _app, null);
        return Task.CompletedTask;
    }

    /// <summary>Takes a launch string of this app's protocol: true when it was one.</summary>
    public bool Activate(string launch)
    {
        if (PushContract.ParseLaunch(_app, launch) is not { } data) return false;
        Activated?.Invoke(new NotificationActivation(data, data.GetValueOrDefault("type")));
        return true;
    }

    /// <summary>Hands over a push message that arrived for this app.</summary>
    public void Deliver(AppNotification n) => Signal?.Invoke(n);

    /// <summary>Windows keeps tags up to 64 characters: longer or missing keys become a hash or a fresh id.</summary>
    private static string TagOf(string? collapseKey) =>
        collapseKey is null ? Guid.NewGuid().ToString("N")
        : collapseKey.Length <= 64 ? collapseKey
        : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(collapseKey)))[..32];

    private void RemoveShown()
    {
        string[] tags;
        lock (_shown) { tags = [.. _shown]; _shown.Clear(); }
        foreach (var tag in tags)
            try { _presenter.Remove(tag, _app); }
            catch (Exception e) { _log?.Warn("notify", "notification not removed", e); }
    }
}

/// <summary>Keys of notifications already shown, the oldest dropped beyond the capacity.</summary>
public sealed class PresentedNotices(int capacity)
{
    private readonly HashSet<string> _keys = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();

    /// <summary>True the first time a key is seen.</summary>
    public bool TryAdd(string key)
    {
        lock (_keys)
        {
            if (!_keys.Add(key)) return false;
            _order.Enqueue(key);
            while (_order.Count > capacity) _keys.Remove(_order.Dequeue());
            return true;
        }
    }
}
