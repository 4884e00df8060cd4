namespace TalkExplorer.Services;

/// <summary>The screenshots saved in SavePath and waiting there for upload.</summary>
public class ScreenshotService
{
    private static readonly Lazy<ScreenshotService> _instance = new(() => new ScreenshotService());
    public static ScreenshotService Shared => _instance.Value;

    private ScreenshotService() { }

    public int ScreenshotCount => SavedScreenshots().Length;

    /// <summary>The .png and .jpg files in SavePath, the files Dev Tools' "Clear Screenshot Cache" deletes.</summary>
    internal static string[] SavedScreenshots()
    {
        var path = SettingsStorage.Shared.SavePath;
        if (!Directory.Exists(path)) return Array.Empty<string>();
        return Directory.GetFiles(path, "*.png").Concat(Directory.GetFiles(path, "*.jpg")).ToArray();
    }
}
