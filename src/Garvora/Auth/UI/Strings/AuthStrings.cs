/*
 * Supplies the auth screens' texts from one string table, which is registered with the shared
 * string registry when the assembly loads. Each accessor reads the table on every call, so the
 * current language applies. Accessors that take arguments fill named values into the text.
 */
using Garvora.UI.Localization;

namespace Garvora.Auth.UI.Strings;

/// <summary>Texts of the sign-in platform's screens (auth).</summary>
public static class AuthStrings
{
    /// <summary>
    /// The table is loaded from this assembly under the base name given here, with the name "auth".
    /// </summary>
    public static readonly GarvoraStringTable Table =
        new(typeof(AuthStrings).Assembly, "Garvora.Auth.UI.Strings.AuthStrings", "auth");

    /// <summary>
    /// A module initializer runs before any code in this assembly is used, so the table is
    /// registered without an explicit call.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>
    /// Lists the same 24 keys that the accessors below read, one for each accessor.
    /// </summary>
    public static readonly string[] AllKeys = ["SignInTitle", "SignUpTitle", "Email", "Password", "Name", "SignIn", "SignUp", "HaveAccount", "NoAccount", "Social", "ErrorNotAuthorized", "ErrorUserExists", "ErrorInvalidInput", "ErrorNetwork", "ErrorOther", "DeletionTitle", "DeletionHint", "DeletionExport", "DeletionDelete", "DeletionConfirm", "DeletionScheduled", "DeletionCancel", "DeletionSignOut", "DeletionFailed"];

    /// <summary>
    /// Fills the named value "brand" into the title text.
    /// </summary>
    public static string SignInTitle(string brand) => Table.Format("SignInTitle", ("brand", brand));
    public static string SignUpTitle => Table.Get("SignUpTitle");
    public static string Email => Table.Get("Email");
    public static string Password => Table.Get("Password");
    public static string Name => Table.Get("Name");
    public static string SignIn => Table.Get("SignIn");
    public static string SignUp => Table.Get("SignUp");
    public static string HaveAccount => Table.Get("HaveAccount");
    public static string NoAccount => Table.Get("NoAccount");
    public static string Social => Table.Get("Social");
    public static string ErrorNotAuthorized => Table.Get("ErrorNotAuthorized");
    public static string ErrorUserExists => Table.Get("ErrorUserExists");
    public static string ErrorInvalidInput => Table.Get("ErrorInvalidInput");
    public static string ErrorNetwork => Table.Get("ErrorNetwork");
    /// <summary>
    /// Puts the refusal code into the text exactly as it was given.
    /// </summary>
    public static string ErrorOther(string code) => Table.Format("ErrorOther", ("code", code));
    public static string DeletionTitle => Table.Get("DeletionTitle");
    public static string DeletionHint => Table.Get("DeletionHint");
    public static string DeletionExport => Table.Get("DeletionExport");
    public static string DeletionDelete => Table.Get("DeletionDelete");
    public static string DeletionConfirm => Table.Get("DeletionConfirm");
    /// <summary>
    /// The date comes in already formatted, as a short local date or an empty string.
    /// </summary>
    public static string DeletionScheduled(string date) => Table.Format("DeletionScheduled", ("date", date));
    public static string DeletionCancel => Table.Get("DeletionCancel");
    public static string DeletionSignOut => Table.Get("DeletionSignOut");
    /// <summary>
    /// The deletion screens pass an exception's message as the reason.
    /// </summary>
    public static string DeletionFailed(string reason) => Table.Format("DeletionFailed", ("reason", reason));
}
