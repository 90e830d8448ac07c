// Part of the backend stand-in: the account service as the admin app reads it (person, company,
// plan, balance, support code).
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The account as the admin app reads it: the person from users.json, the company from
/// companies.json, the plan and content settings from accounts.json (free plan until paid). The
/// payment stand-in never takes money: its checkout page answers "unpaid". Also the owner's support code.</summary>
public static class AdminAccountRoutes
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/account", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            var company = store.Doc("companies")[owner] as JsonObject;
            var settings = store.Doc("accounts")[owner] as JsonObject;
            return Results.Ok(new JsonObject
            {
                ["name"] = (string?)caller["name"],
                ["email"] = (string?)caller["email"],
                ["role"] = (string?)caller["role"],
                ["companyName"] = company?["name"]?.DeepClone(),
                ["businessType"] = company?["businessType"]?.DeepClone(),
                ["currentPlan"] = (string?)settings?["plan"] ?? "free",
                ["enabledLanguages"] = settings?["languages"]?.DeepClone()
                    ?? new JsonArray(((string?)company?["language"] ?? "en")),
                ["defaultCurrency"] = settings?["currency"]?.DeepClone(),
                ["defaultCountry"] = settings?["country"]?.DeepClone(),
                ["dishesAreProducts"] = (string?)company?["businessType"] == "shop",
                ["balance"] = settings?["balance"]?.DeepClone() ?? new JsonObject(),
                ["plans"] = new JsonArray(store.Doc("plans").Select(p => (JsonNode)new JsonObject
                {
                    ["id"] = (string?)p.Value?["code"] ?? p.Key,
                    ["name"] = (string?)p.Value?["name"] ?? p.Key,
                    ["price"] = (decimal?)p.Value?["price"] ?? 0,
                    ["currency"] = (string?)p.Value?["currency"] ?? "",
                    ["features"] = p.Value?["features"]?.DeepClone() ?? new JsonArray(),
                }).ToArray()),
            });
        });

        app.MapPost("/account/subscription-url", (JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is null) return Results.StatusCode(401);
            var plan = Uri.EscapeDataString((string?)body["planId"] ?? "topup");
            return Results.Ok(new JsonObject { ["url"] = $"{Store.BaseOf(r)}/billing/checkout?plan={plan}" });
        });

        app.MapGet("/billing/checkout", () =>
            Results.Content("<!doctype html><title>Payment</title><p>Payments are not taken here: unpaid.</p>", "text/html"));

        // The owner's support code, which the web admin takes to open the owner's pages; the same
        // code for the same owner (signed with the stand-in's secret).
        app.MapGet("/admin/account/support-code", (HttpRequest r) =>
            Tokens.Caller(store, r) is { } caller
                ? Results.Ok(new JsonObject { ["code"] = store.Sign("support:" + (string)caller["owner"]!)[..8].ToUpperInvariant() })
                : Results.StatusCode(401));
    }
}
