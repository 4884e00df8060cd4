namespace TalkExplorer.Services;

public enum AppLanguage { Ukrainian, English }

/// <summary>
/// UI texts in Ukrainian and English. The language starts from SettingsStorage.AppLanguageCode;
/// a key missing from the table gives "".
/// </summary>
public class LocalizationService
{
    private static readonly Lazy<LocalizationService> _instance = new(() => new LocalizationService());
    public static LocalizationService Shared => _instance.Value;

    public event EventHandler? LanguageChanged;

    private AppLanguage _currentLanguage;
    public AppLanguage CurrentLanguage
    {
        get => _currentLanguage;
        set
        {
            var changed = _currentLanguage != value;
            _currentLanguage = value;
            SettingsStorage.Shared.AppLanguageCode = value == AppLanguage.English ? "en" : "uk";
            if (changed) LanguageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private LocalizationService()
    {
        _currentLanguage = SettingsStorage.Shared.AppLanguageCode == "en" ? AppLanguage.English : AppLanguage.Ukrainian;
    }

    public string GetString(string key)
    {
        var table = _currentLanguage == AppLanguage.English ? English : Ukrainian;
        return table.TryGetValue(key, out var text) ? text : "";
    }

    private static readonly Dictionary<string, string> Ukrainian = new()
    {
        ["auth.auth_error"] = "Помилка авторизації",
        ["auth.invalid_credentials"] = "Невірний email або пароль",
        ["auth.logging_in"] = "Вхід…",
        ["auth.login_button"] = "Увійти",
        ["blacklist.add_phrase"] = "Додати",
        ["blacklist.description"] = "Фрази, які не повинні розпізнаватись як обіцянки.",
        ["blacklist.error_duplicate"] = "Така фраза вже є у списку",
        ["blacklist.title"] = "Чорний список",
        ["errors.network_error"] = "Помилка мережі",
        ["floating.close"] = "Закрити",
        ["floating.custom_desc_off"] = "Сповіщення показуються у вікні повідомлення.",
        ["floating.custom_desc_on"] = "Сповіщення з'являються у куті екрана як картки з діями.",
        ["floating.delete"] = "Видалити",
        ["floating.done"] = "Виконано",
        ["floating.hotkey_hint"] = "Enter — виконано · → — відкласти · Delete — видалити · Esc — закрити",
        ["floating.never"] = "Ніколи",
        ["floating.snooze_1h"] = "+1 год",
        ["notifications.new_agreement"] = "Нова домовленість",
        ["notifications.notifications"] = "Сповіщення",
        ["notifications.overdue"] = "Прострочено",
        ["screenshot.error_load"] = "Не вдалося завантажити скріншот",
        ["screenshot.title"] = "Скріншот",
        ["session.expired_message"] = "Сесія завершилась. Увійдіть знову.",
        ["session.expired_title"] = "Сесія завершилась",
        ["settings.about"] = "Про програму",
        ["settings.autoactions"] = "Автодії",
        ["settings.general"] = "Загальні",
        ["settings.messengers"] = "Месенджери",
        ["settings.server"] = "Сервер",
        ["settings.settings"] = "Налаштування",
        ["update.available_body"] = "Доступна нова версія {0}.\n\n{1}\n\nВстановити зараз?",
        ["update.available_title"] = "Доступне оновлення",
        ["update.check_failed"] = "Не вдалося перевірити оновлення: {0}",
        ["update.install_failed"] = "Не вдалося встановити оновлення: {0}",
        ["update.no_updates"] = "Оновлень немає.",
        ["update.up_to_date"] = "У вас остання версія ({0}).",
        ["update.verify_failed"] = "Не вдалося перевірити цілісність оновлення. Встановлення скасовано.",
    };

    private static readonly Dictionary<string, string> English = new()
    {
        ["auth.auth_error"] = "Authorization error",
        ["auth.invalid_credentials"] = "Invalid email or password",
        ["auth.logging_in"] = "Signing in…",
        ["auth.login_button"] = "Sign in",
        ["blacklist.add_phrase"] = "Add",
        ["blacklist.description"] = "Phrases that must not be recognised as promises.",
        ["blacklist.error_duplicate"] = "This phrase is already in the list",
        ["blacklist.title"] = "Blacklist",
        ["errors.network_error"] = "Network error",
        ["floating.close"] = "Close",
        ["floating.custom_desc_off"] = "Notifications are shown in a message box.",
        ["floating.custom_desc_on"] = "Notifications appear in a screen corner as cards with actions.",
        ["floating.delete"] = "Delete",
        ["floating.done"] = "Done",
        ["floating.hotkey_hint"] = "Enter — done · → — snooze · Delete — delete · Esc — close",
        ["floating.never"] = "Never",
        ["floating.snooze_1h"] = "+1 h",
        ["notifications.new_agreement"] = "New agreement",
        ["notifications.notifications"] = "Notifications",
        ["notifications.overdue"] = "Overdue",
        ["screenshot.error_load"] = "Could not load the screenshot",
        ["screenshot.title"] = "Screenshot",
        ["session.expired_message"] = "Your session has ended. Please sign in again.",
        ["session.expired_title"] = "Session ended",
        ["settings.about"] = "About",
        ["settings.autoactions"] = "Auto actions",
        ["settings.general"] = "General",
        ["settings.messengers"] = "Messengers",
        ["settings.server"] = "Server",
        ["settings.settings"] = "Settings",
        ["update.available_body"] = "Version {0} is available.\n\n{1}\n\nInstall now?",
        ["update.available_title"] = "Update available",
        ["update.check_failed"] = "Could not check for updates: {0}",
        ["update.install_failed"] = "Could not install the update: {0}",
        ["update.no_updates"] = "No updates.",
        ["update.up_to_date"] = "You have the latest version ({0}).",
        ["update.verify_failed"] = "The update could not be verified. Installation cancelled.",
    };
}

public static class LocalizationExtensions
{
    public static string Localized(this string key) => LocalizationService.Shared.GetString(key);
}
