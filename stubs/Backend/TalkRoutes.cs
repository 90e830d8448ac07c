// Part of the backend stand-in: the consultant's knowledge-base service.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The consultant's knowledge base: it answers from the owner's own stored data (the
/// JSON objects under users/{owner}/ in the data bucket, e.g. menu and orders) by simple
/// retrieval: every named record is scored by the question's words, and the best ones make the
/// answer. Asking needs a paid plan (accounts.json). Collections are the top folders. No speech
/// recognition or synthesis here: a recorded clip is refused (the app then says it could not
/// recognise speech) and answers carry no audio.</summary>
public static class TalkRoutes
{
    private const int TopRecords = 3;

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/talk/collections", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var groups = Records(store, r, (string)caller["owner"]!, null).GroupBy(x => CollectionOf(x.Source));
            return Results.Ok(new JsonObject
            {
                ["collections"] = new JsonArray([.. groups.Select(g => (JsonNode)new JsonObject { ["id"] = g.Key, ["name"] = g.Key, ["count"] = g.Count() })]),
            });
        });

        app.MapPost("/talk/ask", (JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            // The assistant is not in the free plan: refused as the subscription's refusal.
            if (AccountRoutes.PlanOf(store, (string)caller["owner"]!) == "free")
                return Results.Json(new { error = "subscription" }, statusCode: 403);
            var question = ((string?)body["question"])?.Trim();
            if (string.IsNullOrEmpty(question))
                return Results.Json(new { error = body["clip"] is null ? "empty" : "stt" }, statusCode: 422);
            var terms = Terms(question);
            var best = Records(store, r, (string)caller["owner"]!, (string?)body["collection"])
                .Select(x => (x.Source, x.Text, Score: terms.Count(t => x.Words.Any(w => w.StartsWith(t, StringComparison.Ordinal)))))
                .Where(x => x.Score > 0).OrderByDescending(x => x.Score).Take(TopRecords).ToList();
            return Results.Ok(new JsonObject
            {
                ["question"] = question,
                ["found"] = best.Count > 0,
                ["answer"] = best.Count > 0 ? string.Join("\n", best.Select(b => "- " + b.Text)) : "",
                ["sources"] = new JsonArray([.. best.Select(b => (JsonNode)b.Source).DistinctBy(s => s.ToString())]),
            });
        });
    }

    private sealed record Record(string Source, string Text, string[] Words);

    /// <summary>Stems of the question's words: lower case, at least three letters, cut to five so
    /// word endings don't matter.</summary>
    private static string[] Terms(string text) =>
        [.. Words(text).Where(w => w.Length >= 3 && !Stop.Contains(w)).Select(w => w.Length > 5 ? w[..5] : w).Distinct()];

    private static readonly HashSet<string> Stop = ["what", "which", "how", "the", "and", "for", "with", "have", "does", "many", "much", "our", "are", "who", "when", "где", "какой", "какая", "какие", "сколько", "что", "как", "это", "есть", "нас", "для"];

    private static IEnumerable<string> Words(string text) => Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value);

    /// <summary>Every JSON object with a name or title in the owner's stored documents, as one
    /// line of its plain fields.</summary>
    private static IEnumerable<Record> Records(Store store, HttpRequest r, string owner, string? collection)
    {
        var bucket = (string?)AuthRoutes.Brand(store, r)["dataBucket"];
        var root = Path.Combine(store.Dir, "objects", bucket ?? "", "users", owner);
        if (!Directory.Exists(root)) yield break;
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order())
        {
            if (file.EndsWith(".type", StringComparison.Ordinal)) continue;
            var source = Path.GetRelativePath(root, file).Replace('\\', '/');
            if (!string.IsNullOrEmpty(collection) && CollectionOf(source) != collection) continue;
            JsonNode? doc;
            try { doc = JsonNode.Parse(File.ReadAllText(file)); }
            catch (Exception ex) when (ex is JsonException or IOException or System.Text.DecoderFallbackException) { continue; }
            foreach (var o in Objects(doc))
            {
                // Plain fields, and small maps of plain values (a name in several languages).
                var fields = o.Where(p => p.Value is JsonValue || p.Value is JsonObject m && m.All(v => v.Value is JsonValue))
                    .Select(p => $"{p.Key}: {(p.Value is JsonObject m ? string.Join(" / ", m.Select(v => v.Value)) : p.Value)}").ToList();
                if ((o["name"] ?? o["title"]) is null) continue;
                var text = string.Join("; ", fields);
                yield return new Record(source, text, [.. Words(text)]);
            }
        }
    }

    /// <summary>The top folder of a source, or a top file's name up to its first dot
    /// ("orders.user.json" is in "orders").</summary>
    private static string CollectionOf(string source) => source.Split('/')[0].Split('.')[0];

    private static IEnumerable<JsonObject> Objects(JsonNode? n) => n switch
    {
        JsonObject o => [o, .. o.SelectMany(p => Objects(p.Value))],
        JsonArray a => a.SelectMany(Objects),
        _ => [],
    };
}
