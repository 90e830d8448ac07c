/*
 * Keeps four optional choices for the admin console in one JSON object on disk. Every getter
 * re-reads and parses the file, and every setter reads it, changes one field and writes the whole
 * object back. Both paths take the same lock, so on one instance two setters cannot interleave and
 * drop each other's field. Missing, unparseable or non-object content reads as an empty object,
 * which each getter turns into null.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using BrareTec.Common;

namespace BrareTec.Session;

/// <summary>
/// The host's per-user preferences file, <c>business-prefs.json</c>: a
/// JSON object of string fields (<c>mode</c>, <c>selectedLocation</c>,
/// <c>stopTerm</c>, <c>orderSound</c>). One file, read and written
/// field-at-a-time under a lock: a field this build does not know is
/// preserved verbatim, and a damaged or unreadable file reads back as
/// default rather than throwing.
/// </summary>
public sealed class BusinessPrefs
{
    /// <summary>The file name — the caller supplies its directory.</summary>
    public const string FileName = "business-prefs.json";

    private readonly string _path;
    /// <summary>
    /// Serialises only this instance's calls; another instance or process on the same file is not
    /// held off by it.
    /// </summary>
    private readonly Lock _lock = new();

    public BusinessPrefs(string path) => _path = path;

    /// <summary>The panel the admin opens into; null until chosen once.</summary>
    public AdminMode? Mode
    {
        // Parse trims and lowercases, so "  SALON " reads as Salon and an unknown word such as
        // "bar" as null.
        get => AdminModes.Parse(Read()["mode"]?.GetValue<string>());
        // Null stores a JSON null under mode rather than removing the key; the indexer then
        // returns no node, so the getter yields null.
        set => Write(o => o["mode"] = value?.Wire());
    }

    /// <summary>The location the admin picked, as its JSON id.</summary>
    public string? SelectedLocationId
    {
        get
        {
            var v = Read()["selectedLocation"]?.GetValue<string>();
            // An empty string reads as null, the same as an absent key, so "selectedLocation": ""
            // gives null.
            return v is { Length: > 0 } ? v : null;
        }
        set => Write(o => o["selectedLocation"] = value);
    }

    /// <summary>The spoken stop word, as the admin set it; null when unset.</summary>
    public string? StopTerm
    {
        get
        {
            var v = Read()["stopTerm"]?.GetValue<string>();
            return v is { Length: > 0 } ? v : null;
        }
        set => Write(o => o["stopTerm"] = value);
    }

    /// <summary>The chosen new-order sound id; null when unset.</summary>
    public string? OrderSound
    {
        get
        {
            var v = Read()["orderSound"]?.GetValue<string>();
            return v is { Length: > 0 } ? v : null;
        }
        set => Write(o => o["orderSound"] = value);
    }

    /// <summary>The object as persisted; an unreadable file reads as empty.</summary>
    private JsonObject Read()
    {
        lock (_lock)
        {
            try
            {
                // A root that parses but is not an object, such as an array, also yields an empty
                // object, and the next setter then replaces that content with an object holding
                // only its own field.
                return File.Exists(_path)
                    && JsonNode.Parse(File.ReadAllText(_path)) is JsonObject o
                        ? o
                        : new JsonObject();
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
            {
                return new JsonObject();
            }
        }
    }

    /// <summary>
    /// Applies <paramref name="change"/> to the on-disk object and writes it
    /// atomically — staging under a <c>.tmp</c> name and moving over the real
    /// file, so a crash mid-write can never strand the single file that holds
    /// the admin's remembered choices as a truncated stub.
    /// </summary>
    private void Write(Action<JsonObject> change)
    {
        lock (_lock)
        {
            var o = Read();
            change(o);
            try
            {
                // Creates the directory on the first save, so the caller's directory need not
                // exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, _path, overwrite: true);
            }
            catch (IOException)
            {
                // A failed save costs a re-pick next start, never the session.
            }
        }
    }
}
