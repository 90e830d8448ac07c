using System.Text.Json.Nodes;
using Backend;
using BrareTec.Session;
using Garvora.Auth;
using Garvora.Auth.Social;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Core.Support;
using Microsoft.AspNetCore.Builder;

namespace Business.Tests;

/// <summary>The backend stand-in, started in-process on a free loopback port with a temp data
/// folder, shared by every test of the "backend" collection.</summary>
public sealed class BackendFixture : IAsyncLifetime
{
    private WebApplication? _app;
    private readonly string _temp = Directory.CreateTempSubdirectory("garvora-tests-").FullName;

    public string Address { get; private set; } = "";
    /// <summary>The stand-in's data folder, for a test to set stored state or start a second stand-in over it.</summary>
    public string DataDir => Path.Combine(_temp, "backend");

    public async Task InitializeAsync()
    {
        _app = BackendApp.Build(DataDir, "http://127.0.0.1:0");
        await _app.StartAsync();
        Address = BackendApp.Address(_app);
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        try { Directory.Delete(_temp, true); } catch (IOException) { }
    }

    /// <summary>Stops the stand-in, runs <paramref name="offline"/> while it is unreachable, then
    /// starts it again at the same address over the same data.</summary>
    public async Task WhileDownAsync(Func<Task> offline)
    {
        await _app!.DisposeAsync();
        try { await offline(); }
        finally
        {
            _app = BackendApp.Build(DataDir, Address);
            await _app.StartAsync();
        }
    }

    /// <summary>A fresh app folder whose API-base setting (settings.json) points at the stand-in.</summary>
    public AppDataLayout NewLayout()
    {
        var root = Directory.CreateDirectory(Path.Combine(_temp, "app-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(root, "settings.json"), new JsonObject { ["apiBase"] = Address }.ToJsonString());
        return new AppDataLayout(root);
    }

    public static ISecretStore Secrets(AppDataLayout layout) => new FileSecretStore(Path.Combine(layout.Root, "secrets"));

    /// <summary>The app's services over a fresh folder, as the program builds them.</summary>
    public AuthServices NewAuth(AppDataLayout? layout = null)
    {
        layout ??= NewLayout();
        return new AuthServices(layout, Secrets(layout), new SocialAppConfig("win-business", "braretec"), NullLog.Instance);
    }

    /// <summary>A started session of a new owner with one location, created as the app creates it.</summary>
    public async Task<(BusinessSession S, string Location)> OwnerWithLocationAsync()
    {
        var layout = NewLayout();
        var auth = NewAuth(layout);
        await auth.Gateway.SignUpAsync(NewEmail(), "secret-1", "Ann Owner");
        var s = new BusinessSession(auth, layout, new BusinessPrefs(Path.Combine(layout.Root, BusinessPrefs.FileName)), NullLog.Instance);
        await s.StartAsync();
        var (id, created) = await s.LocationsRepo.CreateLocationAsync("Harbour", "EUR", "DE", s.Life);
        Assert.True(created.Success, created.Reason);
        await s.RefreshLocationsAsync();
        return (s, id);
    }

    /// <summary>An e-mail no test has used yet.</summary>
    public static string NewEmail() => $"owner-{Guid.NewGuid():N}@example.test";
}

public sealed class NullLog : ICoreLog
{
    public static readonly NullLog Instance = new();
    public void Write(CoreLogLevel level, string category, string message, Exception? error = null) { }
}

[CollectionDefinition("backend")]
public sealed class BackendCollection : ICollectionFixture<BackendFixture>;
