/*
 * Serves the handheld shell's texts from one string table, using each property's own name as its
 * key. Each read does a fresh lookup, so a text reflects the table's current state. The table is
 * registered when the module loads.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.Tsd.Strings;

/// <summary>Texts of the handheld-terminal shell.</summary>
public static class TsdShellStrings
{
    public static string ModeTitle => Table.Get(nameof(ModeTitle));
    public static string Operations => Table.Get(nameof(Operations));
    public static string InventoryTitle => Table.Get(nameof(InventoryTitle));
    public static string InventoryHint => Table.Get(nameof(InventoryHint));
    public static string InventoryEmpty => Table.Get(nameof(InventoryEmpty));
    public static string InventoryFinish => Table.Get(nameof(InventoryFinish));
    public static string InventorySaved(string path) => Table.Format(nameof(InventorySaved), ("path", path));
    public static string Close => Table.Get(nameof(Close));

    public static readonly GarvoraStringTable Table = new(typeof(TsdShellStrings).Assembly, "Garvora.Tsd.Strings.TsdShellStrings", "tsd");

    /// <summary>
    /// Every key the properties above use; InventorySaved fills a "path" placeholder.
    /// </summary>
    public static readonly string[] AllKeys = [nameof(ModeTitle), nameof(Operations), nameof(InventoryTitle), nameof(InventoryHint),
        nameof(InventoryEmpty), nameof(InventoryFinish), nameof(InventorySaved), nameof(Close)];

    [ModuleInitializer]
    internal static void Register() => GarvoraStrings.Register(Table);
}
