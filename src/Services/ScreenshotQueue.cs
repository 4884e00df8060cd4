namespace TalkExplorer.Services;

/// <summary>Hands the screenshots waiting in SavePath to UploadService.</summary>
public class ScreenshotQueue
{
    private static readonly Lazy<ScreenshotQueue> _instance = new(() => new ScreenshotQueue());
    public static ScreenshotQueue Shared => _instance.Value;

    private ScreenshotQueue() { }

    /// <summary>
    /// The base URL and token are read now, so a flush right before logout still uploads with the
    /// session that took the screenshots. Without forceNow it runs only while AutoUpload is on.
    /// </summary>
    public void Flush(string reason, bool forceNow)
    {
        var settings = SettingsStorage.Shared;
        if (!forceNow && !settings.AutoUpload) return;

        var files = ScreenshotService.SavedScreenshots();
        Console.WriteLine($"📸 Queue flush ({reason}): {files.Length} file(s)");
        var baseURL = settings.ApiBaseURL;
        var token = AuthService.Shared.Token;
        foreach (var file in files)
            UploadService.Shared.Enqueue(file, baseURL, token);
    }
}
