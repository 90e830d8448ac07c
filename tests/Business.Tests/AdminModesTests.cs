/*
 * Checks that AdminModes.Parse reads mode words in any case and with surrounding spaces, reads
 * back each listed mode's Wire form, and gives null for an unknown word or null.
 */
using BrareTec.Common;
using BrareTec.Session;

namespace Business.Tests;

public sealed class AdminModesTests
{
    [Theory]
    [InlineData("restaurant", AdminMode.Restaurant)]
    [InlineData("  SALON ", AdminMode.Salon)]
    [InlineData("Shop", AdminMode.Shop)]
    public void ParsesTheWireFormInAnyCase(string wire, AdminMode mode)
    {
        Assert.Equal(mode, AdminModes.Parse(wire));
        Assert.Equal(mode, AdminModes.Parse(mode.Wire()));
    }

    [Theory]
    [InlineData("bar")]
    [InlineData(null)]
    public void AnUnknownWordIsNoMode(string? wire) => Assert.Null(AdminModes.Parse(wire));
}
