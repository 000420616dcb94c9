/*
 * Hosts the app's popover menu and swaps its detail area in response to messages. The constructor
 * subscribes to menu-close and page-change messages, applies the saved language and theme, and
 * resolves the menu page model as the master. Each page-change message closes the menu. If the
 * requested page type differs from the current one, the message either loads the matching page
 * model into a new navigation container or, for logout, publishes a logged-out status. Teardown
 * removes both subscriptions.
 */
using System;
using FreshMvvm;
using Xamarin.Essentials;
using Xamarin.Forms;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using DalvaNex.Client.PageModels;

namespace DalvaNex.Client.Pages
{
    public class MainMasterDetailPage : MasterDetailPage
    {
        private readonly IMessagingService _messagingService;
        private readonly ILogService _logService;
        /// <summary>
        /// Starts at the enum's default value, so a change message carrying that value is ignored
        /// until another type has been chosen.
        /// </summary>
        public DetailPageType CurrentDetailPageType;

        public MainMasterDetailPage(IMessagingService messagingService,
            ILogService logService,
            IThemeService themeService,
            ISettingsService settingsService,
            ITranslator translator)
        {
            _messagingService = messagingService;
            _logService = logService;
            Title = "Home";

            messagingService.Subscribe<CloseMenuMessage>(this, CloseMenu);
            messagingService.Subscribe<ChangePageMessage>(this, (sender, message) => { ChangePage(message); });

            var languageCode = settingsService.LanguageCode;
            translator.ChangeLanguage(languageCode);
            
            themeService.SetSavedTheme();

            MasterBehavior = MasterBehavior.Popover;
            // Opening the menu by swipe gesture is turned off on iOS only.
            IsGestureEnabled = DeviceInfo.Platform != DevicePlatform.iOS;

            Master = FreshPageModelResolver.ResolvePageModel<MainMasterPageModel>();
        }

        public void CloseMenu(object sender, CloseMenuMessage message)
        {
            IsPresented = false;
        }

        protected void ChangePage(ChangePageMessage message)
        {
            IsPresented = false;

            // Requesting the page already shown only closes the menu and keeps its state. Because
            // logout also becomes the current type, a second logout message does nothing until
            // another page is chosen.
            if (message.DetailPageType != CurrentDetailPageType)
            {
                CurrentDetailPageType = message.DetailPageType;

                switch (message.DetailPageType)
                {
                    case DetailPageType.Login:
                        _logService.TrackEvent("Login page", "ChangePage");
                        ChangeDetailPage<LoginPageModel>(message.Data);
                        break;
                    case DetailPageType.About:
                        _logService.TrackEvent("About page", "ChangePage");
                        ChangeDetailPage<AboutPageModel>(message.Data);
                        break;
                    case DetailPageType.Settings:
                        _logService.TrackEvent("Settings page", "ChangePage");
                        ChangeDetailPage<SettingsPageModel>(message.Data);
                        break;
                    case DetailPageType.JobList:
                        _logService.TrackEvent("Job List page", "ChangePage");
                        ChangeDetailPage<JobListPageModel>(message.Data);
                        break;
                    case DetailPageType.Logout:
                        _logService.TrackEvent("Logout", "ChangePage");
                        _messagingService.Publish(new ChangeLoginStatusMessage { LoginStatusType = LoginStatusType.LoggedOut } );
                        break;
                }
            }
        }

        public void ChangeDetailPage<TBasePageModel>(object messageData = null) where TBasePageModel : FreshBasePageModel
        {
            var page = FreshPageModelResolver.ResolvePageModel<TBasePageModel>(messageData);
            // A new container replaces the old detail each time, so the previous page's navigation
            // stack is discarded.
            Detail = new FreshNavigationContainer(page);
        }

        public void Teardown()
        {
            _messagingService.Unsubscribe<CloseMenuMessage>(this);
            _messagingService.Unsubscribe<ChangePageMessage>(this);
        }
    }
}
