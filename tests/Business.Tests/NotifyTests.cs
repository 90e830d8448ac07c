/*
 * Exercises the business app's notification pieces: deep-link parsing and routing, push
 * installation sync and inbox polling, the notifications service lifecycle, posting and activating
 * toasts, and keeping payload paths on the admin site. The backend-bound tests sign up a fresh
 * account through the fixture's auth services. They then post to HTTP endpoints on backend.Address
 * to queue events, which the installation reads back through RefreshInboxAsync. The push state
 * file under the layout root shows registration: it exists after a sync and is gone after
 * sign-out. The helpers at the end build a PushInstallations bound to the signed-in session with
 * no platform providers, and a presenter that only records toast XML.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using BrareTec.Common;
using BrareTec.Notify;
using BrareTec.NotifyUi;
using Garvora.Auth;
using Garvora.Platform.Notifications;

namespace Business.Tests;

/// <summary>
/// Tests in the "backend" collection share one BackendFixture, and xUnit runs them one after
/// another rather than in parallel.
/// </summary>
[Collection("backend")]
public sealed class NotifyTests(BackendFixture backend)
{
    [Fact]
    public void DeepLinksParseAndOpenInTheConsoleThatShowsThemElseOnTheWeb()
    {
        // Parse returns null for anything it does not accept, so the null-forgiving operator holds
        // only for these two valid links.
        var order = BusinessDeepLink.Parse("braretec://order/42")!;
        // The scheme is matched regardless of case, and the id is percent-decoded: "r%207" becomes
        // "r 7", and the "booking" path maps to Kind.Reservation.
        var booking = BusinessDeepLink.Parse("BRARETEC://booking/r%207")!;
        Assert.Equal(new BusinessDeepLink.Target(BusinessDeepLink.Kind.Order, "42"), order);
        Assert.Equal(new BusinessDeepLink.Target(BusinessDeepLink.Kind.Reservation, "r 7"), booking);
        // A path other than order or booking, and an order link with an empty id, both give null.
        Assert.Null(BusinessDeepLink.Parse("braretec://auth/callback?code=x"));
        Assert.Null(BusinessDeepLink.Parse("braretec://order/"));

        // A target routes InApp when the console mode shows its kind, such as orders in Restaurant
        // and reservations in Salon. Otherwise it becomes a Web path "/{language}/{section}/{id}"
        // with the id escaped again, so "r 7" in "ru" with no mode gives "/ru/reservations/r%207".
        Assert.IsType<BusinessDeepLink.Route.InApp>(BusinessDeepLink.RouteTo(order, AdminMode.Restaurant, "en"));
        Assert.Equal(new BusinessDeepLink.Route.Web("/en/orders/42"), BusinessDeepLink.RouteTo(order, AdminMode.Salon, "en"));
        Assert.IsType<BusinessDeepLink.Route.InApp>(BusinessDeepLink.RouteTo(booking, AdminMode.Salon, "en"));
        Assert.Equal(new BusinessDeepLink.Route.Web("/ru/reservations/r%207"), BusinessDeepLink.RouteTo(booking, null, "ru"));
    }

    [Fact]
    public async Task TheInstallationRegistersAndTheInboxReturnsAnEventQueuedForTheOwner()
    {
        var auth = backend.NewAuth();
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", "Ann");
        // The installation keeps its state in this file, and the test later checks that sign-out
        // deletes it.
        var statePath = Path.Combine(auth.Layout.Root, "push", "state.json");
        var push = Installations(auth, statePath);

        // The first sync registers the installation; a second one with the same state and no force
        // reports Unchanged. A new account's inbox starts empty.
        Assert.Equal(PushSyncResult.Registered, await push.SyncAsync(force: false));
        Assert.Equal(PushSyncResult.Unchanged, await push.SyncAsync(force: false));
        Assert.Empty(await push.RefreshInboxAsync(5));

        var owner = await auth.Sessions.CurrentOwnerIdAsync();
        using var http = new HttpClient();
        // A guest-chat widget message addressed to the owner id queues exactly one inbox event for
        // that owner.
        using var sent = await http.PostAsJsonAsync($"{backend.Address}/guest-chat/widget/{owner}/messages",
            new JsonObject { ["visitor"] = "Bob", ["text"] = "Is the terrace open?" });
        sent.EnsureSuccessStatusCode();

        // Each RefreshInboxAsync returns only events not yet handed out, so the call after this
        // one is empty. Present builds the body as "visitor: text".
        var e = Assert.Single(await push.RefreshInboxAsync(5));
        var notice = GuestChatPush.Present(AppNotification.FromInbox(e).Data, "Guest waiting");
        Assert.Equal("Bob: Is the terrace open?", notice?.Body);
        Assert.Empty(await push.RefreshInboxAsync(5));

        // A guest order and a mail to the owner's box come as the order notice and the mail event the app shows.
        await auth.Storage.PutBytesAsync(auth.Sessions.Brand.DataBucket, $"users/{owner}/locations/hall.json", "{}"u8.ToArray(), "application/json");
        // The public order endpoint needs a stored location for the owner, which is why an empty
        // hall.json is written first.
        using var placed = await http.PostAsJsonAsync($"{backend.Address}/public/orders", new JsonObject
        {
            ["owner"] = owner, ["locationId"] = "hall", ["items"] = new JsonArray(new JsonObject { ["name"] = "Soup", ["qty"] = 1, ["price"] = 5 }),
        });
        // The order id from the response must equal the id in the order notice that PushPresenter
        // builds.
        var orderId = (string?)(await placed.Content.ReadFromJsonAsync<JsonObject>())?["orderId"];
        var order = PushPresenter.Present(AppNotification.FromInbox(Assert.Single(await push.RefreshInboxAsync(5))).Data, BusinessNotifications.Labels());
        Assert.Equal((PushKind.Order, orderId), (order?.Kind, order?.Id));
        // A fresh address per run keeps mailboxes from earlier runs from also receiving the
        // inbound mail.
        var address = $"hello-{Guid.NewGuid():N}@venue.test";
        using var create = new HttpRequestMessage(HttpMethod.Post, backend.Address + "/mail/boxes")
        {
            Content = JsonContent.Create(new JsonObject { ["address"] = address }),
        };
        // Creating a mailbox is an owner call, so it carries the session's id token as a Bearer
        // header.
        create.Headers.Authorization = new("Bearer", await auth.Sessions.CurrentIdTokenAsync());
        var box = (string?)(await (await http.SendAsync(create)).Content.ReadFromJsonAsync<JsonObject>())?["id"];
        (await http.PostAsJsonAsync(backend.Address + "/mail/inbound", new JsonObject { ["to"] = address, ["subject"] = "Booking" })).EnsureSuccessStatusCode();
        // Mail events are read with the mail module's own parser, which yields the box id and the
        // subject.
        var mail = Garvora.Mail.UI.Core.MailPushModel.Parse(AppNotification.FromInbox(Assert.Single(await push.RefreshInboxAsync(5))).Data);
        Assert.Equal((box, "Booking"), (mail?.Box, mail?.Subject));

        // Sign-out raises SignedOut and deletes the state file. Afterwards even a forced sync
        // reports NotSignedIn, because the identity delegate in Installations returns null once
        // the session is signed out.
        var signedOut = false;
        push.SignedOut += () => signedOut = true;
        await push.SignOutAsync(() => auth.Gateway.SignOutAsync());
        Assert.True(signedOut);
        Assert.False(File.Exists(statePath));
        Assert.Equal(PushSyncResult.NotSignedIn, await push.SyncAsync(force: true));
    }

    [Fact]
    public async Task TheAppsNotificationsRegisterThisDeviceAndSignOutRemovesIt()
    {
        // The layout is created first and passed to both auth and BusinessNotifications, so the
        // state path below points into the same root.
        var layout = backend.NewLayout();
        var auth = backend.NewAuth(layout);
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", null);
        using var notifications = new BusinessNotifications(auth, layout, "1.0", NullLog.Instance);
        var state = Path.Combine(layout.Root, "push", "state.json");

        notifications.Start();
        // Start registers in the background. The loop waits up to 100 × 50 ms (5 s) for the state
        // file as the sign that registration finished.
        for (var i = 0; i < 100 && !File.Exists(state); i++) await Task.Delay(50);
        Assert.True(File.Exists(state));

        // The gateway sign-out is passed as a callback; afterwards both the push state and the
        // session are gone.
        await notifications.SignOutAsync(() => auth.Gateway.SignOutAsync());
        Assert.False(File.Exists(state));
        Assert.False(await auth.Sessions.IsSignedInAsync());
    }
    [Fact]
    public void AClickOnAPostedNotificationGivesBackItsPayload()
    {
        var presenter = new RecordingPresenter();
        var center = new NotificationCenter("business", presenter);
        NotificationActivation? clicked = null;
        center.Activated += a => clicked = a;
        // The order id holds '&', '=' and a space to show that the payload survives the trip
        // through the toast's launch string unchanged.
        var data = new Dictionary<string, string> { ["type"] = "order:new", ["orderId"] = "a&b=c d" };

        // Two posts of the same data, the second without a title, must leave exactly one toast
        // with the presenter.
        center.PostAsync(AppNotification.FromData(data) with { Title = "New order" });
        center.PostAsync(AppNotification.FromData(data));

        var toast = Assert.Single(presenter.Shown);
        var launch = XElement.Parse(toast).Attribute("launch")!.Value;
        // A plain deep link is not an activation string of this center, so Activate returns false
        // for it.
        Assert.False(center.Activate("braretec://order/1"));
        // The launch attribute taken from the shown toast XML activates the notification and
        // raises Activated with the original type and data.
        Assert.True(center.Activate(launch));
        Assert.Equal("order:new", clicked?.Type);
        Assert.Equal(data, clicked?.Data);
    }

    [Fact]
    public void AdminPathsFromPayloadsStayOnTheAdminSite()
    {
        // A site-relative path is kept with its query. A protocol-relative "//host" path or a
        // "javascript:" value falls back to "/".
        Assert.Equal("/telephony/lines?x=1", LineAlertPush.SafeAdminPath("/telephony/lines?x=1"));
        Assert.Equal("/", LineAlertPush.SafeAdminPath("//evil.example/x"));
        Assert.Equal("/", LineAlertPush.SafeAdminPath("javascript:alert(1)"));
        // WebUrl returns null for an absolute URL. Otherwise it joins the base without its
        // trailing slash, the language and the path.
        Assert.Null(LineAlertPush.WebUrl("https://admin.example/", "en", "https://evil.example"));
        Assert.Equal("https://admin.example/en/leads/5", LineAlertPush.WebUrl("https://admin.example/", "en", "/leads/5"));
    }

    [Fact]
    public void ALeadPushOpensItsLeadAndOtherPathsAreNotLeadLinks()
    {
        // The lead's id contains a space and the data carries a location, so the round trip
        // through PushPath and ParseLink must keep both.
        var data = new Dictionary<string, string> { ["type"] = "lead:callback", ["leadId"] = "l 5", ["locationId"] = "loc1" };
        var path = BrareTec.Leads.Leads.PushPath(data, PushPresenter.LeadAdminPath(data));
        Assert.Equal(new BrareTec.Leads.LeadTarget("l 5", "loc1"), BrareTec.Leads.Leads.ParseLink(path));
        // A plain lead path parses with no location; a non-lead path or "/leads" with no id gives
        // null.
        Assert.Equal(new BrareTec.Leads.LeadTarget("9", null), BrareTec.Leads.Leads.ParseLink("/en/leads/9"));
        Assert.Null(BrareTec.Leads.Leads.ParseLink("/orders/9"));
        Assert.Null(BrareTec.Leads.Leads.ParseLink("/leads"));
    }

    /// <summary>
    /// PushApi asks for the brand's API base and the current id token through delegates, so it uses
    /// the session's current values.
    /// </summary>
    private static PushApi Api(AuthServices auth) =>
        new(async ct => (await auth.Sessions.BrandAsync(ct)).ApiBase, ct => auth.Sessions.CurrentIdTokenAsync(ct));

    /// <summary>
    /// The installation has no platform push providers and has an identity only while signed in.
    /// The installation id is fixed per instance, random when not given, so repeated syncs present
    /// the same device.
    /// </summary>
    private static PushInstallations Installations(AuthServices auth, string statePath, string? id = null)
    {
        id ??= Guid.NewGuid().ToString("N");
        return new PushInstallations(new JsonFilePushStateStore(statePath), Api(auth),
            _ => Task.FromResult<IReadOnlyList<IPushProvider>>([]),
            async ct => await auth.Sessions.IsSignedInAsync(ct)
                ? PushIdentity.Of("aws", auth.Sessions.Brand.Domain, (await auth.Sessions.CurrentOwnerIdAsync(ct))!,
                    (await auth.Sessions.CurrentUserSubAsync(ct))!)
                : null,
            () => id, "business", "BrareTec", "1.0");
    }

    /// <summary>
    /// Keeps the toast XML of each Show call so the test can read its launch attribute; Remove does
    /// nothing.
    /// </summary>
    private sealed class RecordingPresenter : INotificationPresenter
    {
        public List<string> Shown { get; } = [];
        public void Show(string toastXml, string tag, string group, DateTimeOffset? expiresAt) => Shown.Add(toastXml);
        public void Remove(string tag, string group) { }
    }
}
