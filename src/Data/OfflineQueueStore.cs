using System.Text.Json.Nodes;

namespace BrareTec.Data;

/// <summary>A list of pending writes kept in one JSON file, so it outlives the run.</summary>
public sealed class OfflineQueueStore<T>(string path, Func<T, JsonNode?> encode, Func<JsonNode, T?> decode)
{
    private readonly Lock _gate = new();

    public List<T> Load()
    {
        lock (_gate)
        {
            if (!File.Exists(path)) return [];
            try
            {
                return (JsonNode.Parse(File.ReadAllText(path)) as JsonArray ?? [])
                    .Select(n => n is null ? default : decode(n)).Where(x => x is not null).Select(x => x!).ToList();
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or IOException) { return []; }
        }
    }

    public void Save(IEnumerable<T> items)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path + ".tmp", new JsonArray(items.Select(encode).ToArray()).ToJsonString());
            File.Move(path + ".tmp", path, true);
        }
    }
}

/// <summary>A write that could not be made for want of network; it stays queued.</summary>
public sealed class OfflineWriteException(string message, Exception? inner = null) : Exception(message, inner);
