/*
 * Checks that ScreenshotLocalCache.Cleanup removes cached files by age against
 * SettingsStorage.ScreenshotRetentionDays, and that a retention of 0 removes nothing. Each test
 * calls ResetToDefaults afterwards, because the settings instance is shared.
 */
using TalkExplorer.Services;
using Xunit;

namespace TalkExplorer.Tests;

public class ScreenshotLocalCacheTests
{
    /// <summary>
    /// Caches a three-byte temp file under the given id, where the cached copy is named by the id.
    /// It then backdates that copy's last-write time by the given number of days, making it look
    /// that old.
    /// </summary>
    private static string CachedFile(string id, int daysOld)
    {
        var source = Path.GetTempFileName();
        File.WriteAllBytes(source, new byte[] { 1, 2, 3 });
        ScreenshotLocalCache.Shared.Store(id, source);
        var cached = Path.Combine(TestEnvironment.AppFolder, "ScreenshotCache", id);
        File.SetLastWriteTime(cached, DateTime.Now.AddDays(-daysOld));
        return cached;
    }

    [Fact]
    public void CleanupDropsFilesOlderThanRetention()
    {
        SettingsStorage.Shared.ScreenshotRetentionDays = 30;
        // With 30 days of retention, the 10-day-old file stays and the 40-day-old one is deleted.
        var recent = CachedFile("recent_" + Guid.NewGuid().ToString("N"), 10);
        var old = CachedFile("old_" + Guid.NewGuid().ToString("N"), 40);

        ScreenshotLocalCache.Shared.Cleanup();

        Assert.True(File.Exists(recent));
        Assert.False(File.Exists(old));
        SettingsStorage.Shared.ResetToDefaults();
    }

    [Fact]
    public void ZeroRetentionKeepsEverything()
    {
        SettingsStorage.Shared.ScreenshotRetentionDays = 0;
        // With retention at 0, even a 400-day-old file survives.
        var old = CachedFile("kept_" + Guid.NewGuid().ToString("N"), 400);

        ScreenshotLocalCache.Shared.Cleanup();

        Assert.True(File.Exists(old));
        SettingsStorage.Shared.ResetToDefaults();
    }
}
