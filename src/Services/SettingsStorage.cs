using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalkExplorer.Services;

public enum ApiEnvironment { Production, Staging, Local }

public enum DetectionMode { Hybrid, AccessibilityOnly, VisualOnly, CoordinatesOnly, Combined }

public static class DetectionModeExtensions
{
    /// <summary>The names SettingsWindow's detection combo shows.</summary>
    public static string DisplayName(this DetectionMode mode) => mode switch
    {
        DetectionMode.AccessibilityOnly => "Лише Accessibility",
        DetectionMode.VisualOnly => "Лише візуальний",
        DetectionMode.CoordinatesOnly => "Лише координати",
        DetectionMode.Combined => "Комбінований",
        _ => "Гібридний",
    };

    public static string ToServerValue(this DetectionMode mode) => mode switch
    {
        DetectionMode.AccessibilityOnly => "accessibility_only",
        DetectionMode.VisualOnly => "visual_only",
        DetectionMode.CoordinatesOnly => "coordinates_only",
        DetectionMode.Combined => "combined",
        _ => "hybrid",
    };
}

/// <summary>
/// App settings in %LOCALAPPDATA%/TalkExplorer/settings.json. Each default lives in its getter, so
/// the file holds only the values that were set; the windows assign properties and never call a
/// save, so every setter saves at once.
/// </summary>
public class SettingsStorage
{
    private static readonly Lazy<SettingsStorage> _instance = new(() => new SettingsStorage());
    public static SettingsStorage Shared => _instance.Value;

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly string _appFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalkExplorer");
    private readonly string _path = Path.Combine(_appFolder, "settings.json");
    private readonly object _lock = new();
    private readonly Dictionary<string, JsonElement> _values = new();

    private SettingsStorage()
    {
        try
        {
            if (File.Exists(_path))
                _values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(_path)) ?? new();
        }
        catch (Exception ex) { Console.WriteLine($"⚠️ Settings unreadable, using defaults: {ex.Message}"); }
    }

    // ── Server ──
    public ApiEnvironment ApiEnvironment { get => Get(ApiEnvironment.Production); set => Set(value); }
    /// <summary>Where the Local environment points: the server stand-in in stubs/ by default.</summary>
    public string LocalApiURL { get => Get("http://localhost:3000"); set => Set(value); }
    public string ApiBaseURL => ApiEnvironment switch
    {
        ApiEnvironment.Staging => "https://staging-api.talkexplorer.example",
        ApiEnvironment.Local => LocalApiURL,
        _ => "https://api.talkexplorer.example",
    };
    /// <summary>The update feed AutoUpdateService reads.</summary>
    public string AppcastURL { get => Get("https://downloads.talkexplorer.example/appcast_windows.xml"); set => Set(value); }

    // ── General ──
    public string AppLanguageCode { get => Get("uk"); set => Set(value); }
    public string AppTheme { get => Get("blue"); set { Set(value); ThemeManager.Apply(value); } }
    public bool IsEnabled { get => Get(true); set => Set(value); }
    public bool IsScreenshotPaused { get => Get(false); set => Set(value); }
    public bool TrackMouseClicks { get => Get(true); set => Set(value); }
    public double ScreenshotDelay { get => Get(1.0); set => Set(value); }
    public int ScreenshotRetentionDays { get => Get(30); set => Set(value); }
    public DetectionMode DetectionMode { get => Get(DetectionMode.Hybrid); set => Set(value); }
    public double ClickZoneWidth { get => Get(0.5); set => Set(value); }
    public double ClickZoneHeight { get => Get(0.5); set => Set(value); }
    public string SavePath { get => Get(Path.Combine(_appFolder, "Screenshots")); set => Set(value); }
    public bool AutoUpload { get => Get(true); set => Set(value); }
    public HashSet<string> CustomMessengers { get => Get(new HashSet<string>()); set => Set(value); }

    // ── Notifications ──
    public bool NotificationsEnabled { get => Get(true); set => Set(value); }
    public bool NotificationSound { get => Get(true); set => Set(value); }
    public int NotificationSoundType { get => Get(0); set => Set(value); }
    public bool RepeatReminder { get => Get(false); set => Set(value); }
    public int RepeatIntervalHours { get => Get(1); set => Set(value); }
    public bool NotifyNewAgreements { get => Get(true); set => Set(value); }
    public bool NotifyOverdue { get => Get(true); set => Set(value); }
    public bool NotifyNoDeadline { get => Get(true); set => Set(value); }
    public bool QuietHoursEnabled { get => Get(false); set => Set(value); }
    public int QuietHoursStart { get => Get(22); set => Set(value); }
    public int QuietHoursEnd { get => Get(8); set => Set(value); }
    public int DeadlineReminderMinutes { get => Get(60); set => Set(value); }
    public int OverdueCheckInterval { get => Get(1); set => Set(value); }
    public bool UseFloatingNotifications { get => Get(true); set => Set(value); }
    public int FloatingDismissSeconds { get => Get(10); set => Set(value); }
    public int FloatingNotificationStyle { get => Get(1); set => Set(value); }
    public int FloatingNotificationPosition { get => Get(0); set => Set(value); }
    public int FloatingNotificationColorMode { get => Get(0); set => Set(value); }
    public int FloatingNotificationSize { get => Get(1); set => Set(value); }
    public int FloatingNotificationStackCount { get => Get(3); set => Set(value); }

    // ── Feature flags ──
    public bool CascadeEnabled { get => Get(true); set => Set(value); }
    public bool FocusHotkeysEnabled { get => Get(true); set => Set(value); }
    public bool GlobalHotkeysEnabled { get => Get(false); set => Set(value); }
    public bool ShowScreenshotButton { get => Get(true); set => Set(value); }
    public bool ScreenshotLocalCache { get => Get(true); set => Set(value); }
    public bool DevToolsEnabled { get => Get(false); set => Set(value); }
    public bool ScreenshotQueueEnabled { get => Get(true); set => Set(value); }
    public bool ChatChangeFlushEnabled { get => Get(true); set => Set(value); }

    // ── Auto actions ──
    public bool AutoMarkMissedEnabled { get => Get(false); set => Set(value); }
    public int AutoMarkMissedMinutes { get => Get(30); set => Set(value); }
    public bool AutoDeleteMissedEnabled { get => Get(false); set => Set(value); }
    public int AutoDeleteMissedDays { get => Get(7); set => Set(value); }
    public bool AutoDeleteDoneEnabled { get => Get(false); set => Set(value); }
    public int AutoDeleteDoneDays { get => Get(7); set => Set(value); }

    public void ResetToDefaults()
    {
        lock (_lock)
        {
            _values.Clear();
            Save();
        }
    }

    /// <summary>The stored value under the property's camelCase name, or the default when it is
    /// missing or unreadable.</summary>
    private T Get<T>(T defaultValue, [CallerMemberName] string name = "")
    {
        lock (_lock)
        {
            if (!_values.TryGetValue(Key(name), out var value)) return defaultValue;
            try { return value.Deserialize<T>(_jsonOptions) ?? defaultValue; }
            catch (JsonException) { return defaultValue; }
        }
    }

    private void Set<T>(T value, [CallerMemberName] string name = "")
    {
        lock (_lock)
        {
            _values[Key(name)] = JsonSerializer.SerializeToElement(value, _jsonOptions);
            Save();
        }
    }

    private static string Key(string name) => char.ToLowerInvariant(name[0]) + name[1..];

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(_appFolder);
            File.WriteAllText(_path, JsonSerializer.Serialize(_values, _jsonOptions));
        }
        catch (Exception ex) { Console.WriteLine($"❌ Settings save error: {ex.Message}"); }
    }
}
