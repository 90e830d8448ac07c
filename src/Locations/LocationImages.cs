/*
 * Stores and addresses a location's web images in the data bucket under
 * locations/{prefix}/{kind}/{version}/{size}. The upload reads the location profile for its prefix
 * and uses env.NowMs() as the version, while LocationImageUrl rebuilds the same key for a size the
 * caller gives.
 */
using BrareTec.Data;
using BrareTec.Images;

namespace BrareTec.Locations;

/// <summary>A location's web images (hero, logo, background), kept under the location's storage
/// prefix with a version per upload.</summary>
public static class LocationImages
{
    /// <summary>Stores the image and returns its version (the upload time).</summary>
    public static async Task<long> UploadLocationImageAsync(this ImageRepository images, string locId, string kind,
        byte[] bytes, string ext, CancellationToken ct)
    {
        var env = images.Env;
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        var profile = BusinessEnv.ParseObject(await env.ReadOrNullAsync(LocationsRepository.LocProfileKey(owner, locId), ct).ConfigureAwait(false));
        // When the profile has no s3Prefix, the prefix is the upper-cased id, as in
        // LocationInfo.FromProfile.
        var prefix = (string?)profile?["s3Prefix"] ?? locId.ToUpperInvariant();
        var version = env.NowMs();
        // ".PNG" gives image/png; any extension other than png or webp is labeled image/jpeg.
        var type = ext.TrimStart('.').ToLowerInvariant() switch { "png" => "image/png", "webp" => "image/webp", _ => "image/jpeg" };
        await env.Storage.PutBytesAsync(await env.DataBucketAsync(ct).ConfigureAwait(false),
            KeyOf(prefix, kind, version, "large"), bytes, type, ct).ConfigureAwait(false);
        return version;
    }

    public static string LocationImageUrl(this ImageRepository images, string s3Prefix, string kind, long version, string sizeKey)
    {
        var brand = images.Env.Sessions.Brand;
        return $"{brand.StorageBase.TrimEnd('/')}/{brand.DataBucket}/{KeyOf(s3Prefix, kind, version, sizeKey)}";
    }

    private static string KeyOf(string prefix, string kind, long version, string sizeKey) =>
        $"locations/{prefix}/{kind}/{version}/{sizeKey}";
}
