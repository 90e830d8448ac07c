/*
 * Drives an owner session's label catalogue and client-code repositories against the backend. The
 * session comes from MenuTests.OwnerSessionAsync. Labels are loaded, extended with a generated
 * icon and saved as a whole list, and client codes go through a create, list and delete round.
 */
using BrareTec.Codes;
using BrareTec.Data;
using BrareTec.Labels;
using Garvora.Core.Staff;

namespace Business.Tests;

/// <summary>The labels catalogue and the client codes, through their repositories against the stand-in.</summary>
[Collection("backend")]
public sealed class LabelsCodesTests(BackendFixture backend)
{
    [Fact]
    public async Task ALabelCreatedWithAGeneratedIconIsInTheCatalogueBesideTheStandardOnes()
    {
        await using var s = await MenuTests.OwnerSessionAsync(backend);
        Snapshot<IReadOnlyList<Label>>? snap = null;
        // LoadAsync hands its result to a callback instead of returning it, and the last snapshot
        // seen is kept.
        await s.Labels.LoadAsync(x => snap = x, default);
        Assert.Contains(snap!.Value, l => l.Id == "gluten" && DefaultLabels.IsStandard(l.Id));

        // The icon as the editor makes it: generated, fetched, stored among the account's images.
        var generated = Assert.IsType<BrareTec.Images.AiImageResult.Done>(await s.Images.GenerateLabelIconAsync("Homemade", "made here", default));
        var icon = await s.Images.ImageBytesAsync(generated.ImageUrl, default);
        // The fetched icon bytes are uploaded under the new label's id, and the returned URL
        // becomes the label's Image. A plain download of that URL must give back the same bytes.
        var url = await s.Labels.UploadLabelImageAsync("lbl_x1", icon, "png", default);
        var label = new Label
        {
            Id = "lbl_x1", Name = "Homemade", Category = "special", Image = url,
            NameTranslations = new Dictionary<string, string> { ["ru"] = "Домашнее" },
        };
        // SaveAsync takes the whole catalogue, so the loaded standard labels are passed back with
        // the new one appended.
        Assert.True((await s.Labels.SaveAsync([.. snap.Value, label], default)).Success);

        await s.Labels.LoadAsync(x => snap = x, default);
        var saved = Assert.Single(snap.Value, l => l.Id == "lbl_x1");
        // A regional culture such as ru-RU resolves to the ru translation.
        Assert.Equal("Домашнее", saved.LocalizedName("ru-RU"));
        Assert.False(DefaultLabels.IsStandard(saved.Id));
        // Every label except the new one counts as standard.
        Assert.Equal(snap.Value.Count - 1, snap.Value.Count(l => DefaultLabels.IsStandard(l.Id)));
        using var http = new HttpClient();
        Assert.Equal(icon, await http.GetByteArrayAsync(saved.Image));
    }

    [Fact]
    public async Task AClientCodeIsCreatedForALocationAndDeleted()
    {
        await using var s = await MenuTests.OwnerSessionAsync(backend);
        // The call returns the new id beside the result. The positional values read back as
        // location hall, active, and a service fee of 10 of type percentage.
        var (id, created) = await s.Codes.CreateCodeAsync("Table 4", "hall", 0, true, 10, "percentage", false, [], default);
        Assert.True(created.Success);

        Snapshot<IReadOnlyList<ClientCode>>? snap = null;
        await s.Codes.LoadAsync(x => snap = x, default);
        var code = Assert.Single(snap!.Value);
        Assert.Equal((id, "Table 4", "hall", 10.0, "percentage", true), (code.Id, code.Name, code.LocationName, code.ServiceFeeValue, code.ServiceFeeType, code.IsActive));
        Assert.Equal(StaffLocationsEmpty.None, s.Codes.Notice);
        // The public URL is built on the brand's codes host and ends with the id upper-cased.
        Assert.EndsWith("/" + id.ToUpperInvariant(), code.PublicUrl(s.Brand.CodesHost));

        // After deletion the code list loads empty.
        Assert.True((await s.Codes.DeleteCodeAsync(id, default)).Success);
        await s.Codes.LoadAsync(x => snap = x, default);
        Assert.Empty(snap.Value);
    }
}
