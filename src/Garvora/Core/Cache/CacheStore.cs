namespace Garvora.Core.Cache;

/// <summary>Texts kept on disk between runs, one folder per person (<c>cache/{personKey}/</c>), so
/// another person signing in never sees them.</summary>
public sealed class CacheStore(string root, Func<string?> personKey)
{
    private string? PathOf(string key) => personKey() is { } person
        ? Path.Combine(root, "cache", person, Uri.EscapeDataString(key)) : null;

    /// <summary>The text and when it was saved, or null.</summary>
    public (string Text, DateTimeOffset SavedAt)? Read(string key)
    {
        var path = PathOf(key);
        if (path is null || !File.Exists(path)) return null;
        try { return (File.ReadAllText(path), File.GetLastWriteTimeUtc(path)); }
        catch (IOException) { return null; }
    }

    public void Write(string key, string text)
    {
        if (PathOf(key) is not { } path) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, true);
    }

    public void Remove(string key)
    {
        if (PathOf(key) is { } path) File.Delete(path);
    }
}
