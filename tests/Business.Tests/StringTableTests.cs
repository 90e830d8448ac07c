/*
 * Checks the generated string tables. Texts are read in English, and a named placeholder or a
 * positional {0} is replaced by the value given. A key with no text reads back as the key itself.
 * Every key that each listed table exposes has a non-blank text in the resource named after that
 * table's class.
 */
using System.Globalization;
using System.Resources;
using BrareTec.Strings;
using Garvora.UI.Localization;

namespace Business.Tests;

public sealed class StringTableTests
{
    [Fact]
    public void ReadsATextAndFillsNamedValuesFromItsResource()
    {
        // Forces English, so the texts below come from the English resources.
        GarvoraLanguage.SetOverride("en");
        Assert.False(string.IsNullOrWhiteSpace(BusinessStrings.AppTitle));
        // A missing text would read as its key (see the test below), so equality with the key name
        // would mean no text was found.
        Assert.NotEqual("AppTitle", BusinessStrings.AppTitle);

        var line = ConnectDeviceStrings.ApprovedText("Till", "Front desk");
        Assert.Contains("Till", line);
        Assert.Contains("Front desk", line);
        // No braces left means every placeholder was filled.
        Assert.DoesNotContain("{", line);
    }

    [Fact]
    public void FillsPositionalValues()
    {
        var line = VerticalStrings.ShopScanNotFound("4600000000017");
        Assert.Contains("4600000000017", line);
        Assert.DoesNotContain("{0}", line);
    }

    [Fact]
    public void AKeyWithNoTextReadsAsTheKey() =>
        Assert.Equal("NoSuchKey", BusinessStrings.Table.Get("NoSuchKey", "en"));

    [Theory]
    [MemberData(nameof(Tables))]
    public void EveryKeyOfABuiltTableHasAText(Type table, string[] keys)
    {
        // Each table reads the resource named after its own class.
        var resources = new ResourceManager(table.FullName!, table.Assembly);
        // Reads each key for the invariant culture, that is the neutral resource; a missing or
        // whitespace-only text counts as missing.
        var missing = keys.Where(k => string.IsNullOrWhiteSpace(resources.GetString(k, CultureInfo.InvariantCulture))).ToArray();
        Assert.Empty(missing);
    }

    /// <summary>
    /// Pairs each table type with its AllKeys list; a table added without an entry here is not
    /// checked.
    /// </summary>
    public static TheoryData<Type, string[]> Tables() => new()
    {
        { typeof(BusinessStrings), BusinessStrings.AllKeys },
        { typeof(BusinessDeviceStrings), BusinessDeviceStrings.AllKeys },
        { typeof(ConnectDeviceStrings), ConnectDeviceStrings.AllKeys },
        { typeof(EnrollmentsStrings), EnrollmentsStrings.AllKeys },
        { typeof(GuestChatStrings), GuestChatStrings.AllKeys },
        { typeof(LeadsStrings), LeadsStrings.AllKeys },
        { typeof(OrdersStrings), OrdersStrings.AllKeys },
        { typeof(ReservationsStrings), ReservationsStrings.AllKeys },
        { typeof(TalkStrings), TalkStrings.AllKeys },
        { typeof(VerticalStrings), VerticalStrings.AllKeys },
        { typeof(Garvora.UI.Strings.UiStrings), Garvora.UI.Strings.UiStrings.AllKeys },
        { typeof(Garvora.Voice.Windows.Strings.VoiceStrings), Garvora.Voice.Windows.Strings.VoiceStrings.AllKeys },
        { typeof(Garvora.UI.Strings.RecoveryStrings), Garvora.UI.Strings.RecoveryStrings.AllKeys },
        { typeof(Garvora.Auth.UI.Strings.OwnerSignupStrings), Garvora.Auth.UI.Strings.OwnerSignupStrings.AllKeys },
        { typeof(Garvora.Auth.UI.Strings.AuthStrings), Garvora.Auth.UI.Strings.AuthStrings.AllKeys },
        { typeof(Garvora.Scan.Strings.ScanStrings), Garvora.Scan.Strings.ScanStrings.AllKeys },
        { typeof(Garvora.Tsd.Strings.TsdShellStrings), Garvora.Tsd.Strings.TsdShellStrings.AllKeys },
        { typeof(Garvora.Mail.UI.CommonStrings), Garvora.Mail.UI.CommonStrings.AllKeys },
    };
}
