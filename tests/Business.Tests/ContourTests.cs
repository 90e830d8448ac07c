/*
 * Tests for picking the backend circuit by contour. A fresh sign-up lands on the AwsOwner circuit,
 * with "international" remembered as the sticky contour. Pinning a mode, clearing the sticky value
 * and setting a brand domain makes the next brand lookup return the account circuit with that
 * domain. The second test checks that a location write made right after such a switch still
 * reaches the data bucket.
 */
using Garvora.Auth.Contour;
using Garvora.Core.Config;

namespace Business.Tests;

[Collection("backend")]
public sealed class ContourTests(BackendFixture backend)
{
    [Fact]
    public async Task APinnedContourPicksTheCircuitAndAutomaticChoiceSticksAfterSignIn()
    {
        var auth = backend.NewAuth();
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", null);
        Assert.Equal(BrandCircuit.AwsOwner, auth.Sessions.CurrentCircuit);
        Assert.Equal("international", auth.Contour.Sticky);

        auth.Contour.SetMode(ContourMode.Russia);
        auth.Contour.ClearSticky();
        auth.Contour.SetBrandDomain("admin.example.test");
        // The brand is resolved after all three calls, so it reflects the new mode, the cleared
        // sticky value and the domain.
        var brand = await auth.Sessions.BrandAsync();

        Assert.Equal(BrandCircuit.AccountCircuit, brand.Circuit);
        Assert.Equal("admin.example.test", brand.Domain);
        Assert.Null(auth.Contour.Sticky);
    }

    [Fact]
    public async Task AWriteRightAfterAContourSwitchReachesTheDataBucket()
    {
        var (s, id) = await backend.OwnerWithLocationAsync();
        await using var _s = s;
        // As the Account tab switches: the mode, then the sticky contour and the brand domain cleared.
        var contour = s.Auth.Contour;
        contour.SetMode(ContourMode.International);
        contour.ClearSticky();
        // Passing null clears the brand domain.
        contour.SetBrandDomain(null);

        var saved = await s.LocationsRepo.SaveLocationAsync(id, new() { ["currency"] = "USD" }, s.Life);

        Assert.True(saved.Success, saved.Reason);
        await s.RefreshLocationsAsync();
        // The fixture's only location now reads back with currency USD.
        Assert.Equal("USD", s.Locations.Single().Currency);
    }
}
