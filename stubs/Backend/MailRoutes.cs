// Part of the backend stand-in: the venue mail service and the mail server's delivery.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The venue's mail: the owner's mailboxes with their unread counts (a box may carry a
/// password, which its messages need, sent by the app as <c>X-Mail-Password</c>), their messages, reading, marking read and replying. Mail lives in
/// mail.json by owner. Creating a box stands in for the admin web, and <c>/mail/inbound</c> for
/// the mail server that delivers a message to a box's address (and queues its push).</summary>
public static class MailRoutes
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapPost("/mail/boxes", (JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            if ((string?)caller["role"] != "owner") return Results.StatusCode(403);
            var address = ((string?)body["address"])?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(address) || !address.Contains('@')) return Results.BadRequest(new { error = "invalid_address" });
            var id = Guid.NewGuid().ToString("N")[..12];
            var password = (string?)body["password"];
            store.Update("mail", d => Boxes(d, (string)caller["owner"]!)[id] = new JsonObject
            {
                ["address"] = address,
                ["name"] = (string?)body["name"] ?? address,
                ["passwordHash"] = string.IsNullOrEmpty(password) ? null : Hash(id, password),
                ["messages"] = new JsonArray(),
            });
            return Results.Ok(new JsonObject { ["id"] = id });
        });

        app.MapPost("/mail/inbound", (JsonObject body) =>
        {
            var to = ((string?)body["to"])?.Trim().ToLowerInvariant();
            var delivered = store.Update("mail", d =>
            {
                foreach (var (ownerId, owner) in d)
                foreach (var (boxId, box) in owner?["boxes"] as JsonObject ?? [])
                    if ((string?)box?["address"] == to)
                    {
                        var msg = Message((string?)body["from"] ?? "", to!, (string?)body["subject"] ?? "", (string?)body["text"] ?? "", false);
                        box!["messages"]!.AsArray().Add(msg);
                        return (Owner: ownerId, Box: boxId, Msg: msg);
                    }
                return default;
            });
            if (delivered.Msg is not { } m) return Results.NotFound();
            // The owner's people are told by push, in the shape the app's mail section reads.
            PushRoutes.Queue(store, delivered.Owner, null, new JsonObject
            {
                ["type"] = "mail", ["box"] = delivered.Box, ["msg"] = (string?)m["id"], ["from"] = (string?)m["from"], ["subject"] = (string?)m["subject"],
            }, null, null, "mail:" + delivered.Box, false);
            return Results.Ok(new JsonObject { ["id"] = (string?)m["id"] });
        });

        app.MapGet("/mail/boxes", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var list = new JsonArray();
            foreach (var (id, box) in Boxes(store.Doc("mail"), (string)caller["owner"]!))
                list.Add(new JsonObject
                {
                    ["id"] = id,
                    ["address"] = box!["address"]?.DeepClone(),
                    ["name"] = box["name"]?.DeepClone(),
                    ["protected"] = box["passwordHash"] is not null,
                    ["unread"] = box["messages"]!.AsArray().Count(m => m?["read"]?.GetValue<bool>() == false),
                });
            return Results.Ok(list);
        });

        app.MapGet("/mail/boxes/{box}/messages", (string box, HttpRequest r) => WithBox(store, r, box, false, b =>
        {
            var list = new JsonArray();
            foreach (var m in b["messages"]!.AsArray().Reverse())
            {
                var head = m!.DeepClone().AsObject();
                var text = (string?)head["text"] ?? "";
                head.Remove("text");
                head["preview"] = text.Length > 120 ? text[..120] : text;
                list.Add(head);
            }
            return Results.Ok(list);
        }));

        app.MapGet("/mail/boxes/{box}/messages/{id}", (string box, string id, HttpRequest r) => WithBox(store, r, box, false, b =>
            Find(b, id) is { } m ? Results.Ok(m.DeepClone()) : Results.NotFound()));

        app.MapPost("/mail/boxes/{box}/messages/{id}/read", (string box, string id, HttpRequest r) => WithBox(store, r, box, true, b =>
        {
            if (Find(b, id) is not { } m) return Results.NotFound();
            m["read"] = true;
            return Results.NoContent();
        }));

        app.MapPost("/mail/boxes/{box}/messages/{id}/reply", (string box, string id, JsonObject body, HttpRequest r) => WithBox(store, r, box, true, b =>
        {
            if (Find(b, id) is not { } m) return Results.NotFound();
            var text = (string?)body["text"];
            if (string.IsNullOrWhiteSpace(text)) return Results.BadRequest(new { error = "empty_reply" });
            var subject = (string?)m["subject"] ?? "";
            var reply = Message((string)b["address"]!, (string?)m["from"] ?? "",
                subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? subject : "Re: " + subject, text, true);
            reply["inReplyTo"] = id;
            b["messages"]!.AsArray().Add(reply);
            return Results.Ok(reply.DeepClone());
        }));
    }

    private static JsonObject Boxes(JsonObject doc, string owner) =>
        ((doc[owner] ??= new JsonObject())["boxes"] ??= new JsonObject()).AsObject();

    /// <summary>Runs <paramref name="act"/> on the caller's box when the box opens for the request:
    /// 401 without a session, 404 for a box of someone else, 403 when its password is missing or wrong.</summary>
    private static IResult WithBox(Store store, HttpRequest r, string id, bool write, Func<JsonObject, IResult> act)
    {
        if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
        var owner = (string)caller["owner"]!;
        IResult Run(JsonObject d) =>
            Boxes(d, owner)[id] is not JsonObject box ? Results.NotFound()
            : !Opens(id, box, r) ? Results.StatusCode(403)
            : act(box);
        return write ? store.Update("mail", Run) : Run(store.Doc("mail"));
    }

    private static bool Opens(string id, JsonObject box, HttpRequest r) =>
        (string?)box["passwordHash"] is not { } hash || hash == Hash(id, r.Headers["X-Mail-Password"].ToString());

    private static JsonObject? Find(JsonObject box, string id) =>
        box["messages"]!.AsArray().FirstOrDefault(m => (string?)m?["id"] == id) as JsonObject;

    private static JsonObject Message(string from, string to, string subject, string text, bool sent) => new()
    {
        ["id"] = Guid.NewGuid().ToString("N")[..16],
        ["from"] = from,
        ["to"] = to,
        ["subject"] = subject,
        ["text"] = text,
        ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        ["read"] = sent,
        ["sent"] = sent,
    };

    private static string Hash(string id, string password) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id + ":" + password)));
}
