/*
 * Backs the job list screen: it loads jobs, keeps a search and filter state in the settings
 * service, and shows the jobs both as a list and as map graphics. The constructor subscribes to
 * messaging events, and those handlers refresh, add or remove single jobs and update the
 * unread-message flag. Most user actions go through cached Commands that either push another page
 * model or run FullSync, which syncs, then reloads Jobs through GetJobs, then handles any pending
 * external URI. Job creation is a chain of picker callbacks that share state held in private
 * fields. Route planning starts a server request and then polls its status on a timer until the
 * plan finishes or fails.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Timers;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Essentials;
using Xamarin.Essentials.Interfaces;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using ZXing.Net.Mobile.Forms;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using DalvaNex.Client.Pages;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Messages;
using DalvaNex.Client.CustomControls;

namespace DalvaNex.Client.PageModels
{
    public partial class JobListPageModel : BasePageModel
    {
        /// <summary>
        /// Backing fields for the command properties below; each is created on first read and then
        /// reused for the life of the page model.
        /// </summary>
        Command _syncJobsCommand;
        Command _showListCommand;
        Command _showMapCommand;
        Command _toggleIsFavouriteCommand;
        Command _showChildrenCommand;
        Command _showParentsCommand;
        Command _refreshJobsCommand;
        Command _showBulkChangeCommand;
        Command _showFilterCommand;
        Command _showAddCommand;
        Command _showMessagesCommand;
        Command _clearSearchCommand;
        Command _searchTextChangedCommand;
        Command _showRouteCommand;
        Command _markAllReadCommand;

        /// <summary>
        /// Starts true, so the list tab is shown first; ShowList and ShowMapAsync switch it.
        /// </summary>
        bool _isListTab = true;

        readonly ISettingsService _settingsService;
        readonly IJobDataService _jobDataService;
        readonly IStaticDataService _staticDataService;
        readonly ISyncTimerService _syncTimer;
        readonly ILocationService _locationService;
        readonly IApiClientService _apiClientService;
        readonly IDialogService _dialogService;
        readonly IMessageDataService _messageDataService;
        /// <summary>
        /// Pending add-job state: ShowAddPage and OnJobTypeSelect fill these, and AddJob reads them
        /// after the pickers call back, so they must be set before the picker pages are pushed.
        /// </summary>
        List<ListPickerItem> _jobRules;
        int _jobTypeId;
        string _jobTypeIconCode;
        /// <summary>
        /// Shared between PlanRoute, which sets them, and TimerElapsed, which polls the plan status
        /// with the same crew and plan ids.
        /// </summary>
        int _crewId;
        int _routePlanId;
        double _latitude;
        double _longitude;
        string _jobAddress;

        bool _markAllReadEnabled;
        bool _bulkChangeEnabled;
        bool _isRefreshing;
        bool _haveMessages;
        string _searchText;
        string _wifiIcon;
        string _noWifiIcon;
        bool _haveConnection;
        JobListConfigView _jobListConfig;
        readonly IConnectivity _connectivity;
        bool _routingEnabled;
        RouteSummaryView _routeSummary;
        /// <summary>
        /// Polling timer for route planning; it is non-null only while a plan is in progress, and
        /// KillTimer disposes it and sets it back to null.
        /// </summary>
        System.Timers.Timer _timer;
        RouteSummaryView _oldRouteSummary;

        /// <summary>
        /// Replaced and cancelled on every debounced search, so only the latest keystroke's delay
        /// can run to completion.
        /// </summary>
        CancellationTokenSource _throttleCts = new CancellationTokenSource();
        ObservableCollection<CrewView> _crews = new ObservableCollection<CrewView>();

        ObservableCollection<JobMasterView> _jobs = new ObservableCollection<JobMasterView>();
        JobMasterView _selectedJob;

        /// <summary>
        /// Tracks whether ConnectivityChanged is attached, so repeated appear or return calls do
        /// not add the handler twice.
        /// </summary>
        bool _connectivityHandled;

        /// <summary>
        /// Static, so it is shared by every instance in the process: only the first
        /// JobListPageModel built registers the three handlers guarded by it.
        /// </summary>
        public static bool Subscribed = false;

        /// <summary>
        /// Dependencies are kept for the page model's lifetime, the saved search text is restored,
        /// and the messaging handlers are registered.
        /// </summary>
        public JobListPageModel(
            ILogService logService,
            IMessagingService messagingService,
            ITranslator translator,
            ISettingsService settingsService,
            IJobDataService jobDataService,
            IStaticDataService staticDataService,
            ISyncTimerService syncTimerService,
            ILocationService locationService,
            IApiClientService apiClientService,
            IDialogService dialogService,
            IMessageDataService messageDataService,
            IConnectivity connectivity)
            : base("JobListPageModel", logService, messagingService, translator)
        {
            _settingsService = settingsService;
            _jobDataService = jobDataService;
            _staticDataService = staticDataService;
            _syncTimer = syncTimerService;
            _locationService = locationService;
            _apiClientService = apiClientService;
            _dialogService = dialogService;
            _messageDataService = messageDataService;

            _connectivity = connectivity;

            PageTitle = Translator.Translate("Jobs");

            // Restores the last search saved by SearchList, so the list reopens with the same
            // query.
            SearchText = _settingsService.SearchText;

            // These four subscriptions are made for every instance, unlike the guarded block
            // below.
            MessagingService.Subscribe<ChangeSyncBusyMessage>(this, (sender, message) =>
            {
                ChangeSyncBusyMessage(message);
            });

            MessagingService.Subscribe<ReadReceiptMessage>(this, async (sender, message) =>
            {
                await ProcessReadReceiptMessage(message);
            });

            MessagingService.Subscribe<RefreshJobListMessage>(this, async (sender, message) =>
            {
                await ProcessRefreshJobListMessage(message);
            });

            MessagingService.Subscribe<RemoveJobListMessage>(this, (sender, message) =>
            {
                ProcessRemoveJobListMessage(message);
            });

            // These handlers push pages or show dialogs and are registered only once per process,
            // because Subscribed is never reset in the code shown.
            if (!Subscribed)
            {
                MessagingService.Subscribe<ShowMessagesPageMessage>(this, async (sender, message) =>
                {
                    await CoreMethods.PushPageModel<MessagesPageModel>(null, true, true);
                });

                MessagingService.Subscribe<UriSchemeMessage>(this, async (sender, message) =>
                {
                    await ProcessUriSchemeMessage(message);
                });

                MessagingService.Subscribe<ShowErrorMessage>(this, async (sender, message) =>
                {
                    await DisplayErrorMessage(message);
                });

                Subscribed = true;
            }
        }

        /// <summary>
        /// URI scheme requests are ignored while logged out or while App.IsEditing is set, which
        /// PlanRoute also sets during route planning.
        /// </summary>
        private async Task ProcessUriSchemeMessage(UriSchemeMessage message)
        {
            if (!_settingsService.IsLoggedIn)
            {
                return;
            }

            if (App.IsEditing)
            {
                return;
            }

            await ProcessExternalUri(message.Uri, true);
        }

        /// <summary>
        /// Handles only the hosts "add" and "edit", matched with SameAs; any other host does
        /// nothing. App.ExternalUri is cleared first, so CheckExternalUri will not handle the same
        /// URI again after a later sync.
        /// </summary>
        private async Task ProcessExternalUri(Uri uri, bool requireSync)
        {
            App.ExternalUri = null;

            string host = uri.Host;
            NameValueCollection qscoll = System.Web.HttpUtility.ParseQueryString(uri.Query);

            if (host.SameAs("add"))
            {
                var latVal = qscoll.Get("latitude");
                // A missing or empty latitude becomes 0, and JobLocations treats 0 as no location.
                var latitude = (latVal.IsEmpty() ? 0 : latVal.ToDouble());

                var lngVal = qscoll.Get("longitude");
                var longitude = (lngVal.IsEmpty() ? 0 : lngVal.ToDouble());

                var jobAddress = qscoll.Get("jobaddress") ?? string.Empty;

                await ShowAddPage(latitude, longitude, jobAddress);
                return;
            }
            
            // requireSync is true from the message path and false from CheckExternalUri, which
            // runs only after FullSync has already synced.
            if (host.SameAs("edit"))
            {
                var jobmasterId = qscoll.Get("jobmasterid");

                await GetAndEditJob(jobmasterId, requireSync);
                return;
            }
        }

        /// <summary>
        /// An empty id returns at once. Otherwise an optional sync runs first, so the job details
        /// are read after the latest data arrives; if no details come back, an alert is shown and
        /// no page is pushed.
        /// </summary>
        private async Task GetAndEditJob(string jobMasterId, bool requireSync)
        {
            if (jobMasterId.IsEmpty())
            {
                return;
            }

            if (requireSync)
            {
                // Passes false for updateMessages, so this sync leaves the unread-message
                // indicator as it was.
                await SyncJobs(true, false);
            }

            JobEditDetails jobDetails = await _jobDataService.GetJobDetails(jobMasterId);
            if (jobDetails == null)
            {
                await _dialogService.DisplayAlert("JobRequestErrorTitle", "JobRequestErrorMessage", "OK");

                // job not available - just sit
                return;
            }

            await CoreMethods.PushPageModel<JobEditPageModel>(jobDetails);
        }

        /// <summary>
        /// Works out HaveConnection from the current state: it is true only with Internet access
        /// and, when sync is limited to Wi-Fi, only if a Wi-Fi profile is active. Example: Internet
        /// over cellular with CanSyncOnlyOnWifi set gives false.
        /// </summary>
        void SetupConnectionMonitoring()
        {
            bool haveConnection = false;
            var access = _connectivity.NetworkAccess;
            if (access == NetworkAccess.Internet)
            {
                if (!_settingsService.CanSyncOnlyOnWifi || _connectivity.ConnectionProfiles.Contains(Xamarin.Essentials.ConnectionProfile.WiFi))
                {
                    haveConnection = true;
                }
            }

            HaveConnection = haveConnection;

            // Called from both ViewIsAppearing and ReverseInit, so the flag stops a second handler
            // from being attached.
            if (!_connectivityHandled)
            {
                // subscribe to connection events
                _connectivity.ConnectivityChanged += ConnectivityChanged;
                _connectivityHandled = true;
            }
        }

        /// <summary>
        /// Uses the same rule as SetupConnectionMonitoring, but reads the access and profiles from
        /// the event arguments instead of the connectivity service.
        /// </summary>
        void ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            bool haveConnection = false;
            var access = e.NetworkAccess;
            if (access == NetworkAccess.Internet)
            {
                if (!_settingsService.CanSyncOnlyOnWifi || e.ConnectionProfiles.Contains(Xamarin.Essentials.ConnectionProfile.WiFi))
                {
                    haveConnection = true;
                }
            }

            HaveConnection = haveConnection;
        }

        /// <summary>
        /// Refreshes the connection state before the base appear logic, then sends a logged-out
        /// user to the login page.
        /// </summary>
        protected override void ViewIsAppearing(object sender, EventArgs e)
        {
            SetupConnectionMonitoring();

            base.ViewIsAppearing(sender, e);

            if (!_settingsService.IsLoggedIn)
            {
                ChangePage(DetailPageType.Login);
            }
        }

        /// <summary>
        /// Detaches the connectivity handler and clears the flag, so the next appear attaches it
        /// again.
        /// </summary>
        protected override void ViewIsDisappearing(object sender, EventArgs e)
        {
            base.ViewIsDisappearing(sender, e);

            _connectivity.ConnectivityChanged -= ConnectivityChanged;
            _connectivityHandled = false;
        }

        public bool IsListTab
        {
            get { return _isListTab; }
            set
            {
                if (_isListTab == value) // don't want to change twice in sequence...
                {
                    return;
                }

                _isListTab = value;
                RaisePropertyChanged("IsListTab");
            }
        }

        public bool BulkChangeEnabled
        {
            get { return _bulkChangeEnabled; }
            set
            {
                if (_bulkChangeEnabled == value) // don't want to change twice in sequence...
                {
                    return;
                }

                _bulkChangeEnabled = value;
                RaisePropertyChanged("BulkChangeEnabled");
            }
        }

        public bool RoutingEnabled
        {
            get { return _routingEnabled; }
            set
            {
                if (_routingEnabled == value) // don't want to change twice in sequence...
                {
                    return;
                }

                _routingEnabled = value;
                RaisePropertyChanged("RoutingEnabled");
            }
        }

        public bool MarkAllReadEnabled
        {
            get { return _markAllReadEnabled; }
            set
            {
                if (_markAllReadEnabled == value) // don't want to change twice in sequence...
                {
                    return;
                }

                _markAllReadEnabled = value;
                RaisePropertyChanged("MarkAllReadEnabled");
            }
        }

        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set
            {
                if (_isRefreshing == value) // don't want to change twice in sequence...
                {
                    return;
                }

                _isRefreshing = value;
                RaisePropertyChanged("IsRefreshing");
            }
        }

        public bool HaveMessages
        {
            get { return _haveMessages; }
            set
            {
                if (_haveMessages == value) // don't want to change twice in sequence...
                {
                    return;
                }

                _haveMessages = value;
                RaisePropertyChanged("HaveMessages");
            }
        }

        /// <summary>
        /// Only stores and raises the value; the search itself runs through
        /// SearchTextChangedCommand, and the value is saved to settings only in SearchList.
        /// </summary>
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (string.Equals(_searchText, value, StringComparison.Ordinal))
                {
                    return;
                }

                _searchText = value;

                RaisePropertyChanged("SearchText");
            }
        }

        /// <summary>
        /// Debounces searches: each call cancels the previous call's token, then waits 500 ms on a
        /// new one. Example: calls at 0 ms and 200 ms cancel the first delay at 200 ms, so one
        /// search runs at about 700 ms. A cancelled delay throws, which the empty catch absorbs.
        /// </summary>
        private async Task DebouncedSearchList()
        {
            try
            {
                // a little bit of throttling here...
                CancellationTokenSource cts = Interlocked.Exchange(ref _throttleCts, new CancellationTokenSource());
                cts.Cancel();

                // The continuation runs only if the delay completed without cancellation, and it
                // is posted to the caller's synchronization context, so SearchList runs on the UI
                // thread when called from the UI.
                await Task.Delay(TimeSpan.FromMilliseconds(500), _throttleCts.Token)
                    .ContinueWith(async (task) => { await SearchList(); }, CancellationToken.None,
                        TaskContinuationOptions.OnlyOnRanToCompletion,
                        TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the search text to settings before reloading, then clears the map's last extent so
        /// the map moves to the new result set.
        /// </summary>
        private async Task SearchList()
        {

            _settingsService.SearchText = SearchText;
            await GetJobs();

            MapBase.Instance.ClearLastExtent();
            await MapBase.Instance.MoveMapAsync(true);
        }

        public string WifiIcon
        {
            get { return _wifiIcon; }
            set
            {
                if (string.Equals(_wifiIcon, value, StringComparison.Ordinal))
                {
                    return;
                }
                _wifiIcon = value;
                RaisePropertyChanged("WifiIcon");
            }
        }

        public string NoWifiIcon
        {
            get { return _noWifiIcon; }
            set
            {
                if (string.Equals(_noWifiIcon, value, StringComparison.Ordinal))
                {
                    return;
                }
                _noWifiIcon = value;
                RaisePropertyChanged("NoWifiIcon");
            }
        }

        /// <summary>
        /// Written only by SetupConnectionMonitoring and ConnectivityChanged.
        /// </summary>
        public bool HaveConnection
        {
            get { return _haveConnection; }
            set
            {
                if (_haveConnection == value) // don't want to change twice in sequence...
                {
                    return;
                }
                _haveConnection = value;
                RaisePropertyChanged("HaveConnection");
            }
        }

        public JobListConfigView JobListConfig
        {
            get { return _jobListConfig; }
            set
            {
                if (Equals(_jobListConfig, value))
                {
                    return;
                }

                _jobListConfig = value;
                RaisePropertyChanged("JobListConfig");
            }
        }

        /// <summary>
        /// Equals here compares the collection references, so assigning a new collection with the
        /// same items still raises the change.
        /// </summary>
        public ObservableCollection<CrewView> Crews
        {
            get { return _crews; }
            set
            {
                if (Equals(Crews, value))
                {
                    return;
                }

                _crews = value;
                RaisePropertyChanged("Crews");
            }
        }

        public RouteSummaryView RouteSummary
        {
            get { return _routeSummary; }
            set
            {
                if (Equals(_routeSummary, value))
                {
                    return;
                }

                _routeSummary = value;
                RaisePropertyChanged("RouteSummary");
            }
        }

        /// <summary>
        /// Returns the status-indicator setting; JobLocations uses the same setting to pick a job's
        /// status colour over its priority colour.
        /// </summary>
        public bool IsPriorityIndicator
        {
            get { return _settingsService.IsStatusIndicator; }
        }

        public bool IsChildJobs
        {
            get { return _settingsService.IsChildJobs; }
        }

        public string ParentTitle
        {
            get { return _settingsService.ParentTitle; }
        }

        public ObservableCollection<JobMasterView> Jobs
        {
            get { return _jobs; }
            set
            {
                if (Equals(Jobs, value))
                {
                    return;
                }

                _jobs = value;
                // JobCount and JobLocations are computed from Jobs, so they are raised with it.
                // Items added or removed later raise JobCount where they change the list.
                RaisePropertyChanged("JobCount");
                RaisePropertyChanged("JobLocations");
                RaisePropertyChanged("Jobs");
            }
        }

        /// <summary>
        /// Read from Jobs on each access; code that changes Jobs in place has to raise JobCount
        /// itself.
        /// </summary>
        public string JobCount
        {
            get { return Jobs.Count.ToString(); }
        }

        /// <summary>
        /// Builds a new collection of map graphics on every read, one per job that has a non-zero
        /// latitude and longitude. Example: a job at latitude 0 and longitude 12 is left out.
        /// MapPoint takes x as longitude and y as latitude, both in WGS84.
        /// </summary>
        public ObservableCollection<Graphic> JobLocations
        {
            get
            {
                var list = new ObservableCollection<Graphic>();
                if (Jobs != null)
                {
                    foreach (var job in Jobs)
                    {
                        if (job.Latitude.HasValue && job.Latitude.Value != 0.0 && job.Longitude.HasValue && job.Longitude.Value != 0.0) // zero means no location
                        {
                            var point = new MapPoint(job.Longitude.Value, job.Latitude.Value, SpatialReferences.Wgs84);

                            // These attribute keys are the values each graphic carries for
                            // whatever reads the map graphics.
                            var attributes = new Dictionary<string, object>();
                            attributes.Add("Id", job.Id);
                            attributes.Add("JobMasterId", job.JobMasterId);
                            attributes.Add("JobTypeId", job.JobTypeId);
                            attributes.Add("JobAddress", job.JobAddress);
                            attributes.Add("JobDescription", job.JobDescription);
                            attributes.Add("ExternalTaskId", job.ExternalTaskId);

                            string colourHex = _settingsService.IsStatusIndicator ? job.JobStatusColourHex : job.JobPriorityColourHex;
                            attributes.Add("ColourHex", colourHex);

                            var jobPoint = new Graphic(point, attributes);
                            list.Add(jobPoint);
                        }
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// Selecting a job pushes its edit page and then sets the selection back to null. That
        /// inner assignment runs this setter again with null, which raises the change, skips the
        /// push, and stops at the Equals check on the next inner assignment.
        /// </summary>
        public JobMasterView SelectedJob
        {
            get { return _selectedJob; }
            set
            {
                if (Equals(_selectedJob, value))
                {
                    return;
                }

                _selectedJob = value;
                RaisePropertyChanged("SelectedJob");

                if (_selectedJob != null)
                {
                    var jobDetails = new JobEditDetails()
                    {
                        JobId = _selectedJob.Id,
                        JobMasterId = _selectedJob.JobMasterId,
                        JobTypeId = _selectedJob.JobTypeId
                    };

                    // Not awaited, so the setter returns before the page push completes.
                    CoreMethods.PushPageModel<JobEditPageModel>(jobDetails);
                }

                // reset back to null...
                SelectedJob = null;
            }
        }
        public Command MarkAllReadCommand
        {
            get { return _markAllReadCommand ?? (_markAllReadCommand = new Command(async () => await MarkAllRead())); }
        }
        /// <summary>
        /// Both sync commands run the same full sync with job sync enabled.
        /// </summary>
        public Command SyncJobsCommand
        {
            get { return _syncJobsCommand ?? (_syncJobsCommand = new Command(async () => await FullSync(true))); }
        }

        public Command RefreshJobsCommand
        {
            get { return _refreshJobsCommand ?? (_refreshJobsCommand = new Command(async () => await FullSync(true))); }
        }

        public Command ShowListCommand
        {
            get
            {
                return _showListCommand ?? (_showListCommand = new Command(ShowList));
            }
        }

        public Command ShowMapCommand
        {
            get { return _showMapCommand ?? (_showMapCommand = new Command(async () => await ShowMapAsync())); }
        }

        public Command ShowBulkChangeCommand
        {
            get
            {
                return _showBulkChangeCommand ?? (_showBulkChangeCommand = new Command(async () => await ShowBulkChangePage()));
            }
        }

        public Command ShowFilterCommand
        {
            get
            {
                return _showFilterCommand ?? (_showFilterCommand = new Command(async () => await ShowFilterPage()));
            }
        }

        public Command ShowAddCommand
        {
            get
            {
                return _showAddCommand ?? (_showAddCommand = new Command(async () => await ShowAddPage()));
            }
        }

        public Command ShowRouteCommand
        {
            get
            {
                return _showRouteCommand ?? (_showRouteCommand = new Command(async () => await ShowRoutingPage()));
            }
        }

        public Command ShowMessagesCommand
        {
            get { return _showMessagesCommand ?? (_showMessagesCommand = new Command( async () => await ShowMessagesPage())); }
        }

        public Command ClearSearchCommand
        {
            get { return _clearSearchCommand ?? (_clearSearchCommand = new Command(async () => await ClearSearch())); }
        }

        public Command ToggleIsFavouriteCommand
        {
            get { return _toggleIsFavouriteCommand ?? (_toggleIsFavouriteCommand = new Command<JobMasterView>(async (x) => await ToggleIsFavourite(x) )); }
        }

        public Command ShowChildrenCommand
        {
            get { return _showChildrenCommand ?? (_showChildrenCommand = new Command<JobMasterView>( async (x) => await ShowChildren(x) )); }
        }

        /// <summary>
        /// Built as a non-generic Command, so any command parameter is ignored.
        /// </summary>
        public Command ShowParentsCommand
        {
            get { return _showParentsCommand ?? (_showParentsCommand = new Command( async (x) => await ShowParents())); }
        }

        public Command SearchTextChangedCommand
        {
            get { return _searchTextChangedCommand ?? (_searchTextChangedCommand = new Command(async () => await DebouncedSearchList())); }
        }

        /// <summary>
        /// Marks only the jobs loaded right now, under the current search, filter and parent scope,
        /// as read, then reloads the list.
        /// </summary>
        async Task MarkAllRead()
        {
            List<int> jobs = GetVisibleJobs();

            await _jobDataService.MarkAllRead(jobs);

            await GetJobs();
        }

        /// <summary>
        /// Collects the Id values of the loaded jobs, not their JobMasterId values.
        /// </summary>
        private List<int> GetVisibleJobs()
        {
            var jobs = new List<int>();

            foreach(var job in Jobs)
            {
                jobs.Add(job.Id);
            }

            return jobs;
        }

        /// <summary>
        /// Falls back to the literal "Parent Job" as the title when the job has no description.
        /// </summary>
        private async Task ShowChildren(JobMasterView jobMaster)
        {
            var parentTitle = jobMaster.JobDescription;
            if (parentTitle.IsEmpty())
            {
                parentTitle = "Parent Job";
            }
            await ToggleParentChildren(true, jobMaster.JobMasterId, parentTitle);
        }

        private async Task ShowParents()
        {
            await ToggleParentChildren(false, null, string.Empty);
        }

        /// <summary>
        /// Switches between the child view of one job and the top-level view. The settings are
        /// written and the filters cleared before the reload, so GetJobs runs with the new scope
        /// and no leftover filters.
        /// </summary>
        private async Task ToggleParentChildren(bool isChildren, int? jobMasterId, string parentTitle)
        {
            _settingsService.IsChildJobs = isChildren;
            _settingsService.ParentJobMasterId = jobMasterId;
            _settingsService.ParentTitle = parentTitle;

            ResetJobListFilters();

            RaisePropertyChanged("IsChildJobs");
            RaisePropertyChanged("ParentTitle");

            await GetJobs();
        }

        /// <summary>
        /// Clears the saved search first and then copies it into SearchText, so the field shows the
        /// cleared value; every saved filter is set back to null.
        /// </summary>
        void ResetJobListFilters()
        {
            _settingsService.SearchText = null;
            SearchText = _settingsService.SearchText;
            _settingsService.FilteredCrews = null;
            _settingsService.FilteredJobStatuses = null;
            _settingsService.FilteredJobTypes = null;
            _settingsService.FilteredPriorities = null;
            _settingsService.SelectedStartOn = null;
            _settingsService.SelectedCategory = null;
        }

        /// <summary>
        /// Flips the flag on the view item first, so the UI updates at once, then saves the new
        /// value by the job's Id.
        /// </summary>
        private async Task ToggleIsFavourite(JobMasterView jobMaster)
        {
            jobMaster.IsFavourite = !jobMaster.IsFavourite;
            await _jobDataService.UpdateFavourite(jobMaster.Id, jobMaster.IsFavourite);
        }

        /// <summary>
        /// The map is detached only when the current page is a JobListPage; the tab flag changes in
        /// every case.
        /// </summary>
        private void ShowList()
        {
            var curPage = CurrentPage;
            if (curPage is JobListPage)
            {
                MapBase.Instance.UnhookMapFromParentView();
            }

            IsListTab = true;
        }

        private async Task ShowMapAsync()
        {
            var curPage = CurrentPage;
            if (curPage is JobListPage)
            {
                await ((JobListPage)curPage).AddMap();
            }
            
            IsListTab = false;
        }

        private async Task ShowFilterPage()
        {
            await CoreMethods.PushPageModel<FilterJobsPageModel>();
        }

        /// <summary>
        /// Keeps the optional location and address in fields, because the job type and crew pickers
        /// call back later and AddJob reads them then. Only job types the user can write to are
        /// offered.
        /// </summary>
        private async Task ShowAddPage(double latitude = 0, double longitude = 0, string jobAddress = "")
        {
            _latitude = latitude;
            _longitude = longitude;
            _jobAddress = jobAddress;

            List<ListPickerItem> data = await _staticDataService.GetJobTypes(_settingsService.UserId, AccessType.Write);
            var createType = new PickerInitData
            {
                PageTitle = Translator.Translate("AddJob"),
                ListData = data,
                OnSelect = OnJobTypeSelect
            };

            await CoreMethods.PushPageModel<AddJobPageModel>(createType);
        }

        /// <summary>
        /// Takes the first selected job type. With more than one crew, a crew picker is shown;
        /// otherwise the job is created straight away for the first crew, which this branch expects
        /// to exist. The crew name stays empty if the crew list lookup returns nothing.
        /// </summary>
        public async Task OnJobTypeSelect(List<ListPickerItem> items)
        {
            if (items != null && items.Count > 0)
            {
                _jobTypeId = items[0].Key.ToInt();
                _jobTypeIconCode = items[0].IconCode;
                var crews = _settingsService.Crews;
                if (crews.Count > 1) // if only one crew, auto-set it...
                {
                    await GetCrew(crews);
                }
                else
                {
                    string crewName = string.Empty;
                    List<ListPickerItem> data = await _staticDataService.GetCrewList(crews);
                    if (data.Count > 0)
                    {
                        crewName = data[0].Description1;
                    }
                    await AddJob(crews[0], crewName);
                }
            }
        }

        /// <summary>
        /// The picker allows saving with nothing selected, and OnCrewSelect then does nothing, so
        /// no job page is opened.
        /// </summary>
        private async Task GetCrew(List<int> crews)
        {
            List<ListPickerItem> data = await _staticDataService.GetCrewList(crews);
            var createType = new PickerInitData
            {
                PageTitle = Translator.Translate("Crews"),
                ListData = data,
                OnSelect = OnCrewSelect,
                CanSaveWhenNoItemsSelected = true
            };
            await CoreMethods.PushPageModel<ListPickerPageModel>(createType);
        }

        async Task OnCrewSelect(List<ListPickerItem> items)
        {
            if (items != null && items.Count > 0)
            {
                int crewId = items[0].Key.ToInt();
                string crewName = items[0].Description1;
                await AddJob(crewId, crewName);
            }
        }

        /// <summary>
        /// Builds the new job's details from the type, crew and location state gathered through the
        /// picker chain and opens the edit page with them.
        /// </summary>
        private async Task AddJob(int crewId, string crewName)
        {
            JobEditDetails jobDetails = new JobEditDetails()
            {
                JobTypeId = _jobTypeId,
                IconCode = _jobTypeIconCode,
                CrewId = crewId,
                CrewName = crewName,
                Latitude = _latitude,
                Longitude = _longitude,
                JobAddress = _jobAddress
            };

            await CoreMethods.PushPageModel<JobEditPageModel>(jobDetails);
        }

        private async Task ShowMessagesPage()
        {
            await CoreMethods.PushPageModel<MessagesPageModel>(null, true, true);
        }

        /// <summary>
        /// Clears the text and resets the map extent; it does not save the empty search to settings
        /// or reload jobs itself.
        /// </summary>
        private async Task ClearSearch()
        {
            SearchText = string.Empty;
            MapBase.Instance.ClearLastExtent();
            await MapBase.Instance.MoveMapAsync(true);
        }

        /// <summary>
        /// async void, so callers do not wait for it. The order is a full sync, then the feature
        /// flags, then the crew list, and finally the location permission request.
        /// </summary>
        public override async void Init(object initData)
        {
            base.Init(initData);

            await FullSync(true);

            await EnableOptionalFeatures();

            var crews = await GetCrews();
            Crews = new ObservableCollection<CrewView>(crews);

            await _locationService.CheckAndRequestLocationPermission();
        }

        /// <summary>
        /// Each flag comes from a boolean system setting, read one after another.
        /// </summary>
        private async Task EnableOptionalFeatures()
        {
            BulkChangeEnabled = await _staticDataService.GetSystemSettingBool("BulkChangeIsEnabled");
            RoutingEnabled = await _staticDataService.GetSystemSettingBool("EnableRouting");
            MarkAllReadEnabled = await _staticDataService.GetSystemSettingBool("MarkAllReadEnabled");
        }

        private async Task<List<CrewView>> GetCrews()
        {
            List<int> crews = _settingsService.Crews;
            return await _staticDataService.GetCrews(crews);
        }

        /// <summary>
        /// Runs when a pushed page returns. It restores connection monitoring, clears the editing
        /// flag, and syncs unless the returned data is a SyncFlag whose CanSync is false; null or
        /// any other type syncs.
        /// </summary>
        public override async void ReverseInit(object returnedData)
        {
            base.ReverseInit(returnedData);
            SetupConnectionMonitoring();
            App.IsEditing = false;

            bool updateRequired = true;
            var syncflag = returnedData as SyncFlag;
            if (syncflag != null)
            {
                updateRequired = syncflag.CanSync;
            }

            await FullSync(updateRequired);
        }

        /// <summary>
        /// Any exception in sync, load or URI handling is caught, and the sync timer is resumed
        /// afterwards in every case.
        /// </summary>
        private async Task FullSync(bool syncJobs)
        {
            try
            {
                if (syncJobs)
                {
                    await SyncJobs(true, true);
                }
                await GetJobs();
                // Runs after the reload, so a URI kept in App.ExternalUri is handled against fresh
                // data.
                await CheckExternalUri();
            }
            catch (Exception e)
            {
                // Errors are logged and the busy state is cleared, so a failed sync still leaves
                // the current list on screen.
                Console.WriteLine(e);
                IsBusy = false;
                IsRefreshing = false;
            }

            _syncTimer.ResumeTimer();
        }

        async Task CheckExternalUri()
        {
            if (App.ExternalUri != null)
            {
                await ProcessExternalUri(App.ExternalUri, false);
            }
        }

        /// <summary>
        /// Shows the sync busy text while the sync timer is fired once. updateMessages lets callers
        /// skip the unread-count check.
        /// </summary>
        private async Task SyncJobs(bool overrideSyncSecs, bool updateMessages)
        {
            BusyMessage = Translator.Translate("TryingToSync");
            IsBusy = true;
            await _syncTimer.FireTimer(false, overrideSyncSecs);
            IsBusy = false;

            if (updateMessages)
            {
                await UpdateUnreadMessagesIndicator();
            }
        }

        /// <summary>
        /// The indicator is on when any crew in settings has at least one unread message.
        /// </summary>
        private async Task UpdateUnreadMessagesIndicator()
        {
            var selectedCrews = _settingsService.Crews;
            var unreadCount = await _messageDataService.CountUnreadMessages(selectedCrews);
            HaveMessages = unreadCount > 0;
        }

        private async Task ProcessReadReceiptMessage(ReadReceiptMessage message)
        {
            if (message != null)
            {
                await UpdateUnreadMessagesIndicator();
            }
        }

        /// <summary>
        /// Matches by JobMasterId. A matching job is refreshed in place; a job not in the list is
        /// added only if the data service says it can be shown. The list is searched on the calling
        /// thread, and the changes are posted to the main thread.
        /// </summary>
        private async Task ProcessRefreshJobListMessage(RefreshJobListMessage message)
        {
            if (message?.Job != null)
            {
                bool jobFound = false;
                foreach (var job in Jobs)
                {
                    if (job.JobMasterId == message.Job.JobMasterId)
                    {
                        Device.BeginInvokeOnMainThread(() => {
                            job.RefreshJob(message.Job);
                        });
                        jobFound = true;
                        break;
                    }
                }

                if (!jobFound)
                {
                    // job not found - could be a new job from quick job - check if we can add new job to list
                    var canAddJob = await _jobDataService.CanShowJob(message.Job);
                    if (canAddJob)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Jobs.Add(message.Job);
                            // Adding to the collection does not go through the Jobs setter, so the
                            // count is raised by hand.
                            RaisePropertyChanged("JobCount");
                        });
                    }
                }
            }
        }

        /// <summary>
        /// For each id, finds the first job with that JobMasterId and posts its removal to the main
        /// thread; ids with no match are skipped.
        /// </summary>
        private void ProcessRemoveJobListMessage(RemoveJobListMessage message)
        {
            if (message?.RemoveList != null && message.RemoveList.Count > 0)
            {
                foreach (int jobMasterId in message.RemoveList)
                {
                    JobMasterView job = null;
                    foreach (JobMasterView jm in Jobs)
                    {
                        if (jm.JobMasterId == jobMasterId)
                        {
                            job = jm;
                            break;
                        }
                    }

                    try
                    {
                        if (job != null)
                        {
                            Device.BeginInvokeOnMainThread(() => {
                                Jobs.Remove(job);
                                RaisePropertyChanged("JobCount");
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Empty busy messages are ignored, so the current text stays.
        /// </summary>
        private void ChangeSyncBusyMessage(ChangeSyncBusyMessage message)
        {
            if (message.BusyMessage.NotEmpty())
            {
                BusyMessage = message.BusyMessage;
            }
        }

        /// <summary>
        /// Loads the jobs into a new collection and assigns it whole, so the Jobs setter raises
        /// Jobs, JobCount and JobLocations together. A null result gives an empty list. When
        /// routing is on, the route summary is fetched as well.
        /// </summary>
        async Task GetJobs()
        {
            BusyMessage = Translator.Translate("GettingJobs");

            IsBusy = true;

            ObservableCollection<JobMasterView> jobs = new ObservableCollection<JobMasterView>();

            var result = await _jobDataService.GetJobs();

            if (result != null)
            {
                foreach(var job in result)
                {
                    jobs.Add(job);
                }
            }

            Jobs = jobs;  // add list - so, we will notify view of collection change

            // Reads the system setting again instead of using RoutingEnabled, so the summary
            // follows the current setting value.
            if (await _staticDataService.GetSystemSettingBool("EnableRouting"))
            {
                var crews = _settingsService.Crews;

                var routeSummary = await _jobDataService.GetRouteSummary(crews);

                // get the remaining leg which is total of jobs remaining distance...
                double remainingDriveDistance = 0.0;
                // Sums the drive distance of each loaded job that has one. Example: 1.5, 2.0 and a
                // missing value give 3.5.
                foreach (var j in jobs)
                {
                    if (j.DriveDistance.HasValue)
                    {
                        remainingDriveDistance += j.DriveDistance.Value;
                    }
                }
                routeSummary.RemainingDriveDistance = remainingDriveDistance;

                RouteSummary = routeSummary;
            }

            IsBusy = false;

            IsRefreshing = false;
        }

        private async Task ShowBulkChangePage()
        {
            // Passes the live Jobs collection, not a copy.
            await CoreMethods.PushPageModel<BulkChangePageModel>(Jobs);
        }

        private async Task ShowRoutingPage()
        {
            var jobSummary = new RoutingInitData()
            {
                PageTitle = Translator.Translate("Reroute"),
                RouteSummary = RouteSummary,
                Jobs = Jobs,
                OnResult = OnJobOrderResult
            };
            await CoreMethods.PushPageModel<RoutingPageModel>(jobSummary);
        }

        /// <summary>
        /// async void because the routing page's OnResult callback is set to a void method.
        /// </summary>
        private async void OnJobOrderResult(List<int> jobs)
        {
            await PlanRoute(jobs);
        }

        /// <summary>
        /// Needs a current location; if there is none, no request is made. The first crew in
        /// settings is used; with no crews, the crew id from an earlier call stays. App.IsEditing
        /// is set so URI scheme requests are ignored until planning ends.
        /// </summary>
        async Task PlanRoute(List<int> jobs)
        {
            var location = await _locationService.GetCurrentLocationAsync();
            if (location == null)
            {
                return;
            }

            var crews = _settingsService.Crews;
            if (crews.Count > 0) // should always have a crew!
            {
                _crewId = crews[0];
            }

            _oldRouteSummary = RouteSummary;
            BusyMessage = Translator.Translate("PlanningRoute");
            App.IsEditing = true;
            IsBusy = true;

            RoutePlanStateResponse result = await _apiClientService.RequestCrewRoutePlan(_crewId, jobs, location.Latitude, location.Longitude);

            var status = ProcessStatusResponse(result);
            if (status == RoutePlanStatusType.InProgress)
            {
                _routePlanId = result.RoutePlanId;
                PollStatusUpdate();
            }
            else
            {
                IsBusy = false;
                App.IsEditing = false;
                await ShowRoutePlanError();
            }
        }

        /// <summary>
        /// Maps the plan state id: null responses and ids above 6 are Errored, exactly 6 is
        /// Finished, and any lower id is InProgress. Example: state 3 keeps polling.
        /// </summary>
        private RoutePlanStatusType ProcessStatusResponse(RoutePlanStateResponse response)
        {
            if (response == null ||  response.RoutePlanState == null)
            {
                return RoutePlanStatusType.Errored;
            }

            if (response.RoutePlanState.RoutePlanStateId > 6)
            {
                return RoutePlanStatusType.Errored;
            }

            if (response.RoutePlanState.RoutePlanStateId == 6)
            {
                return RoutePlanStatusType.Finished;
            }

            return RoutePlanStatusType.InProgress;
        }

        /// <summary>
        /// Polls every 5 seconds (5 × 1000 = 5000 ms) until TimerElapsed finishes or kills the
        /// timer.
        /// </summary>
        void PollStatusUpdate()
        {
            int pollSecs = 5;
            int pollSpeedMs = pollSecs * 1000;
            _timer = new System.Timers.Timer();
            _timer.Interval = pollSpeedMs;
            _timer.Elapsed += TimerElapsed;
            _timer.Enabled = true;
        }

        /// <summary>
        /// Runs on a timer thread. The timer is paused during each status request so polls never
        /// overlap, and it is re-enabled only while the plan is still in progress. UI state is
        /// changed on the main thread.
        /// </summary>
        async void TimerElapsed(Object source, ElapsedEventArgs e)
        {
            _timer.Enabled = false;

            RoutePlanStateResponse result = await _apiClientService.GetCrewRoutePlanStatus(_crewId, _routePlanId);

            var status = ProcessStatusResponse(result);

            switch (status)
            {
                case RoutePlanStatusType.InProgress:
                    BusyMessage = Translator.Translate("PlanningRoute") + " - " + result.RoutePlanState.Description;
                    _timer.Enabled = true;
                    break;

                case RoutePlanStatusType.Finished:
                    KillTimer();

                    MainThread.BeginInvokeOnMainThread(async () => {
                        App.IsEditing = false;
                        // Reloads jobs and the route summary before showing the completed alert.
                        await FullSync(true);
                        await ShowRoutePlanCompleted();
                    });
                    break;

                case RoutePlanStatusType.Errored:
                    KillTimer();

                    MainThread.BeginInvokeOnMainThread(() => {
                        App.IsEditing = false;
                        IsBusy = false;
                    });

                    // ShowRoutePlanError posts the alert to the main thread itself.
                    await ShowRoutePlanError();
                    break;
            }
        }

        /// <summary>
        /// Safe to call more than once; after the first call the timer is null and nothing further
        /// happens.
        /// </summary>
        void KillTimer()
        {
            if (_timer != null)
            {
                _timer.Enabled = false;
                _timer.Elapsed -= TimerElapsed;
                _timer.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// The alert is posted to the main thread, so it can be called from the timer thread as
        /// well.
        /// </summary>
        private async Task ShowRoutePlanError()
        {
            MainThread.BeginInvokeOnMainThread(async () => {
                await _dialogService.DisplayAlert("RoutePlanningErrorTitle", "RoutePlanningErrorMessage", "OK");
            });
        }

        private async Task ShowRoutePlanCompleted()
        {
            MainThread.BeginInvokeOnMainThread(async () => {
                await _dialogService.DisplayAlert("RoutePlanningCompletedTitle", "RoutePlanningCompletedMessage", "OK");
            });
        }

        /// <summary>
        /// Shows the title and message taken from the ShowErrorMessage as they are.
        /// </summary>
        private async Task DisplayErrorMessage(ShowErrorMessage message)
        {
            await _dialogService.DisplayAlert(message.Title, message.Message, "OK");
        }
    }
}
