using System.Text.Json.Nodes;
using Garvora.Auth.Session;
using Garvora.Core.Config;
using Garvora.Core.Models;
using Garvora.Core.Platform;
using Garvora.Core.Signal;
using Garvora.Core.Storage;
using BrareTec.Data;

namespace Garvora.Sync;

/// <summary>What a queued change is about (the offline banner treats some kinds apart).</summary>
public enum SyncQueueKind
{
    Menu,
    Labels,
    Codes,
    Locations,
    Orders,
    OrderLifecycle,
    Payment,
    Other,
}

/// <summary>A change to one stored document: a JSON merge patch, or deletion when the patch is null.</summary>
public sealed record SyncSignal(string Id, SyncQueueKind Kind, string Key, JsonObject? Patch, long CreatedAtMs);

/// <summary>A change still in the queue: waiting for the network, or refused (<see cref="Failed"/>).</summary>
public sealed record SyncQueueItem(string Id, SyncQueueKind Kind, string Key, int Attempts, string? Error, bool Failed);

/// <summary>Where signals go: applied to the stored documents.</summary>
public interface ISignalStorage
{
    Task DeliverAsync(SyncSignal signal, CancellationToken ct);
}

/// <summary>The way the data layer sends its changes to the cloud.</summary>
public sealed class SyncSignals(SyncRuntime runtime)
{
    /// <summary>Queues the change and tries to deliver it at once: applied → confirmed; no network →
    /// kept in the queue (sent later); refused → failed.</summary>
    public Task<SignalResult> SendAsync(SyncQueueKind kind, string key, JsonObject? patch, CancellationToken ct = default) =>
        runtime.SendAsync(kind, key, patch, ct);

    /// <summary>The owner whose data the signals change (null when signed out).</summary>
    public Task<string?> OwnerIdAsync(CancellationToken ct = default) => runtime.Sessions.CurrentOwnerIdAsync(ct);
}

/// <summary>
/// Sync with the cloud: a queue of signals kept on disk (<c>sync/queue.json</c>) that is sent in
/// order, now and again every half minute or on <see cref="Kick"/>; a change that finds no network
/// waits, one the cloud refuses stays as failed until retried.
/// </summary>
public sealed class SyncRuntime : IDisposable
{
    private static readonly TimeSpan Period = TimeSpan.FromSeconds(30);
    private readonly ISignalStorage _storage;
    private readonly SessionManager _sessions;
    private readonly OfflineQueueStore<SyncQueueEntry> _file;
    private readonly Lock _gate = new();
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly SemaphoreSlim _kick = new(0, 1);
    private readonly CancellationTokenSource _life = new();
    private List<SyncQueueEntry> _queue = [];

    public SyncRuntime(string device, AppDataLayout layout, ISignalStorage storage, SessionManager sessions, string app)
    {
        _storage = storage;
        _sessions = sessions;
        App = app;
        DeviceId = device + "-" + LoadInstallationId(layout);
        _file = new OfflineQueueStore<SyncQueueEntry>(Path.Combine(layout.Root, "sync", "queue.json"),
            SyncQueueEntry.Encode, SyncQueueEntry.Decode);
        Signals = new SyncSignals(this);
    }

    internal SessionManager Sessions => _sessions;
    public string App { get; }
    /// <summary>This app on this installation (e.g. "admin-3f2c…").</summary>
    public string DeviceId { get; }
    public SyncSignals Signals { get; }
    /// <summary>The queue changed (off the UI thread).</summary>
    public event Action? Changed;

    public IReadOnlyList<SyncQueueItem> Items
    {
        get { lock (_gate) return _queue.Select(e => e.Item).ToList(); }
    }

    /// <summary>This installation's id, made once and kept in <c>installation-id</c>.</summary>
    public static string LoadInstallationId(AppDataLayout layout)
    {
        var path = Path.Combine(layout.Root, "installation-id");
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id) return id;
        id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(layout.Root);
        File.WriteAllText(path, id);
        return id;
    }

    /// <summary>The cloud a brand's data is in: "aws" for the owner circuit, "yc" otherwise.</summary>
    public static string CloudOf(BrandInfo brand) => brand.Circuit == BrandCircuit.AwsOwner ? "aws" : "yc";

    public Task StartAsync()
    {
        lock (_gate) _queue = _file.Load();
        _ = LoopAsync(_life.Token);
        return Task.CompletedTask;
    }

    /// <summary>Sends the waiting changes now.</summary>
    public void Kick()
    {
        try { _kick.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>Takes a failed change back into the queue and sends it.</summary>
    public async Task RetryAsync(string id)
    {
        lock (_gate)
        {
            var i = _queue.FindIndex(e => e.Item.Id == id);
            if (i < 0) return;
            _queue[i] = _queue[i] with { Item = _queue[i].Item with { Failed = false } };
        }
        await FlushAsync(_life.Token).ConfigureAwait(false);
    }

    internal async Task<SignalResult> SendAsync(SyncQueueKind kind, string key, JsonObject? patch, CancellationToken ct)
    {
        var signal = new SyncSignal(Guid.NewGuid().ToString("N"), kind, key, patch, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var entry = new SyncQueueEntry(signal, new SyncQueueItem(signal.Id, kind, key, 0, null, false));
        lock (_gate) { _queue.Add(entry); Persist(); }
        Changed?.Invoke();
        await FlushAsync(ct).ConfigureAwait(false);
        lock (_gate)
        {
            if (_queue.FirstOrDefault(e => e.Item.Id == signal.Id) is not { } left)
                return new SignalResult(true, SignalResults.Confirmed, signal.Id);
            return left.Item.Failed
                ? new SignalResult(false, SignalResults.Failed, signal.Id, left.Item.Error, left.Item.Error)
                : new SignalResult(true, SignalResults.Queued, signal.Id, left.Item.Error);
        }
    }

    /// <summary>Delivers the queue in order; stops at the first change that finds no network.</summary>
    private async Task FlushAsync(CancellationToken ct)
    {
        await _send.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            while (true)
            {
                SyncQueueEntry? next;
                lock (_gate) next = _queue.FirstOrDefault(e => !e.Item.Failed);
                if (next is null) return;
                string? error = null;
                bool refused = false;
                try { await _storage.DeliverAsync(next.Signal, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e)
                {
                    error = e.Message;
                    refused = StorageReadFailures.Classify(e) != StorageReadFailure.Network;
                }
                lock (_gate)
                {
                    var i = _queue.FindIndex(e => e.Item.Id == next.Item.Id);
                    if (i >= 0)
                    {
                        if (error is null) _queue.RemoveAt(i);
                        else _queue[i] = next with { Item = next.Item with { Attempts = next.Item.Attempts + 1, Error = error, Failed = refused } };
                    }
                    Persist();
                }
                Changed?.Invoke();
                if (error is not null && !refused) return;
            }
        }
        finally { _send.Release(); }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (await _sessions.IsSignedInAsync(ct).ConfigureAwait(false)) await FlushAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception) { }
            try { await _kick.WaitAsync(Period, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void Persist() => _file.Save(_queue);

    public void Dispose() => _life.Cancel();

    /// <summary>A queued signal with its state, as kept on disk.</summary>
    private sealed record SyncQueueEntry(SyncSignal Signal, SyncQueueItem Item)
    {
        public static JsonNode Encode(SyncQueueEntry e) => new JsonObject
        {
            ["id"] = e.Signal.Id, ["kind"] = e.Signal.Kind.ToString(), ["key"] = e.Signal.Key,
            ["patch"] = e.Signal.Patch?.DeepClone(), ["at"] = e.Signal.CreatedAtMs,
            ["attempts"] = e.Item.Attempts, ["error"] = e.Item.Error, ["failed"] = e.Item.Failed,
        };

        public static SyncQueueEntry? Decode(JsonNode n)
        {
            if ((string?)n["id"] is not { } id || (string?)n["key"] is not { } key) return null;
            var kind = Enum.TryParse<SyncQueueKind>((string?)n["kind"], out var k) ? k : SyncQueueKind.Other;
            var signal = new SyncSignal(id, kind, key, n["patch"]?.DeepClone() as JsonObject, (long?)n["at"] ?? 0);
            return new(signal, new SyncQueueItem(id, kind, key, (int?)n["attempts"] ?? 0, (string?)n["error"], (bool?)n["failed"] ?? false));
        }
    }
}
