/*
 * Keeps an admin mode and a selected location id in one JSON object file. Every get re-parses the
 * file, and every set rewrites the whole object under a lock.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrareTec.Common;

namespace BrareTec.Session;

public sealed class BusinessPrefs(string path)
{
    public const string FileName = "business-prefs.json";

    private readonly Lock _lock = new();

    public AdminMode? Mode
    {
        get => AdminModes.Parse(Read()["mode"]?.GetValue<string>());
        set => Write(o => o["mode"] = value == null ? null : value.Value.Wire());
    }

    public string? SelectedLocationId
    {
        // An empty string reads as null, the same as a missing key.
        get => Read()["selectedLocation"]?.GetValue<string>() is { Length: > 0 } id ? id : null;
        set => Write(o => o["selectedLocation"] = value);
    }

    private JsonObject Read()
    {
        lock (_lock)
        {
            try
            {
                // A missing, unreadable or non-object file yields an empty object, so both getters
                // then return null.
                return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj
                    ? obj : new JsonObject();
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
            {
                return new JsonObject();
            }
        }
    }

    private void Write(Action<JsonObject> change)
    {
        lock (_lock)
        {
            // One lock spans the read, the change and the write, so concurrent setters on this
            // instance keep each other's keys.
            var obj = Read();
            change(obj);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing a side file and then moving it over the target avoids leaving a
                // half-written file at the path.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, path, overwrite: true);
            }
            catch (IOException)
            {
                // best effort
            }
        }
    }
}
