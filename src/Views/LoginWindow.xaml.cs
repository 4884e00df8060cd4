/*
 * Collects an email and password, signs in through AuthService at the configured API address, and
 * closes with DialogResult true on success. During an attempt, console output goes both to the
 * previous console writer and to an in-memory log. If the attempt fails, that captured text is
 * shown in a log expander, which Ctrl+Shift+D can also toggle. Enter in the email box moves focus
 * to the password box, and Enter there starts sign-in unless one is already running.
 */
using System.Windows;
using System.Windows.Input;
using TalkExplorer.Services;

namespace TalkExplorer.Views;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Set only after SignInAsync completes without throwing.
    /// </summary>
    public bool IsLoginSuccessful { get; private set; }
    /// <summary>
    /// Replaced at the start of every attempt, so the log shows only the latest one.
    /// </summary>
    private StringWriter _logWriter = new();

    public LoginWindow()
    {
        InitializeComponent();

        NativeChrome.EnableThemedTitleBar(this);

        TxtPassword.KeyDown += (_, e) =>
        {
            // While a sign-in is running the button is disabled, and Enter starts no second one.
            if (e.Key == Key.Enter && BtnLogin.IsEnabled)
            {
                Login_Click(this, new RoutedEventArgs());
            }
        };

        TxtEmail.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                TxtPassword.Focus();
            }
        };

        // Ctrl+Shift+D to toggle debug log
        KeyDown += (_, e) =>
        {
            // Modifiers must match exactly, so Ctrl+Alt+Shift+D does not toggle the log.
            if (e.Key == Key.D && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                LogExpander.Visibility = LogExpander.Visibility == Visibility.Visible
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        };

        Loaded += (_, _) =>
        {
            TxtEmail.Focus();
        };
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var apiURL = SettingsStorage.Shared.ApiBaseURL;
        // The email is trimmed and the password is not, so an email of only spaces fails the empty
        // check below.
        var email = TxtEmail.Text.Trim();
        var password = TxtPassword.Password;

        if (string.IsNullOrEmpty(email))
        {
            ShowError("Вкажіть email");
            TxtEmail.Focus();
            return;
        }
        if (string.IsNullOrEmpty(password))
        {
            ShowError("Вкажіть пароль");
            TxtPassword.Focus();
            return;
        }

        // The disabled button also stops the password box's Enter handler from starting a second
        // attempt.
        BtnLogin.IsEnabled = false;
        TxtBtnLogin.Text = "auth.logging_in".Localized();
        LoadingPanel.Visibility = Visibility.Visible;
        ErrorBorder.Visibility = Visibility.Collapsed;

        _logWriter = new StringWriter();
        var originalOut = Console.Out;
        // The previous writer is restored in both the success and the failure branch.
        Console.SetOut(new MultiWriter(originalOut, _logWriter));

        try
        {
            await AuthService.Shared.SignInAsync(email, password, apiURL);
            IsLoginSuccessful = true;

            Console.SetOut(originalOut);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            Console.SetOut(originalOut);
            ShowError(ex.Message);
            TxtLog.Text = _logWriter.ToString();
            // The log opens automatically only when the attempt actually wrote something.
            if (!string.IsNullOrEmpty(TxtLog.Text))
            {
                LogExpander.Visibility = Visibility.Visible;
                LogExpander.IsExpanded = true;
            }

            BtnLogin.IsEnabled = true;
            TxtBtnLogin.Text = "auth.login_button".Localized();
            LoadingPanel.Visibility = Visibility.Collapsed;
            TxtPassword.Focus();
        }
    }

    private void ShowError(string msg)
    {
        TxtError.Text = msg;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Sends each write to both writers, the first one first, and reports the first writer's
    /// encoding; overloads not overridden here go through the base TextWriter implementations.
    /// </summary>
    private class MultiWriter : TextWriter
    {
        private readonly TextWriter _first;
        private readonly TextWriter _second;
        public MultiWriter(TextWriter first, TextWriter second) { _first = first; _second = second; }
        public override System.Text.Encoding Encoding => _first.Encoding;
        public override void Write(char v) { _first.Write(v); _second.Write(v); }
        public override void Write(string? v) { _first.Write(v); _second.Write(v); }
        public override void WriteLine(string? v) { _first.WriteLine(v); _second.WriteLine(v); }
        public override void Flush() { _first.Flush(); _second.Flush(); }
    }
}
