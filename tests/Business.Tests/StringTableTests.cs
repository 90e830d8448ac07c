using BrareTec.Strings;
using Garvora.UI.Localization;

namespace Business.Tests;

public sealed class StringTableTests
{
    [Fact]
    public void ReadsATextAndFillsNamedValuesFromItsResource()
    {
        GarvoraLanguage.SetOverride("en");
        Assert.False(string.IsNullOrWhiteSpace(BusinessStrings.AppTitle));
        Assert.NotEqual("AppTitle", BusinessStrings.AppTitle);

        var line = ConnectDeviceStrings.ApprovedText("Till", "Front desk");
        Assert.Contains("Till", line);
        Assert.Contains("Front desk", line);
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
    public void EveryKeyOfABuiltTableHasAText(GarvoraStringTable table, string[] keys)
    {
        var missing = keys.Where(k => table.Get(k, "en") == k).ToArray();
        Assert.Empty(missing);
    }

    public static TheoryData<GarvoraStringTable, string[]> Tables() => new()
    {
        { BusinessStrings.Table, BusinessStrings.AllKeys },
        { BusinessDeviceStrings.Table, BusinessDeviceStrings.AllKeys },
        { ConnectDeviceStrings.Table, ConnectDeviceStrings.AllKeys },
        { EnrollmentsStrings.Table, EnrollmentsStrings.AllKeys },
        { GuestChatStrings.Table, GuestChatStrings.AllKeys },
        { LeadsStrings.Table, LeadsStrings.AllKeys },
        { OrdersStrings.Table, OrdersStrings.AllKeys },
        { ReservationsStrings.Table, ReservationsStrings.AllKeys },
        { TalkStrings.Table, TalkStrings.AllKeys },
        { VerticalStrings.Table, VerticalStrings.AllKeys },
    };
}
