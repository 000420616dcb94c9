/*
 * Exposes the About screen's data (app version, user, crews, environment, last sync time and
 * service URLs) as translated captions and values for binding. Most values are read from the
 * settings service each time the binding asks for them. Crew names and the environment name come
 * from the static data service asynchronously in Init, and their setters raise change
 * notifications so the view refreshes once they arrive.
 */
using System;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Helpers;
using Xamarin.Essentials;

namespace DalvaNex.Client.PageModels
{
    public class AboutPageModel : BasePageModel
    {
        private readonly ISettingsService  _settingsService;
        private readonly IStaticDataService _staticDataService;

        public AboutPageModel(ILogService logService, ISettingsService settingsService, IMessagingService messagingService,
            ITranslator translator, IStaticDataService staticDataService) : base(nameof(AboutPageModel), logService, messagingService, translator)
        {
            _settingsService = settingsService;
            _staticDataService = staticDataService;
            // The title is set at construction so it is available before Init runs.
            PageTitle = Translator.Translate("About");
        }

        /// <summary>
        /// This is async void because it overrides a synchronous Init, so the awaited lookups
        /// finish after Init returns and reach the view through property change notifications.
        /// </summary>
        public override async void Init(object initData)
        {
            base.Init(initData);
            // Get the crew names for display.
            var crewIds = _settingsService.Crews;
            // The crew ids from settings are resolved to a single display string by the static
            // data service.
            CrewNames = await _staticDataService.GetCrewNames(crewIds);
            // Get the environment name for display
            EnvironmentSetting = await _staticDataService.GetSystemSetting("Environment", "");
        }

        public string VersionNumberCaption => Translator.Translate("VersionNumber");
        public string VersionNumber => AppInfo.VersionString;

        public string LastSyncCaption => Translator.Translate("LastSyncTime");
        public string UsernameCaption => Translator.Translate("Username");
        public string UserFullName => _settingsService.UserFullName;

        public string CrewsCaption => Translator.Translate("Crews");
        public string ServiceUrlCaption => Translator.Translate("ServiceUrls");

        public string EnvironmentCaption => Translator.Translate("Environment");
        private string _environmentSetting;
        public string EnvironmentSetting
        {
            get => _environmentSetting;
            set
            {
                // Skipping equal values avoids raising PropertyChanged when a reload returns the
                // same name.
                if (String.Equals(_environmentSetting, value)) return;
                _environmentSetting = value;
                RaisePropertyChanged(nameof(EnvironmentSetting));
            }
        }
        private string _crewNames;
        public string CrewNames
        {
            get => _crewNames;
            set
            {
                if (String.Equals(_crewNames, value)) return;
                _crewNames = value;
                RaisePropertyChanged(nameof(CrewNames));
            }
        }
        /// <summary>
        /// This is recomputed on every read and raises no change notification, so the view shows a
        /// new sync time only when it reads the property again.
        /// </summary>
        public string LastSync
        {
            get
            {
                var lastSyncTime = _settingsService.LastJobSyncTime;
                // A null last sync time shows the translated "Never" text; otherwise the value is
                // formatted by DateHelper.
                return lastSyncTime == null ? Translator.Translate("Never") : DateHelper.DateTimeToDisplayString((DateTime)lastSyncTime);
            }
        }

        public bool IsLoggedIn => _settingsService.IsLoggedIn;

        public string AuthServiceUrl => _settingsService.AuthServiceUrl;

        public string ClientServiceUrl => _settingsService.ClientServiceUrl;

    }
}
