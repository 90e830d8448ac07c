// Part of the backend stand-in: the shift-tasks function.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The shift-tasks function: each location's board (tasks and tags, in shift-tasks.json
/// under "{owner}/{location}"). A new task records its author; a done task its completion time;
/// saving the tags drops deleted tag ids from the tasks.</summary>
public static class ShiftTasksRoutes
{
    private static readonly string[] Statuses = ["open", "doing", "done"];

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/shift-tasks/{loc}", (string loc, HttpRequest r) =>
            Tokens.Caller(store, r) is not { } caller ? Results.StatusCode(401)
            : Results.Ok(store.Update("shift-tasks", d => Board(d, caller, loc).DeepClone())));

        app.MapPost("/shift-tasks/{loc}", (string loc, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            if (((string?)body["title"])?.Trim() is not { Length: > 0 }) return Results.BadRequest(new { error = "title_required" });
            var task = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N")[..12], ["status"] = "open", ["priority"] = "normal", ["note"] = "",
                ["noteFormat"] = "plain", ["dueDate"] = "", ["tags"] = new JsonArray(),
                ["createdBy"] = new JsonObject { ["sub"] = (string?)caller["sub"], ["name"] = (string?)caller["name"] },
                ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"),
            };
            return Apply(task, body) ?? Results.Ok(store.Update("shift-tasks", d =>
            {
                ((JsonArray)Board(d, caller, loc)["tasks"]!).Add(task);
                return task.DeepClone();
            }));
        });

        app.MapPatch("/shift-tasks/{loc}/{id}", (string loc, string id, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            return store.Update("shift-tasks", d =>
                ((JsonArray)Board(d, caller, loc)["tasks"]!).OfType<JsonObject>().FirstOrDefault(t => (string?)t["id"] == id) is not { } task
                    ? Results.NotFound(new { error = "not_found" })
                    : Patch(task, body));
        });

        app.MapDelete("/shift-tasks/{loc}/{id}", (string loc, string id, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            return store.Update("shift-tasks", d =>
            {
                var tasks = (JsonArray)Board(d, caller, loc)["tasks"]!;
                return tasks.OfType<JsonObject>().FirstOrDefault(t => (string?)t["id"] == id) is { } task && tasks.Remove(task)
                    ? Results.NoContent() : Results.NotFound(new { error = "not_found" });
            });
        });

        app.MapPut("/shift-tasks/{loc}/tags", (string loc, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            if (body["tags"] is not JsonArray tags || tags.Any(t => ((string?)t?["id"]) is not { Length: > 0 }))
                return Results.BadRequest(new { error = "invalid_tags" });
            return Results.Ok(store.Update("shift-tasks", d =>
            {
                var board = Board(d, caller, loc);
                board["tags"] = tags.DeepClone();
                var ids = tags.Select(t => (string?)t!["id"]).ToHashSet();
                foreach (var task in ((JsonArray)board["tasks"]!).OfType<JsonObject>())
                    task["tags"] = new JsonArray([.. ((JsonArray?)task["tags"] ?? []).Where(t => ids.Contains((string?)t)).Select(t => t!.DeepClone())]);
                return new JsonObject { ["tags"] = tags.DeepClone() };
            }));
        });
    }

    private static JsonObject Board(JsonObject doc, JsonObject caller, string loc)
    {
        var key = (string)caller["owner"]! + "/" + loc;
        if (doc[key] is not JsonObject board) doc[key] = board = new JsonObject { ["tasks"] = new JsonArray(), ["tags"] = new JsonArray() };
        return board;
    }

    /// <summary>The sent fields, all or none: a refused value leaves the task as it was.</summary>
    private static IResult Patch(JsonObject task, JsonObject body)
    {
        var copy = (JsonObject)task.DeepClone();
        if (Apply(copy, body) is { } refused) return refused;
        foreach (var (key, value) in copy.ToList()) task[key] = value?.DeepClone();
        return Results.Ok(copy);
    }

    /// <summary>Writes the sent fields into the task; an invalid value is refused (the reply).</summary>
    private static IResult? Apply(JsonObject task, JsonObject body)
    {
        if (body["status"] is JsonValue s)
        {
            var status = (string?)s;
            if (!Statuses.Contains(status)) return Results.BadRequest(new { error = "invalid_status" });
            task["status"] = status;
            task["completedAt"] = status == "done" ? DateTimeOffset.UtcNow.ToString("O") : null;
        }
        if (body["title"] is JsonValue title)
        {
            if (((string?)title)?.Trim() is not { Length: > 0 }) return Results.BadRequest(new { error = "title_required" });
            task["title"] = (string?)title;
        }
        if (body["priority"] is JsonValue p)
        {
            if ((string?)p is not ("normal" or "high")) return Results.BadRequest(new { error = "invalid_priority" });
            task["priority"] = (string?)p;
        }
        if (body["dueDate"] is JsonValue due)
        {
            var text = (string?)due ?? "";
            if (text.Length > 0 && !DateOnly.TryParseExact(text, "yyyy-MM-dd", out _)) return Results.BadRequest(new { error = "invalid_due_date" });
            task["dueDate"] = text;
        }
        if (body["note"] is JsonValue note) task["note"] = (string?)note ?? "";
        if (body["tags"] is JsonArray tags) task["tags"] = tags.DeepClone();
        task["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
        return null;
    }
}
