/*
 * Checks that each SettingsStorage.Shared setter writes settings.json at once, that
 * ResetToDefaults restores the defaults, and that ApiBaseURL follows ApiEnvironment. Both tests
 * end with a reset because the instance is shared.
 */
using System.Text.Json;
using TalkExplorer.Services;
using Xunit;

namespace TalkExplorer.Tests;

public class SettingsStorageTests
{
    /// <summary>
    /// Reads the file afresh on each call, so the assertions see what is on disk rather than the
    /// in-memory value.
    /// </summary>
    private static JsonElement SavedFile() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(TestEnvironment.AppFolder, "settings.json"))).RootElement;

    [Fact]
    public void SetterSavesAtOnceAndResetRestoresDefaults()
    {
        var settings = SettingsStorage.Shared;
        settings.ApiEnvironment = ApiEnvironment.Staging;
        settings.FloatingDismissSeconds = 25;

        // The environment is saved by its name and the seconds as a number, under camelCase keys.
        Assert.Equal("Staging", SavedFile().GetProperty("apiEnvironment").GetString());
        Assert.Equal(25, SavedFile().GetProperty("floatingDismissSeconds").GetInt32());
        Assert.Equal(25, settings.FloatingDismissSeconds);

        settings.ResetToDefaults();

        // After the reset the key is gone from the file, yet the property reads 10, so that value
        // is supplied without a saved entry.
        Assert.False(SavedFile().TryGetProperty("floatingDismissSeconds", out _));
        Assert.Equal(10, settings.FloatingDismissSeconds);
        Assert.Equal(ApiEnvironment.Production, settings.ApiEnvironment);
    }

    [Fact]
    public void ApiBaseUrlFollowsEnvironment()
    {
        var settings = SettingsStorage.Shared;
        settings.ApiEnvironment = ApiEnvironment.Production;
        Assert.Equal("https://api.talkexplorer.example", settings.ApiBaseURL);
        settings.ApiEnvironment = ApiEnvironment.Staging;
        Assert.Equal("https://staging-api.talkexplorer.example", settings.ApiBaseURL);
        settings.ApiEnvironment = ApiEnvironment.Local;
        // Local has no fixed address; ApiBaseURL returns whatever LocalApiURL holds.
        Assert.Equal(settings.LocalApiURL, settings.ApiBaseURL);
        settings.ResetToDefaults();
    }
}
