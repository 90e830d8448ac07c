using System.Globalization;

namespace Garvora.Chat.Guest;

/// <summary>The guest chat's texts, read by key from the app's string table.</summary>
public sealed class GuestChatText(Func<string, string> get)
{
    /// <summary>The title of a guest-message notification.</summary>
    public string NotifyTitle => get("NotifyWaiting");

    /// <summary>A channel's name ("widget", "whatsapp", …); an unknown channel as it is.</summary>
    public string Channel(string channel) => channel.ToLowerInvariant() switch
    {
        "widget" => get("ChannelWidget"),
        "whatsapp" => get("ChannelWhatsapp"),
        "telegram" => get("ChannelTelegram"),
        "email" => get("ChannelEmail"),
        "facebook" => get("ChannelFacebook"),
        "instagram" => get("ChannelInstagram"),
        "api" => get("ChannelApi"),
        "vk" => get("ChannelVk"),
        "max" => get("ChannelMax"),
        _ => channel,
    };

    public string Visitor(string? name) => string.IsNullOrWhiteSpace(name) ? get("VisitorAnon") : name;

    /// <summary>"Today", "Yesterday" or the date, in local time.</summary>
    public string Day(DateTimeOffset at, DateTimeOffset now)
    {
        var day = at.ToLocalTime().Date;
        var today = now.ToLocalTime().Date;
        return day == today ? get("Today") : day == today.AddDays(-1) ? get("Yesterday")
            : day.ToString("d", CultureInfo.CurrentCulture);
    }
}
