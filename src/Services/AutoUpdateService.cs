/*
 * Checks a remote XML appcast for a newer build, and when the user agrees it downloads the
 * installer, checks it against a SHA-256 hash, runs it and shuts the app down.
 * CheckForUpdatesAsync reads the first appcast item, compares its version with CurrentVersion
 * through IsNewerVersion, and hands the download URL and hash to DownloadAndInstallAsync.
 * StartScheduledChecks runs silent checks on a repeating timer and once shortly after start. A
 * shared checking flag drops overlapping checks, and bindable properties expose the last result to
 * the UI.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using TalkExplorer.Views;

namespace TalkExplorer.Services;

/// <summary>
/// Auto-update via an XML appcast secured with SHA-256.
/// If the appcast has no sha256 field, a warning is logged and installation does not proceed.
/// </summary>
public class AutoUpdateService : INotifyPropertyChanged
{
    private static readonly Lazy<AutoUpdateService> _instance = new(() => new AutoUpdateService());
    public static AutoUpdateService Shared => _instance.Value;

    private static string AppcastURL => SettingsStorage.Shared.AppcastURL;
    private const string CurrentVersion = "25.0.0";

    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    private bool _updateAvailable;
    private string? _latestVersion;
    private string? _downloadURL;
    private string? _releaseNotes;
    private bool _isChecking;
    private System.Timers.Timer? _scheduledTimer;

    public bool UpdateAvailable { get => _updateAvailable; private set { _updateAvailable = value; OnPropertyChanged(); } }
    public string? LatestVersion { get => _latestVersion; private set { _latestVersion = value; OnPropertyChanged(); } }
    public string? DownloadURL { get => _downloadURL; private set { _downloadURL = value; OnPropertyChanged(); } }
    public string? ReleaseNotes { get => _releaseNotes; private set { _releaseNotes = value; OnPropertyChanged(); } }
    public bool IsChecking { get => _isChecking; private set { _isChecking = value; OnPropertyChanged(); } }

    private AutoUpdateService() { }

    public async Task CheckForUpdatesAsync(bool silent = false)
    {
        // Overlapping checks (timer, startup delay, manual) are dropped rather than queued; the
        // flag is taken atomically, so only one thread passes this test.
        if (Interlocked.Exchange(ref _isChecking, true)) return;
        // The flag was set directly on the field rather than through the IsChecking setter, so the
        // change notification is raised by hand here.
        OnPropertyChanged(nameof(IsChecking));

        try
        {
            System.Console.WriteLine("🔄 AutoUpdate: checking for updates...");

            var xmlText = await _httpClient.GetStringAsync(AppcastURL);
            var doc = XDocument.Parse(xmlText);
            var ns = XNamespace.Get("http://www.andymatuschak.org/xml-namespaces/sparkle");

            // Only the first item of the channel is read, so the appcast must list the newest
            // release first.
            var item = doc.Root?.Element("channel")?.Element("item");
            if (item is null)
            {
                System.Console.WriteLine("⚠️ AutoUpdate: no items in appcast");
                if (!silent) MessageBox.Show(LocalizationExtensions.Localized("update.no_updates"), "TalkExplorer", MessageBoxButton.OK);
                return;
            }

            // The version comes from a namespaced version element, then from the enclosure's
            // namespaced version attribute. If neither exists it is empty, which IsNewerVersion
            // cannot parse, so it reports no update.
            var versionStr = item.Element(ns + "version")?.Value
                             ?? item.Element("enclosure")?.Attribute(ns + "version")?.Value
                             ?? "";
            var downloadUrl = item.Element("enclosure")?.Attribute("url")?.Value ?? "";
            // Both a plain and a namespaced sha256 attribute are accepted. An empty result reaches
            // DownloadAndInstallAsync, which then refuses to install.
            var sha256 = item.Element("enclosure")?.Attribute("sha256")?.Value
                         ?? item.Element("enclosure")?.Attribute(ns + "sha256")?.Value
                         ?? "";
            var notes = item.Element("description")?.Value ?? "";

            LatestVersion = versionStr;
            DownloadURL = downloadUrl;
            ReleaseNotes = notes;

            if (IsNewerVersion(versionStr, CurrentVersion))
            {
                UpdateAvailable = true;
                System.Console.WriteLine($"✅ AutoUpdate: new version available: {versionStr} (current: {CurrentVersion})");

                // A scheduled check runs on a timer thread, so the prompt and the download start
                // are sent to the UI thread's dispatcher.
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    var result = MessageBox.Show(
                        LocalizationExtensions.Localized("update.available_body").Replace("{0}", versionStr).Replace("{1}", notes),
                        LocalizationExtensions.Localized("update.available_title"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    if (result == MessageBoxResult.Yes && !string.IsNullOrEmpty(downloadUrl))
                        await DownloadAndInstallAsync(downloadUrl, sha256, versionStr);
                });
            }
            else
            {
                UpdateAvailable = false;
                System.Console.WriteLine($"✅ AutoUpdate: up to date ({CurrentVersion})");
                if (!silent) MessageBox.Show(LocalizationExtensions.Localized("update.up_to_date").Replace("{0}", CurrentVersion), "TalkExplorer", MessageBoxButton.OK);
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"❌ AutoUpdate error: {ex.Message}");
            if (!silent)
                MessageBox.Show(LocalizationExtensions.Localized("update.check_failed").Replace("{0}", ex.Message), "TalkExplorer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // This also releases the guard taken by Interlocked.Exchange, even after an exception,
            // so later checks can run.
            IsChecking = false;
        }
    }

    /// <summary>
    /// 다운로드(진행률 표시 + 취소 가능) → SHA-256 검증 → 설치.
    /// 해시 불일치 시 파일을 폐기하고 설치를 하지 않는다.
    /// </summary>
    public async Task<bool> DownloadAndInstallAsync(string url, string? expectedSha256, string version)
    {
        // The window is created before the try block so the finally block can close it on every
        // exit path.
        var progress = new UpdateProgressWindow(version);
        try
        {
            // A missing hash is rejected before anything is downloaded or shown.
            if (string.IsNullOrWhiteSpace(expectedSha256))
            {
                System.Console.WriteLine("⚠️ AutoUpdate: appcast has no sha256 — installation skipped");
                MessageBox.Show(LocalizationExtensions.Localized("update.verify_failed"), "TalkExplorer", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            progress.Show();

            var tempPath = Path.Combine(Path.GetTempPath(), $"TalkExplorer_Setup_{version}.exe");

            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // in chunks and progress is reported as it downloads. The window's token cancels the
            // request, the stream and each write.
            using (var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, progress.Cancellation))
            {
                response.EnsureSuccessStatusCode();
                // When the server sends no Content-Length, -1 is passed to Report as the total.
                var total = response.Content.Headers.ContentLength ?? -1L;
                using var src = await response.Content.ReadAsStreamAsync(progress.Cancellation);
                using var dst = File.Create(tempPath);
                var buffer = new byte[81920];
                long readTotal = 0;
                int read;
                while ((read = await src.ReadAsync(buffer.AsMemory(), progress.Cancellation)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), progress.Cancellation);
                    readTotal += read;
                    progress.Report(readTotal, total);
                }
            }

            // SHA-256 무결성 검증 — 항상 강제한다
            {
                // This block runs after the using block above has disposed the file stream, so the
                // whole file has been written and closed before it is hashed.
                using var sha = SHA256.Create();
                using var fs = File.OpenRead(tempPath);
                // ToHexString returns uppercase hex. The comparison ignores case and trims the
                // expected value, so a lowercase appcast hash still matches.
                var actual = Convert.ToHexString(sha.ComputeHash(fs));
                if (!string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // The read handle is closed first because Windows will not delete a file that
                    // is still open. A failed delete is ignored.
                    fs.Dispose();
                    try { File.Delete(tempPath); } catch { }
                    System.Console.WriteLine($"❌ AutoUpdate: SHA-256 mismatch (expected {expectedSha256}, got {actual})");
                    MessageBox.Show(LocalizationExtensions.Localized("update.verify_failed"), "TalkExplorer", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                System.Console.WriteLine("✅ AutoUpdate: SHA-256 verified");
            }

            progress.Close();
            // The installer is started with /SILENT through the shell. The app then shuts down so
            // the installer can replace its files.
            Process.Start(new ProcessStartInfo { FileName = tempPath, Arguments = "/SILENT", UseShellExecute = true });
            Application.Current.Shutdown();
            return true;
        }
        catch (OperationCanceledException) when (progress.Cancellation.IsCancellationRequested)
        {
            System.Console.WriteLine("ℹ️ AutoUpdate: download cancelled by user");
            return false;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"❌ AutoUpdate install error: {ex.Message}");
            MessageBox.Show(LocalizationExtensions.Localized("update.install_failed").Replace("{0}", ex.Message), "TalkExplorer", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally
        {
            // A hash failure returns while the window is still open, so it is closed here if still
            // visible.
            if (progress.IsVisible) progress.Close();
        }
    }

    /// <summary>
    /// Non-digit, non-dot characters are stripped before parsing. For example, "v25.1.0-beta"
    /// becomes "25.1.0", which is greater than 25.0.0, so the result is true. An empty or
    /// unparseable string makes Version throw, and the result is false.
    /// </summary>
    private static bool IsNewerVersion(string remote, string local)
    {
        try
        {
            var remoteClean = System.Text.RegularExpressions.Regex.Replace(remote, @"[^\d.]", "");
            var localClean = System.Text.RegularExpressions.Regex.Replace(local, @"[^\d.]", "");
            var r = new Version(remoteClean);
            var l = new Version(localClean);
            return r > l;
        }
        catch { return false; }
    }

    /// <summary>
    /// A repeat call replaces the timer, but it also schedules another delayed initial check. The
    /// checking guard drops any overlap.
    /// </summary>
    public void StartScheduledChecks(int intervalHours = 24)
    {
        _scheduledTimer?.Stop();
        _scheduledTimer?.Dispose();

        // The interval is computed in int milliseconds, so 24 hours gives 86,400,000. Values above
        // 596 hours overflow int.
        _scheduledTimer = new System.Timers.Timer(intervalHours * 3600 * 1000);
        _scheduledTimer.AutoReset = true;
        // Elapsed fires on a thread-pool thread and the handler is async void. Check exceptions
        // are caught inside CheckForUpdatesAsync.
        _scheduledTimer.Elapsed += async (_, _) => await CheckForUpdatesAsync(silent: true);
        _scheduledTimer.Start();

        // Initial check after 30s
        _ = Task.Delay(30_000).ContinueWith(_ => CheckForUpdatesAsync(silent: true));

        System.Console.WriteLine($"🔄 AutoUpdate: scheduled checks every {intervalHours}h");
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter raises its own name.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
