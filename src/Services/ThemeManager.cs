using System.Windows;
using System.Windows.Media;

namespace TalkExplorer.Services;

/// <summary>
/// Sets the app-wide brushes the windows look up: AccentBrush, CardBorder and, for "dark", the
/// window background and text brushes.
/// </summary>
public static class ThemeManager
{
    public static string CurrentTheme { get; private set; } = "blue";

    public static void Apply(string theme)
    {
        CurrentTheme = theme;
        var resources = Application.Current?.Resources;
        if (resources == null) return;

        var (accent, border) = theme switch
        {
            "dark" => (Color.FromRgb(0x60, 0xA5, 0xFA), Color.FromRgb(0x3A, 0x3A, 0x3C)),
            "light" => (Color.FromRgb(0x25, 0x63, 0xEB), Color.FromRgb(0xE5, 0xE7, 0xEB)),
            _ => (Color.FromRgb(0x3B, 0x82, 0xF6), Color.FromRgb(0xBF, 0xDB, 0xFE)),
        };
        resources["AccentBrush"] = new SolidColorBrush(accent);
        resources["CardBorder"] = new SolidColorBrush(border);

        if (theme == "dark")
        {
            resources[SystemColors.WindowBrushKey] = new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x1E));
            resources[SystemColors.WindowTextBrushKey] = new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF7));
        }
        else
        {
            resources.Remove(SystemColors.WindowBrushKey);
            resources.Remove(SystemColors.WindowTextBrushKey);
        }
    }
}
