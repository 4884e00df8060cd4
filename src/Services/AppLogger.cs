namespace TalkExplorer.Services;

public enum LogCategory { All, Auth, Update, Screenshot, Other }

/// <summary>The Debug Log's entries: the newest few thousand, each with a time and a category.</summary>
public class AppLogger
{
    private static readonly Lazy<AppLogger> _instance = new(() => new AppLogger());
    public static AppLogger Shared => _instance.Value;

    private const int MaxEntries = 5000;
    private readonly List<(DateTime Time, LogCategory Category, string Message)> _entries = new();

    private AppLogger() { }

    public void Log(string message)
    {
        var category = message.Contains("[Auth]") ? LogCategory.Auth
            : message.Contains("AutoUpdate") ? LogCategory.Update
            : message.Contains("📸") ? LogCategory.Screenshot
            : LogCategory.Other;
        lock (_entries)
        {
            _entries.Add((DateTime.Now, category, message));
            if (_entries.Count > MaxEntries) _entries.RemoveAt(0);
        }
    }

    public string FullText(LogCategory category)
    {
        lock (_entries)
            return string.Join(Environment.NewLine, _entries
                .Where(e => category == LogCategory.All || e.Category == category)
                .Select(e => $"[{e.Time:HH:mm:ss.fff}] {e.Message}"));
    }

    public void Clear()
    {
        lock (_entries) _entries.Clear();
    }
}
