/*
 * Shows a popup listing jobs for routing and reports the user's choice through the init data's
 * OnResult callback. Init copies the incoming jobs into a new OrderableCollection with SortOrder
 * numbered from 1. Both commands call PlanRoute: OptimizeCommand passes null, and RouteCommand
 * passes the job ids in the list's current order. Init must run before either command, since
 * PlanRoute reads Jobs and _initData.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
    public class RoutingPageModel : BasePopupPageModel
    {
        private readonly IJobDataService _jobDataService;
        private readonly ISettingsService _settingsService;
        private readonly IApiClientService _apiClientService;
        private readonly ILocationService _locationService;
        private readonly IDialogService _dialogService;
        OrderableCollection<JobMasterView> _jobs;
        RouteSummaryView _routeSummary;
        RoutingInitData _initData;

        public RoutingPageModel(ILogService logService,
                                IMessagingService messagingService,
                                ITranslator translator,
                                IJobDataService jobDataService, 
                                ISettingsService settingsService, 
                                IApiClientService apiClientService, 
                                ILocationService locationService,
                                IDialogService dialogService)
            : base(nameof(RoutingPageModel), logService, messagingService, translator)
        {
            _jobDataService = jobDataService;
            _settingsService = settingsService;
            _apiClientService = apiClientService;
            _locationService = locationService;
            _dialogService = dialogService;
        }

        public OrderableCollection<JobMasterView> Jobs
        {
            get
            {
                return _jobs;
            }
            set
            {
                if (Equals(Jobs, value))
                {
                    return;
                }

                // Replacing the list also notifies both commands, which read Jobs when they run.
                _jobs = value;
                RaisePropertyChanged(nameof(OptimizeCommand));
                RaisePropertyChanged(nameof(RouteCommand));
                RaisePropertyChanged(nameof(Jobs));
            }
        }

        public RouteSummaryView RouteSummary
        {
            get
            {
                return _routeSummary;
            }
            set
            {
                if (Equals(_routeSummary, value))
                {
                    return;
                }

                _routeSummary = value;
                RaisePropertyChanged(nameof(RouteSummary));
            }
        }

        public override void Init(object initData)
        {
            base.Init(initData);

            if (initData is RoutingInitData data)
            {
                PageTitle = data.PageTitle;

                RouteSummary = data.RouteSummary;

                // Create list in event ordering has changed
                var newDataList = new OrderableCollection<JobMasterView>();
                int row = 0;
                // SortOrder is written on the incoming job objects, 1-based and in their incoming
                // order, so three jobs get 1, 2 and 3.
                foreach(var listData in data.Jobs)
                {
                    row += 1;
                    listData.SortOrder = row;
                    newDataList.Add(listData);
                }

                Jobs = newDataList;
                // Set last; PlanRoute reads OnResult from it.
                _initData = data;
            }

        }

        private Command _optimizeCommand;
        public Command OptimizeCommand
        {
            get
            {
                return _optimizeCommand ??
                       (_optimizeCommand = new Command(() => PlanRoute(false)));
            }
        }

        private Command _routeCommand;
        public Command RouteCommand
        {
            get
            {
                return _routeCommand ??
                       (_routeCommand = new Command(() => PlanRoute(true)));
            }
        }


        /// <summary>
        /// With sendJobs false, OnResult receives null. With true, it receives the JobMasterIds in
        /// display order, skipping ids of 0 or below, so jobs 12, 0, 7 give [12, 7], and an empty
        /// Jobs list gives an empty list rather than null.
        /// </summary>
        void PlanRoute(bool sendJobs)
        {
            // CancelAction is not awaited, so OnResult below runs without waiting for it to
            // finish.
            CancelAction(null);
            List<int> orderedJobs = null;

            if (sendJobs)
            {
                orderedJobs = new List<int>();
                if (Jobs.Count > 0)
                {
                    foreach (var job in Jobs)
                    {
                        if (job.JobMasterId > 0)
                        {
                            orderedJobs.Add(job.JobMasterId);
                        }
                    }
                }
            }

            _initData.OnResult.Invoke(orderedJobs);
        }

    }
}
