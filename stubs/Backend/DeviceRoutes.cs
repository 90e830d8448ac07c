// Part of the backend stand-in: the device sign-in service (user codes, approval, link codes, login
// codes).
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>
/// Device sign-in: a device asks for a user code and polls for its tokens while a signed-in person
/// looks the code up, approves it (as themselves or as a shared device of a location), denies it or
/// later revokes the session it produced; rotating link codes that sign a device in as the person
/// who shows them; and the owner's login codes (device and admin codes). All kept in the data folder.
/// </summary>
public static class DeviceRoutes
{
    private static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan LinkLife = TimeSpan.FromSeconds(30);

    public static void Map(WebApplication app, Store store)
    {
        // ---- the device's side of the device flow ----
        app.MapPost("/devices/code", (JsonObject body, HttpRequest r) =>
        {
            var userCode = NewUserCode();
            var deviceCode = Store.Base64Url(RandomNumberGenerator.GetBytes(32));
            var now = DateTimeOffset.UtcNow;
            store.Update("device-codes", d => d[userCode] = new JsonObject
            {
                ["userCode"] = userCode, ["deviceCode"] = deviceCode, ["state"] = "pending",
                ["deviceName"] = (string?)body["deviceName"] ?? "",
                ["app"] = body["app"]?.DeepClone() ?? new JsonObject { ["name"] = "", ["platform"] = "" },
                ["createdAt"] = now.ToString("O"), ["expiresAt"] = (now + CodeLife).ToString("O"),
                ["ip"] = r.HttpContext.Connection.RemoteIpAddress?.ToString(),
            });
            return Results.Ok(new { deviceCode, userCode, expiresIn = (int)CodeLife.TotalSeconds, interval = 3 });
        });

        app.MapPost("/devices/token", (JsonObject body) =>
        {
            var deviceCode = (string?)body["deviceCode"];
            return store.Update("device-codes", d =>
            {
                var c = d.Select(p => p.Value as JsonObject).FirstOrDefault(c => c is not null && (string?)c["deviceCode"] == deviceCode);
                if (c is null) return Fail("invalid_grant");
                if ((string?)c["state"] == "pending" && Expired(c)) return Fail("expired_token");
                switch ((string?)c["state"])
                {
                    case "pending": return Fail("authorization_pending");
                    case "denied": return Fail("access_denied");
                    case "approved": break;
                    default: return Fail("invalid_grant");
                }
                var decision = (JsonObject)c["decision"]!;
                var user = (string?)decision["as"] == "device"
                    ? DeviceUser(store, (string)decision["approver"]!, (string?)c["deviceName"], (string?)decision["locationId"])
                    : store.Doc("users")[(string)decision["approver"]!] as JsonObject;
                if (user is null) return Fail("access_denied");
                var tokens = AuthRoutes.Issue(store, user);
                c["state"] = "used";
                decision["usedAt"] = DateTimeOffset.UtcNow.ToString("O");
                decision["refreshToken"] = (string?)tokens["refreshToken"];
                return Results.Ok(tokens);
            });
        });

        // ---- the approver's side ----
        app.MapGet("/devices/approvals/{code}", (string code, HttpRequest r) =>
            Approver(store, r, out var caller) ?? WithCode(store, code, caller!, c => Results.Ok(Card(store, c, caller!))));

        app.MapPost("/devices/approvals/{code}/approve", (string code, JsonObject body, HttpRequest r) =>
            Approver(store, r, out var caller) ?? WithCode(store, code, caller!, c =>
            {
                if ((string?)c["state"] != "pending") return Fail("already_decided", 409);
                var @as = (string?)body["as"];
                var locationId = (string?)body["locationId"];
                if (@as is not ("self" or "device")) return Fail("as_not_allowed");
                if (@as == "device")
                {
                    if ((string?)caller!["role"] != "owner") return Fail("support_only", 403);
                    var locations = Locations(store, (string)caller["owner"]!);
                    if (locations.Count == 0) return Fail("as_not_allowed");
                    if (locationId is null && locations.Count == 1) locationId = (string?)locations[0]!["id"];
                    if (locationId is null) return Fail("location_required");
                    if (locations.All(l => (string?)l!["id"] != locationId)) return Fail("location_forbidden", 403);
                }
                else locationId = null;
                c["state"] = "approved";
                c["decision"] = new JsonObject
                {
                    ["as"] = @as, ["locationId"] = locationId, ["revoked"] = false, ["approver"] = (string?)caller!["email"],
                };
                return Results.Ok(new { @as, locationId });
            }));

        app.MapPost("/devices/approvals/{code}/deny", (string code, HttpRequest r) =>
            Approver(store, r, out var caller) ?? WithCode(store, code, caller!, c =>
            {
                if ((string?)c["state"] != "pending") return Fail("already_decided", 409);
                c["state"] = "denied";
                return Results.NoContent();
            }));

        app.MapPost("/devices/approvals/{code}/revoke", (string code, HttpRequest r) =>
            Approver(store, r, out var caller) ?? WithCode(store, code, caller!, c =>
            {
                if ((string?)c["state"] != "used" || c["decision"] is not JsonObject d) return Fail("session_not_used", 409);
                if ((string?)d["approver"] != (string?)caller!["email"]) return Fail("forbidden", 403);
                Revoke(store, d);
                return Results.Ok(Card(store, c, caller));
            }));

        // ---- link codes ----
        app.MapPost("/devices/link", (HttpRequest r) =>
        {
            if (Approver(store, r, out var caller) is { } refused) return refused;
            var code = Store.Base64Url(RandomNumberGenerator.GetBytes(18));
            var rotateAt = DateTimeOffset.UtcNow + LinkLife;
            store.Update("link-codes", d => d[code] = new JsonObject
            {
                ["owner"] = (string?)caller!["email"], ["state"] = "pending", ["rotateAt"] = rotateAt.ToString("O"), ["revoked"] = false,
            });
            return Results.Ok(new { code, rotateAt = rotateAt.ToString("O") });
        });

        app.MapGet("/devices/link/{code}", (string code, HttpRequest r) =>
            Approver(store, r, out var caller) ?? WithLink(store, code, caller!, l => Results.Ok(LinkStatus(l))));

        app.MapDelete("/devices/link/{code}", (string code, HttpRequest r) =>
            Approver(store, r, out var caller) ?? store.Update("link-codes", d =>
            {
                if (d[code] is JsonObject l && (string?)l["owner"] == (string?)caller!["email"] && (string?)l["state"] == "pending") d.Remove(code);
                return Results.NoContent();
            }));

        app.MapPost("/devices/link/{code}/revoke", (string code, HttpRequest r) =>
            Approver(store, r, out var caller) ?? WithLink(store, code, caller!, l =>
            {
                if ((string?)l["state"] != "used") return Fail("session_not_used", 409);
                Revoke(store, l);
                return Results.Ok(LinkStatus(l));
            }));

        // The other device, after scanning: signs in as the person who showed the code.
        app.MapPost("/devices/link/{code}/redeem", (string code, JsonObject body, HttpRequest r) => store.Update("link-codes", d =>
        {
            if (d[code] is not JsonObject l || (string?)l["state"] != "pending" ||
                DateTimeOffset.Parse((string)l["rotateAt"]!) + TimeSpan.FromSeconds(10) < DateTimeOffset.UtcNow)
                return Fail("not_found", 404);
            if (store.Doc("users")[(string)l["owner"]!] is not JsonObject user || user["deleted"] is not null)
                return Fail("no_account", 404);
            var tokens = AuthRoutes.Issue(store, user);
            l["state"] = "used";
            l["usedAt"] = DateTimeOffset.UtcNow.ToString("O");
            l["device"] = body["device"]?.DeepClone();
            l["ip"] = r.HttpContext.Connection.RemoteIpAddress?.ToString();
            l["refreshToken"] = (string?)tokens["refreshToken"];
            return Results.Ok(tokens);
        }));

        // ---- login codes (one namespace of ids across owners: the codes host shows /{ID}) ----
        app.MapGet("/devices/login-codes/access", (HttpRequest r) =>
            Tokens.Caller(store, r) is not { } c ? Fail("unauthenticated", 401)
            : Results.Ok(new { access = (string?)c["role"] switch { "owner" => "allowed", "device" => "no_session", _ => "not_admin" } }));

        app.MapGet("/devices/login-codes", (HttpRequest r) =>
        {
            if (Admin(store, r, out var owner) is { } refused) return refused;
            var items = new JsonArray(store.Doc("login-codes").Select(p => p.Value as JsonObject)
                .Where(c => c is not null && (string?)c["owner"] == owner)
                .Select(c => (JsonNode)Public(c!)).ToArray());
            return Results.Ok(new JsonObject { ["items"] = items });
        });

        app.MapPut("/devices/login-codes/{id}", (string id, JsonObject body, HttpRequest r) =>
        {
            if (Admin(store, r, out var owner) is { } refused) return refused;
            id = id.ToLowerInvariant();
            if ((string?)body["name"] is not { Length: > 0 } name || (string?)body["kind"] is not ("device" or "admin"))
                return Fail("invalid");
            return store.Update("login-codes", d =>
            {
                if (d.ContainsKey(id)) return Fail("taken", 409);
                var pin = (string?)body["pin"];
                d[id] = new JsonObject
                {
                    ["id"] = id, ["owner"] = owner, ["kind"] = (string?)body["kind"], ["name"] = name,
                    ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"), ["targetPage"] = (string?)body["targetPage"],
                    ["expiresAt"] = (string?)body["expiresAt"], ["locations"] = body["locations"]?.DeepClone(),
                    ["permissions"] = body["permissions"]?.DeepClone(),
                    ["pinHash"] = pin is null ? null : store.Sign(id + ":" + pin),
                };
                return Results.Ok(Public((JsonObject)d[id]!));
            });
        });

        app.MapDelete("/devices/login-codes/{id}", (string id, HttpRequest r) =>
        {
            if (Admin(store, r, out var owner) is { } refused) return refused;
            return store.Update("login-codes", d =>
                d[id.ToLowerInvariant()] is JsonObject c && (string?)c["owner"] == owner && d.Remove(id.ToLowerInvariant())
                    ? Results.NoContent() : Fail("not_found", 404));
        });
    }

    /// <summary>The owner's locations as {id, name}, from their stored profiles
    /// (users/{owner}/locations/{id}.json in the data bucket).</summary>
    public static List<JsonNode?> Locations(Store store, string owner)
    {
        var bucket = StorageRoutes.DataBucket(store);
        var dir = Path.Combine(store.Dir, "objects", bucket, "users", owner, "locations");
        if (!Directory.Exists(dir)) return [];
        return Directory.GetFiles(dir, "*.json").Order()
            .Select(f => Path.GetFileNameWithoutExtension(f))
            .Select(id => (id, o: store.Get(bucket, $"users/{owner}/locations/{id}.json")))
            .Where(x => x.o is not null && JsonNode.Parse(x.o.Bytes) is JsonObject)
            .Select(x => (JsonNode?)new JsonObject
            {
                ["id"] = x.id,
                ["name"] = JsonNode.Parse(x.o!.Bytes) is JsonObject p ? (string?)p["displayName"] ?? (string?)p["name"] ?? x.id : x.id,
            })
            .ToList();
    }

    private static IResult Fail(string code, int status = 400) => Results.Json(new { error = code }, statusCode: status);

    private static bool Expired(JsonObject c) => DateTimeOffset.Parse((string)c["expiresAt"]!) < DateTimeOffset.UtcNow;

    private static string NewUserCode()
    {
        const string alphabet = "BCDFGHJKLMNPQRSTVWXZ";
        return new string(Enumerable.Range(0, 8).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
    }

    /// <summary>Null when the caller is a person who may approve devices; else the refusal.</summary>
    private static IResult? Approver(Store store, HttpRequest r, out JsonObject? caller)
    {
        caller = Tokens.Caller(store, r);
        if (caller is null) return Fail("unauthenticated", 401);
        return (string?)caller["role"] == "device" ? Fail("session_not_allowed", 403) : null;
    }

    private static IResult? Admin(Store store, HttpRequest r, out string? owner)
    {
        owner = null;
        if (Approver(store, r, out var caller) is { } refused) return refused;
        if ((string?)caller!["role"] != "owner") return Fail("forbidden", 403);
        owner = (string?)caller["owner"];
        return null;
    }

    private static IResult WithCode(Store store, string code, JsonObject caller, Func<JsonObject, IResult> act) =>
        store.Update("device-codes", d =>
            d[code.ToUpperInvariant()] is JsonObject c && !((string?)c["state"] == "pending" && Expired(c))
                ? act(c) : Fail("not_found", 404));

    private static IResult WithLink(Store store, string code, JsonObject caller, Func<JsonObject, IResult> act) =>
        store.Update("link-codes", d =>
            d[code] is JsonObject l && (string?)l["owner"] == (string?)caller["email"] ? act(l) : Fail("not_found", 404));

    private static JsonObject Card(Store store, JsonObject c, JsonObject caller)
    {
        var isOwner = (string?)caller["role"] == "owner";
        var decision = c["decision"] as JsonObject;
        return new JsonObject
        {
            ["state"] = (string?)c["state"], ["userCode"] = (string?)c["userCode"], ["deviceName"] = (string?)c["deviceName"],
            ["createdAt"] = (string?)c["createdAt"], ["expiresAt"] = (string?)c["expiresAt"], ["ip"] = (string?)c["ip"],
            ["country"] = null, ["app"] = c["app"]?.DeepClone(), ["as"] = new JsonArray("self", "device"),
            ["selfAllowed"] = true, ["deviceAllowed"] = isOwner, ["deviceBlockedReason"] = isOwner ? null : "owner_only",
            ["locations"] = new JsonArray(Locations(store, (string)caller["owner"]!).Select(l => l?.DeepClone()).ToArray()),
            ["decision"] = decision is null ? null : new JsonObject
            {
                ["as"] = (string?)decision["as"], ["locationId"] = (string?)decision["locationId"],
                ["revoked"] = (bool?)decision["revoked"] ?? false, ["usedAt"] = (string?)decision["usedAt"],
            },
        };
    }

    private static JsonObject LinkStatus(JsonObject l) => new()
    {
        ["state"] = (string?)l["state"], ["usedAt"] = (string?)l["usedAt"], ["revoked"] = (bool?)l["revoked"] ?? false,
        ["device"] = l["device"]?.DeepClone(), ["ip"] = (string?)l["ip"], ["country"] = null,
    };

    private static JsonObject Public(JsonObject c)
    {
        var copy = c.DeepClone().AsObject();
        copy.Remove("owner");
        copy["hasPin"] = copy["pinHash"] is not null;
        copy.Remove("pinHash");
        return copy;
    }

    /// <summary>Ends the session a code produced: its refresh token no longer renews.</summary>
    private static void Revoke(Store store, JsonObject record)
    {
        if ((string?)record["refreshToken"] is { } refresh) store.Update("refresh", d => d.Remove(refresh));
        record["revoked"] = true;
    }

    /// <summary>The shared-device identity an approval as "device" signs in: a user of the owner with
    /// the role "device" and no password.</summary>
    private static JsonObject DeviceUser(Store store, string approverEmail, string? deviceName, string? locationId)
    {
        var approver = store.Doc("users")[approverEmail] as JsonObject;
        var sub = Guid.NewGuid().ToString("N");
        var email = $"device-{sub}@devices.invalid";
        var user = new JsonObject
        {
            ["sub"] = sub, ["owner"] = (string?)approver?["owner"], ["email"] = email, ["role"] = "device",
            ["name"] = deviceName ?? "device", ["locationId"] = locationId,
            ["salt"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)), ["hash"] = "",
        };
        store.Update("users", u => u[email] = user.DeepClone());
        return user;
    }
}
