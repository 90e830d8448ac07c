/*
 * Collects error reports with recent breadcrumbs, saves each as a JSON file in a pending folder,
 * then posts the waiting files one by one through a supplied sender. Capture writes the file first
 * and then starts a send without awaiting it. SendPendingAsync deletes a file only after the
 * sender returns true, so a report that cannot be sent stays on disk for a later pass. Breadcrumbs
 * are a bounded queue shared between threads under a lock, and a one-slot semaphore keeps sends
 * from overlapping.
 */
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Config;
using Garvora.Core.Support;

namespace Garvora.Core.Telemetry;

/// <summary>Who reports, and where reports wait until they are sent.</summary>
public sealed record ErrorTelemetryOptions(string App, string Version, Func<BrandInfo> Brand)
{
    /// <summary>
    /// Defaults to a per-app folder under the system temp path; init lets callers choose another.
    /// </summary>
    public string PendingDirectory { get; init; } = Path.Combine(Path.GetTempPath(), "garvora-telemetry", App);
}

/// <summary>
/// Error reports: each captured exception (with the recent breadcrumbs) is written to the pending
/// folder first and then sent; what fails to send waits for <see cref="SendPendingAsync"/>.
/// </summary>
public sealed class ErrorTelemetry(
    ErrorTelemetryOptions options,
    Func<BrandInfo, string, CancellationToken, Task<bool>> sender,
    ICoreLog? log = null)
{
    /// <summary>
    /// With 50 kept, adding a 51st breadcrumb drops the oldest.
    /// </summary>
    private const int MaxBreadcrumbs = 50;
    private readonly Queue<JsonObject> _breadcrumbs = new();
    private readonly SemaphoreSlim _sending = new(1, 1);

    /// <summary>Posts a report to the brand's API base; true when the backend took it.</summary>
    public static Func<BrandInfo, string, CancellationToken, Task<bool>> HttpSender(HttpClient http) =>
        async (brand, json, ct) =>
        {
            using var r = await http.PostAsync(brand.ApiBase.TrimEnd('/') + "/telemetry/errors",
                new StringContent(json, Encoding.UTF8, "application/json"), ct).ConfigureAwait(false);
            return r.IsSuccessStatusCode;
        };

    public void InstallGlobalHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Capture(ex, "appdomain", false);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Reported as handled, since SetObserved below marks the task's exception as observed.
            Capture(e.Exception, "task.unobserved", true);
            e.SetObserved();
        };
    }

    public void AddBreadcrumb(string category, string message)
    {
        lock (_breadcrumbs)
        {
            _breadcrumbs.Enqueue(new JsonObject
            {
                ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["category"] = category, ["message"] = message,
            });
            while (_breadcrumbs.Count > MaxBreadcrumbs) _breadcrumbs.Dequeue();
        }
    }

    /// <summary>Keeps a report of <paramref name="error"/> (with its level and any extra fields) for sending.</summary>
    public void Capture(Exception error, string source, bool handled = true, string level = "error", JsonObject? extra = null)
    {
        try
        {
            JsonArray crumbs;
            // The breadcrumbs are deep-cloned under the lock because a JsonNode can have only one
            // parent, so the queued nodes cannot go into the report's array themselves. The clones
            // also keep the snapshot unchanged when crumbs are added later.
            lock (_breadcrumbs) crumbs = new JsonArray(_breadcrumbs.Select(b => b.DeepClone()).ToArray());
            var id = Guid.NewGuid().ToString("N");
            var report = new JsonObject
            {
                ["id"] = id, ["app"] = options.App, ["version"] = options.Version, ["source"] = source,
                ["handled"] = handled, ["type"] = error.GetType().FullName, ["message"] = error.Message,
                ["stack"] = error.ToString(), ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["os"] = Environment.OSVersion.VersionString, ["breadcrumbs"] = crumbs,
                ["level"] = level, ["extra"] = extra?.DeepClone(),
            };
            Directory.CreateDirectory(options.PendingDirectory);
            File.WriteAllText(Path.Combine(options.PendingDirectory, id + ".json"), report.ToJsonString());
        }
        catch (IOException e) { log?.Warn("telemetry", "report not saved", e); return; }
        // Sending starts without being awaited, so Capture returns at once. It is skipped when the
        // file could not be written.
        _ = SendPendingAsync();
    }

    /// <summary>Sends every waiting report; each one sent is removed.</summary>
    public async Task SendPendingAsync()
    {
        if (!Directory.Exists(options.PendingDirectory)) return;
        // Only one pass runs at a time, so two overlapping passes cannot post the same file twice.
        await _sending.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var file in Directory.GetFiles(options.PendingDirectory, "*.json"))
            {
                // The pass stops at the first file the sender refuses; that file and any later
                // ones wait for the next pass. The brand is read again for each file.
                if (!await sender(options.Brand(), await File.ReadAllTextAsync(file).ConfigureAwait(false), CancellationToken.None).ConfigureAwait(false))
                    return;
                File.Delete(file);
            }
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            log?.Warn("telemetry", "reports not sent", e);
        }
        finally { _sending.Release(); }
    }
}
