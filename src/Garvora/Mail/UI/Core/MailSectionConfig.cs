using Garvora.Auth.Session;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Core.Support;

namespace Garvora.Mail.UI.Core;

/// <summary>What an app gives its mail section. The delegates are read on each use, so they follow
/// the session as it changes.</summary>
public sealed class MailSectionConfig
{
    public required SessionManager Sessions { get; init; }
    public required AppDataLayout Layout { get; init; }
    /// <summary>Where mailbox passwords entered on this device are kept.</summary>
    public required ISecretStore Secrets { get; init; }
    /// <summary>The app's id; names the device settings file.</summary>
    public string App { get; init; } = "app";
    /// <summary>The account owner manages mailboxes (on the web).</summary>
    public Func<bool> IsAccountOwner { get; init; } = () => false;
    public Func<string?> OwnerId { get; init; } = () => null;
    /// <summary>The web page of (box, message, part); all may be null (the mail admin page).</summary>
    public Func<string?, string?, string?, string>? WebUrl { get; init; }
    public MailDeviceNotify NotifyThisDeviceDefault { get; init; } = MailDeviceNotify.Default(sound: true);
    public Func<bool> SystemNotificationsOff { get; init; } = () => false;
    public ICoreLog? Log { get; init; }
}

/// <summary>Whether this device shows new mail, and with a sound.</summary>
public sealed record MailDeviceNotify(bool Enabled, bool Sound)
{
    public static MailDeviceNotify Default(bool sound) => new(true, sound);
}

/// <summary>Addresses of mail in the admin web.</summary>
public static class MailWebLink
{
    /// <summary><c>{base}/{locale}/mail[/{box}[/{msg}[/{part}]]]</c>.</summary>
    public static string Url(string adminWebBase, string locale, string? box, string? msg, string? part)
    {
        var url = $"{adminWebBase.TrimEnd('/')}/{Uri.EscapeDataString(locale)}/mail";
        foreach (var segment in new[] { box, msg, part })
        {
            if (string.IsNullOrEmpty(segment)) break;
            url += "/" + Uri.EscapeDataString(segment);
        }
        return url;
    }
}
