/*
 * Backs the settings page. Each time the page appears, it loads theme, language, indicator, Wi-Fi
 * sync and photo gallery values from the settings and theme services. Lazily created commands set
 * the bound property and then write the value back through the owning service. Changing language
 * switches the translator, re-raises every translated caption and publishes a language message.
 * Deleting offline data refuses while syncing or while dirty jobs exist, then asks for
 * confirmation. After confirmation it publishes a logout, clears settings and deletes all local
 * data, with IsBusy set for the duration.
 */
using System;
using System.Threading.Tasks;
using FreshMvvm;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using DalvaNex.Client.Models;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
    public class SettingsPageModel : BasePageModel
    {
        private readonly ISettingsService _settingsService;
        private readonly IMessagingService _messagingService;
        private readonly IThemeService _themeService;
        private readonly ISqliteService _sqliteService;
        private readonly IJobDataService _jobDataService;
        private readonly IDialogService _dialogService;
        private string _languageCode;
        private Command _changeThemeCommand;
        private Command _changeLanguageCommand;
        private Command _changeIndicatorCommand;
        private Command _syncOnlyOnWiFiCommand;
        private Command _savePhotosToGalleryCommand;
        private Command _saveBaseUrlCommand;
        private Command _deleteOfflineDataCommand;
        private bool _isDarkTheme;
        private bool _isStatusIndicator;
        private bool _canSyncOnlyOnWifi;
        private bool _canSavePhotosToGallery;
        private string _baseUrl;

        public SettingsPageModel(ILogService logService, ISettingsService settingsService,
            IMessagingService messagingService, ITranslator translator, IThemeService themeService,
            ISqliteService sqliteService, IJobDataService jobDataService, IDialogService dialogService)
            : base("SettingsPageModel", logService, messagingService, translator)
        {
            _settingsService = settingsService;
            _messagingService = messagingService;
            _themeService = themeService;
            _sqliteService = sqliteService;
            _jobDataService = jobDataService;
            _dialogService = dialogService;

            // Set through the field rather than the property, so no change notification fires
            // during construction.
            _languageCode = _settingsService.LanguageCode;
        }

        /// <summary>
        /// Re-reads the stored values on every appearance, so changes made elsewhere show up; each
        /// setter ignores an unchanged value, so only real differences notify the view.
        /// </summary>
        protected override void ViewIsAppearing(object sender, EventArgs e)
        {
            base.ViewIsAppearing(sender, e);

            LanguageCode = _settingsService.LanguageCode;
            IsDarkTheme = _themeService.IsDarkTheme;
            IsStatusIndicator = _settingsService.IsStatusIndicator;
            CanSyncOnlyOnWifi = _settingsService.CanSyncOnlyOnWifi;
            CanSavePhotosToGallery = _settingsService.CanSavePhotosToGallery;
        }

        /// <summary>
        /// Each command is created on first read and cached, so later reads return the same
        /// instance; the typed Command&lt;bool&gt; hands the bound bool parameter to the handler.
        /// </summary>
        public Command ChangeThemeCommand => _changeThemeCommand ??
                                             (_changeThemeCommand = new Command<bool>(ChangeTheme));

        public Command ChangeLanguageCommand => _changeLanguageCommand ??
                                                (_changeLanguageCommand = new Command<string>(ChangeLanguage));

        public Command ChangeIndicatorCommand => _changeIndicatorCommand ??
                                                 (_changeIndicatorCommand = new Command<bool>(ChangeIndicator));

        public Command SyncOnlyOnWiFiCommand => _syncOnlyOnWiFiCommand ??
                                                (_syncOnlyOnWiFiCommand = new Command<bool>(SyncOnlyOnWifi));

        public Command SavePhotosToGalleryCommand => _savePhotosToGalleryCommand ??
                                                     (_savePhotosToGalleryCommand =
                                                         new Command<bool>(SavePhotosToGallery));

        public Command SaveBaseUrlCommand => _saveBaseUrlCommand ??
                                                     (_saveBaseUrlCommand =
                                                         new Command(SaveBaseUrl));

        public Command DeleteOfflineDataCommand => _deleteOfflineDataCommand ??
                                                   (_deleteOfflineDataCommand =
                                                       new Command(async () => await DeleteOfflineData()));

        /// <summary>
        /// Stores the current BaseUrl as it stands, including null or empty.
        /// </summary>
        private void SaveBaseUrl()
        {
            _settingsService.BaseUrl = BaseUrl;
        }

        /// <summary>
        /// Checks run cheapest-first and each stops the flow with an alert: an active sync, then
        /// unsynchronized jobs, then the user's confirmation; nothing is changed until all three
        /// pass.
        /// </summary>
        private async Task DeleteOfflineData()
        {
            if (App.IsSyncing)
            {
                await _dialogService.DisplayAlert(nameof(DeleteOfflineData), "IsSyncingMessage", "OK");
                return;
            }

            var dirtyJobs = await _jobDataService.GetDirtyJobs(null);
            // A null result is treated as no dirty jobs, because null compared with 0 through the
            // lifted operator gives false.
            if (dirtyJobs?.Count > 0)
            {
                await _dialogService.DisplayAlert(nameof(DeleteOfflineData), "UnsynchronizedJobsMessage", "OK");
                return;
            }

            // The two-button alert returns true for the Yes button and false for No.
            var result = await _dialogService.DisplayAlert(
                nameof(DeleteOfflineData), "AreYouSureDeleteAllOfflineData",
                "Yes", "No");

            if (!result)
                return;

            // The logout status is published before any settings or data are removed.
            MessagingService.Publish(new ChangeLoginStatusMessage
            {
                LoginStatusType = LoginStatusType.LoggedOut
            }, null);

            bool deleteSuccessful;
            // The finally block resets IsBusy even if ClearAllSettings or DeleteAllData throws; in
            // that case the exception propagates and no failure alert is shown.
            try
            {
                IsBusy = true;
                _settingsService.ClearAllSettings();
                deleteSuccessful = await _sqliteService.DeleteAllData();
            }
            finally
            {
                IsBusy = false;
            }

            // Settings have already been cleared here, so a false result from DeleteAllData means
            // only the database delete is reported as failed.
            if (!deleteSuccessful)
            {
                await _dialogService.DisplayAlert(nameof(DeleteOfflineData), "DeleteOfflineDataFailureMessage", "OK");
            }
        }

        /// <summary>
        /// The language is stored and the translator switched before the captions are re-raised,
        /// because each caption calls Translator.Translate on every read and would otherwise return
        /// the old language's text.
        /// </summary>
        private void ChangeLanguage(string languageCode)
        {
            LanguageCode = languageCode;
            _settingsService.LanguageCode = languageCode;
            Translator.ChangeLanguage(languageCode);

            // Re-bind information
            RaisePropertyChanged(nameof(ThemeCaption));
            RaisePropertyChanged(nameof(LanguageCaption));
            RaisePropertyChanged(nameof(DarkCaption));
            RaisePropertyChanged(nameof(LightCaption));
            RaisePropertyChanged(nameof(EnglishCaption));
            RaisePropertyChanged(nameof(FrenchCaption));
            RaisePropertyChanged(nameof(SpanishCaption));
            RaisePropertyChanged(nameof(LanguageCode));
            RaisePropertyChanged(nameof(IndicatorColourFieldCaption));
            RaisePropertyChanged(nameof(PriorityCaption));
            RaisePropertyChanged(nameof(StatusCaption));
            RaisePropertyChanged(nameof(ServiceUrlCaption));
            RaisePropertyChanged(nameof(SyncOnlyOnWifiCaption));
            RaisePropertyChanged(nameof(SavePhotosToGalleryCaption));
            RaisePropertyChanged(nameof(YesCaption));
            RaisePropertyChanged(nameof(NoCaption));
            RaisePropertyChanged(nameof(DeleteOfflineDataCaption));
            RaisePropertyChanged(nameof(PageTitle));

            // Publishes a ChangeLanguageMessage after this page's own captions are refreshed.
            MessagingService.Publish(new ChangeLanguageMessage(), null);
        }

        /// <summary>
        /// Updates the bound property first, then persists the value read back from it; the
        /// property setter skips notification if the value is unchanged, but the write to settings
        /// still happens.
        /// </summary>
        private void SyncOnlyOnWifi(bool syncOnlyOnWifi)
        {
            CanSyncOnlyOnWifi = syncOnlyOnWifi;
            _settingsService.CanSyncOnlyOnWifi = CanSyncOnlyOnWifi;
        }

        private void SavePhotosToGallery(bool savePhotosToGallery)
        {
            CanSavePhotosToGallery = savePhotosToGallery;
            _settingsService.CanSavePhotosToGallery = CanSavePhotosToGallery;
        }

        private void ChangeIndicator(bool isStatus)
        {
            IsStatusIndicator = isStatus;
            _settingsService.IsStatusIndicator = IsStatusIndicator;
        }

        /// <summary>
        /// The theme service applies the theme, and ViewIsAppearing reads IsDarkTheme back from the
        /// same service.
        /// </summary>
        private void ChangeTheme(bool isDarkTheme)
        {
            IsDarkTheme = isDarkTheme;
            _themeService.SetTheme(isDarkTheme);
        }

        public bool IsDarkTheme
        {
            get { return _isDarkTheme; }
            set
            {
                // Skipping equal values avoids redundant PropertyChanged events when
                // ViewIsAppearing reloads an unchanged setting.
                if (_isDarkTheme == value)
                {
                    return;
                }

                _isDarkTheme = value;
                RaisePropertyChanged(nameof(IsDarkTheme));
            }
        }

        public bool IsStatusIndicator
        {
            get { return _isStatusIndicator; }
            set
            {
                if (_isStatusIndicator == value)
                {
                    return;
                }

                _isStatusIndicator = value;
                // Also raises a change for the command property, so bindings re-read it; they
                // receive the same cached command instance.
                RaisePropertyChanged(nameof(ChangeIndicatorCommand));
                RaisePropertyChanged(nameof(IsStatusIndicator));
            }
        }

        public bool CanSyncOnlyOnWifi
        {
            get { return _canSyncOnlyOnWifi; }
            set
            {
                if (_canSyncOnlyOnWifi == value)
                {
                    return;
                }

                _canSyncOnlyOnWifi = value;
                RaisePropertyChanged(nameof(SyncOnlyOnWiFiCommand));
                RaisePropertyChanged(nameof(CanSyncOnlyOnWifi));
            }
        }

        public bool CanSavePhotosToGallery
        {
            get { return _canSavePhotosToGallery; }
            set
            {
                if (_canSavePhotosToGallery == value)
                {
                    return;
                }

                _canSavePhotosToGallery = value;
                RaisePropertyChanged(nameof(SavePhotosToGalleryCommand));
                RaisePropertyChanged(nameof(CanSavePhotosToGallery));
            }
        }

        /// <summary>
        /// Each caption is computed on every read with no caching, so re-raising its name after a
        /// language change makes the view fetch the new translation.
        /// </summary>
        public override string PageTitle => Translator.Translate("Settings");

        public string ThemeCaption => Translator.Translate("Theme");

        public string LanguageCaption => Translator.Translate("Language");

        public string DarkCaption => Translator.Translate("Dark");

        public string LightCaption => Translator.Translate("Light");

        public string EnglishCaption => Translator.Translate("English");

        public string SpanishCaption => Translator.Translate("Spanish");

        public string FrenchCaption => Translator.Translate("French");

        public string IndicatorColourFieldCaption => Translator.Translate("IndicatorColourField");

        public string PriorityCaption => Translator.Translate("Priority");

        public string StatusCaption => Translator.Translate("Status");

        public string ServiceUrlCaption => Translator.Translate("ServiceUrl");

        public string SyncOnlyOnWifiCaption => Translator.Translate("SyncOnlyOnWifi");

        public string SavePhotosToGalleryCaption => Translator.Translate("SavePhotosToGallery");

        public string YesCaption => Translator.Translate("Yes");

        public string NoCaption => Translator.Translate("No");

        public string DeleteOfflineDataCaption => Translator.Translate("DeleteOfflineData");

        public string LanguageCode
        {
            get => _languageCode;
            set
            {
                // The ordinal comparison is case-sensitive, so "en" and "EN" count as different
                // codes and trigger a notification.
                if (string.Equals(_languageCode, value, StringComparison.Ordinal))
                {
                    return;
                }

                _languageCode = value;
                RaisePropertyChanged(nameof(LanguageCode));
            }
        }

        public string BaseUrl
        {
            get => _baseUrl;
            set
            {
                if (string.Equals(_baseUrl, value, StringComparison.Ordinal))
                {
                    return;
                }

                _baseUrl = value;

                // Raises SaveBaseUrlCommand as well as BaseUrl whenever the typed text changes.
                RaisePropertyChanged(nameof(SaveBaseUrlCommand));
                RaisePropertyChanged(nameof(BaseUrl));
            }
        }

        /// <summary>
        /// Read from the settings service on each access; this class raises no change notification
        /// for it.
        /// </summary>
        public bool CanAddBaseUrl => !_settingsService.ServiceUrlsLocked;
    }
}
