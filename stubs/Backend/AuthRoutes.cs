// Part of the backend stand-in: the sign-in service (sign-up, sign-in, tokens, social sign-in) and
// the brand info.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The sign-in stand-in: owners sign up and sign in with e-mail and password and get
/// HMAC-signed JWTs (claims sub, owner, name, email, role); refresh tokens are kept in the data
/// folder. Also the brand info: every address is the stand-in's own.</summary>
public static class AuthRoutes
{
    private static readonly TimeSpan AccessLife = TimeSpan.FromMinutes(30);

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/brand", (HttpRequest r) => Brand(store, r));

        app.MapPost("/auth/signup", (JsonObject body) =>
        {
            var email = Email(body);
            var password = (string?)body["password"];
            if (email is null || password is not { Length: >= 6 })
                return Results.BadRequest(new { error = "invalid_input" });
            var user = store.Update("users", users =>
            {
                if (users[email] is JsonObject existing && existing["deleted"] is null) return null;
                var sub = Guid.NewGuid().ToString("N");
                var salt = RandomNumberGenerator.GetBytes(16);
                var created = new JsonObject
                {
                    ["sub"] = sub, ["owner"] = sub, ["email"] = email, ["role"] = "owner",
                    ["name"] = (string?)body["name"] ?? email.Split('@')[0],
                    ["salt"] = Convert.ToBase64String(salt), ["hash"] = Hash(password, salt),
                };
                users[email] = created;
                return created.DeepClone().AsObject();
            });
            return user is null ? Results.Conflict(new { error = "user_exists" }) : Results.Ok(Issue(store, user));
        });

        app.MapPost("/auth/signin", (JsonObject body) =>
            Check(store, Email(body), (string?)body["password"]) is { } user
                ? Results.Ok(Issue(store, user))
                : Results.Json(new { error = "not_authorized" }, statusCode: 401));

        // Social sign-in stand-in: no outside provider; the "provider page" asks for the e-mail and
        // password of an existing account and redirects back to the app with a one-time code.
        app.MapGet("/auth/social/authorize", (HttpRequest r) =>
        {
            string Field(string n) => System.Net.WebUtility.HtmlEncode(r.Query[n].ToString());
            return Results.Content($"""
                <!doctype html><title>Sign in</title>
                <form method="post">
                <input type="hidden" name="app_id" value="{Field("app_id")}">
                <input type="hidden" name="redirect_uri" value="{Field("redirect_uri")}">
                <p>{Field("provider")} (local stand-in)</p>
                <p><input name="email" placeholder="e-mail"> <input name="password" type="password" placeholder="password"></p>
                <button>Continue</button></form>
                """, "text/html");
        });

        app.MapPost("/auth/social/authorize", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            var redirect = form["redirect_uri"].ToString();
            if (!Uri.TryCreate(redirect, UriKind.Absolute, out var target) || target.Scheme is "http" or "https" or "javascript")
                return Results.BadRequest(new { error = "bad_redirect" });
            var user = Check(store, ((string?)form["email"])?.Trim().ToLowerInvariant(), form["password"]);
            if (user is null) return Results.Json(new { error = "not_authorized" }, statusCode: 401);
            var code = Store.Base64Url(RandomNumberGenerator.GetBytes(24));
            store.Update("social-codes", d => d[code] = new JsonObject
            {
                ["email"] = (string?)user["email"], ["appId"] = form["app_id"].ToString(),
                ["exp"] = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds(),
            });
            return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code);
        });

        app.MapPost("/auth/social/exchange", (JsonObject body) =>
        {
            var code = (string?)body["code"] ?? "";
            var grant = store.Update("social-codes", d => d.Remove(code, out var g) ? g as JsonObject : null);
            if (grant is null || (string?)grant["appId"] != (string?)body["appId"] ||
                (long?)grant["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ||
                store.Doc("users")[(string?)grant["email"] ?? ""] is not JsonObject user || Barred(store, user))
                return Results.Json(new { error = "not_authorized" }, statusCode: 401);
            return Results.Ok(Issue(store, user));
        });

        app.MapPost("/auth/refresh", (JsonObject body) =>
        {
            var token = (string?)body["refreshToken"];
            var email = token is null ? null : (string?)store.Doc("refresh")[token];
            var user = email is null ? null : store.Doc("users")[email] as JsonObject;
            if (user is null || Barred(store, user))
                return Results.Json(new { error = "not_authorized" }, statusCode: 401);
            var tokens = Issue(store, user, token);
            return Results.Ok(tokens);
        });

        app.MapPost("/auth/signout", (JsonObject body) =>
        {
            var token = (string?)body["refreshToken"];
            if (token is not null) store.Update("refresh", d => d.Remove(token));
            return Results.NoContent();
        });
    }

    public static JsonObject Brand(Store store, HttpRequest r)
    {
        var b = Store.BaseOf(r);
        var settings = store.Doc("brand");
        var data = (string?)settings["dataBucket"] ?? "garvora-data";
        var orders = (string?)settings["ordersBucket"] ?? "garvora-orders";
        // The contour the app asks for picks the circuit: the account circuit for "russia",
        // the owner circuit otherwise.
        var contour = r.Query["contour"].ToString();
        var domain = r.Query["domain"].ToString();
        return new JsonObject
        {
            ["domain"] = domain.Length > 0 ? domain : r.Host.Host,
            ["apiBase"] = b,
            ["storageBase"] = b + "/s3",
            ["wsUrl"] = (r.Scheme == "https" ? "wss://" : "ws://") + r.Host + "/ws",
            ["adminWebBase"] = b + "/admin-web/",
            ["dataBucket"] = data,
            ["ordersBucket"] = orders,
            ["ordersPublicBase"] = b + "/s3/" + orders,
            ["codesHost"] = r.Host.ToString(),
            ["circuit"] = contour == "russia" ? "account" : "aws-owner",
        };
    }

    /// <summary>The user with this e-mail and password, or null.</summary>
    private static JsonObject? Check(Store store, string? email, string? password)
    {
        var user = email is null ? null : store.Doc("users")[email] as JsonObject;
        if (user is null || Barred(store, user) || password is null) return null;
        var hash = Hash(password, Convert.FromBase64String((string)user["salt"]!));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(hash), Encoding.ASCII.GetBytes((string)user["hash"]!))
            ? user : null;
    }

    /// <summary>A removed user, or an employee the owner has blocked (staff.json "active": false).</summary>
    internal static bool Barred(Store store, JsonObject user) =>
        user["deleted"] is not null || (bool?)store.Doc("staff")[(string?)user["sub"] ?? ""]?["active"] == false;

    private static string? Email(JsonObject body) =>
        ((string?)body["email"])?.Trim().ToLowerInvariant() is { } e && e.Contains('@') ? e : null;

    internal static string Hash(string password, byte[] salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32));

    /// <summary>New id and access tokens; a new refresh token unless one is being reused.</summary>
    internal static JsonObject Issue(Store store, JsonObject user, string? refresh = null)
    {
        var now = DateTimeOffset.UtcNow;
        string Jwt(string use) => Tokens.Make(store, new JsonObject
        {
            ["sub"] = (string?)user["sub"], ["owner"] = (string?)user["owner"], ["name"] = (string?)user["name"],
            ["email"] = (string?)user["email"], ["role"] = (string?)user["role"], ["token_use"] = use,
            ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = (now + AccessLife).ToUnixTimeSeconds(),
        });
        if (refresh is null)
        {
            refresh = Store.Base64Url(RandomNumberGenerator.GetBytes(32));
            var email = (string)user["email"]!;
            store.Update("refresh", d => d[refresh] = email);
        }
        return new JsonObject
        {
            ["idToken"] = Jwt("id"), ["accessToken"] = Jwt("access"), ["refreshToken"] = refresh,
            ["expiresIn"] = (int)AccessLife.TotalSeconds,
        };
    }
}

/// <summary>HS256 JWTs signed with the stand-in's local secret.</summary>
public static class Tokens
{
    public static string Make(Store store, JsonObject claims)
    {
        var head = Store.Base64Url("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray());
        var body = Store.Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        return head + "." + body + "." + store.Sign(head + "." + body);
    }

    /// <summary>The claims of a valid, unexpired bearer token whose user still exists; else null.</summary>
    public static JsonObject? Caller(Store store, HttpRequest r)
    {
        var auth = r.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var parts = auth[7..].Trim().Split('.');
        if (parts.Length != 3 || store.Sign(parts[0] + "." + parts[1]) != parts[2]) return null;
        var claims = JsonNode.Parse(Store.FromBase64Url(parts[1])) as JsonObject;
        if (claims is null || (long?)claims["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        var user = store.Doc("users")[(string?)claims["email"] ?? ""] as JsonObject;
        return user is null || AuthRoutes.Barred(store, user) || (string?)user["sub"] != (string?)claims["sub"] ? null : claims;
    }
}
