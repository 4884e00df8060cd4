/*
 * Follows a screenshot from the save folder to the server. A forced ScreenshotQueue flush hands
 * waiting files to UploadService.Shared, which uploads them in the background, so the tests poll
 * its counters with WaitForAsync. A successful upload deletes the source file and adds one cache
 * file named by the server's screenshot id. A rejected upload counts as failed and leaves the file
 * where it was.
 */
using System.Net;
using TalkExplorer.Services;
using Xunit;

namespace TalkExplorer.Tests;

[Collection("server")]
public class ScreenshotUploadTests
{
    private readonly ApiServerFixture _server;
    public ScreenshotUploadTests(ApiServerFixture server) => _server = server;

    private static string WaitingScreenshot()
    {
        Directory.CreateDirectory(SettingsStorage.Shared.SavePath);
        var path = Path.Combine(SettingsStorage.Shared.SavePath, $"shot_{Guid.NewGuid():N}.png");
        File.WriteAllBytes(path, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4 });
        return path;
    }

    [Fact]
    public async Task ForcedFlushUploadsAndCachesWaitingScreenshots()
    {
        await _server.SignInAsync();
        var uploads = UploadService.Shared;
        var cacheFolder = Path.Combine(TestEnvironment.AppFolder, "ScreenshotCache");
        // Listing the cache folder first lets the test pick out the single new file by set
        // difference, even if earlier tests already cached files.
        var cachedBefore = Directory.Exists(cacheFolder) ? Directory.GetFiles(cacheFolder) : Array.Empty<string>();
        var uploadedBefore = uploads.UploadedCount;
        var path = WaitingScreenshot();

        ScreenshotQueue.Shared.Flush(reason: "test", forceNow: true);

        // The wait needs both a higher UploadedCount and an empty queue before the file and cache
        // are checked.
        Assert.True(await ApiServerFixture.WaitForAsync(() => uploads.UploadedCount > uploadedBefore && uploads.QueueCount == 0));
        Assert.False(File.Exists(path));
        Assert.Equal(cachedBefore.Length + 1, ScreenshotLocalCache.Shared.Count);
        // The new cache file's name serves as the screenshot id on the server's view endpoint.
        var id = Path.GetFileName(Directory.GetFiles(cacheFolder).Except(cachedBefore).Single());
        var (status, _) = await _server.GetAsync($"/screenshots/{id}/view");
        Assert.Equal(HttpStatusCode.OK, status);
    }

    [Fact]
    public async Task RejectedUploadKeepsFileForLaterFlush()
    {
        var uploads = UploadService.Shared;
        var failedBefore = uploads.FailedCount;
        var path = WaitingScreenshot();

        // Enqueuing directly with a token the server doesn't accept skips the flush, so the upload
        // is rejected. FailedCount rises and the file stays for a later flush, then the test
        // deletes it itself.
        uploads.Enqueue(path, _server.BaseURL, "not-a-session");

        Assert.True(await ApiServerFixture.WaitForAsync(() => uploads.FailedCount > failedBefore && uploads.QueueCount == 0));
        Assert.True(File.Exists(path));
        File.Delete(path);
    }
}
