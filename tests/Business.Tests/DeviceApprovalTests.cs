/*
 * Tests for the device login flows against the backend. In the first, a device asks for a code and
 * polls for tokens while the owner looks the code up and approves it as "self". The device's next
 * poll returns tokens whose subject is the owner; a second approval is then refused as already
 * decided, and revoking the session makes the refresh token fail. The second test creates a device
 * login code and an admin code, lists them, and deletes the admin code twice to check that the
 * second delete fails.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BrareTec.Devices;
using Garvora.Auth.Login;

namespace Business.Tests;

[Collection("backend")]
public sealed class DeviceApprovalTests(BackendFixture backend)
{
    [Fact]
    public async Task AnOwnerApprovesADeviceCodeAndTheDeviceSignsIn()
    {
        var auth = backend.NewAuth();
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", "Ann Owner");
        var owner = await auth.Sessions.CurrentUserSubAsync();
        using var device = new HttpClient { BaseAddress = new Uri(backend.Address) };
        var started = await (await device.PostAsJsonAsync("/devices/code", new JsonObject
        {
            ["deviceName"] = "Kitchen tablet", ["app"] = new JsonObject { ["name"] = "Garvora POS", ["platform"] = "android" },
        })).Content.ReadFromJsonAsync<JsonObject>();
        var deviceCode = (string)started!["deviceCode"]!;
        // Each poll posts the device code to /devices/token; before approval, the body carries the
        // error authorization_pending instead of tokens.
        async Task<JsonObject> PollAsync() =>
            (await (await device.PostAsJsonAsync("/devices/token", new JsonObject { ["deviceCode"] = deviceCode }))
                .Content.ReadFromJsonAsync<JsonObject>())!;
        Assert.Equal("authorization_pending", (string?)(await PollAsync())["error"]);

        // The code as the owner types it: lower case, with the dash.
        var typed = UserCode.Display((string)started["userCode"]!).ToLowerInvariant();
        // CodeFromInput must accept the lower-case, dashed display form and return the code that
        // lookup expects.
        var code = DeviceApprovalRules.CodeFromInput(typed)!;
        var api = new DeviceApproval(new LoginApi(auth.Http, auth.Sessions.ApiBase, auth.Sessions.CurrentIdTokenAsync));
        var card = await api.LookupAsync(code, default);
        Assert.Equal(("pending", "Kitchen tablet", "Garvora POS"), (card.State, card.DeviceName, card.App.Name));
        Assert.Equal("self", DeviceApprovalRules.DefaultAs(card)); // no locations: only "self" can be chosen

        Assert.Equal(("self", (string?)null), await api.ApproveAsync(card.UserCode, "self", null, default));
        var tokens = await PollAsync();
        // The token's payload is its second dot-separated part in base64url; Pad turns it into
        // standard base64 so Convert can decode the claims.
        var claims = JsonNode.Parse(Convert.FromBase64String(Pad(((string)tokens["idToken"]!).Split('.')[1])))!;
        Assert.Equal(owner, (string?)claims["sub"]);
        // Once the tokens are issued, the code's state becomes "used".
        Assert.Equal("used", (await api.LookupAsync(code, default)).State);

        var again = await Assert.ThrowsAsync<ConnectApiException>(() => api.ApproveAsync(code, "self", null, default));
        Assert.Equal(ConnectError.AlreadyDecided, ConnectErrors.Of(again));
        var revoked = await api.RevokeSessionAsync(code, default);
        Assert.True(revoked.Decision!.Revoked);
        var refresh = await device.PostAsJsonAsync("/auth/refresh", new JsonObject { ["refreshToken"] = (string?)tokens["refreshToken"] });
        // Revoking the session invalidates the refresh token, so the refresh request returns 401.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, refresh.StatusCode);
    }

    [Fact]
    public async Task AnOwnerCreatesListsAndDeletesLoginCodes()
    {
        var auth = backend.NewAuth();
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", null);
        var repo = new LoginCodesRepository(new LoginApi(auth.Http, auth.Sessions.ApiBase, auth.Sessions.CurrentIdTokenAsync));
        Assert.Equal(LoginCodesAccess.Allowed, await repo.AccessAsync(default));

        var (id, created) = await repo.CreateDeviceAsync(new NewDeviceCode("Bar till", DeviceTarget.KitchenDisplay, ["hall"],
            LoginCodesCodec.ExpiresAt(30, DateTimeOffset.UtcNow), "123456", ["viewOrders"]), [], default);
        var (adminId, _) = await repo.CreateAdminAsync("Manager", null, [id], default);
        Assert.True(created.Success);
        var codes = (await repo.LoadAsync(default)).ToList();
        var device = Assert.Single(codes, c => c.Kind == LoginCodeKind.Device);
        // DeviceTarget.KitchenDisplay comes back as the target page "kitchen-display", and the PIN
        // given at creation makes HasPin true.
        Assert.Equal((id, "kitchen-display", true), (device.Id, device.TargetPage, device.HasPin));
        Assert.Equal(["hall"], device.LocationIds);
        Assert.False(Assert.Single(codes, c => c.Kind == LoginCodeKind.Admin).HasPin);

        Assert.True((await repo.DeleteAsync(adminId, default)).Success);
        // Deleting a code that is already gone reports failure rather than success.
        Assert.False((await repo.DeleteAsync(adminId, default)).Success);
        Assert.Equal([id], (await repo.LoadAsync(default)).Select(c => c.Id));
    }

    /// <summary>
    /// Maps '-' and '_' back to '+' and '/', then pads with '=' to a multiple of four: a length of
    /// 10 gets (4 - 2) % 4 = 2 pad characters, and a length of 12 gets (4 - 0) % 4 = 0.
    /// </summary>
    private static string Pad(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
    }
}
