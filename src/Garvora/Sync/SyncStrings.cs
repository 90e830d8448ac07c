/*
 * Returns the sync feedback texts for one language. Plain texts come straight from the table in
 * Language. The counted and reason texts fill named placeholders in the looked-up template.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.Sync;

/// <summary>Texts of the sync feedback, in one language.</summary>
public sealed class SyncStrings(string language)
{
    public static SyncStrings For(string language) => new(language);

    public string Language { get; } = language;
    public string Saved => Table.Get(nameof(Saved), Language);
    public string Queued => Table.Get(nameof(Queued), Language);
    public string Failed => Table.Get(nameof(Failed), Language);
    public string FailedWith(string reason) => Fill(nameof(FailedWith), ("reason", reason));
    public string BannerWaiting(int count) => Fill(nameof(BannerWaiting), ("count", count));
    public string BannerFailed(int count) => Fill(nameof(BannerFailed), ("count", count));
    public string LoadFailed => Table.Get(nameof(LoadFailed), Language);
    public string AuthRequired => Table.Get(nameof(AuthRequired), Language);
    public string NotSentLabel => Table.Get(nameof(NotSentLabel), Language);
    public string CopyFromLabel(string time) => Fill(nameof(CopyFromLabel), ("time", time));

    /// <summary>
    /// Each pair replaces "{name}" in the template in turn: with a template "{count} waiting" and
    /// count 3, the result is "3 waiting". A placeholder the template lacks changes nothing.
    /// </summary>
    private string Fill(string key, params (string Name, object? Value)[] values) =>
        values.Aggregate(Table.Get(key, Language), (t, v) => t.Replace("{" + v.Name + "}", Convert.ToString(v.Value)));

    public static readonly GarvoraStringTable Table = new(typeof(SyncStrings).Assembly, "Garvora.Sync.SyncStrings", "sync");

    /// <summary>
    /// Lists every text name, including the ones that take values, under the same names the
    /// properties look up.
    /// </summary>
    public static readonly string[] AllKeys = [nameof(Saved), nameof(Queued), nameof(Failed), nameof(FailedWith), nameof(BannerWaiting), nameof(BannerFailed),
        nameof(LoadFailed), nameof(AuthRequired), nameof(NotSentLabel), nameof(CopyFromLabel)];

    [ModuleInitializer]
    internal static void Register() => GarvoraStrings.Register(Table);
}
