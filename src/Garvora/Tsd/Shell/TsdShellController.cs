using Garvora.Scan;

namespace Garvora.Tsd.Shell;

/// <summary>
/// One open shell: the operations it offers, the scanner hub its operations read from, and the
/// stock count. While open it holds the hub's claim and hands each scan to the running operation.
/// </summary>
public sealed class TsdShellController : IDisposable
{
    private IDisposable? _claim;

    public TsdShellController(TsdRuntime runtime, TsdHost host, string language, OperationRegistry registry, ITsdCatalog? catalog = null)
    {
        Runtime = runtime;
        Host = host;
        Language = language;
        Operations = registry.All;
        Catalog = catalog;
        Inventory = new InventoryCount(runtime.Folder);
        _claim = Hub.Claim(OnScan);
    }

    public TsdRuntime Runtime { get; }
    public TsdHost Host { get; }
    public string Language { get; }
    public ITsdCatalog? Catalog { get; }
    public IReadOnlyList<TsdOperation> Operations { get; }
    public ScanHub Hub { get; } = new();
    public InventoryCount Inventory { get; }

    /// <summary>Where scans go now (the running operation sets it; null drops them).</summary>
    public Action<string>? ScanTarget { get; set; }

    /// <summary>Raised after anything the views show has changed.</summary>
    public event Action? Changed;

    /// <summary>The window is active again: take the scanner back on top of any other claim.</summary>
    public Task ForegroundAsync()
    {
        if (_claim is null) return Task.CompletedTask;
        _claim.Dispose();
        _claim = Hub.Claim(OnScan);
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    public string? NameOf(string code) => Catalog?.NameOf(code);

    /// <summary>A scan in the count (the inventory operation's target).</summary>
    public void Count(string code, int delta = 1)
    {
        Inventory.Add(Gtin.Clean(code), delta);
        Changed?.Invoke();
    }

    public string FinishCount()
    {
        var path = Inventory.Finish(NameOf, DateTimeOffset.Now);
        Changed?.Invoke();
        return path;
    }

    private void OnScan(ScanEvent e) => ScanTarget?.Invoke(e.Raw);

    public void Dispose()
    {
        _claim?.Dispose();
        _claim = null;
        ScanTarget = null;
    }
}
