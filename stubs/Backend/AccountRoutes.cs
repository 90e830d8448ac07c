// Part of the backend stand-in: the account service's sign-up options, company bootstrap and
// deletion request.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>Account functions the sign-up, company check and deletion flows call: sign-up options
/// (free plan limits), the owner's company bootstrap, and the account deletion request.</summary>
public static class AccountRoutes
{
    private static readonly TimeSpan DeletionGrace = TimeSpan.FromDays(14);

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/account/signup-options", () =>
            Results.Ok(new JsonObject { ["freePlan"] = Plans(store)["free"]!.DeepClone() }));

        app.MapGet("/account/bootstrap", (HttpRequest r) =>
            Tokens.Caller(store, r) is { } caller ? Results.Ok(Reply(store, caller)) : Results.StatusCode(401));

        app.MapPost("/account/bootstrap", (JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            if ((string?)caller["role"] != "owner") return Results.StatusCode(403);
            var name = ((string?)body["companyName"])?.Trim();
            if (string.IsNullOrEmpty(name)) return Results.BadRequest(new { error = "company_name_required" });
            var owner = (string)caller["owner"]!;
            store.Update("companies", d => d[owner] ??= new JsonObject
            {
                ["name"] = name,
                ["businessType"] = (string?)body["businessType"] ?? "restaurant",
                ["language"] = (string?)body["language"],
                ["channel"] = (string?)body["channel"],
                ["app"] = (string?)body["app"],
                ["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
            return Results.Ok(Reply(store, caller));
        });

        app.MapGet("/account/deletion", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            return store.Doc("deletions")[(string)caller["owner"]!] is JsonObject d ? Results.Ok(d) : Results.NotFound();
        });

        app.MapPost("/account/deletion", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            if ((string?)caller["role"] != "owner") return Results.StatusCode(403);
            var now = DateTimeOffset.UtcNow;
            var owner = (string)caller["owner"]!;
            var d = store.Update("deletions", d => (d[owner] ??= new JsonObject
            {
                ["kind"] = "scheduled",
                ["requestedAt"] = now.ToUnixTimeMilliseconds(),
                ["deleteAfter"] = (now + DeletionGrace).ToUnixTimeMilliseconds(),
            }).DeepClone());
            return Results.Ok(d);
        });

        app.MapDelete("/account/deletion", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            return store.Update("deletions", d => d.Remove(owner)) ? Results.NoContent() : Results.NotFound();
        });
    }

    /// <summary>The plan table, kept in plans.json; the free plan is seeded on first use.</summary>
    internal static JsonObject Plans(Store store) => store.Update("plans", d =>
    {
        d["free"] ??= new JsonObject
        {
            ["code"] = "free",
            ["limits"] = new JsonObject { ["locations"] = 1, ["dishes"] = 50, ["staff"] = 2, ["devices"] = 1 },
        };
        return d.DeepClone().AsObject();
    });

    /// <summary>The owner's plan (accounts.json; free until paid).</summary>
    internal static string PlanOf(Store store, string owner) => (string?)store.Doc("accounts")[owner]?["plan"] ?? "free";

    /// <summary>The owner's plan's limit of a kind (staff, locations…); null when the plan sets none.</summary>
    internal static int? Limit(Store store, string owner, string kind) => (int?)Plans(store)[PlanOf(store, owner)]?["limits"]?[kind];

    /// <summary>Where the caller's owner account stands: no company yet, or completed with it.</summary>
    private static JsonObject Reply(Store store, JsonObject caller)
    {
        var owner = (string)caller["owner"]!;
        if (store.Doc("companies")[owner] is not JsonObject company)
            return new JsonObject { ["step"] = "no_company" };
        return new JsonObject
        {
            ["step"] = "completed",
            ["ownerId"] = owner,
            ["companyName"] = company["name"]?.DeepClone(),
            ["businessType"] = company["businessType"]?.DeepClone(),
        };
    }
}
