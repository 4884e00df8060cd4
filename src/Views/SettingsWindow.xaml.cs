/*
 * Keeps a settings window in step with the shared settings store: it copies stored values into its
 * controls, then writes each control change straight back to the store. The constructor fills the
 * controls while _isLoading is true, so the change handlers that would fire during that fill
 * return early; the reset path repeats the same guarded fill. Radio buttons on the left show one
 * tab panel at a time, and picking the Blacklist or Developer tab also re-reads data from the
 * blacklist, connection, upload and storage services. The window also handles sign-in and
 * sign-out, blacklist editing, copying debug info and relabelling itself whenever the language
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TalkExplorer.Services;

namespace TalkExplorer.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Handlers write straight into this shared instance, and the window keeps no copy of its
        /// own, so each handler's write lands in the store the moment it runs.
        /// </summary>
        private readonly SettingsStorage _settings = SettingsStorage.Shared;
        /// <summary>
        /// Starts true because InitializeComponent and LoadSettings set IsChecked, Value and
        /// SelectedIndex, which raise the same events the handlers listen to; guarded handlers
        /// return while it is true, so loading does not echo values back into the store.
        /// CustomMessengers_Changed and GlobalHotkeys_Changed guard on IsLoaded instead.
        /// </summary>
        private bool _isLoading = true;

        private readonly FrameworkElement[] _tabs = Array.Empty<FrameworkElement>();

        public SettingsWindow()
        {
            // Must come first: the named controls used by every later call are null until the
            // markup is loaded.
            InitializeComponent();
            NativeChrome.EnableThemedTitleBar(this);
            // Makes the window its own binding source, so bindings in markup resolve against its
            // public members; ToggleDevToolsCommand is the only such property here.
            DataContext = this;
            // Runs while _isLoading is still true, so every change event it triggers is ignored by
            // the guarded handlers.
            LoadSettings();
            UpdateDevToolsVisibility();
            UpdateAuthUI();
            // Relabels the window whenever the language changes while it is open, including changes
            // made from this window's own Language_Changed.
            EventHandler onLanguageChanged = (_, _) => UpdateLocalizedTexts();
            LocalizationService.Shared.LanguageChanged += onLanguageChanged;
            // The shared service lives beyond this window, so the handler is removed on close;
            // otherwise the service would keep the closed window reachable and keep relabelling
            // it.
            Closed += (_, _) => LocalizationService.Shared.LanguageChanged -= onLanguageChanged;
            // The flag is cleared only after all initial values are in place, and the labels are
            // then written once for the current language.
            _isLoading = false;
            UpdateLocalizedTexts();
        }

        // MARK: - Navigation

        private void NavItem_Checked(object sender, RoutedEventArgs e)
        {
            // Radio buttons checked in markup can raise Checked during InitializeComponent, before
            // the later named tab panels have been assigned; this null check skips that early
            // call.
            if (TabGeneral == null) return;
            if (sender is not RadioButton rb) return;
            // Collapses every panel first, so exactly one tab is visible after the branch below.
            HideAllTabs();

            // Only the Blacklist and Developer branches do extra work. Each time those tabs are
            // chosen, the blacklist is fetched again without being awaited and the diagnostic
            // texts are re-read, so both show the state as of that selection.
            if (rb == NavGeneral) TabGeneral.Visibility = Visibility.Visible;
            else if (rb == NavMessengers) TabMessengers.Visibility = Visibility.Visible;
            else if (rb == NavServer) TabServer.Visibility = Visibility.Visible;
            else if (rb == NavNotifications) TabNotifications.Visibility = Visibility.Visible;
            else if (rb == NavBlacklist) { TabBlacklist.Visibility = Visibility.Visible; _ = LoadBlacklistAsync(); }
            else if (rb == NavAutoActions) TabAutoActions.Visibility = Visibility.Visible;
            else if (rb == NavAbout) TabAbout.Visibility = Visibility.Visible;
            else if (rb == NavDeveloper) { TabDeveloper.Visibility = Visibility.Visible; RefreshDevTools(); }
        }

        private void HideAllTabs()
        {
            // Same early-call guard as NavItem_Checked, since this runs from it.
            if (TabGeneral == null)
            {
                return;
            }

            TabGeneral.Visibility = Visibility.Collapsed;
            TabMessengers.Visibility = Visibility.Collapsed;
            TabServer.Visibility = Visibility.Collapsed;
            TabNotifications.Visibility = Visibility.Collapsed;
            TabBlacklist.Visibility = Visibility.Collapsed;
            TabAutoActions.Visibility = Visibility.Collapsed;
            TabAbout.Visibility = Visibility.Collapsed;
            TabDeveloper.Visibility = Visibility.Collapsed;
        }

        // MARK: - Load

        private void LoadSettings()
        {
            // Мова
            if (_settings.AppLanguageCode == "en") LangEn.IsChecked = true;
            else LangUk.IsChecked = true;

            // Тема
            switch (_settings.AppTheme)
            {
                // Unknown values fall back. A language code other than "en" checks Ukrainian
                // above, and a theme other than "dark" or "light", null included, checks Blue.
                case "dark": ThemeDark.IsChecked = true; break;
                case "light": ThemeLight.IsChecked = true; break;
                default: ThemeBlue.IsChecked = true; break;
            }

            ChkEnabled.IsChecked = _settings.IsEnabled;
            ChkMouseClicks.IsChecked = _settings.TrackMouseClicks;
            // Autostart is read from StartupService rather than from the settings store, and
            // Autostart_Changed writes it back there too.
            ChkAutostart.IsChecked = StartupService.IsEnabled();
            SliderDelay.Value = _settings.ScreenshotDelay;
            // The F1 format uses the current culture, so a delay of 2 shows as "2.0s", or with a
            // comma in cultures that use one.
            TxtDelay.Text = $"{_settings.ScreenshotDelay:F1}s";
            SliderRetention.Value = _settings.ScreenshotRetentionDays;
            // FormatRetention turns zero or a negative count into a fixed text label instead of a
            // day count.
            TxtRetention.Text = FormatRetention(_settings.ScreenshotRetentionDays);

            ChkFloatingNotif.IsChecked     = _settings.UseFloatingNotifications;
            SliderDismiss.Value            = _settings.FloatingDismissSeconds;
            // Zero or less shows the localized "floating.never" text instead of a seconds count.
            TxtDismiss.Text                = _settings.FloatingDismissSeconds > 0
                ? $"{_settings.FloatingDismissSeconds} с"
                : "floating.never".Localized();
            // The stored integers are matched against item Tag strings, so the markup tags must be
            // the plain decimal numbers; if no item matches, the combo keeps its previous
            // selection.
            SelectComboByTag(CmbFloatingStyle,    _settings.FloatingNotificationStyle.ToString());
            SelectComboByTag(CmbFloatingPosition, _settings.FloatingNotificationPosition.ToString());
            SelectComboByTag(CmbFloatingColor,    _settings.FloatingNotificationColorMode.ToString());
            ChkGlobalHotkeys.IsChecked = _settings.GlobalHotkeysEnabled;
            TxtCustomMessengers.Text   = string.Join(", ", _settings.CustomMessengers);
            SelectComboByTag(CmbFloatingSize,    _settings.FloatingNotificationSize.ToString());
            SelectComboByTag(CmbFloatingStack,   _settings.FloatingNotificationStackCount.ToString());
            SelectComboByTag(CmbSoundType,       _settings.NotificationSoundType.ToString());
            // Must follow the ChkFloatingNotif assignment above, because it reads the checkbox
            // rather than the store.
            UpdateFloatingModeUI();

            // Детекція
            int detIndex = _settings.DetectionMode switch
            {
                DetectionMode.Hybrid => 0,
                DetectionMode.AccessibilityOnly => 1,
                DetectionMode.VisualOnly => 2,
                DetectionMode.CoordinatesOnly => 3,
                DetectionMode.Combined => 4,
                _ => 0
            };
            // This index order must match both the order of the items in CmbDetection and the
            // reverse switch in Detection_Changed. A mode outside the switch selects index 0,
            // Hybrid.
            CmbDetection.SelectedIndex = detIndex;


            // Clickable zone
            SliderZoneW.Value = _settings.ClickZoneWidth;
            SliderZoneH.Value = _settings.ClickZoneHeight;
            // The cast truncates rather than rounds: a width of 0.999 shows "99%", and 0.5 shows
            // "50%".
            TxtZoneW.Text = $"{(int)(_settings.ClickZoneWidth * 100)}%";
            TxtZoneH.Text = $"{(int)(_settings.ClickZoneHeight * 100)}%";
            // At construction the host has not been laid out, so ActualWidth is 0 and the
            // rectangle starts at its 2-pixel minimum; ZonePreview_SizeChanged resizes it once
            // layout runs.
            UpdateZonePreview();

            // Сповіщення та інтервали нагадувань
            ChkNotifEnabled.IsChecked = _settings.NotificationsEnabled;
            ChkNotifSound.IsChecked = _settings.NotificationSound;
            ChkRepeatReminder.IsChecked = _settings.RepeatReminder;
            ChkNotifyNew.IsChecked = _settings.NotifyNewAgreements;
            ChkNotifyOverdue.IsChecked = _settings.NotifyOverdue;
            ChkNotifyNoDeadline.IsChecked = _settings.NotifyNoDeadline;
            ChkQuietHours.IsChecked = _settings.QuietHoursEnabled;
            SelectComboByTag(CmbRemindBefore, _settings.DeadlineReminderMinutes.ToString());
            SelectComboByTag(CmbRepeatInterval, _settings.RepeatIntervalHours.ToString());
            SelectComboByTag(CmbOverdueInterval, _settings.OverdueCheckInterval.ToString());

            // Тихий час заповнюємо годинами
            CmbQuietStart.Items.Clear();
            // The lists are cleared because ResetSettings_Click calls LoadSettings again; without
            // clearing, the 24 hours would be added a second time.
            CmbQuietEnd.Items.Clear();
            // Each hour's position in the list equals its value, for example 22 sits at index 22.
            // That is what lets SelectedIndex take the stored hour directly, and each tag holds
            // the same hour for NotifSetting_Changed to parse back.
            for (int h = 0; h < 24; h++)
            {
                CmbQuietStart.Items.Add(new ComboBoxItem { Content = $"{h:D2}:00", Tag = h.ToString() });
                CmbQuietEnd.Items.Add(new ComboBoxItem { Content = $"{h:D2}:00", Tag = h.ToString() });
            }
            CmbQuietStart.SelectedIndex = _settings.QuietHoursStart;
            CmbQuietEnd.SelectedIndex = _settings.QuietHoursEnd;

            // Feature flags
            ChkFlagScreenshot.IsChecked = _settings.ShowScreenshotButton;
            ChkFlagLocalCache.IsChecked = _settings.ScreenshotLocalCache;
            ChkFlagDevTools.IsChecked = _settings.DevToolsEnabled;

            // Auto-actions for Agreement
            ChkAutoMarkMissed.IsChecked = _settings.AutoMarkMissedEnabled;
            SelectComboByTag(CmbAutoMarkMinutes, _settings.AutoMarkMissedMinutes.ToString());
            ChkAutoDeleteMissed.IsChecked = _settings.AutoDeleteMissedEnabled;
            SelectComboByTag(CmbAutoDeleteMissedDays, _settings.AutoDeleteMissedDays.ToString());
            ChkAutoDeleteDone.IsChecked = _settings.AutoDeleteDoneEnabled;
            SelectComboByTag(CmbAutoDeleteDoneDays, _settings.AutoDeleteDoneDays.ToString());
        }


        private void SelectComboByTag(ComboBox cmb, string tag)
        {
            // A linear scan with ordinal string equality; the first matching item wins. Items that
            // are not ComboBoxItem, or that have no Tag, are skipped, and with no match the
            // selection is left unchanged.
            for (int i = 0; i < cmb.Items.Count; i++)
                if ((cmb.Items[i] as ComboBoxItem)?.Tag?.ToString() == tag)
                { cmb.SelectedIndex = i; return; }
        }

        private void Language_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;

            if (sender is not RadioButton rb) return;
            // Only the button that became checked acts, so a stray or unchecked event leaves the
            // language alone. The language goes only to LocalizationService here; this handler
            // writes nothing to _settings itself.
            if (rb.IsChecked != true) return;
            LocalizationService.Shared.CurrentLanguage = rb == LangEn ? AppLanguage.English : AppLanguage.Ukrainian;
            Title = "TalkExplorer — " + "settings.settings".Localized();
        }

        private void Theme_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            if (sender is not RadioButton rb) return;
            if (rb.IsChecked != true) return;
            // These strings must match the cases LoadSettings switches on. Any checked button
            // other than Blue or Dark is treated as Light.
            if (rb == ThemeBlue) _settings.AppTheme = "blue";
            else if (rb == ThemeDark) _settings.AppTheme = "dark";
            else _settings.AppTheme = "light";
        }

        // MARK: - Setting changes

        private void Autostart_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            // An indeterminate checkbox counts as off here.
            StartupService.SetEnabled(ChkAutostart.IsChecked == true);
        }

        private void Setting_Changed(object sender, RoutedEventArgs e)
        {
            // One handler serves many checkboxes and rewrites all of them on each call. Note the
            // two null rules: with ?? true an indeterminate box counts as on, but NotifyOverdue
            // and QuietHoursEnabled use == true, so for them indeterminate counts as off.
            if (_isLoading) return;
            _settings.IsEnabled             = ChkEnabled.IsChecked ?? true;
            _settings.TrackMouseClicks      = ChkMouseClicks.IsChecked ?? true;
            _settings.NotificationsEnabled  = ChkNotifEnabled.IsChecked ?? true;
            _settings.NotificationSound     = ChkNotifSound.IsChecked ?? true;
            _settings.RepeatReminder        = ChkRepeatReminder.IsChecked ?? true;
            _settings.NotifyNewAgreements   = ChkNotifyNew.IsChecked ?? true;
            _settings.NotifyOverdue         = ChkNotifyOverdue.IsChecked == true;
            _settings.NotifyNoDeadline      = ChkNotifyNoDeadline.IsChecked ?? true;
            _settings.QuietHoursEnabled     = ChkQuietHours.IsChecked == true;

            // Floating notifications
            _settings.UseFloatingNotifications = ChkFloatingNotif.IsChecked ?? true;
            // A missing or non-numeric tag leaves the stored style unchanged. NotifSetting_Changed
            // writes the same value when the combo's selection changes.
            if (CmbFloatingStyle.SelectedItem is ComboBoxItem stItem &&
                int.TryParse(stItem.Tag?.ToString(), out int st))
                _settings.FloatingNotificationStyle = st;

            // Видимість панелей повторення та тихих годин.
            RepeatIntervalPanel.Visibility = _settings.RepeatReminder ? Visibility.Visible : Visibility.Collapsed;
            QuietHoursPanel.Visibility = _settings.QuietHoursEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Delay_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isLoading) return;
            // Stored to one decimal place, so a slider at 2.37 stores 2.4.
            _settings.ScreenshotDelay = Math.Round(SliderDelay.Value, 1);
            TxtDelay.Text = $"{_settings.ScreenshotDelay:F1}s";
        }

        private void Retention_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isLoading) return;
            // Math.Round uses banker's rounding by default, so 6.5 becomes 6 and 7.5 becomes 8
            // before the cast.
            int days = (int)Math.Round(SliderRetention.Value);
            _settings.ScreenshotRetentionDays = days;
            TxtRetention.Text = FormatRetention(days);
        }

        private void Dismiss_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isLoading) return;
            // Same rounding as retention: 4.5 stores 4, and a result of 0 shows the "never" text.
            int seconds = (int)Math.Round(SliderDismiss.Value);
            _settings.FloatingDismissSeconds = seconds;
            TxtDismiss.Text = seconds > 0 ? $"{seconds} с" : "floating.never".Localized();
        }

        private static string FormatRetention(int days) =>
            days > 0 ? $"{days} дн." : "Завжди";

        private void Detection_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;
            // The reverse of the mapping in LoadSettings. No selection (-1) or an index past 4
            // stores Hybrid.
            _settings.DetectionMode = CmbDetection.SelectedIndex switch
            {
                0 => DetectionMode.Hybrid,
                1 => DetectionMode.AccessibilityOnly,
                2 => DetectionMode.VisualOnly,
                3 => DetectionMode.CoordinatesOnly,
                4 => DetectionMode.Combined,
                _ => DetectionMode.Hybrid
            };
        }

        private void ClickZone_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Both sliders share this handler, and both values are re-read on every call, so
            // moving one also rewrites the other's stored value.
            if (_isLoading || TxtZoneW == null) return;
            // Stored to two decimals: 0.456 becomes 0.46, which shows "46%" and scales the preview
            // by 0.46.
            _settings.ClickZoneWidth = Math.Round(SliderZoneW.Value, 2);
            _settings.ClickZoneHeight = Math.Round(SliderZoneH.Value, 2);
            TxtZoneW.Text = $"{(int)(_settings.ClickZoneWidth * 100)}%";
            TxtZoneH.Text = $"{(int)(_settings.ClickZoneHeight * 100)}%";
            UpdateZonePreview();
        }

        private void ZonePreview_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateZonePreview();

        private void UpdateZonePreview()
        {
            if (ZoneRect == null || ZonePreviewHost == null) return;
            // The 2-pixel floor keeps the rectangle visible when the host is not laid out yet or a
            // fraction is 0. A 200-pixel-wide host with a width of 0.46 gives a 92-pixel
            // rectangle.
            ZoneRect.Width = Math.Max(2, ZonePreviewHost.ActualWidth * _settings.ClickZoneWidth);
            ZoneRect.Height = Math.Max(2, ZonePreviewHost.ActualHeight * _settings.ClickZoneHeight);
        }

        private void RetryCount_Changed(object sender, SelectionChangedEventArgs e) { }

        private void FloatingPreview_Click(object sender, RoutedEventArgs e)
        {
            // A throwaway agreement with a fixed id, passed only to ShowPreview. Its due date is
            // one day ahead in UTC and is formatted with the invariant culture, so digits and
            // separators do not follow the user's locale.
            var demo = new Models.Agreement
            {
                Id      = "__floating_preview__",
                GivenTo = "Олена Петрівна",
                Content = "Передзвонити клієнту та підтвердити зустріч на завтра",
                Source  = Models.AgreementSource.Telegram,
                Status  = Models.AgreementStatus.Pending,
                DueDate = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
            };
            FloatingNotificationService.Shared.ShowPreview(demo, FloatingNotificationWindow.NotificationKind.NewAgreement);
        }

        private void CustomMessengers_Changed(object sender, TextChangedEventArgs e)
        {
            // Guards with IsLoaded because the TextChanged from LoadSettings in the constructor
            // comes before the window is loaded. During a reset the window is loaded, so this
            // handler runs and stores the reset text again.
            if (!IsLoaded) return;
            // Splits on commas, trims each part, drops names shorter than 2 characters and removes
            // case-insensitive duplicates, keeping the first spelling. For example "Viber, viber,
            // x" stores only "Viber". The whole set is replaced on every keystroke.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in TxtCustomMessengers.Text.Split(','))
            {
                var name = raw.Trim();
                if (name.Length >= 2) set.Add(name);
            }
            _settings.CustomMessengers = set;
        }

        // MARK: - Auto-update (Windows)

        private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the check runs and is re-enabled in finally, even if
            // the check throws.
            BtnCheckUpdates.IsEnabled = false;
            try { await AutoUpdateService.Shared.CheckForUpdatesAsync(false); }
            finally { BtnCheckUpdates.IsEnabled = true; }
        }

        // MARK: - Global hotkeys

        private void GlobalHotkeys_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // The hotkeys are applied at once as well as stored, so toggling takes effect without
            // reopening anything.
            bool on = ChkGlobalHotkeys.IsChecked == true;
            _settings.GlobalHotkeysEnabled = on;
            GlobalHotkeyService.Shared.Apply(on); // register/unregister up-front
        }

        private void FloatingMode_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            _settings.UseFloatingNotifications = ChkFloatingNotif.IsChecked ?? true;
            UpdateFloatingModeUI();
        }

        private void UpdateFloatingModeUI()
        {
            // Reads the checkbox, not the store, with indeterminate counting as on. The null
            // checks cover calls from LoadSettings and UpdateLocalizedTexts that can run before
            // these elements exist.
            bool floating = ChkFloatingNotif.IsChecked ?? true;
            if (FloatingSubOptions != null)
                FloatingSubOptions.Visibility = floating ? Visibility.Visible : Visibility.Collapsed;
            if (TxtFloatingModeDesc != null)
                TxtFloatingModeDesc.Text = (floating ? "floating.custom_desc_on" : "floating.custom_desc_off").Localized();
        }

        private void NotifSetting_Changed(object sender, SelectionChangedEventArgs e)
        {
            // One handler serves every notification-related combo, and on each call it re-reads
            // all of them. Each value is parsed on its own, so a combo with no selection or a
            // non-numeric tag keeps its stored value without blocking the others. The quiet-hour
            // combos carry the hour strings built in LoadSettings.
            if (_isLoading) return;
            if (CmbRemindBefore.SelectedItem is ComboBoxItem reminderItem &&
                int.TryParse(reminderItem.Tag?.ToString(), out int reminder))
                _settings.DeadlineReminderMinutes = reminder;

            if (CmbRepeatInterval.SelectedItem is ComboBoxItem repeatItem &&
                int.TryParse(repeatItem.Tag?.ToString(), out int repeatInterval))
                _settings.RepeatIntervalHours = repeatInterval;

            if (CmbOverdueInterval.SelectedItem is ComboBoxItem overdueItem &&
                int.TryParse(overdueItem.Tag?.ToString(), out int overdueInterval))
                _settings.OverdueCheckInterval = overdueInterval;

            if (CmbFloatingStyle.SelectedItem is ComboBoxItem floatStyleItem &&
                int.TryParse(floatStyleItem.Tag?.ToString(), out int floatStyle))
                _settings.FloatingNotificationStyle = floatStyle;

            if (CmbFloatingPosition.SelectedItem is ComboBoxItem floatPosItem &&
                int.TryParse(floatPosItem.Tag?.ToString(), out int floatPos))
                _settings.FloatingNotificationPosition = floatPos;

            if (CmbFloatingColor.SelectedItem is ComboBoxItem floatColorItem &&
                int.TryParse(floatColorItem.Tag?.ToString(), out int floatColor))
                _settings.FloatingNotificationColorMode = floatColor;

            if (CmbFloatingSize.SelectedItem is ComboBoxItem floatSizeItem &&
                int.TryParse(floatSizeItem.Tag?.ToString(), out int floatSize))
                _settings.FloatingNotificationSize = floatSize;

            if (CmbFloatingStack.SelectedItem is ComboBoxItem floatStackItem &&
                int.TryParse(floatStackItem.Tag?.ToString(), out int floatStack))
                _settings.FloatingNotificationStackCount = floatStack;

            if (CmbSoundType.SelectedItem is ComboBoxItem soundItem &&
                int.TryParse(soundItem.Tag?.ToString(), out int soundType))
                _settings.NotificationSoundType = soundType;

            if (CmbQuietStart.SelectedItem is ComboBoxItem startItem &&
                int.TryParse(startItem.Tag?.ToString(), out int quietStart))
                _settings.QuietHoursStart = quietStart;

            if (CmbQuietEnd.SelectedItem is ComboBoxItem endItem &&
                int.TryParse(endItem.Tag?.ToString(), out int quietEnd))
                _settings.QuietHoursEnd = quietEnd;
        }

        private void ResetSettings_Click(object sender, RoutedEventArgs e)
        {
            // The prompt text is fixed English and is not localized.
            var result = MessageBox.Show("Reset all settings to defaults?", "Reset Settings",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                // The controls are then reloaded under _isLoading, so the many change events from
                // the reload do not write partial values back over the fresh defaults.
                _settings.ResetToDefaults();
                _isLoading = true;
                LoadSettings();
                _isLoading = false;
            }
        }

        // MARK: - Feature flags

        private void FeatureFlag_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            // Screenshot button and local cache treat indeterminate as on, while DevTools requires
            // an explicit check.
            _settings.ShowScreenshotButton = ChkFlagScreenshot.IsChecked ?? true;
            _settings.ScreenshotLocalCache = ChkFlagLocalCache.IsChecked ?? true;
            _settings.DevToolsEnabled      = ChkFlagDevTools.IsChecked == true;
            UpdateDevToolsVisibility();
        }

        private void UpdateDevToolsVisibility()
        {
            // Only the navigation button is hidden or shown here.
            NavDeveloper.Visibility = _settings.DevToolsEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        /// Ctrl+Shift+D — вмикає/вимикає DevTools.
        public System.Windows.Input.ICommand ToggleDevToolsCommand => new RelayCommand(() =>
        {
            // The property getter builds a new RelayCommand on every read, and every instance
            // toggles the same stored flag. Setting ChkFlagDevTools raises FeatureFlag_Changed,
            // which writes the same values back.
            _settings.DevToolsEnabled = !_settings.DevToolsEnabled;
            ChkFlagDevTools.IsChecked = _settings.DevToolsEnabled;
            UpdateDevToolsVisibility();
            // Checking the nav button raises NavItem_Checked, which opens the Developer tab and
            // refreshes its figures.
            if (_settings.DevToolsEnabled) NavDeveloper.IsChecked = true;
        });

        // MARK: - Auto-Actions for Agreement

        private void AutoAction_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            // Auto-mark treats indeterminate as on, while both auto-delete options need an
            // explicit check. Each option panel is then shown only when its feature is on.
            _settings.AutoMarkMissedEnabled = ChkAutoMarkMissed.IsChecked ?? true;
            _settings.AutoDeleteMissedEnabled = ChkAutoDeleteMissed.IsChecked == true;
            _settings.AutoDeleteDoneEnabled = ChkAutoDeleteDone.IsChecked == true;

            AutoMarkMissedOptions.Visibility = _settings.AutoMarkMissedEnabled ? Visibility.Visible : Visibility.Collapsed;
            AutoDeleteMissedOptions.Visibility = _settings.AutoDeleteMissedEnabled ? Visibility.Visible : Visibility.Collapsed;
            AutoDeleteDoneOptions.Visibility = _settings.AutoDeleteDoneEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AutoActionInterval_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Tags must be strings holding integers; anything else returns without a write. The
            // combos are told apart by reference.
            if (_isLoading || sender is not ComboBox cmb) return;
            if (cmb.SelectedItem is not ComboBoxItem item || item.Tag is not string tagStr) return;
            if (!int.TryParse(tagStr, out int val)) return;

            if (cmb == CmbAutoMarkMinutes) _settings.AutoMarkMissedMinutes = val;
            else if (cmb == CmbAutoDeleteMissedDays) _settings.AutoDeleteMissedDays = val;
            else if (cmb == CmbAutoDeleteDoneDays) _settings.AutoDeleteDoneDays = val;
        }

        // MARK: - Auth

        private void UpdateAuthUI()
        {
            var auth = Services.AuthService.Shared;
            // Signed-in state shows the account panel with the email; otherwise only the login
            // form is visible.
            if (auth.IsAuthenticated)
            {
                LoginPanel.Visibility = Visibility.Collapsed;
                AuthPanel.Visibility = Visibility.Visible;
                TxtUserEmail.Text = auth.Email;
            }
            else
            {
                LoginPanel.Visibility = Visibility.Visible;
                AuthPanel.Visibility = Visibility.Collapsed;
            }
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // The old error is cleared and the button disabled before the await, and the button is
            // re-enabled in finally. The email is trimmed but the password is sent as typed, to
            // the API base URL from the store.
            BtnLogin.IsEnabled = false;
            TxtLoginError.Text = "";
            try
            {
                await Services.AuthService.Shared.SignInAsync(TxtEmail.Text.Trim(), TxtPassword.Password, _settings.ApiBaseURL);
                UpdateAuthUI();
            }
            catch (Exception ex)
            {
                // Any exception from sign-in is shown as its message text, and the auth panels
                // stay unchanged.
                TxtLoginError.Text = ex.Message;
            }
            finally
            {
                BtnLogin.IsEnabled = true;
            }
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            Services.AuthService.Shared.Logout();
            // The panels are switched back to the login form right after the service logs out.
            UpdateAuthUI();
        }

        // MARK: - Blacklist

        private async Task LoadBlacklistAsync()
        {
            // The list is bound only after the fetch completes. The count text is fixed English
            // and reads the service's Total rather than counting Entries.
            await Services.BlacklistService.Shared.FetchBlacklistAsync();
            LstBlacklist.ItemsSource = Services.BlacklistService.Shared.Entries;
            TxtBlacklistCount.Text = $"Total: {Services.BlacklistService.Shared.Total} phrases";
        }

        private async void AddBlacklistPhrase_Click(object sender, RoutedEventArgs e)
        {
            var phrase = TxtNewPhrase.Text.Trim();
            if (string.IsNullOrEmpty(phrase)) return;
            // The input box is cleared and the count refreshed only when the service reports
            // success; on failure the typed phrase stays for another try.
            var success = await Services.BlacklistService.Shared.AddPhraseAsync(phrase);
            if (success)
            {
                TxtNewPhrase.Text = "";
                TxtBlacklistCount.Text = $"Total: {Services.BlacklistService.Shared.Total} phrases";
            }
        }

        private async void DeleteBlacklistPhrase_Click(object sender, RoutedEventArgs e)
        {
            // The phrase id comes from the clicked button's Tag, and a button without a string Tag
            // does nothing.
            if (sender is Button btn && btn.Tag is string id)
            {
                await Services.BlacklistService.Shared.DeletePhraseAsync(id);
                TxtBlacklistCount.Text = $"Total: {Services.BlacklistService.Shared.Total} phrases";
            }
        }

        // MARK: - Dev Tools

        private void RefreshDevTools()
        {
            // Takes a one-time snapshot of the service counters; it refreshes only when the
            // Developer tab is chosen again.
            var auth = Services.AuthService.Shared;
            var ws = Services.WebSocketService.Shared;
            var storage = Services.AgreementStorage.Shared;

            DevWsStatus.Text = "Status: " + ws.ConnectionStatus;
            DevWsReconnects.Text = $"Reconnects: {ws.ReconnectCount}";
            var upload = Services.UploadService.Shared;
            DevUploadQueue.Text = $"Queue: {upload.QueueCount}";
            DevUploadDone.Text = $"Uploaded: {upload.UploadedCount}";
            DevUploadFailed.Text = $"Failed: {upload.FailedCount}";
            DevAgrTotal.Text = $"Total: {storage.TotalCount}";
            DevAgrPending.Text = $"Pending: {storage.PendingCount}";
            DevAgrDone.Text = $"Done: {storage.DoneCount}";

            if (auth.IsAuthenticated)
            {
                // The organization id and base URL are shown only when signed in.
                DevAuthInfo.Text = $"{auth.Email}\nOrg: {auth.OrganizationId}\nURL: {_settings.ApiBaseURL}";
            }
            else
            {
                DevAuthInfo.Text = "Not authenticated";
            }

            DevScreenshot.Text = $"Cache: {Services.ScreenshotLocalCache.Shared.Count} entries";
        }

        private void CopyDebugInfo_Click(object sender, RoutedEventArgs e)
        {
            var auth = Services.AuthService.Shared;
            var ws = Services.WebSocketService.Shared;
            // Collects auth, connection, agreement and settings figures into one text block,
            // stamped with local time, then copies it to the clipboard and confirms with a message
            // box.
            var info = "=== TalkExplorer v25.0 (Windows) Debug Info ===\n" +
                $"Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                "\n" +
                "[Auth]\n" +
                $"Authenticated: {auth.IsAuthenticated}\n" +
                $"Email: {auth.Email}\n" +
                $"OrgId: {auth.OrganizationId}\n" +
                $"BaseURL: {_settings.ApiBaseURL}\n" +
                "\n" +
                "[WebSocket]\n" +
                $"Status: {ws.ConnectionStatus}\n" +
                $"Reconnects: {ws.ReconnectCount}\n" +
                "\n" +
                "[Agreements]\n" +
                $"Total: {Services.AgreementStorage.Shared.TotalCount}\n" +
                $"Pending: {Services.AgreementStorage.Shared.PendingCount}\n" +
                "\n" +
                "[Settings]\n" +
                $"Theme: {_settings.AppTheme}\n" +
                $"Language: {_settings.AppLanguageCode}\n" +
                $"DevTools: {_settings.DevToolsEnabled}\n" +
                $"ScreenshotCache: {Services.ScreenshotLocalCache.Shared.Count}";

            Clipboard.SetText(info);
            MessageBox.Show("Debug info copied to clipboard!", "Debug", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void TestNotification_Click(object sender, RoutedEventArgs e)
        {
            Services.NotificationService.Shared.SendTestNotification();
        }

        private void UpdateLocalizedTexts()
        {
            // The Messengers, Server and blacklist labels fall back to fixed Ukrainian text when
            // the lookup returns a short string, 2 characters or fewer, or 5 or fewer for the
            // description; an empty lookup result, for example, shows the fallback.
            Title = "TalkExplorer — " + "settings.settings".Localized();
            NavGeneral.Content = "settings.general".Localized();
            NavMessengers.Content = "settings.messengers".Localized().Length > 2 ? "settings.messengers".Localized() : "Месенджери";
            NavServer.Content = "settings.server".Localized().Length > 2 ? "settings.server".Localized() : "Сервер";
            NavNotifications.Content = "notifications.notifications".Localized();
            NavBlacklist.Content = "blacklist.title".Localized();
            NavAutoActions.Content = "settings.autoactions".Localized();
            NavAbout.Content = "settings.about".Localized();

            LblBlacklistTitle.Text = "blacklist.title".Localized();
            LblBlacklistDesc.Text = "blacklist.description".Localized().Length > 5 ? "blacklist.description".Localized() : "Фрази, які не повинні розпізнаватись як обіцянки.";
            LblAddPhrase.Text = "blacklist.add_phrase".Localized().Length > 2 ? "blacklist.add_phrase".Localized() : "Додати";
            // Called last so the floating-mode description is also relabelled in the new language.
            UpdateFloatingModeUI();
        }
    }
}
