/*
 * LocalizationService.Shared switches language, stores the language code in SettingsStorage, and
 * raises LanguageChanged when the language actually changes.
 */
using TalkExplorer.Services;
using Xunit;

namespace TalkExplorer.Tests;

public class LocalizationServiceTests
{
    [Fact]
    public void SwitchingLanguageChangesTextsStoresCodeAndRaisesEvent()
    {
        var localization = LocalizationService.Shared;
        // Starting from Ukrainian makes the switch to English a real change. The finally detaches
        // the handler and switches back, so other tests find the shared service as before.
        localization.CurrentLanguage = AppLanguage.Ukrainian;
        var raised = 0;
        EventHandler handler = (_, _) => raised++;
        localization.LanguageChanged += handler;
        try
        {
            var ukrainian = "settings.settings".Localized();
            localization.CurrentLanguage = AppLanguage.English;

            Assert.Equal(1, raised);
            Assert.Equal("en", SettingsStorage.Shared.AppLanguageCode);
            Assert.Equal("Settings", "settings.settings".Localized());
            Assert.NotEqual(ukrainian, "settings.settings".Localized());

            // Setting the language it already has raises no event, so the count stays at 1.
            localization.CurrentLanguage = AppLanguage.English;
            Assert.Equal(1, raised);
        }
        finally
        {
            localization.LanguageChanged -= handler;
            localization.CurrentLanguage = AppLanguage.Ukrainian;
        }
        Assert.Equal("uk", SettingsStorage.Shared.AppLanguageCode);
    }

    [Fact]
    public void UnknownKeyGivesEmptyText()
    {
        // An unknown key yields an empty string, not the key itself or an exception.
        Assert.Equal("", LocalizationService.Shared.GetString("settings.no_such_key"));
    }
}
