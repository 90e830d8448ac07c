/*
 * Starts the desktop business app: it keeps one running copy, forwarding a second launch's
 * arguments to the primary. It then loads UI preferences and language, sets up the log, auth, and
 * error telemetry, and runs the WPF application with the business window. A social callback URL
 * from the command line is stored on the window for handling after startup.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using Garvora.Auth;
using Garvora.Auth.Social;
using Garvora.Auth.UI;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Core.Telemetry;
using Garvora.Platform;
using Garvora.UI.Localization;
using Garvora.UI.Preferences;
using Garvora.UI.Theme;
using BrareTec.Session;

namespace BrareTec
{
    public static class Program
    {
        public const string App = "Business";

        public static readonly SocialAppConfig Social = new(
            "win-business",
            "braretec");

        public static string Version { get; } = ReadVersion();

        [STAThread]
        public static int Main(string[] args)
        {
            // The instance handle lives for the whole run, since Main returns only after the app
            // exits.
            using var instance = SingleInstance.Acquire(App);
            var callback = args.FirstOrDefault(a => a.StartsWith(Social.Scheme + "://", StringComparison.OrdinalIgnoreCase));
            // A secondary copy exits only if forwarding succeeds within 2000; if it fails, this
            // copy starts as a full app.
            if (!instance.IsPrimary && instance.Forward(args, 2000))
            {
                return 0;
            }

            var layout = WindowsAppPaths.For(App);
            var preferencesStore = new UiPreferencesStore(
                Path.Combine(layout.Root, "ui-preferences.json"),
                new UiPreferences(ThemeChoice.System, UiDensity.Comfortable, null));
            var preferences = preferencesStore.Load();

            // A --lang argument takes precedence over the saved language.
            var languageOverride = ArgValue(args, "--lang") ?? preferences.Language;
            if (languageOverride is not null)
            {
                GarvoraLanguage.SetOverride(languageOverride);
            }

            var log = new FileLog(Path.Combine(layout.Root, "business.log"));
            log.Info("start", $"v{Version} channel={InstallChannels.Classify(WindowsAppPaths.Package().FamilyName)} lang={GarvoraLanguage.Current} primary={instance.IsPrimary}");

            var auth = GarvoraAuthApp.Create(App, Social, log);
            var telemetry = new ErrorTelemetry(
                new ErrorTelemetryOptions("business", Version, () => auth.Sessions.Brand)
                {
                    PendingDirectory = Path.Combine(layout.Root, "telemetry"),
                },
                ErrorTelemetry.HttpSender(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }),
                log: log);
            telemetry.InstallGlobalHandlers();
            // Reports left pending from earlier runs are sent in the background without blocking
            // startup.
            _ = telemetry.SendPendingAsync();

            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            GarvoraTheme.Install(app, preferences with { Language = languageOverride });
            app.DispatcherUnhandledException += (_, e) =>
            {
                telemetry.Capture(e.Exception, "wpf.dispatcher");
                log.Error("dispatcher", "необработанное исключение интерфейса", e.Exception);
                // Marking the exception handled keeps the app running after it is reported and
                // logged.
                e.Handled = true;
            };

            var options = new BusinessOptions(
                AdminModes.Parse(ArgValue(args, "--mode")),
                args.Contains("--sign-out"),
                ArgValue(args, "--tab"));

            var window = new BusinessWindow(auth, layout, preferencesStore, telemetry, log, options);

            if (instance.IsPrimary)
            {
                // Forwarded arguments arrive off the UI thread, so they are marshalled through the
                // window's dispatcher.
                instance.Listen(forwarded => window.Dispatcher.BeginInvoke(new Action(() => window.OnActivated(forwarded))));
            }
            if (callback is not null)
            {
                window.PendingCallback = callback;
            }

            return app.Run(window);
        }

        private static string? ArgValue(string[] args, string name)
        {
            var index = Array.IndexOf(args, name);
            // Returns the argument after the flag, or null when the flag is missing or last; for
            // example, "--tab orders" gives "orders", while a trailing "--tab" gives null.
            return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
        }

        private static string ReadVersion()
        {
            var version = typeof(Program).Assembly.GetName().Version;
            // Only major, minor and build are kept; an assembly without a version reports "1.0.0".
            return version is null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }
}
