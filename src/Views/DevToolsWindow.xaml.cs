/*
 * Builds a developer window that shows live status from shared services, edits feature flags
 * stored in the shared settings, and runs one-off maintenance actions. The constructor loads the
 * toggles and fills every panel. It then starts a 3 s timer and subscribes to the socket and
 * agreement change events, and each of these hands its refresh to the UI thread through
 * Dispatcher.Invoke. A nested trace listener sends process-wide Trace output to the app logger and
 * redraws the log view. RefreshPaths fills the path fields that the folder links, the copy report
 * and the cache-clearing action all reuse. The Closed handler undoes the listener, the timer and
 * both subscriptions.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TalkExplorer.Services;

namespace TalkExplorer.Views;

/// <summary>Developer tools window - feature flags, stats, path shortcuts, debug log, quick actions.</summary>
public partial class DevToolsWindow : Window
{
    /// <summary>
    /// Shared settings object: each toggle below writes straight into it, so a change made here
    /// applies to the whole app at once.
    /// </summary>
    readonly SettingsStorage _settings = SettingsStorage.Shared;
    /// <summary>
    /// Raises Elapsed on a thread-pool thread, not the UI thread, so its handler must marshal. Set
    /// to null on close.
    /// </summary>
    System.Timers.Timer? _refreshTimer;
    /// <summary>
    /// True while the constructor runs, so FeatureFlag_Changed returns early while LoadToggles sets
    /// IsChecked on each box and nothing is written back.
    /// </summary>
    bool _isLoading = true;
    /// <summary>
    /// Static, so it is set once per process when the type is initialized. Uptime counts from that
    /// moment and reopening the window does not reset it.
    /// </summary>
    private static readonly DateTime _startTime = DateTime.Now;

    // ==================== Debug Log ====================
    private TraceListener? _traceListener;
    /// <summary>
    /// Filter for the log view. It stays All until LogFilter_Changed parses a combo item's tag.
    /// </summary>
    private LogCategory _logCategory = LogCategory.All;

    /// <summary>
    /// Sends trace text to the window. Write and WriteLine are handled the same way, so a Write
    /// without a newline still becomes its own log entry. Null messages are dropped.
    /// </summary>
    private class DevToolsTraceListener : TraceListener
    {
        private readonly DevToolsWindow _window;
        public DevToolsTraceListener(DevToolsWindow window) { _window = window; }
        public override void Write(string? m) { if (m != null) _window.AppendLog(m); }
        public override void WriteLine(string? m) { if (m != null) _window.AppendLog(m); }
    }

    // Paths
    private string _screenshotsPath = "";
    private string _cachePath = "";
    private string _settingsPath = "";

    public DevToolsWindow()
    {
        InitializeComponent();
        NativeChrome.EnableThemedTitleBar(this); // apply titlebar theme before the window is shown
        // Runs while _isLoading is still true, so setting the boxes does not save them back.
        LoadToggles();
        RefreshAllStats();

        // Interval of 3000 ms: every panel is redrawn about every 3 s while the window is open.
        _refreshTimer = new System.Timers.Timer(3000);
        _refreshTimer.Elapsed += (_, _) =>
        {
            // Invoke blocks the pool thread until the UI thread has run the refresh, because WPF
            // controls may only be touched on the thread that created them.
            Dispatcher.Invoke(RefreshAllStats);
        };
        _refreshTimer.Start();

        // Subscribe to service changes
        System.ComponentModel.PropertyChangedEventHandler onWebSocket = (_, _) => Dispatcher.Invoke(RefreshWebSocket);
        System.ComponentModel.PropertyChangedEventHandler onAgreements = (_, _) => Dispatcher.Invoke(RefreshAgreements);
        // The handlers are held in locals rather than written inline, because the -= in Closed
        // must pass the same delegate instances to unsubscribe.
        WebSocketService.Shared.PropertyChanged += onWebSocket;
        AgreementStorage.Shared.PropertyChanged += onAgreements;

        // From here on, clicks on the boxes are saved to settings.
        _isLoading = false;
        StartLogCapture();
        // Removes the trace listener and the service handlers and disposes the timer on close, so
        // none of them keeps calling into a window that is gone.
        Closed += (_, _) =>
        {
            StopLogCapture(); _refreshTimer?.Stop(); _refreshTimer?.Dispose(); _refreshTimer = null;
            WebSocketService.Shared.PropertyChanged -= onWebSocket;
            AgreementStorage.Shared.PropertyChanged -= onAgreements;
        };
    }

    // ==================== Environment Switcher ====================

    void EnvProd_Click(object s, RoutedEventArgs e) => SwitchEnvironment(ApiEnvironment.Production);
    void EnvStaging_Click(object s, RoutedEventArgs e) => SwitchEnvironment(ApiEnvironment.Staging);
    void EnvLocal_Click(object s, RoutedEventArgs e) => SwitchEnvironment(ApiEnvironment.Local);

    /// <summary>
    /// Choosing a different environment saves it and logs the session out. Clicking the environment
    /// that is already active returns early, so the session is kept.
    /// </summary>
    void SwitchEnvironment(ApiEnvironment env)
    {
        if (_settings.ApiEnvironment == env) return; // already selected
        _settings.ApiEnvironment = env;
        // Clear the current session after switching the environment.
        AuthService.Shared.Logout();
    }

    // ==================== Feature Toggles ====================

    void LoadToggles()
    {
        ChkScreenshotPreview.IsChecked = _settings.ShowScreenshotButton;
        ChkLocalCache.IsChecked = _settings.ScreenshotLocalCache;
        ChkDevTools.IsChecked = _settings.DevToolsEnabled;
        ChkCascade.IsChecked = _settings.CascadeEnabled;
        ChkFloating.IsChecked = _settings.UseFloatingNotifications;
        ChkQueue.IsChecked = _settings.ScreenshotQueueEnabled;
        ChkChatChangeFlush.IsChecked = _settings.ChatChangeFlushEnabled;
        ChkFocusHotkeys.IsChecked = _settings.FocusHotkeysEnabled;
        ChkGlobalHotkeysDev.IsChecked = _settings.GlobalHotkeysEnabled;
        // Runs last so that the flush box's enabled state matches the queue box that was just
        // loaded.
        UpdateChatChangeFlushEnabledState();
    }

    /// <summary>
    /// Any change copies the state of every box into settings, not only the box that was clicked.
    /// The "== true" test turns an unchecked or indeterminate (null) box into false.
    /// </summary>
    void FeatureFlag_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
        _settings.ShowScreenshotButton = ChkScreenshotPreview.IsChecked == true;
        _settings.ScreenshotLocalCache = ChkLocalCache.IsChecked == true;
        _settings.DevToolsEnabled = ChkDevTools.IsChecked == true;
        _settings.CascadeEnabled = ChkCascade.IsChecked == true;
        _settings.UseFloatingNotifications = ChkFloating.IsChecked == true;
        _settings.ScreenshotQueueEnabled = ChkQueue.IsChecked == true;
        _settings.ChatChangeFlushEnabled = ChkChatChangeFlush.IsChecked == true;
        _settings.FocusHotkeysEnabled = ChkFocusHotkeys.IsChecked == true;
        var globalHotkeys = ChkGlobalHotkeysDev.IsChecked == true;
        // The hotkey service is applied only when this flag really changes, so toggling any other
        // box does not re-apply the hotkeys.
        if (_settings.GlobalHotkeysEnabled != globalHotkeys)
        {
            _settings.GlobalHotkeysEnabled = globalHotkeys;
            GlobalHotkeyService.Shared.Apply(globalHotkeys);
        }
        UpdateChatChangeFlushEnabledState();
    }

    /// <summary>
    /// The flush option depends on the queue option. It reads the queue checkbox rather than
    /// settings, so it follows clicks at once. Disabling it dims it to 0.4 opacity but leaves its
    /// checked value unchanged.
    /// </summary>
    void UpdateChatChangeFlushEnabledState()
    {
        var enabled = ChkQueue.IsChecked == true;
        ChkChatChangeFlush.IsEnabled = enabled;
        ChkChatChangeFlush.Opacity = enabled ? 1.0 : 0.4;
    }

    // ==================== Stats Refresh ====================

    void RefreshAllStats()
    {
        // All callers run this on the UI thread: the constructor, Refresh_Click and the timer
        // through Dispatcher.Invoke.
        RefreshWebSocket();
        RefreshUpload();
        RefreshAgreements();
        RefreshAuth();
        RefreshMonitor();
        RefreshPaths();
        RefreshSystemInfo();
        UpdateLatencyStats();
    }

    void RefreshWebSocket()
    {
        var ws = WebSocketService.Shared;
        // Also called on each socket PropertyChanged. It builds new brushes on every call, one
        // colour for connected and another for disconnected.
        if (ws.IsConnected)
        {
            WsStatusDot.Text = "●";
            WsStatusDot.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x28, 0xA7, 0x45));
            WsStatusLabel.Text = "Connected";
            WsStatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x28, 0xA7, 0x45));
        }
        else
        {
            WsStatusDot.Text = "●";
            WsStatusDot.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0, 0x3E, 0x2D));
            WsStatusLabel.Text = "Disconnected";
            WsStatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0, 0x3E, 0x2D));
        }
        WsReconnects.Text = ws.ReconnectCount.ToString();
        // A null or empty error shows as a dash.
        WsLastError.Text = string.IsNullOrEmpty(ws.LastError) ? "—" : ws.LastError;
    }

    void RefreshUpload()
    {
        var u = UploadService.Shared;
        UploadQueue.Text = u.QueueCount.ToString();
        UploadDone.Text = u.UploadedCount.ToString();
        UploadErrors.Text = u.FailedCount.ToString();
    }

    void RefreshAgreements()
    {
        var a = AgreementStorage.Shared;
        AgTotal.Text = a.TotalCount.ToString();
        AgPending.Text = a.PendingCount.ToString();
        AgDone.Text = a.DoneCount.ToString();
        AgMissed.Text = a.MissedCount.ToString();
    }

    void RefreshAuth()
    {
        var auth = AuthService.Shared;
        if (auth.IsAuthenticated)
        {
            AuthStatus.Text = "Authenticated";
            AuthStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x28, 0xA7, 0x45));
        }
        else
        {
            AuthStatus.Text = "Not Authenticated";
            AuthStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0, 0x3E, 0x2D));
        }
        AuthEmail.Text = string.IsNullOrEmpty(auth.Email) ? "—" : auth.Email;
        AuthUserId.Text = string.IsNullOrEmpty(auth.UserId) ? "—" : auth.UserId;
        AuthOrgId.Text = string.IsNullOrEmpty(auth.OrganizationId) ? "—" : auth.OrganizationId;
        // ?? replaces only null here, unlike the IsNullOrEmpty checks above.
        AuthApiUrl.Text = _settings.ApiBaseURL ?? "—";
    }

    void RefreshMonitor()
    {
        // Disabled takes priority: Paused or Active is shown only while monitoring is enabled,
        // which gives three states in all.
        if (_settings.IsEnabled)
        {
            MonitorStatus.Text = _settings.IsScreenshotPaused ? "Paused" : "Active";
            MonitorStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                _settings.IsScreenshotPaused
                    ? System.Windows.Media.Color.FromRgb(0xE8, 0x8D, 0x00)
                    : System.Windows.Media.Color.FromRgb(0x28, 0xA7, 0x45));
        }
        else
        {
            MonitorStatus.Text = "Disabled";
            MonitorStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8E, 0x8E, 0x93));
        }
        MonitorCount.Text = ScreenshotService.Shared.ScreenshotCount.ToString();
        // F1 always gives one decimal place: a delay of 3 shows as "3.0s" and 2.25 as "2.2s" or
        // "2.3s" depending on rounding.
        MonitorDelay.Text = $"{_settings.ScreenshotDelay:F1}s";
        MonitorDetection.Text = _settings.DetectionMode.DisplayName();
        MonitorPath.Text = _settings.SavePath;
    }

    void Refresh_Click(object sender, RoutedEventArgs e) => RefreshAllStats();

    /// <summary>
    /// The cache path is the app's LocalApplicationData folder itself. Screenshots go to SavePath,
    /// or to its Screenshots subfolder when SavePath is empty. The timer calls this too, so the
    /// fields and underlines follow the disk.
    /// </summary>
    void RefreshPaths()
    {
        var basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = System.IO.Path.Combine(basePath, "TalkExplorer");
        _screenshotsPath = _settings.SavePath;
        if (string.IsNullOrEmpty(_screenshotsPath))
            _screenshotsPath = System.IO.Path.Combine(appData, "Screenshots");
        _cachePath = appData;
        _settingsPath = System.IO.Path.Combine(appData, "settings.json");

        PathScreenshots.Text = _screenshotsPath;
        PathLocalCache.Text = _cachePath;
        PathSettings.Text = _settingsPath;

        // Make links look like links
        PathScreenshots.TextDecorations = System.IO.Directory.Exists(_screenshotsPath) ? System.Windows.TextDecorations.Underline : null;
        PathLocalCache.TextDecorations = System.IO.Directory.Exists(_cachePath) ? System.Windows.TextDecorations.Underline : null;
        PathSettings.TextDecorations = System.IO.File.Exists(_settingsPath) ? System.Windows.TextDecorations.Underline : null;
    }

    /// <summary>
    /// The TextBlock's Tag picks the path. "settings" opens the folder that holds the file, falling
    /// back to the cache path. An unknown or missing tag gives an empty path and nothing happens.
    /// </summary>
    void OpenFolder_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBlock tb) return;
        var path = tb.Tag?.ToString() switch
        {
            "screenshots" => _screenshotsPath,
            "cache" => _cachePath,
            "settings" => System.IO.Path.GetDirectoryName(_settingsPath) ?? _cachePath,
            _ => ""
        };
        // Explorer is launched only for a folder that exists. Any exception from Process.Start is
        // swallowed, so a click can silently do nothing.
        if (!string.IsNullOrEmpty(path) && System.IO.Directory.Exists(path))
        {
            try { Process.Start("explorer.exe", path); } catch { }
        }
    }

    void RefreshSystemInfo()
    {
        SysRuntime.Text = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
        SysOS.Text = $"Windows {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor} (Build {Environment.OSVersion.Version.Build})";
        var proc = Process.GetCurrentProcess();
        // Working set in bytes divided twice by 1024: 157286400 bytes becomes 150.0 MB.
        var memMB = proc.WorkingSet64 / 1024.0 / 1024.0;
        SysMemory.Text = $"{memMB:F1} MB";
        var elapsed = DateTime.Now - _startTime;
        // From one hour on, whole hours plus the minute part are shown: 65 min 30 s gives "1h 5m".
        // Below one hour it shows minutes and seconds, such as "12m 3s".
        SysUptime.Text = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m"
            : $"{elapsed.Minutes}m {elapsed.Seconds}s";
    }

    // ==================== Copy Info ====================

    void CopyInfo_Click(object sender, RoutedEventArgs e)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("═══ TalkExplorer v25.0 Windows — Dev Info ═══");
        sb.AppendLine($"Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        sb.AppendLine();

        // Feature Flags
        sb.AppendLine("── Feature Flags ──");
        sb.AppendLine($"Screenshot Preview: {_settings.ShowScreenshotButton}");
        sb.AppendLine($"Local Cache: {_settings.ScreenshotLocalCache}");
        sb.AppendLine($"Dev Tools: {_settings.DevToolsEnabled}");
        sb.AppendLine();

        // WebSocket
        sb.AppendLine("── WebSocket ──");
        var ws = WebSocketService.Shared;
        sb.AppendLine($"Connected: {ws.IsConnected}");
        sb.AppendLine($"Reconnects: {ws.ReconnectCount}");
        // Only null is replaced by a dash here, whereas the panel also replaces an empty string.
        sb.AppendLine($"Last Error: {ws.LastError ?? "—"}");
        sb.AppendLine();

        // Upload
        sb.AppendLine("── Upload ──");
        var up = UploadService.Shared;
        sb.AppendLine($"Queue: {up.QueueCount}");
        sb.AppendLine($"Uploaded: {up.UploadedCount}");
        sb.AppendLine($"Failed: {up.FailedCount}");
        sb.AppendLine();

        // Agreements
        sb.AppendLine("── Agreements ──");
        var ag = AgreementStorage.Shared;
        sb.AppendLine($"Total: {ag.TotalCount}");
        sb.AppendLine($"Pending: {ag.PendingCount}");
        sb.AppendLine($"Done: {ag.DoneCount}");
        sb.AppendLine($"Missed: {ag.MissedCount}");
        sb.AppendLine();

        // Auth
        sb.AppendLine("── Auth ──");
        var auth = AuthService.Shared;
        sb.AppendLine($"Authenticated: {auth.IsAuthenticated}");
        sb.AppendLine($"Email: {auth.Email}");
        sb.AppendLine($"User ID: {auth.UserId}");
        sb.AppendLine($"Org ID: {auth.OrganizationId}");
        sb.AppendLine($"API URL: {_settings.ApiBaseURL}");
        sb.AppendLine();

        // Monitor
        sb.AppendLine("── Screenshot Monitor ──");
        sb.AppendLine($"Enabled: {_settings.IsEnabled}");
        sb.AppendLine($"Paused: {_settings.IsScreenshotPaused}");
        sb.AppendLine($"Screenshots Taken: {ScreenshotService.Shared.ScreenshotCount}");
        sb.AppendLine($"Delay: {_settings.ScreenshotDelay:F1}s");
        // The report uses ToServerValue, while the monitor panel shows DisplayName for the same
        // mode.
        sb.AppendLine($"Detection: {_settings.DetectionMode.ToServerValue()}");
        sb.AppendLine($"Save Path: {_settings.SavePath}");
        sb.AppendLine();

        // Settings
        sb.AppendLine("── Settings ──");
        sb.AppendLine($"Theme: {ThemeManager.CurrentTheme}");
        sb.AppendLine($"Language: {_settings.AppLanguageCode}");
        sb.AppendLine($"Auto Upload: {_settings.AutoUpload}");
        sb.AppendLine($"Track Mouse: {_settings.TrackMouseClicks}");
        sb.AppendLine($"Notifications: {_settings.NotificationsEnabled}");
        sb.AppendLine();

        // Paths
        sb.AppendLine("── Paths ──");
        // These come from the last RefreshPaths call, made at construction and on each timer tick,
        // so they can be up to about 3 s old.
        sb.AppendLine($"Screenshots: {_screenshotsPath}");
        sb.AppendLine($"Local Cache: {_cachePath}");
        sb.AppendLine($"Settings: {_settingsPath}");
        sb.AppendLine();

        // System
        sb.AppendLine("── System ──");
        sb.AppendLine($"Runtime: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
        sb.AppendLine($"OS: {Environment.OSVersion}");
        var proc = Process.GetCurrentProcess();
        sb.AppendLine($"Memory: {proc.WorkingSet64 / 1024.0 / 1024.0:F1} MB");
        var uptime = DateTime.Now - _startTime;
        // Total hours padded to two digits, then the minute and second parts of the span: 26 h 4
        // min 9 s gives "26:04:09".
        sb.AppendLine($"Uptime: {(int)uptime.TotalHours:00}:{uptime:mm\\:ss}");

        try
        {
            // Clipboard.SetText can throw when the clipboard cannot be opened. The catch then puts
            // the message in CopyConfirm instead of "Copied!".
            System.Windows.Clipboard.SetText(sb.ToString());
            CopyConfirm.Text = "Copied!";
            // Each click starts its own timer, which clears the confirmation text 3 s later and
            // then stops itself.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += (_, _) => { CopyConfirm.Text = ""; timer.Stop(); };
            timer.Start();
        }
        catch (Exception ex)
        {
            CopyConfirm.Text = "Error: " + ex.Message;
        }
    }

    // ==================== Debug Log ====================

    void StartLogCapture()
    {
        _traceListener = new DevToolsTraceListener(this);
        // The listener is registered process-wide: from now on, every Trace write from any thread
        // reaches AppendLog.
        Trace.Listeners.Add(_traceListener);
    }

    void StopLogCapture()
    {
        if (_traceListener != null)
        {
            // Taking the listener out of the global collection is what stops a closed window from
            // still receiving trace text.
            Trace.Listeners.Remove(_traceListener);
            _traceListener = null;
        }
    }

    internal void AppendLog(string message)
    {
        // Trace writes can come from any thread. BeginInvoke re-posts the call without blocking
        // the writer, and the re-posted call then passes CheckAccess on the UI thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => AppendLog(message)); return; }
        AppLogger.Shared.Log(message);
        // Every message rebuilds the whole filtered text, so the cost grows with the log's size.
        RefreshLogView();
    }

    void RefreshLogView()
    {
        // Returns when the log TextBox is null. The scroll controls are reached with ?. for the
        // same reason.
        if (DebugLog == null) return;
        DebugLog.Text = AppLogger.Shared.FullText(_logCategory);
        if (ChkAutoScroll?.IsChecked == true) LogScroller?.ScrollToEnd();
    }

    void LogFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // When the tag does not parse to a category, the previous filter is kept, but the view is
        // still redrawn.
        if (CmbLogFilter?.SelectedItem is System.Windows.Controls.ComboBoxItem item &&
            Enum.TryParse<LogCategory>(item.Tag?.ToString(), out var cat))
            _logCategory = cat;
        RefreshLogView();
    }

    void ExportLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"talkexplorer-log-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
                Filter = "Text log (*.txt)|*.txt|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                // Export always writes every category, whatever the view's filter. Length counts
                // characters, not bytes written.
                var text = AppLogger.Shared.FullText(LogCategory.All);
                System.IO.File.WriteAllText(dlg.FileName, text);
                ShowActionResult($"Log exported ({text.Length} chars) to:\n{dlg.FileName}");
            }
        }
        catch (Exception ex) { ShowActionResult("Export error: " + ex.Message); }
    }

    void ClearLog_Click(object sender, RoutedEventArgs e)
    {
        // Clears the shared logger store, so other readers of AppLogger lose the entries too, not
        // only this view.
        AppLogger.Shared.Clear();
        RefreshLogView();
    }

    DispatcherTimer? _actionResultTimer;

    void ShowActionResult(string text)
    {
        // Shows the panel at once. The timer below only ever hides it.
        ActionResultPanel.Visibility = Visibility.Visible;
        ActionResult.Text = text;
        // One timer, restarted by each call, so the panel hides 15 s after the newest text.
        if (_actionResultTimer == null)
        {
            _actionResultTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _actionResultTimer.Tick += (_, _) => { ActionResultPanel.Visibility = Visibility.Collapsed; _actionResultTimer.Stop(); };
        }
        _actionResultTimer.Stop();
        _actionResultTimer.Start();
    }

    // ==================== Quick Actions ====================

    async void TestApi_Click(object sender, RoutedEventArgs e)
    {
        // Shown before the request, so there is feedback while it waits for up to 10 s.
        ShowActionResult("Testing API connection...");
        try
        {
            var baseURL = _settings.ApiBaseURL;
            // A new client for each click, disposed when the method ends. Hitting the 10 s timeout
            // throws, and the catch shows it as an API Error.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.Add("User-Agent", "TalkExplorer/12.0");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // TrimEnd keeps a base URL that ends in '/' from producing a double slash before
            // api/health. The default completion option buffers the body, so the latency includes
            // the download.
            var response = await http.GetAsync(baseURL.TrimEnd('/') + "/api/health");
            sw.Stop();
            // GetAsync does not throw on 4xx or 5xx, so error responses still show their code and
            // body.
            var content = await response.Content.ReadAsStringAsync();
            // Long bodies are cut: a 350-char body shows its first 200 chars followed by "...".
            if (content.Length > 200) content = content[..200] + "...";
            ShowActionResult($"API: {baseURL}\nStatus: {(int)response.StatusCode} ({response.StatusCode})\nLatency: {sw.ElapsedMilliseconds}ms\nResponse: {content}");
        }
        catch (Exception ex) { ShowActionResult("API Error: " + ex.Message); }
    }

    void ForceGC_Click(object sender, RoutedEventArgs e)
    {
        var memBefore = Process.GetCurrentProcess().WorkingSet64 / 1024.0 / 1024.0;
        // A blocking, compacting, aggressive full collection. The second Collect reclaims objects
        // released by the finalizers waited on in between.
        GC.Collect(2, GCCollectionMode.Aggressive, true, true);
        GC.WaitForPendingFinalizers();
        GC.Collect();
        var memAfter = Process.GetCurrentProcess().WorkingSet64 / 1024.0 / 1024.0;
        // The working set need not shrink by the freed managed memory, so "freed" can be small or
        // negative. The generation counts are totals since the process started.
        ShowActionResult($"GC Done! {memBefore:F1} → {memAfter:F1} MB (freed {memBefore - memAfter:F1} MB)\nGen0: {GC.CollectionCount(0)}, Gen1: {GC.CollectionCount(1)}, Gen2: {GC.CollectionCount(2)}");
        RefreshSystemInfo();
    }

    void ReconnectWs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Disconnects first in every case, so without a token the socket is left disconnected.
            WebSocketService.Shared.Disconnect();
            var token = AuthService.Shared.Token;
            if (!string.IsNullOrEmpty(token))
            {
                WebSocketService.Shared.Connect(_settings.ApiBaseURL, token);
                // The count is read just after Connect returns, so it may not yet include this
                // reconnect.
                ShowActionResult($"WebSocket reconnecting to {_settings.ApiBaseURL}...\nReconnects: {WebSocketService.Shared.ReconnectCount}");
            }
            else
                ShowActionResult("No auth token — cannot reconnect.");
        }
        catch (Exception ex) { ShowActionResult("WS Error: " + ex.Message); }
    }

    async void ForceSync_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var token = AuthService.Shared.Token;
            // Sync needs a token. Without one it reports and stops before any request is made.
            if (string.IsNullOrEmpty(token)) { ShowActionResult("No auth token — cannot sync."); return; }
            ShowActionResult("Force syncing agreements...");
            // force: true is passed to the storage fetch. An exception is caught here, because an
            // async void handler would otherwise let it escape.
            await AgreementStorage.Shared.FetchFromServerAsync(_settings.ApiBaseURL, token, force: true);
            ShowActionResult($"Force sync done. Total agreements: {AgreementStorage.Shared.GetAllAgreements().Count}");
        }
        catch (Exception ex) { ShowActionResult("Force sync error: " + ex.Message); }
    }

    void RunAutoActions_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            AgreementStorage.Shared.RunAutoActionsNow();
            ShowActionResult("Auto actions executed (mark-missed / auto-delete per settings).");
        }
        catch (Exception ex) { ShowActionResult("Auto actions error: " + ex.Message); }
    }

    void ClearScreenshotCache_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = _screenshotsPath;
            int count = 0;
            if (!string.IsNullOrEmpty(path) && System.IO.Directory.Exists(path))
            {
                // Deletes only .png and .jpg files directly in the folder, not in subfolders. If a
                // delete throws, the loop stops and the catch reports the error without a count.
                foreach (var f in System.IO.Directory.GetFiles(path, "*.png")) { System.IO.File.Delete(f); count++; }
                foreach (var f in System.IO.Directory.GetFiles(path, "*.jpg")) { System.IO.File.Delete(f); count++; }
            }
            // Runs even when the folder is missing, so the local cache is still cleaned up.
            ScreenshotLocalCache.Shared.Cleanup();
            ShowActionResult($"Cleared {count} screenshot file(s) from:\n{path}");
        }
        catch (Exception ex) { ShowActionResult("Error: " + ex.Message); }
    }

    void TestNotification_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            NotificationService.Shared.SendTestNotification();
            ShowActionResult("Test notification sent.");
        }
        catch (Exception ex) { ShowActionResult("Error: " + ex.Message); }
    }

    void ClearLatency_Click(object sender, RoutedEventArgs e)
    {
        // Clears the shared tracker and redraws at once, rather than waiting for the next 3 s
        // tick.
        APILatencyTracker.Shared.Clear();
        UpdateLatencyStats();
    }

    void UpdateLatencyStats()
    {
        if (LatencyStats == null) return;
        // The tracker reports a total, average, minimum and maximum, and a total of 0 shows the
        // "no data yet" text, whatever the other three hold.
        var (total, avg, min, max) = APILatencyTracker.Shared.Stats;
        LatencyStats.Text = total == 0 ? "API latency: no data yet"
            : $"API latency: {total} calls · avg {avg}ms · min {min}ms · max {max}ms";
    }
}
