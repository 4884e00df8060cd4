using System.Diagnostics;
using System.Text;
using System.Windows;
using TalkExplorer.Services;
using TalkExplorer.Views;

namespace TalkExplorer;

public partial class App : Application
{
    private async void App_Startup(object sender, StartupEventArgs e)
    {
        // The services log with Console.WriteLine; through Trace it reaches the Dev Tools "Debug Log".
        Console.SetOut(new TraceWriter());
        ThemeManager.Apply(SettingsStorage.Shared.AppTheme);

        var auth = AuthService.Shared;
        if (auth.IsAuthenticated)
            await auth.ValidateSessionAsync();
        if (!auth.IsAuthenticated)
        {
            // ShutdownMode stays OnExplicitShutdown while the sign-in dialog is the only window, so
            // closing it does not end the app before MainWindow is shown.
            var login = new LoginWindow();
            login.ShowDialog();
            if (!login.IsLoginSuccessful)
            {
                Shutdown();
                return;
            }
        }

        MainWindow = new MainWindow();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();

        StartSync();
        GlobalHotkeyService.Shared.Apply(SettingsStorage.Shared.GlobalHotkeysEnabled);
        AutoUpdateService.Shared.StartScheduledChecks();
        ScreenshotLocalCache.Shared.Cleanup();

        auth.AuthStateChanged += (_, signedIn) =>
        {
            if (signedIn) StartSync();
            else WebSocketService.Shared.Disconnect();
        };
    }

    private static void StartSync()
    {
        var baseURL = SettingsStorage.Shared.ApiBaseURL;
        var token = AuthService.Shared.Token;
        _ = AgreementStorage.Shared.FetchFromServerAsync(baseURL, token, force: true);
        WebSocketService.Shared.Connect(baseURL, token);
    }

    private void App_Exit(object sender, ExitEventArgs e)
    {
        // 401s are expected while the app shuts down; no session-expired popup for them.
        AuthService.Shared.SuppressUnauthorizedPopup = true;
        WebSocketService.Shared.Disconnect();
    }

    /// <summary>Console output as Trace lines.</summary>
    private class TraceWriter : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(string? value) => Trace.Write(value ?? "");
        public override void WriteLine(string? value) => Trace.WriteLine(value ?? "");
    }
}
