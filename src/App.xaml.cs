/*
 * Sets up the Xamarin.Forms application. The constructor initializes the bootstrapper, registers
 * the ArcGIS license from settings and injects a device installation service. It then builds the
 * main page from services resolved out of the FreshTinyIoC container. Lifecycle callbacks start
 * App Center analytics and crash reporting, and publish messages through the messaging service to
 * pause or resume the sync timer and to forward app links. The messaging service is stored in a
 * field during main page setup, so the lifecycle handlers rely on the constructor having run
 * first.
 */
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using DalvaNex.Client.Models;
using DalvaNex.Client.Pages;
using DalvaNex.Client.Services;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using Polly;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Xamarin.Essentials;
using Xamarin.Forms;
using FreshTinyIoC;

namespace DalvaNex.Client
{
    public partial class App : Application
    {
        public static bool IsDebug { get; set; } = true;
        public static bool ShouldDownloadBaseLayers { get; set; } = true;
        public static bool ShouldDownloadAssetLayers { get; set; } = true;

        private IMessagingService _messagingService;
         
        public static bool IsEditing { get; set; }

        public static bool IsSyncing { get; set; }
        public static bool IsMessageSyncing { get; set; }

        public static Uri ExternalUri { get; set; } = null;

        public static int MinAuthApiVersion = 1;
        public static int MaxAuthApiVersion = 3;

        public static int MinClientApiVersion = 1;
        public static int MaxClientApiVersion = 5;
        
        public static object ParentWindow { get; set; }

        public App(ICloudDeviceInstallationService deviceInstallationService = null)
        {
            InitializeComponent();

            // Runs before the steps below because they resolve their services from
            // FreshTinyIoCContainer.Current.
            AppBootstrapper.Initialize();

            RegisterArcGisSDKLicense();

            // Use cloud device installation service if provided, or dummy service
            if (deviceInstallationService != null)
            {
                 AppBootstrapper.InjectCloudDeviceInstallationService(deviceInstallationService);
            } else
            {
                AppBootstrapper.InjectCloudDeviceInstallationService(new CloudDeviceInstallationDummyService());
            }

            SwitchToMainStack();
        }

        private void SwitchToMainStack()
        {
            var settingsService = FreshTinyIoCContainer.Current.Resolve<ISettingsService>();
            var logService = FreshTinyIoCContainer.Current.Resolve<ILogService>();
            var themeService = FreshTinyIoCContainer.Current.Resolve<IThemeService>();
            var translator = FreshTinyIoCContainer.Current.Resolve<ITranslator>();
            // Kept in a field because OnSleep, OnResume and OnAppLinkRequestReceived publish
            // through it after construction.
            _messagingService = FreshTinyIoCContainer.Current.Resolve<IMessagingService>();
            // MainMasterDetailPage receives its dependencies through its constructor, so they must
            // all be resolved before the page is built.
            MainPage = new MainMasterDetailPage(_messagingService,logService, themeService, settingsService, translator);
        }

        private void RegisterArcGisSDKLicense()
        {
            var settingsService = FreshTinyIoCContainer.Current.Resolve<ISettingsService>();
            // If the container returns no settings service, license registration is skipped
            // instead of failing the constructor.
            if (settingsService == null)
                return;

            MapHelper.RegisterArcGisLicense(settingsService.ArcGisSDKLicenseKey);
        }

        /// <summary>
        /// Analytics and Crashes are enabled together in one AppCenter.Start call.
        /// </summary>
        protected override void OnStart()
        {
            // Handle when your app starts
            AppCenter.Start("uwp={UWP_APP_SECRET};android={ANDROID_APP_SECRET};ios={IOS_APP_SECRET};",
                  typeof(Analytics), typeof(Crashes));
        }

        protected override void OnSleep()
        {
            //Stop Timer once app is in background
            var toStopMessage = new ChangeSyncTimerRunStatusMessage() { CanRun = false };
            // OnSleep and OnResume publish the same message type under the same "ChangeSyncRun"
            // key and differ only in CanRun.
            _messagingService.Publish<ChangeSyncTimerRunStatusMessage>(toStopMessage, "ChangeSyncRun");
        }

        protected override void OnResume()
        {
            //Resume Timer once app is in foreground
            var toResumeMessage = new ChangeSyncTimerRunStatusMessage() { CanRun = true };
            _messagingService.Publish<ChangeSyncTimerRunStatusMessage>(toResumeMessage, "ChangeSyncRun");
        }

        /// <summary>
        /// The platform hands over an app link (URI scheme); the pages that subscribe act on it.
        /// </summary>
        protected override void OnAppLinkRequestReceived(Uri uri)
        {
            // Unlike the sync timer messages, this one is published without a key.
            _messagingService.Publish(new UriSchemeMessage { Uri = uri });
        }
    }
}
