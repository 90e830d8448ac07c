// Part of the backend stand-in: the guest chat service (staff inbox and the website widget).
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>
/// The guest chat: conversations of an owner's guests with their messages, kept in
/// guest-chat.json. Staff list, read, reply (or leave internal notes), take, resolve, set pending
/// and snooze; a guest writes through the website widget route, which reopens the conversation
/// and queues a push event for the owner's people.
/// </summary>
public static class GuestChatRoutes
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/guest-chat/conversations", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var list = new JsonArray();
            foreach (var c in Conversations(store.Doc("guest-chat"), (string)caller["owner"]!).Select(p => p.Value).OfType<JsonObject>())
                list.Add(Summary(c));
            return Results.Ok(new JsonObject { ["conversations"] = list });
        });

        app.MapGet("/guest-chat/conversations/{id}/messages", (string id, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            return Conversations(store.Doc("guest-chat"), (string)caller["owner"]!)[id] is JsonObject c
                ? Results.Ok(new JsonObject { ["messages"] = c["messages"]?.DeepClone() ?? new JsonArray() })
                : Results.NotFound();
        });

        app.MapPost("/guest-chat/conversations/{id}/messages", (string id, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var text = ((string?)body["text"])?.Trim();
            if (string.IsNullOrEmpty(text)) return Results.BadRequest(new { error = "text_required" });
            var note = (bool?)body["note"] ?? false;
            return store.Update("guest-chat", d =>
            {
                if (Conversations(d, (string)caller["owner"]!)[id] is not JsonObject c) return Results.NotFound();
                var message = Message("staff", (string?)caller["name"], (string?)caller["sub"], text, note);
                ((JsonArray)c["messages"]!).Add(message);
                if (!note) { c["lastText"] = text; c["lastAt"] = message["at"]?.DeepClone(); }
                return Results.Ok(message.DeepClone());
            });
        });

        // Fields given are changed: status (open, pending, resolved), assignee (the caller's own sub
        // to take it, null to release it), snoozedUntil (epoch ms or null).
        app.MapMethods("/guest-chat/conversations/{id}", ["PATCH"], (string id, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var status = (string?)body["status"];
            if (status is not (null or "open" or "pending" or "resolved")) return Results.BadRequest(new { error = "bad_status" });
            if (body.ContainsKey("assignee") && (string?)body["assignee"] is { } who && who != (string?)caller["sub"])
                return Results.BadRequest(new { error = "bad_assignee" });
            return store.Update("guest-chat", d =>
            {
                if (Conversations(d, (string)caller["owner"]!)[id] is not JsonObject c) return Results.NotFound();
                if (status is not null) c["status"] = status;
                if (status == "resolved") c["snoozedUntil"] = null;
                if (body.ContainsKey("assignee"))
                {
                    var taken = (string?)body["assignee"] is not null;
                    c["assignee"] = taken ? (string?)caller["sub"] : null;
                    c["assigneeName"] = taken ? (string?)caller["name"] : null;
                }
                if (body.ContainsKey("snoozedUntil")) c["snoozedUntil"] = (long?)body["snoozedUntil"];
                return Results.Ok(Summary(c));
            });
        });

        // The website widget: a guest's message, to a new conversation or one already open.
        app.MapPost("/guest-chat/widget/{owner}/messages", (string owner, JsonObject body) =>
        {
            var text = ((string?)body["text"])?.Trim();
            if (string.IsNullOrEmpty(text)) return Results.BadRequest(new { error = "text_required" });
            if (!store.Doc("users").Select(p => p.Value).OfType<JsonObject>().Any(u => (string?)u["owner"] == owner && u["deleted"] is null))
                return Results.NotFound();
            var visitor = (string?)body["visitor"];
            var (conversationId, message) = store.Update("guest-chat", d =>
            {
                var all = Conversations(d, owner);
                var id = (string?)body["conversationId"];
                if (id is null || all[id] is not JsonObject c)
                {
                    id = Guid.NewGuid().ToString("N");
                    c = new JsonObject
                    {
                        ["id"] = id, ["visitor"] = visitor, ["channel"] = (string?)body["channel"] ?? "widget",
                        ["status"] = "open", ["assignee"] = null, ["assigneeName"] = null, ["snoozedUntil"] = null,
                        ["messages"] = new JsonArray(),
                    };
                    all[id] = c;
                }
                var m = Message("guest", visitor ?? (string?)c["visitor"], null, text, false);
                ((JsonArray)c["messages"]!).Add(m);
                c["status"] = "open";
                c["snoozedUntil"] = null;
                c["lastText"] = text;
                c["lastAt"] = m["at"]?.DeepClone();
                return (id, m);
            });
            PushRoutes.Queue(store, owner, null, new JsonObject
            {
                ["type"] = "guest_chat", ["conversationId"] = conversationId, ["messageId"] = (string?)message["id"],
                ["visitor"] = visitor, ["text"] = text,
            }, null, null, "guest-chat:" + conversationId, true);
            return Results.Ok(new JsonObject { ["conversationId"] = conversationId, ["messageId"] = (string?)message["id"] });
        });
    }

    private static JsonObject Conversations(JsonObject doc, string owner)
    {
        if (doc[owner] is not JsonObject mine) doc[owner] = mine = [];
        return mine;
    }

    private static JsonObject Message(string author, string? name, string? sub, string text, bool note) => new()
    {
        ["id"] = Guid.NewGuid().ToString("N"), ["author"] = author, ["name"] = name, ["sub"] = sub,
        ["text"] = text, ["note"] = note, ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    };

    private static JsonObject Summary(JsonObject c)
    {
        var s = (JsonObject)c.DeepClone();
        s.Remove("messages");
        return s;
    }
}
