// Part of the backend stand-in: the staff function.
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The staff function: the owner's employees (staff.json, keyed by sub, with their owner),
/// created with or without a sign-in (users.json), blocked, removed. No mail service is reached,
/// so an invitation is always manual: it sets and returns a temporary password.</summary>
public static class StaffRoutes
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/staff", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            var list = new JsonArray(store.Doc("staff").Select(kv => kv.Value).OfType<JsonObject>()
                .Where(e => (string?)e["owner"] == owner).Select(e => (JsonNode)e.DeepClone()).ToArray());
            return Results.Ok(new JsonObject { ["employees"] = list, ["roles"] = store.Doc("staff-roles")[owner]?.DeepClone() ?? new JsonArray() });
        });

        app.MapPost("/staff", (JsonObject body, HttpRequest r) =>
        {
            if (OwnerOf(store, r) is not { } caller) return Error(403, "owner_only");
            var owner = (string)caller["owner"]!;
            var email = ((string?)body["email"])?.Trim().ToLowerInvariant() ?? "";
            var hasLogin = (bool?)body["hasLogin"] ?? false;
            var attach = (bool?)body["attachExisting"] ?? false;
            var password = (string?)body["password"] ?? "";
            if ((hasLogin || email.Length > 0) && !MailAddress.TryCreate(email, out _)) return Error(400, "invalid_email");
            if (email.Length > 0 && store.Doc("staff").Select(kv => kv.Value).OfType<JsonObject>()
                    .Any(e => (string?)e["owner"] == owner && (string?)e["email"] == email))
                return Error(409, "email_already_employee");
            if (AccountRoutes.Limit(store, owner, "staff") is { } limit &&
                store.Doc("staff").Select(kv => kv.Value).OfType<JsonObject>().Count(e => (string?)e["owner"] == owner) >= limit)
                return Error(403, "limit");
            string? fail = null;
            var sub = Guid.NewGuid().ToString("N");
            if (hasLogin)
                fail = store.Update("users", users =>
                {
                    if (users[email] is JsonObject u && u["deleted"] is null)
                    {
                        if ((string?)u["sub"] == (string?)caller["sub"]) return "cannot_add_self";
                        if ((string?)u["owner"] == owner) return "email_already_employee";
                        if (!attach) return "email_registered";
                        u["owner"] = owner;
                        u["role"] = (string?)body["role"] ?? "waiter";
                        sub = (string)u["sub"]!;
                        return null;
                    }
                    if (password.Length < 8) return "weak_password";
                    var salt = RandomNumberGenerator.GetBytes(16);
                    users[email] = new JsonObject
                    {
                        ["sub"] = sub, ["owner"] = owner, ["email"] = email, ["role"] = (string?)body["role"] ?? "waiter",
                        ["name"] = (string?)body["name"] ?? email.Split('@')[0],
                        ["salt"] = Convert.ToBase64String(salt), ["hash"] = AuthRoutes.Hash(password, salt),
                    };
                    return null;
                });
            if (fail is not null)
                return Results.Json(new JsonObject { ["error"] = fail, ["attachable"] = fail == "email_registered" }, statusCode: 409);
            var employee = new JsonObject
            {
                ["sub"] = sub, ["owner"] = owner, ["name"] = ((string?)body["name"])?.Trim() ?? "",
                ["email"] = email.Length > 0 ? email : null, ["role"] = (string?)body["role"] ?? "waiter",
                ["active"] = true, ["loginEnabled"] = hasLogin, ["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            store.Update("staff", d => d[sub] = employee.DeepClone());
            return Results.Ok(new JsonObject { ["employee"] = employee });
        });

        app.MapPost("/staff/{sub}/invite", (string sub, HttpRequest r) =>
        {
            if (OwnerOf(store, r) is not { } caller) return Error(403, "owner_only");
            if (Employee(store, caller, sub) is not { } e) return Error(404, "not_found");
            if ((bool?)e["loginEnabled"] != true || (string?)e["email"] is not { } email) return Error(400, "no_login");
            var temp = Store.Base64Url(RandomNumberGenerator.GetBytes(9));
            store.Update("users", users =>
            {
                if (users[email] is not JsonObject u) return false;
                var salt = RandomNumberGenerator.GetBytes(16);
                u["salt"] = Convert.ToBase64String(salt);
                u["hash"] = AuthRoutes.Hash(temp, salt);
                return true;
            });
            return Results.Ok(new JsonObject { ["manual"] = true, ["tempPassword"] = temp, ["sentTo"] = "" });
        });

        app.MapPost("/staff/{sub}/active", (string sub, JsonObject body, HttpRequest r) =>
        {
            if (OwnerOf(store, r) is not { } caller) return Error(403, "owner_only");
            if (Employee(store, caller, sub) is null) return Error(404, "not_found");
            var after = store.Update("staff", d =>
            {
                d[sub]!["active"] = (bool?)body["active"] ?? true;
                return d[sub]!.DeepClone();
            });
            return Results.Ok(new JsonObject { ["unreturnedProperty"] = after["property"]?.DeepClone() ?? new JsonArray() });
        });

        app.MapDelete("/staff/{sub}", (string sub, HttpRequest r) =>
        {
            if (OwnerOf(store, r) is not { } caller) return Error(403, "owner_only");
            if (Employee(store, caller, sub) is not { } e) return Error(404, "not_found");
            store.Update("staff", d => d.Remove(sub));
            if ((string?)e["email"] is { } email)
                store.Update("users", users =>
                {
                    if (users[email] is not JsonObject u || (string?)u["sub"] != sub) return false;
                    u["deleted"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    return true;
                });
            return Results.NoContent();
        });
    }

    private static JsonObject? OwnerOf(Store store, HttpRequest r) =>
        Tokens.Caller(store, r) is { } c && (string?)c["role"] == "owner" ? c : null;

    private static JsonObject? Employee(Store store, JsonObject caller, string sub) =>
        store.Doc("staff")[sub] is JsonObject e && (string?)e["owner"] == (string?)caller["owner"] ? e : null;

    private static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);
}
