/*
 * Exposes the mail section's texts as static properties, each looked up in one string table by the
 * property's own name. It also lists the same keys for a completeness check and registers the
 * table with GarvoraStrings when the module initialises. Adding a text means a new property, an
 * AllKeys entry and a table text, all under the same name.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.Mail.UI;

/// <summary>Texts of the mail section (shared by its screens and the notifications it asks for).</summary>
public static class CommonStrings
{
    /// <summary>
    /// The getter calls Table.Get on every read. Because nameof keeps the key equal to the property
    /// name, renaming a property also renames its key.
    /// </summary>
    public static string Title => Table.Get(nameof(Title));
    public static string Refresh => Table.Get(nameof(Refresh));
    public static string Settings => Table.Get(nameof(Settings));
    public static string NewMail => Table.Get(nameof(NewMail));
    public static string NoMailboxes => Table.Get(nameof(NoMailboxes));
    public static string NoMessages => Table.Get(nameof(NoMessages));
    public static string PickMessage => Table.Get(nameof(PickMessage));
    public static string Locked => Table.Get(nameof(Locked));
    public static string Password => Table.Get(nameof(Password));
    public static string Unlock => Table.Get(nameof(Unlock));
    public static string WrongPassword => Table.Get(nameof(WrongPassword));
    public static string Reply => Table.Get(nameof(Reply));
    public static string Send => Table.Get(nameof(Send));
    public static string ReplySent => Table.Get(nameof(ReplySent));
    public static string LoadFailed => Table.Get(nameof(LoadFailed));
    public static string SendFailed => Table.Get(nameof(SendFailed));
    public static string SentByYou => Table.Get(nameof(SentByYou));
    public static string OpenInWeb => Table.Get(nameof(OpenInWeb));
    public static string NotifyThisDevice => Table.Get(nameof(NotifyThisDevice));
    public static string SystemNotificationsOff => Table.Get(nameof(SystemNotificationsOff));
    public static string ManageOnWeb => Table.Get(nameof(ManageOnWeb));
    public static string SignOutTitle => Table.Get(nameof(SignOutTitle));
    public static string SignOutPasswords => Table.Get(nameof(SignOutPasswords));

    /// <summary>
    /// This is created during static initialisation, which the first use of Table in Register
    /// triggers, so it exists before it is registered.
    /// </summary>
    public static readonly GarvoraStringTable Table = new(typeof(CommonStrings).Assembly, "Garvora.Mail.UI.CommonStrings", "mail");

    /// <summary>Every key of the table, for the check that each has a text.</summary>
    public static readonly string[] AllKeys =
    [
        nameof(Title),
        nameof(Refresh),
        nameof(Settings),
        nameof(NewMail),
        nameof(NoMailboxes),
        nameof(NoMessages),
        nameof(PickMessage),
        nameof(Locked),
        nameof(Password),
        nameof(Unlock),
        nameof(WrongPassword),
        nameof(Reply),
        nameof(Send),
        nameof(ReplySent),
        nameof(LoadFailed),
        nameof(SendFailed),
        nameof(SentByYou),
        nameof(OpenInWeb),
        nameof(NotifyThisDevice),
        nameof(SystemNotificationsOff),
        nameof(ManageOnWeb),
        nameof(SignOutTitle),
        nameof(SignOutPasswords),
    ];

    /// <summary>
    /// ModuleInitializer makes the runtime call Register when this assembly's module is
    /// initialised, before other code in it runs, so the table is registered before any screen
    /// reads a text.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => GarvoraStrings.Register(Table);
}
