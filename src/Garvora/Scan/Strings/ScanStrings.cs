/*
 * Looks up the camera scanner's texts: each property fetches the entry named after itself from one
 * shared string table, and AllKeys lists those same four names.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.Scan.Strings;

/// <summary>Texts of the camera scanner.</summary>
public static class ScanStrings
{
    public static string CameraUnavailable => Table.Get(nameof(CameraUnavailable));
    public static string ModeAny => Table.Get(nameof(ModeAny));
    public static string ModeBarcode => Table.Get(nameof(ModeBarcode));
    public static string ModeQr => Table.Get(nameof(ModeQr));

    public static readonly GarvoraStringTable Table = new(typeof(ScanStrings).Assembly, "Garvora.Scan.Strings.ScanStrings", "scan");

    public static readonly string[] AllKeys = [nameof(CameraUnavailable), nameof(ModeAny), nameof(ModeBarcode), nameof(ModeQr)];

    /// <summary>
    /// Runs when the assembly is loaded, so the table is registered with GarvoraStrings before any
    /// screen reads a text from it.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => GarvoraStrings.Register(Table);
}
