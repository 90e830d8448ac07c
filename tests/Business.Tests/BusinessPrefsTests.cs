/*
 * Tests that BusinessPrefs writes its properties to a JSON file as each one is set, so a fresh
 * instance on the same path reads them back. They also check that keys the class does not model
 * are kept across a write. A file that does not parse, or holds JSON other than an object, reads
 * as all-null and is overwritten on the next set. Each test gets its own temporary directory,
 * which is deleted recursively on dispose.
 */
using System.Text.Json.Nodes;
using BrareTec.Common;
using BrareTec.Session;

namespace Business.Tests;

public sealed class BusinessPrefsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("prefs").FullName;
    /// <summary>
    /// The "sub" folder is never created by the first test, so that test passes only if saving
    /// creates the missing directory.
    /// </summary>
    private string PrefsPath => Path.Combine(_dir, "sub", BusinessPrefs.FileName);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ChoicesSurviveANewInstance()
    {
        var first = new BusinessPrefs(PrefsPath) { Mode = AdminMode.Salon, SelectedLocationId = "loc-7" };
        first.StopTerm = "eod";

        var again = new BusinessPrefs(PrefsPath);
        Assert.Equal(AdminMode.Salon, again.Mode);
        Assert.Equal("loc-7", again.SelectedLocationId);
        Assert.Equal("eod", again.StopTerm);
        // OrderSound is never set, so it reads back as null rather than as some default.
        Assert.Null(again.OrderSound);
    }

    [Fact]
    public void AFieldThisBuildDoesNotKnowSurvivesAWrite()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath)!);
        File.WriteAllText(PrefsPath, """{"future":{"x":1},"mode":"shop"}""");

        // Setting one property rewrites the file, and the assertions check that the unknown
        // "future" object and the existing "mode" value sit beside the new "selectedLocation" key.
        new BusinessPrefs(PrefsPath).SelectedLocationId = "a";

        var saved = JsonNode.Parse(File.ReadAllText(PrefsPath))!.AsObject();
        Assert.Equal(1, saved["future"]!["x"]!.GetValue<int>());
        Assert.Equal("shop", saved["mode"]!.GetValue<string>());
        Assert.Equal("a", saved["selectedLocation"]!.GetValue<string>());
    }

    /// <summary>
    /// A syntax error and valid JSON that is an array rather than an object both count as damaged.
    /// </summary>
    [Theory]
    [InlineData("{not json")]
    [InlineData("[1,2]")]
    public void ADamagedFileReadsAsNull(string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath)!);
        File.WriteAllText(PrefsPath, content);

        var prefs = new BusinessPrefs(PrefsPath);
        Assert.Null(prefs.Mode);
        Assert.Null(prefs.SelectedLocationId);

        // Writing after a damaged read replaces the file with one that a new instance can read.
        prefs.Mode = AdminMode.Shop;
        Assert.Equal(AdminMode.Shop, new BusinessPrefs(PrefsPath).Mode);
    }
}
