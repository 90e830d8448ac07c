/*
 * Tests the photo-enhance flow for dish images against the backend fixture. A session opens on an
 * uploaded dish photo, runs a job, and applies the result as the dish image. A generated picture
 * is also applied as a dish original. Two pure models are checked as well: one maps job state to
 * the tile's state and the other picks the window's primary action.
 */
using BrareTec.Menu;
using BrareTec.PhotoEnhance;
using ImageMagick;

namespace Business.Tests;

/// <summary>The photo tab's jobs: an uploaded dish photo enhanced at the stand-in and the result
/// applied; a generated picture taken as the original; the tile's and window's face for each state.</summary>
[Collection("backend")]
public sealed class PhotoEnhanceTests(BackendFixture backend)
{
    /// <summary>
    /// Polls up to 200 × 50 ms (10 s) and then asserts, so a condition that never comes true fails
    /// instead of hanging.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task AnUploadedPhotoIsTurnedByAJobAndTheResultBecomesTheDishPhoto()
    {
        await using var s = await MenuTests.OwnerSessionAsync(backend);
        var dish = new EditableDish { Id = "item_cake", CategoryId = "desserts", Name = "Cake" };
        // The dish is created first because the upload and the enhance photo reference item_cake.
        Assert.True((await s.Menu.CreateDishAsync("desserts", "Desserts", DishCodec.ToMenuItemJson(dish, s.Env.NowIso()), default)).Success);
        // The picked image is 64 wide and 48 high; the rotated result must come back 48 × 64.
        using var picked = new MagickImage(MagickColors.OrangeRed, 64, 48);
        var (_, uploaded) = await s.Images.UploadDishOriginalAsync("item_cake", picked.ToByteArray(MagickFormat.Png), "png", default);

        PhotoEnhanceApplyResult? applied = null;
        var jobs = await s.Images.PhotoEnhanceAsync(Path.Combine(s.Layout.Root, "photo-enhance"), default);
        // The session polls every 50 ms and reports the applied result through the callback into
        // applied.
        var session = new PhotoEnhanceSession(jobs, PhotoEnhanceWire.Photo("catalog_item", "item_cake", "main", null),
            "en", null, true, TimeSpan.FromMilliseconds(50), r => applied = r);
        await session.OpenAsync();
        // Before any job the tile shows the Strip state, and the quote for the default operations
        // costs more than zero.
        Assert.Equal(PhotoEnhanceTileState.Strip, PhotoEnhanceTileModel.State(session.Ui, false));
        Assert.True(session.Ui.Quote!.Price.Shown.AmountMicros > 0);

        // The account has no money: the paid enhancement is refused.
        await session.RunAsync();
        // The account has no balance, so running the paid enhancement ends in Denied.
        Assert.Equal(PhotoEnhanceTileState.Denied, PhotoEnhanceTileModel.State(session.Ui, false));

        // Turning the photo alone is free.
        session.ToggleOp("light");
        session.ToggleOp("color");
        session.Rotate();
        await Until(() => session.Ui is { Quoting: false, Quote.Price.Shown.AmountMicros: 0 });
        await session.RunAsync();
        Assert.Equal(PhotoEnhanceTileState.Ready, PhotoEnhanceTileModel.State(session.Ui, false));
        var result = PhotoEnhanceJobFacts.LatestResult(session.Ui.Job)!;
        // The rotation swaps the sides, so the result is 48 × 64.
        Assert.Equal((48, 64), (result.Width, result.Height));

        await session.ApplyAsync();
        Assert.Equal(result.VersionId, applied?.VersionId);
        // Applying gives an image version newer than the uploaded one, and the saved dish carries
        // that version.
        Assert.True(applied!.ImageVersion > uploaded);
        var saved = await s.Menu.LoadDishAsync("item_cake", null, default);
        Assert.Equal(applied.ImageVersion, saved.ImageVersion);

        using var http = new HttpClient();
        // The large rendition served for the new version keeps the rotated size.
        var url = s.Menu.ImageUrl(s.Locations[0].S3Prefix, "item_cake", saved.ImageVersion, "large");
        using var shown = new MagickImage(await http.GetByteArrayAsync(url));
        Assert.Equal((48u, 64u), (shown.Width, shown.Height));
        session.Close();
    }

    [Fact]
    public async Task AGeneratedPictureBecomesTheDishOriginal()
    {
        await using var s = await MenuTests.OwnerSessionAsync(backend);
        var done = Assert.IsType<BrareTec.Images.AiImageResult.Done>(
            await s.Images.GenerateDishPhotoAsync("item_tea", null, "Green tea", null, "", "en", null, null, default));
        // The applied original is stored as PNG, and its small rendition is 256 pixels wide.
        var (path, version) = await s.Images.ApplyImageUrlAsOriginalAsync("item_tea", done.ImageUrl, default);
        Assert.EndsWith(".png", path);
        using var http = new HttpClient();
        using var shown = new MagickImage(await http.GetByteArrayAsync(s.Menu.ImageUrl(s.Locations[0].S3Prefix, "item_tea", version, "small")));
        Assert.Equal(256u, shown.Width);
        // A blank prompt gives Failed instead of a picture.
        Assert.IsType<BrareTec.Images.AiImageResult.Failed>(
            await s.Images.GenerateDishPhotoAsync("item_tea", null, " ", null, "", "en", null, null, default));
    }

    [Fact]
    public void TheTileShowsTheFaceOfTheJobState()
    {
        var price = new PhotoEnhancePrice(new(0, "USD", 0), null);
        // Job builds a job in the given state, with a result version only when asked, since Ready
        // and Strip depend on having one.
        PhotoEnhanceJob Job(string state, bool result = false) => new("j", state, "", [], price,
            result ? new PhotoEnhanceVersion("v", "u", null, "", null, [], null, null, null, null, false) : null, null);
        PhotoEnhanceTileState Of(PhotoEnhanceUi ui, bool isNew = false) => PhotoEnhanceTileModel.State(ui, isNew);

        // For a dish not yet saved, SaveFirst wins over the running job.
        Assert.Equal(PhotoEnhanceTileState.SaveFirst, Of(new() { Job = Job("running") }, isNew: true));
        Assert.Equal(PhotoEnhanceTileState.Running, Of(new() { Job = Job("running") }));
        Assert.Equal(PhotoEnhanceTileState.Ready, Of(new() { Job = Job("needs_review", result: true) }));
        Assert.Equal(PhotoEnhanceTileState.Failed, Of(new() { Job = Job("failed") }));
        Assert.Equal(PhotoEnhanceTileState.Strip, Of(new() { Job = Job("applied", result: true) }));
        Assert.Equal(PhotoEnhanceTileState.Denied, Of(new() { Problem = new("insufficient_balance") }));
        Assert.Equal(PhotoEnhanceTileState.Strip, Of(new()));
    }

    [Fact]
    public void TheWindowOffersTheActionTheStateCallsFor()
    {
        var draft = PhotoEnhanceDraft.Default;
        var result = new PhotoEnhanceVersion("v1", "u", null, "", null, [], null, null, null, null, false);
        var job = new PhotoEnhanceJob("j", "needs_review", "", [], new(new(0, "USD", 0), null), result, null);
        PhotoEnhancePrimary? Primary(PhotoEnhanceUi ui, bool reviewed = false, string? picked = null) =>
            PhotoEnhanceScreenModel.Model(ui.View(0), ui.Draft, ui.Job, ui.History, ui.Quote is not null, picked, reviewed).Primary;

        // Each primary action follows the state: top up on a balance problem, check differences
        // before review, and apply the result's version after review.
        Assert.Equal("topup", Primary(new() { Problem = new("insufficient_balance") })?.Action);
        Assert.Equal("check_differences", Primary(new() { Job = job })?.Action);
        Assert.Equal(("apply", "v1"), (Primary(new() { Job = job }, reviewed: true)?.Action, Primary(new() { Job = job }, reviewed: true)?.VersionId));
        Assert.True(Primary(new() { Draft = draft })?.Disabled);   // no quote yet
        // With no operations and only a 90-degree turn, the model's state is "frame_only".
        Assert.Equal("frame_only", PhotoEnhanceScreenModel.Model(new("ready", null), draft with { Ops = [], Geo = new(90, "original") },
            null, null, true, null, false).State);
    }
}
