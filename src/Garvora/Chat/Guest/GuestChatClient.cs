/*
 * Calls the guest chat endpoints under the brand's API base to list conversations, read and post
 * messages, and patch a conversation. Every public call goes through the private SendAsync. It
 * takes the current id token and brand from the SessionManager, sends JSON with a bearer header
 * over the session's HttpClient, reports a 401 to the session and throws on any non-success
 * status. Replies are read as JSON objects and mapped to records by Conversation and Message,
 * which fill missing fields with defaults instead of failing.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Session;

namespace Garvora.Chat.Guest;

/// <summary>
/// Mapped from the server's "status" string; any value other than "pending" or "resolved",
/// including a missing one, reads as Open.
/// </summary>
public enum GuestConversationStatus
{
    Open,
    Pending,
    Resolved,
}

/// <summary>
/// Mapped from "author"; anything other than "staff" or "bot" reads as Guest.
/// </summary>
public enum GuestAuthor
{
    Guest,
    Staff,
    Bot,
}

/// <summary>A conversation with a guest, as the list shows it.</summary>
public sealed record GuestConversation(string Id, string? Visitor, string Channel, GuestConversationStatus Status,
    string? AssigneeSub, string? AssigneeName, DateTimeOffset? SnoozedUntil, string? LastText, DateTimeOffset? LastAt);

/// <summary>One message; a note is internal (the guest does not see it).</summary>
public sealed record GuestMessage(string Id, GuestAuthor Author, string? Name, string Text, bool Note, DateTimeOffset At);

/// <summary>The guest chat service at the brand's API base, called with the person's id token.</summary>
public sealed class GuestChatClient(SessionManager sessions)
{
    public async Task<IReadOnlyList<GuestConversation>> ConversationsAsync(CancellationToken ct = default)
    {
        var reply = await SendAsync(HttpMethod.Get, "/guest-chat/conversations", null, ct);
        // A missing or non-array "conversations" gives an empty list, and entries that are not
        // objects are skipped by OfType.
        return (reply["conversations"] as JsonArray ?? []).OfType<JsonObject>().Select(Conversation).ToList();
    }

    public async Task<IReadOnlyList<GuestMessage>> MessagesAsync(string conversationId, CancellationToken ct = default)
    {
        // The id is escaped so a '/' or '?' inside it stays within one path segment.
        var reply = await SendAsync(HttpMethod.Get, $"/guest-chat/conversations/{Uri.EscapeDataString(conversationId)}/messages", null, ct);
        return (reply["messages"] as JsonArray ?? []).OfType<JsonObject>().Select(Message).ToList();
    }

    public async Task<GuestMessage> SendAsync(string conversationId, string text, bool note, CancellationToken ct = default) =>
        Message(await SendAsync(HttpMethod.Post, $"/guest-chat/conversations/{Uri.EscapeDataString(conversationId)}/messages",
            new JsonObject { ["text"] = text, ["note"] = note }, ct));

    /// <summary>Changes the fields given ("status", "assignee", "snoozedUntil"); the conversation as it is now.</summary>
    public async Task<GuestConversation> UpdateAsync(string conversationId, JsonObject change, CancellationToken ct = default) =>
        Conversation(await SendAsync(HttpMethod.Patch, $"/guest-chat/conversations/{Uri.EscapeDataString(conversationId)}", change, ct));

    private async Task<JsonObject> SendAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct)
    {
        // Without a token it throws before any request, as an HttpRequestException carrying
        // Unauthorized, so callers handling HTTP failures cover this case too.
        var token = await sessions.CurrentIdTokenAsync(ct) ?? throw new HttpRequestException("guest chat: not signed in", null, HttpStatusCode.Unauthorized);
        var brand = await sessions.BrandAsync(ct);
        using var request = new HttpRequestMessage(method, brand.ApiBase.TrimEnd('/') + path);
        request.Headers.Authorization = new("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var r = await sessions.Http.SendAsync(request, ct);
        // ReportRefused runs before EnsureSuccessStatusCode, so the session hears of a 401 even
        // though this call then throws.
        if (r.StatusCode is HttpStatusCode.Unauthorized) sessions.ReportRefused();
        r.EnsureSuccessStatusCode();
        // A JSON null body becomes an empty object, which the mappers turn into default-filled
        // records.
        return await r.Content.ReadFromJsonAsync<JsonObject>(ct) ?? [];
    }

    /// <summary>
    /// Numbers are Unix milliseconds; an absent or null node gives null. For example, 0 maps to
    /// 1970-01-01T00:00Z.
    /// </summary>
    private static DateTimeOffset? Time(JsonNode? ms) => (long?)ms is { } v ? DateTimeOffset.FromUnixTimeMilliseconds(v) : null;

    /// <summary>
    /// Missing id becomes "", missing channel becomes "widget", and timestamps stay null when
    /// absent.
    /// </summary>
    private static GuestConversation Conversation(JsonObject o) => new(
        (string?)o["id"] ?? "", (string?)o["visitor"], (string?)o["channel"] ?? "widget",
        (string?)o["status"] switch { "pending" => GuestConversationStatus.Pending, "resolved" => GuestConversationStatus.Resolved, _ => GuestConversationStatus.Open },
        (string?)o["assignee"], (string?)o["assigneeName"], Time(o["snoozedUntil"]), (string?)o["lastText"], Time(o["lastAt"]));

    /// <summary>
    /// A missing time falls back to UnixEpoch so every message has an At, and a missing note flag
    /// means a message the guest can see.
    /// </summary>
    private static GuestMessage Message(JsonObject o) => new(
        (string?)o["id"] ?? "",
        (string?)o["author"] switch { "staff" => GuestAuthor.Staff, "bot" => GuestAuthor.Bot, _ => GuestAuthor.Guest },
        (string?)o["name"], (string?)o["text"] ?? "", (bool?)o["note"] ?? false, Time(o["at"]) ?? DateTimeOffset.UnixEpoch);
}
