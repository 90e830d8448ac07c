using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.UI.Strings;

/// <summary>Texts shown while the app recovers from a lost session.</summary>
public static class RecoveryStrings
{
    public static string Session => Table.Get(nameof(Session));

    public static readonly GarvoraStringTable Table = new(typeof(RecoveryStrings).Assembly, "Garvora.UI.Strings.RecoveryStrings", "recovery");

    /// <summary>Every key of the table, for the check that each has a text.</summary>
    public static readonly string[] AllKeys = [nameof(Session)];

    [ModuleInitializer]
    internal static void Register() => GarvoraStrings.Register(Table);
}
