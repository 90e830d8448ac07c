/*
 * Checks that the UI preferences store falls back to the given default on a missing file, keeps a
 * saved choice across separate store instances on the same path, and falls back to the default
 * again once the file holds broken JSON.
 */
using Garvora.UI.Preferences;

namespace Business.Tests;

public sealed class UiPreferencesStoreTests
{
    private static readonly UiPreferences Default = new(ThemeChoice.System, UiDensity.Comfortable, null);

    [Fact]
    public void KeepsASavedChoiceAcrossInstancesAndFallsBackOnAMissingOrDamagedFile()
    {
        var dir = Directory.CreateTempSubdirectory("ui-prefs-");
        try
        {
            var path = Path.Combine(dir.FullName, "ui-preferences.json");
            Assert.Equal(Default, new UiPreferencesStore(path, Default).Load());

            new UiPreferencesStore(path, Default).Save(new(ThemeChoice.Dark, UiDensity.Larger, "ka"));
            Assert.Equal(new UiPreferences(ThemeChoice.Dark, UiDensity.Larger, "ka"), new UiPreferencesStore(path, Default).Load());

            // Truncated JSON cannot be parsed, so Load returns the default.
            File.WriteAllText(path, "{ \"theme\": ");
            Assert.Equal(Default, new UiPreferencesStore(path, Default).Load());
        }
        finally { dir.Delete(true); }
    }
}
