/*
 * Integration tests that drive BusinessSession against the shared backend. Each test signs up an
 * owner and writes two location documents straight into the brand's data bucket. It then starts a
 * session built from the auth services, the app folder and a BusinessPrefs file in that folder.
 * The tests cover claims and location loading, remembering the selected location across sessions,
 * live order alerts, location saves sent as signals, read-failure classification and offline
 * queueing. The offline cases reuse the owner's sign-in by copying the "secrets" folder into a new
 * app folder whose settings.json names another API base, then restoring the session there.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using BrareTec.Session;
using BrareTec.Strings;
using Garvora.Auth;
using Garvora.Auth.Contour;
using Garvora.Core.Platform;
using Garvora.Core.Signal;
using Garvora.Core.Storage;
using Garvora.Orders.State;

namespace Business.Tests;

/// <summary>
/// Tests in the "backend" collection share one BackendFixture and are not run in parallel with each
/// other.
/// </summary>
[Collection("backend")]
public sealed class BusinessSessionTests(BackendFixture backend)
{
    private const string Password = "secret-1";

    /// <summary>A signed-up owner with two stored locations, and its app folder.</summary>
    private async Task<(AuthServices Auth, AppDataLayout Layout, string Email)> OwnerAsync(bool accountCircuit = false)
    {
        var layout = backend.NewLayout();
        var auth = backend.NewAuth(layout);
        if (accountCircuit) auth.Contour.SetMode(ContourMode.Russia);
        var email = BackendFixture.NewEmail();
        await auth.Gateway.SignUpAsync(email, Password, "Ann Owner");
        var owner = await auth.Sessions.CurrentOwnerIdAsync();
        // The tests later expect these locations in the order hall, then terrace, each with
        // currency EUR.
        foreach (var (id, name) in new[] { ("hall", "Hall"), ("terrace", "Terrace") })
            await auth.Storage.PutBytesAsync(auth.Sessions.Brand.DataBucket, $"users/{owner}/locations/{id}.json",
                Encoding.UTF8.GetBytes(new JsonObject { ["displayName"] = name, ["currency"] = "EUR", ["businessType"] = "restaurant" }.ToJsonString()),
                "application/json");
        return (auth, layout, email);
    }

    /// <summary>
    /// Each call builds a new session over the same layout, so two sessions in a row share the
    /// prefs file at layout.Root.
    /// </summary>
    private static BusinessSession Session(AuthServices auth, AppDataLayout layout) =>
        new(auth, layout, new BusinessPrefs(Path.Combine(layout.Root, BusinessPrefs.FileName)), NullLog.Instance);

    [Fact]
    public async Task ASignedInSessionReadsItsClaimsLocationsAndAccountAndRemembersTheLocation()
    {
        var (auth, layout, email) = await OwnerAsync();
        // The first session is disposed before the second one starts, so the selection must reach
        // the prefs file on disk and not stay only in memory.
        await using (var s = Session(auth, layout))
        {
            await s.StartAsync();
            Assert.Equal(await auth.Sessions.CurrentUserSubAsync(), s.MySub);
            Assert.True(s.IsAccountOwner);
            Assert.Equal(email, s.MyEmail);
            Assert.Equal("Ann Owner", s.Me?.Name);
            Assert.Equal(["hall", "terrace"], s.Locations.Select(l => l.Id));
            Assert.False(s.LocationsLoading);
            Assert.Null(s.LocationsError);
            await s.RefreshAccountAsync();
            Assert.Equal("Ann Owner", s.AccountInfo?.Name);
            Assert.Equal(["hall", "terrace"], s.Monitor.Orders.Locations.Select(l => l.Id));
            // Selecting the second location, terrace, gives the next session something to restore.
            s.SelectLocation(s.Locations[1]);
        }

        await using var again = Session(auth, layout);
        await again.StartAsync();
        Assert.Equal("terrace", again.Selected?.Id);
    }

    [Fact]
    public async Task AnOrderPlacedAtTheStandInReachesTheMonitorOverTheWebsocket()
    {
        var (auth, layout, _) = await OwnerAsync();
        await using var s = Session(auth, layout);
        var alerts = new System.Collections.Concurrent.BlockingCollection<OrderAlert>();
        // A BlockingCollection lets the test wait, with a timeout, for alerts raised on other
        // threads.
        s.Monitor.OrderAlertRaised += alerts.Add;
        await s.StartAsync();
        s.Monitor.SetForeground(false);   // background polling is slow: the websocket brings it
        await Task.Delay(500);            // let the live channel connect

        using var http = new HttpClient();
        // The order is posted without sign-in to the public endpoint, as a guest would place it:
        // location hall, two soups at 7.5 each.
        using var r = await http.PostAsJsonAsync(backend.Address + "/public/orders", new JsonObject
        {
            ["owner"] = s.OwnerSub, ["locationId"] = "hall", ["qrCode"] = "T4",
            ["items"] = new JsonArray(new JsonObject { ["name"] = "Soup", ["qty"] = 2, ["price"] = 7.5 }),
        });
        r.EnsureSuccessStatusCode();
        var placed = (string?)(await r.Content.ReadFromJsonAsync<JsonObject>())?["orderId"];

        Assert.True(alerts.TryTake(out var a, TimeSpan.FromSeconds(15)));
        // An order-arrival alert has Kind None and carries the new order's id.
        Assert.Equal((OrderAlert.AlertKind.None, placed), (a.Kind, a.OrderId));
        var row = Assert.Single(s.Monitor.Orders.Orders);
        // Two items at 7.5 each give the expected total of 15.
        Assert.Equal((2, 15m, "hall"), (row.ItemsCount, row.TotalAmount, row.LocationId));

        // The guest calls the waiter: one alert with the call's reason, none for the order again.
        using var call = await http.PostAsJsonAsync($"{backend.Address}/public/orders/{s.OwnerSub}/{placed}/waiter-call", new JsonObject { ["reason"] = "bill" });
        call.EnsureSuccessStatusCode();
        Assert.True(alerts.TryTake(out var c, TimeSpan.FromSeconds(15)));
        Assert.Equal((OrderAlert.AlertKind.WaiterCall, placed, "bill"), (c.Kind, c.OrderId, c.Reason));
        // After a manual refresh, waiting 300 ms with no further alert shows that the refresh does
        // not announce the order or the call again.
        await s.Monitor.RefreshAsync();
        Assert.False(alerts.TryTake(out _, TimeSpan.FromMilliseconds(300)));
    }

    [Fact]
    public async Task ALocationChangeSentAsASignalIsMergedIntoTheStoredProfile()
    {
        // The account circuit: the change reaches the document through presigned, conditional writes.
        var (auth, layout, _) = await OwnerAsync(accountCircuit: true);
        await using var s = Session(auth, layout);
        await s.StartAsync();

        // Only two fields are sent, yet the stored document must still hold currency EUR, so the
        // save merges into the profile instead of replacing it.
        var result = await s.LocationsRepo.SaveLocationAsync("hall", new JsonObject { ["displayName"] = "Main hall", ["timezone"] = "Asia/Tbilisi" }, s.Life);

        Assert.True(SignalResults.IsConfirmed(result), result.Reason);
        var stored = JsonNode.Parse(await auth.Storage.DownloadTextAsync(s.Brand.DataBucket, $"users/{s.OwnerSub}/locations/hall.json"))!;
        Assert.Equal(("Main hall", "Asia/Tbilisi", "EUR"), ((string?)stored["displayName"], (string?)stored["timezone"], (string?)stored["currency"]));
        await s.RefreshLocationsAsync();
        Assert.Equal("Main hall", s.Locations.Single(l => l.Id == "hall").DisplayName);
        // An empty sync queue shows the change was confirmed rather than left waiting.
        Assert.Empty(s.Sync.Items);
    }

    [Fact]
    public async Task AReadThatFindsNoNetworkIsToldApartFromARefusedOne()
    {
        var (auth, layout, _) = await OwnerAsync();
        await using var s = Session(auth, layout);
        // Reading another owner's path is refused. The resulting HttpRequestException is
        // classified as Denied, and its text is not the no-network text.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => s.Env.ReadOrNullAsync("users/someone-else/locations/x.json"));
        Assert.Equal(StorageReadFailure.Denied, StorageReadFailures.Classify(refused));
        Assert.NotEqual(BusinessStrings.NoNetwork, ReadFailures.Text(refused));

        // The same sign-in, restored in a folder whose API base nobody listens on.
        var offlineLayout = new AppDataLayout(Directory.CreateTempSubdirectory("garvora-offline-").FullName);
        File.WriteAllText(Path.Combine(offlineLayout.Root, "settings.json"), new JsonObject { ["apiBase"] = "http://127.0.0.1:9" }.ToJsonString());
        CopyDir(Path.Combine(layout.Root, "secrets"), Path.Combine(offlineLayout.Root, "secrets"));
        var offline = backend.NewAuth(offlineLayout);
        await offline.Sessions.RestoreAsync();
        await using var o = Session(offline, offlineLayout);
        // The same kind of read against an unreachable API base is classified as Network and shown
        // as NoNetwork.
        var lost = await Assert.ThrowsAsync<HttpRequestException>(() => o.Env.ReadOrNullAsync($"users/{s.OwnerSub}/locations/hall.json"));
        Assert.Equal(StorageReadFailure.Network, StorageReadFailures.Classify(lost));
        Assert.Equal(BusinessStrings.NoNetwork, ReadFailures.Text(lost));
        await o.RefreshLocationsAsync();
        // Because the read failed, the empty location list is explained as ReadFailed rather than
        // as an owner with no locations.
        Assert.Equal(Garvora.Core.Staff.StaffLocationsEmpty.ReadFailed, o.LocationsEmptyReason);
    }

    [Fact]
    public async Task AChangeMadeOfflineWaitsInTheQueueAndIsAppliedOnceTheNetworkIsBack()
    {
        var (auth, layout, _) = await OwnerAsync();
        var owner = await auth.Sessions.CurrentOwnerIdAsync();
        var offlineLayout = new AppDataLayout(Directory.CreateTempSubdirectory("garvora-offline-").FullName);
        // PointAt rewrites settings.json, and each auth built afterwards picks up the new API
        // base. This is how the second half goes online while keeping the same secrets.
        void PointAt(string apiBase) => File.WriteAllText(Path.Combine(offlineLayout.Root, "settings.json"),
            new JsonObject { ["apiBase"] = apiBase }.ToJsonString());
        PointAt("http://127.0.0.1:9");
        CopyDir(Path.Combine(layout.Root, "secrets"), Path.Combine(offlineLayout.Root, "secrets"));
        var offline = backend.NewAuth(offlineLayout);
        await offline.Sessions.RestoreAsync();
        await using (var o = Session(offline, offlineLayout))
        {
            // Offline, the save is accepted as queued: Success is true but not confirmed, one item
            // is waiting, and the banner shows a warning.
            var result = await o.LocationsRepo.SaveLocationAsync("hall", new JsonObject { ["displayName"] = "Upstairs" }, o.Life);
            Assert.True(result.Success);
            Assert.False(SignalResults.IsConfirmed(result));
            Assert.Equal(1, o.SyncStatus.Status.Waiting);
            Assert.Equal(Garvora.Sync.SyncBannerTone.Warning, o.SyncStatus.Banner?.Tone);
        }

        // The next run finds the network: the queued change reaches the stored profile.
        PointAt(backend.Address);
        var online = backend.NewAuth(offlineLayout);
        await online.Sessions.RestoreAsync();
        await using var s = Session(online, offlineLayout);
        var sent = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Changed fires on every queue change, but the wait completes only once the queue has
        // drained. RunContinuationsAsynchronously keeps the test's continuation off the thread
        // that raises the event.
        s.Sync.Changed += () => { if (s.Sync.Items.Count == 0) sent.TrySetResult(); };
        await s.StartAsync();
        // The change queued by the disposed session is picked up by a new session over the same
        // folder and sent after StartAsync; the test allows it 10 seconds.
        await sent.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var stored = JsonNode.Parse(await auth.Storage.DownloadTextAsync(auth.Sessions.Brand.DataBucket, $"users/{owner}/locations/hall.json"))!;
        // Currency is still EUR, showing that the queued change was merged into the stored
        // profile.
        Assert.Equal(("Upstairs", "EUR"), ((string?)stored["displayName"], (string?)stored["currency"]));
    }

    /// <summary>
    /// Copies only the top-level files, not subfolders; File.Copy throws if a target file already
    /// exists.
    /// </summary>
    private static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
    }
}
