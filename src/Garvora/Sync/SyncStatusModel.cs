using System.ComponentModel;
using Garvora.Core.Models;
using Garvora.Core.Signal;

namespace Garvora.Sync;

public enum SyncBannerTone
{
    Warning,
    Danger,
}

/// <summary>The offline-queue banner: its tone and text.</summary>
public sealed record SyncBanner(SyncBannerTone Tone, string Text);

/// <summary>How many changes wait for the network and how many were refused.</summary>
public sealed record SyncCounts(int Waiting, int Failed);

/// <summary>The sync queue as the screens show it; <see cref="PropertyChanged"/> is raised off the
/// UI thread whenever the queue changes.</summary>
public sealed class SyncStatusModel : INotifyPropertyChanged, IDisposable
{
    private readonly SyncRuntime _runtime;

    public SyncStatusModel(SyncRuntime runtime, SyncStrings strings)
    {
        _runtime = runtime;
        Strings = strings;
        _runtime.Changed += OnChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public SyncStrings Strings { get; }
    public IReadOnlyList<SyncQueueItem> Items => _runtime.Items;

    public SyncCounts Status
    {
        get
        {
            var items = Items;
            return new SyncCounts(items.Count(i => !i.Failed), items.Count(i => i.Failed));
        }
    }

    /// <summary>Null when nothing is queued; danger when a change was refused.</summary>
    public SyncBanner? Banner => Status switch
    {
        { Failed: > 0 } s => new SyncBanner(SyncBannerTone.Danger, Strings.BannerFailed(s.Failed + s.Waiting)),
        { Waiting: > 0 } s => new SyncBanner(SyncBannerTone.Warning, Strings.BannerWaiting(s.Waiting)),
        _ => null,
    };

    public Task RetryAsync(SyncQueueItem item) => _runtime.RetryAsync(item.Id);

    private void OnChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Items)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Banner)));
    }

    public void Dispose() => _runtime.Changed -= OnChanged;
}

/// <summary>The toast text for a change's outcome.</summary>
public static class SyncFeedback
{
    public static string Message(SignalResult r, SyncStrings strings) =>
        SignalResults.IsConfirmed(r) ? strings.Saved
        : r.Success ? strings.Queued
        : string.IsNullOrWhiteSpace(r.Reason) ? strings.Failed
        : strings.FailedWith(r.Reason);
}
