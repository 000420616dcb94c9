/*
 * Switches the app between light and dark colour sets. It copies values from fixed Dark* or Light*
 * application resource keys into shared Themed* keys, then stores the choice in settings. Elements
 * that use the Themed* keys through DynamicResource update when those keys are reassigned.
 * SetSavedTheme reapplies whatever theme the settings currently hold.
 */
using Xamarin.Forms;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Services
{
    public class ThemeService : IThemeService
    {
        private readonly ISettingsService _settingsService;

        public ThemeService(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        public bool IsDarkTheme
        {
            get { return _settingsService.IsDarkTheme; }
        }

        public void SetTheme(bool isDarkTheme)
        {
            // Both branches write the same seven Themed* keys, so any key added to one branch
            // needs a matching key in the other. A missing Dark* or Light* source key makes the
            // resource indexer throw KeyNotFoundException.
            if (isDarkTheme)
            {
                Application.Current.Resources["ThemedBackgroundColor"] = Application.Current.Resources["DarkBackgroundColor"];
                Application.Current.Resources["ThemedPaperColor"] = Application.Current.Resources["DarkPaperColor"];
                Application.Current.Resources["ThemedTextColor"] = Application.Current.Resources["DarkTextColor"];
                Application.Current.Resources["ThemedHintColor"] = Application.Current.Resources["DarkHintColor"];
                Application.Current.Resources["ThemedLiteBarColor"] = Application.Current.Resources["DarkLiteBarColor"];                
                Application.Current.Resources["ThemedItemHighlightColor"] = Application.Current.Resources["DarkItemHighlightColor"];
                Application.Current.Resources["ThemedPadColor"] = Application.Current.Resources["DarkPadColor"];
            }
            else
            {
                Application.Current.Resources["ThemedBackgroundColor"] = Application.Current.Resources["LightBackgroundColor"];
                Application.Current.Resources["ThemedPaperColor"] = Application.Current.Resources["LightPaperColor"];
                Application.Current.Resources["ThemedTextColor"] = Application.Current.Resources["LightTextColor"];
                Application.Current.Resources["ThemedHintColor"] = Application.Current.Resources["LightHintColor"];
                Application.Current.Resources["ThemedLiteBarColor"] = Application.Current.Resources["LightLiteBarColor"];
                Application.Current.Resources["ThemedItemHighlightColor"] = Application.Current.Resources["LightItemHighlightColor"];
                Application.Current.Resources["ThemedPadColor"] = Application.Current.Resources["LightPadColor"];
            }

            // The flag is saved after the resources are swapped. It therefore matches the last
            // theme applied, and IsDarkTheme reads it back.
            _settingsService.IsDarkTheme = isDarkTheme;
        }

        public void SetSavedTheme()
        {
            // Application.Current must already exist, because SetTheme reads and writes its
            // resource dictionary.
            SetTheme(IsDarkTheme);
        }
    }
}
