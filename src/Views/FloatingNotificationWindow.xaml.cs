/*
 * Shows one agreement as a floating card, with its colour, style and scale taken from the shared
 * settings, and offers actions to mark it done, push it an hour later, delete it or just close.
 * Each action first updates the local agreement store and starts the fade-out, and only then
 * awaits the matching server call, so the card leaves without waiting on the network. When
 * auto-dismiss is on, a dispatcher timer counts down to an absolute UTC deadline. Hovering freezes
 * the remaining time and leaving resumes it. Every close path goes through DismissAnimated, which
 * refuses to run twice and raises Dismissed just before closing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TalkExplorer.Models;
using TalkExplorer.Services;
using WpfKeys = System.Windows.Input.Key;

namespace TalkExplorer.Views;

/// <summary>
/// Floating window announcing a new or overdue agreement, with quick actions
/// and optional auto-dismiss.
/// </summary>
public partial class FloatingNotificationWindow : Window
{
    /// <summary>
    /// Created even without auto-dismiss, so the hover and dismiss code can stop it
    /// unconditionally.
    /// </summary>
    private readonly DispatcherTimer _dismissTimer;
    /// <summary>
    /// Compared with DateTime.UtcNow on each tick rather than by counting ticks, so late or skipped
    /// ticks do not stretch the wait.
    /// </summary>
    private DateTime _dismissAt;
    /// <summary>
    /// Time left when the pointer entered, kept so MouseLeave can rebuild the deadline from it.
    /// </summary>
    private TimeSpan _remaining;
    private readonly bool _autoDismiss;
    /// <summary>
    /// Set once the fade starts; it blocks a second dismissal and keeps MouseLeave from restarting
    /// the timer mid-fade.
    /// </summary>
    private bool _isClosing;

    public Agreement Agreement { get; }
    /// <summary>
    /// Raised once, after the fade completes and immediately before Close.
    /// </summary>
    public event EventHandler? Dismissed;

    public enum NotificationKind { NewAgreement, Overdue }

    public FloatingNotificationWindow(Agreement agreement, NotificationKind kind)
    {
        InitializeComponent();
        Agreement = agreement;
        Populate(agreement, kind);
        ApplyLocalization();

        var dismissSeconds = SettingsStorage.Shared.FloatingDismissSeconds;
        // Zero or a negative setting disables auto-dismiss; positive values under 5 are raised to
        // 5, e.g. 3 becomes 5 seconds while 12 stays 12.
        _autoDismiss = dismissSeconds > 0;
        var useSeconds = _autoDismiss ? Math.Max(5, dismissSeconds) : 0;
        _dismissAt = DateTime.UtcNow.AddSeconds(useSeconds);

        _dismissTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _dismissTimer.Tick += DismissTick;
        if (_autoDismiss)
        {
            _dismissTimer.Start();
        }

        // Shared by both handlers so deactivation restores whatever border ApplyStyle set,
        // including the gradient of style 2.
        Brush? prevBorder = null;
        Activated += (_, _) => {
            // The hint appears only while focused and with hotkeys enabled, matching
            // Window_KeyDown, which ignores keys when that setting is off.
            HotkeyHint.Visibility = SettingsStorage.Shared.FocusHotkeysEnabled
                ? Visibility.Visible : Visibility.Collapsed;
            prevBorder = RootBorder.BorderBrush;
            RootBorder.BorderBrush = (Brush)FindResource("AccentBrush");
        };
        Deactivated += (_, _) => {
            HotkeyHint.Visibility = Visibility.Collapsed;
            if (prevBorder != null) RootBorder.BorderBrush = prevBorder;
        };

        MouseEnter += (_, _) => {
            if (!_autoDismiss) return;
            // For example, if the deadline is 4.3 s away when the pointer enters, _remaining holds
            // 4.3 s until the pointer leaves.
            _remaining = _dismissAt - DateTime.UtcNow;
            _dismissTimer.Stop();
        };
        MouseLeave += (_, _) => {
            if (!_autoDismiss || _isClosing) return;
            // If the deadline had already passed when the pointer entered, one second replaces the
            // non-positive remainder, so the card does not vanish the instant the pointer leaves.
            _dismissAt = DateTime.UtcNow + (_remaining > TimeSpan.Zero ? _remaining : TimeSpan.FromSeconds(1));
            _dismissTimer.Start();
        };
    }

    // MARK: Style & size variants

    private void ApplyStyle(int style, Color accent, Brush accentBrush)
    {
        // Style 0 shows the 5-px accent bar; style 2 swaps it for the status dot and a 2-px
        // diagonal gradient border from the accent to a fixed second colour; any other value, 1
        // included, uses the dot with the plain card border.
        switch (style)
        {
            case 0: // ровный
                AccentCol.Width = new GridLength(5);
                AccentBar.Visibility = Visibility.Visible;
                StatusDot.Visibility = Visibility.Collapsed;
                RootBorder.CornerRadius = new CornerRadius(14);
                // Falls back to gray when the theme defines no CardBorder resource.
                RootBorder.BorderBrush = TryFindResource("CardBorder") as Brush ?? Brushes.Gray;
                RootBorder.BorderThickness = new Thickness(1);
                break;
            case 2: // сияющий
                AccentCol.Width = new GridLength(0);
                AccentBar.Visibility = Visibility.Collapsed;
                StatusDot.Visibility = Visibility.Visible;
                StatusDot.Fill = accentBrush;
                RootBorder.CornerRadius = new CornerRadius(16);
                var accent2 = (Color)ColorConverter.ConvertFromString("#7C5CFF");
                RootBorder.BorderBrush = new LinearGradientBrush(accent, accent2, 45);
                RootBorder.BorderThickness = new Thickness(2);
                break;
            default: // стандарт (как будто приложение открыто)
                AccentCol.Width = new GridLength(0);
                AccentBar.Visibility = Visibility.Collapsed;
                StatusDot.Visibility = Visibility.Visible;
                StatusDot.Fill = accentBrush;
                RootBorder.CornerRadius = new CornerRadius(14);
                RootBorder.BorderBrush = TryFindResource("CardBorder") as Brush ?? Brushes.Gray;
                RootBorder.BorderThickness = new Thickness(1);
                break;
        }
    }

    private void Populate(Agreement a, NotificationKind kind)
    {
        ContactName.Text = string.IsNullOrEmpty(a.GivenTo) ? "" : $"👤 {a.GivenTo}";
        ContentText.Text = a.Content;

        // accent color: источник | статус | фиолетовый
        Color accent = SettingsStorage.Shared.FloatingNotificationColorMode switch
        {
            1 =>
                a.IsOverdue ? Color.FromRgb(224, 62, 45)
                : (a.DueDateTime != null ? Color.FromRgb(232, 141, 0) : Color.FromRgb(59, 130, 246)),
            2 => Color.FromRgb(124, 92, 255),
            _ => a.Source switch
            {
                AgreementSource.Telegram => Color.FromRgb(0x33, 0x99, 0xCF),
                AgreementSource.Whatsapp => Color.FromRgb(0x25, 0xD3, 0x66),
                AgreementSource.Viber => Color.FromRgb(0x7B, 0x4D, 0xCF),
                _ => Color.FromRgb(0x9C, 0xA3, 0xAF),
            },
        };
        // The colour mode above picks the accent: mode 1 picks by status (overdue first, then
        // whether a due date exists), mode 2 uses one fixed colour, and any other mode picks by
        // message source, with gray for unlisted sources.
        var accentBrush = new SolidColorBrush(accent);
        AccentBar.Background = accentBrush;

        // The bar is coloured before ApplyStyle, which may then hide it; the raw colour is passed
        // as well because style 2 builds its gradient from it.
        ApplyStyle(SettingsStorage.Shared.FloatingNotificationStyle, accent, accentBrush);

        var sizeMode = SettingsStorage.Shared.FloatingNotificationSize;
        // Size 0 shrinks the card to 88%, 2 grows it to 115%, and any other value keeps 100%.
        double scale = sizeMode switch
        {
            0 => 0.88,
            2 => 1.15,
            _ => 1.0,
        };
        // A layout transform, so layout measures the scaled size rather than only drawing the
        // content larger.
        RootGrid.LayoutTransform = new ScaleTransform(scale, scale);

        if (kind == NotificationKind.Overdue)
        {
            TypeIcon.Text = "🚨";
            TypeTitle.Text = "notifications.overdue".Localized();
            // Only the overdue header overrides the title colour; the new-agreement header keeps
            // the colour set in XAML.
            TypeTitle.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
        }
        else
        {
            TypeIcon.Text = "📋";
            TypeTitle.Text = "notifications.new_agreement".Localized();
        }
    }

    private void ApplyLocalization()
    {
        LblDone.Text = "floating.done".Localized();
        LblSnooze.Text = "floating.snooze_1h".Localized();
        LblDelete.Text = "floating.delete".Localized();
        LblClose.Text = "floating.close".Localized();
        HotkeyHint.Text = "floating.hotkey_hint".Localized();
    }

    private void DismissTick(object? sender, EventArgs e)
    {
        var remaining = _dismissAt - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            DismissAnimated();
            return;
        }
        // Rounds up so the label never reads 0 while time remains, e.g. 4.2 s left shows 5.
        TimeAgo.Text = $"{(int)Math.Ceiling(remaining.TotalSeconds)}с";
    }

    // MARK: Actions

    private async void Done_Click(object sender, RoutedEventArgs e)
    {
        Agreement.Status = AgreementStatus.Done;
        // The local store is updated before the awaited server sync, so the change persists
        // locally and the window closes without waiting on that call.
        AgreementStorage.Shared.AddOrUpdate(Agreement);
        DismissAnimated();
        await AgreementAPIService.Shared.SyncStatusAsync(Agreement.Id, AgreementStatus.Done);
    }

    private async void Snooze_Click(object sender, RoutedEventArgs e)
    {
        // With no due date, or one already past, the hour is counted from now. The result is written
        // as a UTC ISO-8601 string with milliseconds and a Z suffix.
        var due = Agreement.DueDateTime is { } d && d > DateTime.UtcNow ? d : DateTime.UtcNow;
        // For example, a due time 20 minutes ahead becomes 1 h 20 min ahead, while one due
        // yesterday becomes an hour from now.
        var newDue = due.AddHours(1).ToUniversalTime();
        Agreement.DueDate = newDue.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        AgreementStorage.Shared.AddOrUpdate(Agreement);
        DismissAnimated();
        await AgreementAPIService.Shared.SyncAgreementAsync(Agreement);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The id is read before Remove so the server call can still use it after the local record
        // is gone.
        var id = Agreement.Id;
        AgreementStorage.Shared.Remove(id);
        DismissAnimated();
        await AgreementAPIService.Shared.DeleteAgreementAsync(id);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DismissAnimated();

    /// <summary>
    /// Clicking the card activates the window so it takes keyboard focus for the hotkeys and shows
    /// the accent border.
    /// </summary>
    private void Card_MouseDown(object sender, MouseButtonEventArgs e) => Activate();

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The setting is read on every key press, so changing it takes effect without reopening
        // the card.
        if (!SettingsStorage.Shared.FocusHotkeysEnabled) return;
        switch (e.Key)
        {
            case WpfKeys.Enter:
                HotkeyDone();
                e.Handled = true;
                break;
            case WpfKeys.Right:
                HotkeySnooze();
                e.Handled = true;
                break;
            case WpfKeys.Delete:
                HotkeyDelete();
                e.Handled = true;
                break;
            case WpfKeys.Escape:
                DismissAnimated();
                e.Handled = true;
                break;
        }
    }

    public void HotkeyDone()
    {
        // Reuses the click handler with a blank RoutedEventArgs, so hotkeys follow exactly the
        // same store, fade and sync path.
        Done_Click(this, new RoutedEventArgs());
    }

    public void HotkeySnooze()
    {
        Snooze_Click(this, new RoutedEventArgs());
    }

    public void HotkeyDelete()
    {
        Delete_Click(this, new RoutedEventArgs());
    }

    public void DismissAnimated()
    {
        if (_isClosing) return;
        // Set before the animation starts, so clicks or ticks arriving during the 180 ms fade
        // return at the guard above.
        _isClosing = true;
        _dismissTimer.Stop();
        var anim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(180));
        // Close runs only after the fade finishes, and subscribers to Dismissed hear about it
        // before the window goes away.
        anim.Completed += (_, _) => { Dismissed?.Invoke(this, EventArgs.Empty); Close(); };
        BeginAnimation(OpacityProperty, anim);
    }
}
