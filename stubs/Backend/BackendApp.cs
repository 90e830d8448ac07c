// Part of the backend stand-in: the host that builds the backend's routes over one data folder.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;

namespace Backend;

/// <summary>Builds the stand-in for a data folder and a listen address (port 0 picks a free one).</summary>
public static class BackendApp
{
    public static WebApplication Build(string dataDir, string urls)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var store = new Store(dataDir);
        builder.Services.AddSingleton(store);
        var app = builder.Build();
        app.UseWebSockets();
        // Each group of routes lives in its own file; a new group is one line here.
        AuthRoutes.Map(app, store);
        StorageRoutes.Map(app, store);
        AccountRoutes.Map(app, store);
        TelemetryRoutes.Map(app, store);
        VoiceRoutes.Map(app, store);
        TalkRoutes.Map(app, store);
        LocationsRoutes.Map(app, store);
        AdminAccountRoutes.Map(app, store);
        OrdersRoutes.Map(app, store);
        DeviceRoutes.Map(app, store);
        StaffRoutes.Map(app, store);
        ShiftTasksRoutes.Map(app, store);
        HallRoutes.Map(app, store);
        PushRoutes.Map(app, store);
        GuestChatRoutes.Map(app, store);
        ImageRoutes.Map(app, store);
        PhotoEnhanceRoutes.Map(app, store);
        MenuRoutes.Map(app, store);
        CodesRoutes.Map(app, store);
        LeadsRoutes.Map(app, store);
        MailRoutes.Map(app, store);
        return app;
    }

    /// <summary>The address the running app listens on (after StartAsync), e.g. http://127.0.0.1:41234.</summary>
    public static string Address(WebApplication app) => app.Urls.First().TrimEnd('/');
}
