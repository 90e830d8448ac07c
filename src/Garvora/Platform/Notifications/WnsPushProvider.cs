using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Windows.Networking.PushNotifications;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Windows push (WNS) for a packaged run: its channel goes into the registration, and raw push
/// messages (a JSON object of string values) are handed to the center. A new channel address is
/// announced through <see cref="ChannelChanged"/>.
/// </summary>
public sealed class WnsPushProvider(NotificationCenter center, PackageIdentity package, ICoreLog? log = null) : IPushProvider, IDisposable
{
    private PushNotificationChannel? _channel;

    public string Kind => "wns";

    /// <summary>The channel address changed (the new one).</summary>
    public event Action<string>? ChannelChanged;

    public async Task<string?> ChannelAsync(CancellationToken ct)
    {
        if (!package.IsPackaged || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240)) return null;
        var channel = await PushNotificationChannelManager.CreatePushNotificationChannelForApplicationAsync().AsTask(ct);
        var previous = Interlocked.Exchange(ref _channel, channel);
        if (previous?.Uri == channel.Uri) return channel.Uri;
        if (previous is not null) previous.PushNotificationReceived -= OnReceived;
        channel.PushNotificationReceived += OnReceived;
        if (previous is not null) ChannelChanged?.Invoke(channel.Uri);
        return channel.Uri;
    }

    private void OnReceived(PushNotificationChannel sender, PushNotificationReceivedEventArgs e)
    {
        if (e.NotificationType != PushNotificationType.Raw) return;
        try
        {
            var data = (JsonNode.Parse(e.RawNotification.Content) as JsonObject ?? [])
                .Where(p => p.Value is JsonValue)
                .ToDictionary(p => p.Key, p => p.Value!.ToString(), StringComparer.Ordinal);
            center.Deliver(AppNotification.FromData(data));
        }
        catch (JsonException ex) { log?.Warn("push", "raw push not read", ex); }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _channel, null) is { } channel) channel.PushNotificationReceived -= OnReceived;
    }
}
