namespace Garvora.Mail.UI.Core;

/// <summary>A new message announced by push: its box and message, and who sent it about what.</summary>
public sealed record MailPushEvent(string Box, string? Message, string? From, string? Subject);

/// <summary>Where a mail notification leads: a box, and a message in it when known.</summary>
public sealed record MailPushTarget(string Box, string? Message);

/// <summary>The notification the mail section asks for: launch data, texts, and the key that folds
/// repeats of the same box into one.</summary>
public sealed record MailToast(IReadOnlyDictionary<string, string> LaunchData, string? Title, string? Body, string? CollapseKey);

/// <summary>
/// The mail push payload: <c>type=mail</c> with <c>box</c>, <c>msg</c>, <c>from</c>, <c>subject</c>.
/// The launch data a notification carries back keeps only the type, box and message.
/// </summary>
public static class MailPushModel
{
    public const string Type = "mail";

    /// <summary>The push as a mail event; null when it is not mail or names no box.</summary>
    public static MailPushEvent? Parse(IReadOnlyDictionary<string, string> data) =>
        TargetOf(data) is { } t
            ? new MailPushEvent(t.Box, t.Message, Value(data, "from"), Value(data, "subject"))
            : null;

    public static IReadOnlyDictionary<string, string> LaunchData(MailPushEvent e)
    {
        var data = new Dictionary<string, string> { ["type"] = Type, ["box"] = e.Box };
        if (e.Message is { } msg) data["msg"] = msg;
        return data;
    }

    /// <summary>One notification per box: a newer message replaces the older one.</summary>
    public static string CollapseKey(MailPushEvent e) => "mail:" + e.Box;

    /// <summary>Where a clicked mail notification (or a push) leads; null for anything else.</summary>
    public static MailPushTarget? TargetOf(IReadOnlyDictionary<string, string> data) =>
        Value(data, "type") == Type && Value(data, "box") is { } box
            ? new MailPushTarget(box, Value(data, "msg"))
            : null;

    private static string? Value(IReadOnlyDictionary<string, string> data, string key) =>
        data.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
}
