using System.Windows;
using System.Windows.Controls;
using TalkExplorer.Models;
using TalkExplorer.Services;

namespace TalkExplorer.Views;

/// <summary>The agreement list with its counts, and the way into Settings, Dev Tools and the screenshot preview.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        NativeChrome.EnableThemedTitleBar(this);
        DataContext = AgreementStorage.Shared;
        // The flags can change in Settings or Dev Tools; they are read again whenever this window
        // comes back to the front.
        Activated += (_, _) =>
        {
            BtnDevTools.Visibility = SettingsStorage.Shared.DevToolsEnabled ? Visibility.Visible : Visibility.Collapsed;
            LstAgreements.Items.Refresh();
        };
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) =>
        await AgreementStorage.Shared.FetchFromServerAsync(SettingsStorage.Shared.ApiBaseURL, AuthService.Shared.Token, force: true);

    private void Settings_Click(object sender, RoutedEventArgs e) => new SettingsWindow { Owner = this }.Show();

    private void DevTools_Click(object sender, RoutedEventArgs e) => new DevToolsWindow { Owner = this }.Show();

    private void ScreenshotButton_Loaded(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        button.Visibility = SettingsStorage.Shared.ShowScreenshotButton &&
                            !string.IsNullOrEmpty((button.DataContext as Agreement)?.ScreenshotId)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Screenshot_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: Agreement a } && !string.IsNullOrEmpty(a.ScreenshotId))
            new ScreenshotPreviewWindow(a.ScreenshotId, a.Content) { Owner = this }.Show();
    }
}
