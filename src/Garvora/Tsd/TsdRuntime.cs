using System.Text.Json;
using Garvora.Auth.Session;
using Garvora.Core.Platform;

namespace Garvora.Tsd;

/// <summary>Who hosts the handheld-terminal shell ("business", …) and in which mode ("restaurant", …).</summary>
public sealed record TsdHost(string Host, string Mode);

/// <summary>Names items by their scanned code (a host may have none).</summary>
public interface ITsdCatalog
{
    string? NameOf(string code);
}

/// <summary>
/// What every shell of the process shares: the host profile, the app folder (where counts are kept
/// between runs and exported), the signed-in session, the language and the app version.
/// </summary>
public sealed class TsdRuntime(string host, AppDataLayout layout, SessionManager auth, Func<string> language, string appVersion)
{
    private static readonly Lock Gate = new();
    private static TsdRuntime? _shared;

    public string Host { get; } = host;
    public AppDataLayout Layout { get; } = layout;
    public SessionManager Auth { get; } = auth;
    public Func<string> Language { get; } = language;
    public string AppVersion { get; } = appVersion;

    /// <summary>The folder of the shell's files.</summary>
    public string Folder => Directory.CreateDirectory(Path.Combine(Layout.Root, "tsd")).FullName;

    /// <summary>The process's runtime, built by <paramref name="create"/> the first time.</summary>
    public static TsdRuntime Shared(Func<TsdRuntime> create)
    {
        lock (Gate) return _shared ??= create();
    }
}

/// <summary>An operation of the shell (an inventory count, …): its title and the view that runs it
/// (a UI element, made by the UI module that registered it).</summary>
public sealed record TsdOperation(string Id, Func<string> Title, Func<Shell.TsdShellController, object> View);

/// <summary>The operations the shell offers, registered once per process and then only read.</summary>
public sealed class OperationRegistry
{
    private readonly List<TsdOperation> _all = [];

    public void Register(TsdOperation operation)
    {
        lock (_all) if (_all.All(o => o.Id != operation.Id)) _all.Add(operation);
    }

    public IReadOnlyList<TsdOperation> All
    {
        get { lock (_all) return [.. _all]; }
    }
}

/// <summary>
/// A stock count: scanned codes with their quantities, kept in a file so a count survives a restart;
/// finishing writes it out as a CSV (code;name;quantity) and starts a new count.
/// </summary>
public sealed class InventoryCount
{
    private readonly string _file;
    private readonly List<(string Code, int Qty)> _lines;

    public InventoryCount(string folder)
    {
        _file = Path.Combine(folder, "inventory.json");
        _lines = File.Exists(_file)
            ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(_file))?.Select(p => (p.Key, p.Value)).ToList() ?? []
            : [];
    }

    public IReadOnlyList<(string Code, int Qty)> Lines => _lines;

    /// <summary>Adds <paramref name="delta"/> of a code (a scan is +1); a line at zero goes away.</summary>
    public void Add(string code, int delta = 1)
    {
        var i = _lines.FindIndex(l => l.Code == code);
        var qty = (i >= 0 ? _lines[i].Qty : 0) + delta;
        if (i >= 0) _lines.RemoveAt(i);
        if (qty > 0) _lines.Insert(0, (code, qty));
        Save();
    }

    /// <summary>Writes the count to a CSV beside the count file, clears it, and returns the CSV's path.</summary>
    public string Finish(Func<string, string?> nameOf, DateTimeOffset now)
    {
        var path = Path.Combine(Path.GetDirectoryName(_file)!, $"inventory-{now:yyyyMMdd-HHmmss}.csv");
        File.WriteAllLines(path, ["code;name;quantity", .. _lines.Select(l => $"{l.Code};{(nameOf(l.Code) ?? "").Replace(';', ',')};{l.Qty}")]);
        _lines.Clear();
        Save();
        return path;
    }

    private void Save() => File.WriteAllText(_file, JsonSerializer.Serialize(_lines.ToDictionary(l => l.Code, l => l.Qty)));
}
