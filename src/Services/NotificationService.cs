using System.Globalization;
using System.Media;
using System.Windows;
using TalkExplorer.Models;
using TalkExplorer.Views;

namespace TalkExplorer.Services;

public class NotificationService
{
    private static readonly Lazy<NotificationService> _instance = new(() => new NotificationService());
    public static NotificationService Shared => _instance.Value;

    private NotificationService() { }

    /// <summary>A sample pending agreement due in an hour, shown the way the settings say.</summary>
    public void SendTestNotification()
    {
        var settings = SettingsStorage.Shared;
        var sample = new Agreement
        {
            Id = $"test_{Guid.NewGuid():N}",
            GivenTo = "Олена Петрівна",
            Content = "Тестове сповіщення: надіслати звіт до кінця дня",
            Source = AgreementSource.Other,
            Status = AgreementStatus.Pending,
            DueDate = DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            CreatedDate = DateTime.UtcNow,
        };

        if (settings.NotificationSound)
        {
            var sound = settings.NotificationSoundType switch
            {
                1 => SystemSounds.Asterisk,
                2 => SystemSounds.Exclamation,
                _ => SystemSounds.Beep,
            };
            sound.Play();
        }

        if (settings.UseFloatingNotifications)
            FloatingNotificationService.Shared.Show(sample, FloatingNotificationWindow.NotificationKind.NewAgreement);
        else
            MessageBox.Show($"👤 {sample.GivenTo}\n{sample.Content}", "notifications.new_agreement".Localized(),
                MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
