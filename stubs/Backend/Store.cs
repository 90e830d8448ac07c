// Part of the backend stand-in: the backend's data store, kept as JSON and bytes in one folder.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The stand-in's data folder: JSON documents, stored objects with their ETags, and the
/// local secret that signs tokens and presigned URLs.</summary>
public sealed class Store
{
    private readonly Lock _gate = new();
    private readonly byte[] _secret;

    public Store(string dir)
    {
        Dir = Directory.CreateDirectory(dir).FullName;
        var secretFile = Path.Combine(Dir, "secret.key");
        if (!File.Exists(secretFile)) File.WriteAllBytes(secretFile, RandomNumberGenerator.GetBytes(32));
        _secret = File.ReadAllBytes(secretFile);
    }

    public string Dir { get; }

    // ---- JSON documents -------------------------------------------------------------------

    public JsonObject Doc(string name)
    {
        lock (_gate)
        {
            var path = Path.Combine(Dir, name + ".json");
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? [] : [];
        }
    }

    /// <summary>Reads, changes and writes back one document under the lock.</summary>
    public T Update<T>(string name, Func<JsonObject, T> change)
    {
        lock (_gate)
        {
            var path = Path.Combine(Dir, name + ".json");
            var doc = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? [] : [];
            var result = change(doc);
            File.WriteAllText(path, doc.ToJsonString());
            return result;
        }
    }

    // ---- objects ------------------------------------------------------------------------

    public sealed record StoredObject(byte[] Bytes, string ETag, string ContentType);

    private string ObjectPath(string bucket, string key)
    {
        if (bucket.Contains("..") || key.Contains("..") || bucket.Contains('/'))
            throw new ArgumentException("bad key");
        return Path.Combine(Dir, "objects", bucket, key.Replace('/', Path.DirectorySeparatorChar));
    }

    public StoredObject? Get(string bucket, string key)
    {
        lock (_gate)
        {
            var path = ObjectPath(bucket, key);
            if (!File.Exists(path)) return null;
            var bytes = File.ReadAllBytes(path);
            var type = File.Exists(path + ".type") ? File.ReadAllText(path + ".type") : "application/octet-stream";
            return new StoredObject(bytes, ETagOf(bytes), type);
        }
    }

    /// <summary>Writes under the conditions: null when a condition fails (412), else the new ETag.</summary>
    public string? Put(string bucket, string key, byte[] bytes, string? contentType, string? ifMatch, string? ifNoneMatch)
    {
        lock (_gate)
        {
            var current = Get(bucket, key);
            if (ifMatch is not null && (current is null || !SameTag(current.ETag, ifMatch))) return null;
            if (ifNoneMatch is not null && current is not null && (ifNoneMatch == "*" || SameTag(current.ETag, ifNoneMatch))) return null;
            var path = ObjectPath(bucket, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, bytes);
            File.WriteAllText(path + ".type", contentType ?? "application/octet-stream");
            return ETagOf(bytes);
        }
    }

    /// <summary>An object was written through the storage routes (the backend's object triggers).</summary>
    public event Action<string, string>? Written;

    public void OnWritten(string bucket, string key) => Written?.Invoke(bucket, key);

    public bool Delete(string bucket, string key)
    {
        lock (_gate)
        {
            var path = ObjectPath(bucket, key);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            File.Delete(path + ".type");
            return true;
        }
    }

    public static string ETagOf(byte[] bytes) => "\"" + Convert.ToHexStringLower(MD5.HashData(bytes)) + "\"";

    private static bool SameTag(string etag, string given) =>
        given == "*" || etag == given.Trim() || etag == "\"" + given.Trim().Trim('"') + "\"";

    // ---- signing --------------------------------------------------------------------------

    public string Sign(string text) =>
        Base64Url(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(text)));

    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>The stand-in's own address as the caller reached it.</summary>
    public static string BaseOf(HttpRequest r) => $"{r.Scheme}://{r.Host}";

    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
}
