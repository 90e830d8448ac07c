/*
 * Exposes the owner-signup screens' texts as static members, each reading its key from one
 * GarvoraStringTable. The table is built over this assembly's
 * "Garvora.Auth.UI.Strings.OwnerSignupStrings" resource under the name "owner-signup". A module
 * initializer registers it with GarvoraStrings when the module loads, before any member is read.
 */
using Garvora.UI.Localization;

namespace Garvora.Auth.UI.Strings;

/// <summary>Texts of the sign-in platform's screens (owner-signup).</summary>
public static class OwnerSignupStrings
{
    public static readonly GarvoraStringTable Table =
        new(typeof(OwnerSignupStrings).Assembly, "Garvora.Auth.UI.Strings.OwnerSignupStrings", "owner-signup");

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>
    /// Lists the seventeen keys that the sixteen properties and Failed read below, one for one, so
    /// it stays in step with them.
    /// </summary>
    public static readonly string[] AllKeys = ["ContinueSetup", "CompanyTitle", "FreePlanTitle", "FreePlanHint", "CompanyName", "BusinessType", "TypeRestaurant", "TypeSalon", "TypeShop", "Create", "CheckAgain", "Close", "StepActivation", "StepVerification", "StepBilling", "StepNoCompany", "Failed"];

    /// <summary>
    /// Each property calls Table.Get on every read, so this class holds no copy of the text.
    /// </summary>
    public static string ContinueSetup => Table.Get("ContinueSetup");
    public static string CompanyTitle => Table.Get("CompanyTitle");
    public static string FreePlanTitle => Table.Get("FreePlanTitle");
    public static string FreePlanHint => Table.Get("FreePlanHint");
    public static string CompanyName => Table.Get("CompanyName");
    public static string BusinessType => Table.Get("BusinessType");
    public static string TypeRestaurant => Table.Get("TypeRestaurant");
    public static string TypeSalon => Table.Get("TypeSalon");
    public static string TypeShop => Table.Get("TypeShop");
    public static string Create => Table.Get("Create");
    public static string CheckAgain => Table.Get("CheckAgain");
    public static string Close => Table.Get("Close");
    public static string StepActivation => Table.Get("StepActivation");
    public static string StepVerification => Table.Get("StepVerification");
    public static string StepBilling => Table.Get("StepBilling");
    public static string StepNoCompany => Table.Get("StepNoCompany");
    /// <summary>
    /// Unlike the properties, Failed goes through Table.Format to fill the entry's "reason"
    /// placeholder with the given text.
    /// </summary>
    public static string Failed(string reason) => Table.Format("Failed", ("reason", reason));
}
