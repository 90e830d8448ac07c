using System.Text.Json;

namespace Garvora.Platform.Notifications;

/// <summary>The last registration made: for which installation, what it said (a fingerprint) and when.</summary>
public sealed record PushState(string InstallationId, string Fingerprint, DateTimeOffset RegisteredAt);

/// <summary>Keeps the <see cref="PushState"/> in one JSON file, written whole through a temp file.</summary>
public sealed class JsonFilePushStateStore(string path)
{
    private readonly Lock _gate = new();

    public PushState? Load()
    {
        lock (_gate)
        {
            try { return File.Exists(path) ? JsonSerializer.Deserialize<PushState>(File.ReadAllText(path)) : null; }
            catch (JsonException) { return null; }
        }
    }

    public void Save(PushState state)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(state));
            File.Move(path + ".tmp", path, overwrite: true);
        }
    }

    public void Clear()
    {
        lock (_gate)
            if (File.Exists(path)) File.Delete(path);
    }
}
