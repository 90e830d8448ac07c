namespace BrareTec.Notify;

/// <summary>A notification ready to post: the payload a click sends back, its texts, the key that
/// replaces an earlier one and the key of the event itself.</summary>
public sealed record ToastNotice(IReadOnlyDictionary<string, string> LaunchData, string Title, string Body,
    string CollapseKey, string DedupKey);

/// <summary>
/// A phone-line alert ("line_alert": "lineId", "title", "body", "link" to the admin web). Its
/// texts come with it; a click opens the link's admin path on the web.
/// </summary>
public sealed record LineAlertNotice(IReadOnlyDictionary<string, string> LaunchData, string Title, string Body, string CollapseKey);

public static class LineAlertPush
{
    public static bool Matches(IReadOnlyDictionary<string, string> data) => data.GetValueOrDefault("type") == "line_alert";

    public static LineAlertNotice? Present(IReadOnlyDictionary<string, string> data)
    {
        if (!Matches(data) || data.GetValueOrDefault("title") is not { Length: > 0 } title) return null;
        var launch = new Dictionary<string, string>(StringComparer.Ordinal) { ["type"] = "line_alert", ["link"] = SafeAdminPath(data.GetValueOrDefault("link")) };
        var line = data.GetValueOrDefault("lineId") ?? launch["link"];
        return new LineAlertNotice(launch, title, data.GetValueOrDefault("body") ?? "", "line-alert:" + line);
    }

    /// <summary>The link when it is a path on the admin web ("/…"), else the root "/".</summary>
    public static string SafeAdminPath(string? link) => IsAdminPath(link) ? link! : "/";

    /// <summary>The admin web page of a path, in the locale; null without an admin web or for an unsafe path.</summary>
    public static string? WebUrl(string adminWebBase, string locale, string path) =>
        string.IsNullOrWhiteSpace(adminWebBase) || !IsAdminPath(path) ? null
            : $"{adminWebBase.TrimEnd('/')}/{Uri.EscapeDataString(locale)}{path}";

    /// <summary>A rooted path of this site: no scheme, host ("//") or backslash.</summary>
    internal static bool IsAdminPath(string? link) =>
        link is { Length: > 0 } l && l[0] == '/' && !l.StartsWith("//", StringComparison.Ordinal)
        && !l.Contains('\\') && !l.Split('?')[0].Contains(':') && !l.Any(char.IsControl);
}

/// <summary>A guest wrote in the guest chat ("guest_chat": "conversationId", "messageId", "visitor", "text").</summary>
public static class GuestChatPush
{
    public static bool Matches(IReadOnlyDictionary<string, string> data) =>
        data.GetValueOrDefault("type") == "guest_chat" && data.GetValueOrDefault("conversationId") is { Length: > 0 };

    public static string ConversationOf(IReadOnlyDictionary<string, string> data) => data.GetValueOrDefault("conversationId") ?? "";

    public static ToastNotice? Present(IReadOnlyDictionary<string, string> data, string title)
    {
        if (!Matches(data)) return null;
        var conversation = ConversationOf(data);
        var text = data.GetValueOrDefault("text") ?? data.GetValueOrDefault("body") ?? "";
        var body = data.GetValueOrDefault("visitor") is { Length: > 0 } visitor ? $"{visitor}: {text}" : text;
        var launch = new Dictionary<string, string>(StringComparer.Ordinal) { ["type"] = "guest_chat", ["conversationId"] = conversation };
        return new ToastNotice(launch, title, body, "guest-chat:" + conversation,
            "guest-chat:" + (data.GetValueOrDefault("messageId") ?? conversation + ":" + text));
    }
}

/// <summary>A class seat changed ("class_seat:…": "sessionId", "seatId", "locationId", "body").</summary>
public static class ClassSeatPush
{
    public static ToastNotice? Present(IReadOnlyDictionary<string, string> data, string title)
    {
        if (Enrollments.ClassEnrollments.Target(data) is not { } target) return null;
        var launch = new Dictionary<string, string>(StringComparer.Ordinal) { ["type"] = data["type"], ["sessionId"] = target.SessionId };
        if (target.SeatId is { } seat) launch["seatId"] = seat;
        if (target.LocationId is { } location) launch["locationId"] = location;
        var key = $"class-seat:{target.SessionId}:{target.SeatId}";
        return new ToastNotice(launch, title, data.GetValueOrDefault("body") ?? data.GetValueOrDefault("className") ?? "",
            key, $"{data["type"]}|{key}");
    }
}
