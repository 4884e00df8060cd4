using System.Windows;
using System.Windows.Media;
using TalkExplorer.Models;
using TalkExplorer.Views;

namespace TalkExplorer.Services;

/// <summary>
/// Shows agreement cards in the work-area corner of FloatingNotificationPosition (0 bottom-right,
/// 1 top-right, 2 bottom-left, 3 top-left). With cascade on, up to FloatingNotificationStackCount
/// cards stack away from the corner and the oldest goes; without it a new card replaces the old.
/// </summary>
public class FloatingNotificationService
{
    private static readonly Lazy<FloatingNotificationService> _instance = new(() => new FloatingNotificationService());
    public static FloatingNotificationService Shared => _instance.Value;

    private const double Margin = 12;
    private readonly List<FloatingNotificationWindow> _cards = new();

    /// <summary>The latest card, the one the global hotkeys act on.</summary>
    public FloatingNotificationWindow? Newest => _cards.LastOrDefault();

    private FloatingNotificationService() { }

    public void Show(Agreement agreement, FloatingNotificationWindow.NotificationKind kind)
    {
        var settings = SettingsStorage.Shared;
        var max = settings.CascadeEnabled ? Math.Max(1, settings.FloatingNotificationStackCount) : 1;
        while (_cards.Count >= max)
        {
            var oldest = _cards[0];
            _cards.RemoveAt(0);
            oldest.DismissAnimated();
        }

        var card = new FloatingNotificationWindow(agreement, kind)
        {
            Topmost = true,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
        };
        card.Dismissed += (_, _) => { _cards.Remove(card); Arrange(); };
        _cards.Add(card);
        card.Show();
        Arrange();
    }

    public void ShowPreview(Agreement agreement, FloatingNotificationWindow.NotificationKind kind) => Show(agreement, kind);

    public void DismissAll()
    {
        foreach (var card in _cards.ToList()) card.DismissAnimated();
    }

    /// <summary>The newest card sits in the corner, older ones further away from it.</summary>
    private void Arrange()
    {
        var area = SystemParameters.WorkArea;
        var position = SettingsStorage.Shared.FloatingNotificationPosition;
        bool right = position is 0 or 1, bottom = position is 0 or 2;
        var offset = Margin;
        for (int i = _cards.Count - 1; i >= 0; i--)
        {
            var card = _cards[i];
            card.Left = right ? area.Right - card.ActualWidth - Margin : area.Left + Margin;
            card.Top = bottom ? area.Bottom - offset - card.ActualHeight : area.Top + offset;
            offset += card.ActualHeight + 8;
        }
    }
}
