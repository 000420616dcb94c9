/*
 * Builds and maintains the side-menu entries for the master page. It rebuilds them whenever a
 * login-status message arrives and retitles them whenever a language-change message arrives. The
 * constructor subscribes to both messages and then builds the first menu from the stored login
 * flag. Each rebuild clears the shared MenuItems collection, adds the entries for the current
 * status, translates their titles and selects the first entry, which also requests a page change.
 * On logout the model also stops syncing, clears stored user and session data, and can request the
 * login page.
 */
using System;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DalvaNex.Client.Enums;
using Xamarin.Forms;
using DalvaNex.Client.Messages;

namespace DalvaNex.Client.PageModels
{
    public class MainMasterPageModel : BasePageModel
    {
        readonly ISettingsService _settingsService;
        ICloudNotificationRegistrationService _cloudNotificationRegistrationService;
        IApiWrapperService _apiWrapperService;

        /// <summary>
        /// Created up front and never replaced by this class, so SetupMenuItems can clear and
        /// refill it safely even when it runs from the constructor.
        /// </summary>
        ObservableCollection<SideMenuItem> _menuItems = new ObservableCollection<SideMenuItem>();
        Command _itemClickedCommand;

        public MainMasterPageModel(
            ILogService logService,
            ISettingsService settingsService,
            IMessagingService messagingService,
            ITranslator translator,
            ICloudNotificationRegistrationService cloudNotificationRegistrationService,
            IApiWrapperService apiWrapperService
            ) : base("MainMasterPageModel", logService, messagingService, translator)
        {
            _settingsService = settingsService;
            _cloudNotificationRegistrationService = cloudNotificationRegistrationService;
            _apiWrapperService = apiWrapperService;

            // Both handlers are registered with this instance as subscriber and just forward to
            // the matching method, ignoring the sender.
            MessagingService.Subscribe<ChangeLoginStatusMessage>(this, (sender, message) =>
           {
               ChangeLoginStatus(message);
           });

            MessagingService.Subscribe<ChangeLanguageMessage>(this, (sender, message) =>
            {
                ChangeLanguage();
            });

            // The first menu matches the persisted flag, so a user who is already logged in sees
            // Jobs and Logout at startup without any message.
            LoginStatusType loginStatusType = _settingsService.IsLoggedIn ? LoginStatusType.LoggedIn : LoginStatusType.LoggedOut;
            SetupMenuItems(loginStatusType);
        }
        
        void ChangeLoginStatus(ChangeLoginStatusMessage message)
        {
            // Only LoggedIn counts as logged in; any other status value stores false and takes the
            // logout branch below.
            _settingsService.IsLoggedIn = message.LoginStatusType == LoginStatusType.LoggedIn;

            if (!_settingsService.IsLoggedIn)
            {
                ChangeSyncTimerRunStatusMessage timerMessage = new ChangeSyncTimerRunStatusMessage()
                {
                    CanRun = false
                };
                // The sync timer is told to stop, under the "ChangeSyncRun" key, before the user
                // and session data it might use are cleared.
                MessagingService.Publish(timerMessage, "ChangeSyncRun");

                _settingsService.LastJobSyncTimeServer = "";
                _cloudNotificationRegistrationService.DeregisterDevice();
                _apiWrapperService.ClearSessions();
                _settingsService.UserFullName = string.Empty;
                _settingsService.UserId = 0;
                _settingsService.ExternalUserId = string.Empty;
                // When the session only expired, the stored user name is kept; an explicit logout
                // clears it as well.
                if (!message.SessionExpired)
                {
                    _settingsService.UserName = string.Empty;
                }
                if (message.ShowLoginPage)
                {
                    MessagingService.Publish(new ChangePageMessage { DetailPageType = DetailPageType.Login }, "ChangePage");
                }
            }
            
            // Runs for both login and logout, so every status message rebuilds the menu and
            // navigates to its first entry.
            SetupMenuItems(message.LoginStatusType);
        }

        /// <summary>
        /// Produces Login, Settings, About when logged out, and Jobs, Settings, About, Logout when
        /// logged in, so the list always has three or four entries.
        /// </summary>
        private void SetupMenuItems(LoginStatusType loginStatusType)
        {
            // The existing collection is emptied in place rather than replaced, so the MenuItems
            // setter and its change notifications are not involved.
            MenuItems.Clear();

            List<SideMenuItem> items = new List<SideMenuItem>();

            if (loginStatusType == LoginStatusType.LoggedOut)
            {
                items.Add(new SideMenuItem()
                {
                    IconType = "\uDB80\uDF42",
                    TranslationKey = "Login",
                    PageType = DetailPageType.Login
                });
            }
            else
            {
                items.Add(new SideMenuItem()
                {
                    IconType = "\uDB81\uDDB7",
                    TranslationKey = "Jobs",
                    PageType = DetailPageType.JobList
                });
            }

            items.Add(new SideMenuItem()
            {
                IconType = "\uDB82\uDCD6",
                TranslationKey = "Settings",
                PageType = DetailPageType.Settings
            });

            items.Add(new SideMenuItem()
            {
                IconType = "\uDB80\uDED7",
                TranslationKey = "About",
                PageType = DetailPageType.About,
            });

            if (loginStatusType == LoginStatusType.LoggedIn)
            {
                items.Add(new SideMenuItem()
                {
                    IconType = "\uDB80\uDF43",
                    TranslationKey = "Logout",
                    PageType = DetailPageType.Logout
                });
            }

            // Titles are filled in before the items enter the bound collection, so no entry is
            // shown without a title.
            TranslateMenuItems(items);

            foreach (SideMenuItem sideMenuItem in items)
            {
                MenuItems.Add(sideMenuItem);
            }

            // Index 0 is always Login or Jobs, so a rebuild both selects and opens that page; the
            // list is never empty at this point.
            ItemClicked(MenuItems[0]);
        }

        public ObservableCollection<SideMenuItem> MenuItems
        {
            get
            {
                return _menuItems;
            }
            set
            {
                // Assigning the same instance does nothing; a new instance raises change
                // notifications for the command and for the collection.
                if (Equals(MenuItems, value))
                    return;

                _menuItems = value;
                RaisePropertyChanged("ItemClickedCommand");
                RaisePropertyChanged("MenuItems");
            }
        }

        public Command ItemClickedCommand
        {
            get
            {
                // Created once on first read and cached; the command parameter must be a
                // SideMenuItem.
                return _itemClickedCommand ?? (_itemClickedCommand = new Command<SideMenuItem>(ItemClicked));
            }
        }

        /// <summary>
        /// Clears the flag on every entry and then sets it on the chosen one, so at most one entry
        /// in MenuItems stays selected; selectedItem must not be null.
        /// </summary>
        void ItemClicked(SideMenuItem selectedItem)
        {
            foreach (SideMenuItem menuItem in MenuItems)
            {
                menuItem.IsSelected = false;
            }

            selectedItem.IsSelected = true;
            ChangePage(selectedItem.PageType);
        }

        /// <summary>
        /// Refreshes titles in place on the existing items and raises PageTitle so the header reads
        /// its translated text again.
        /// </summary>
        public void ChangeLanguage()
        {
            RaisePropertyChanged("PageTitle");

            foreach (SideMenuItem menuItem in MenuItems)
            {
                menuItem.Title = Translator.Translate(menuItem.TranslationKey);
            }
        }
        
        /// <summary>
        /// Used during a rebuild on the new list before it is shown, while ChangeLanguage updates
        /// the items already displayed.
        /// </summary>
        public void TranslateMenuItems(List<SideMenuItem> items)
        {
            foreach (SideMenuItem menuItem in items)
            {
                menuItem.Title = Translator.Translate(menuItem.TranslationKey);
            }
        }

        /// <summary>
        /// Translated on every read, which is why raising PageTitle is enough to show the new
        /// language.
        /// </summary>
        public override string PageTitle
        {
            get
            {
                return Translator.Translate("Menu");
            }
        }
    }
}
