/*
 * Lets the user pick one job status and apply it to every ticked job in a list passed in at Init.
 * Init stores the jobs and loads the status options from the static data service; SelectStatus
 * opens a single-select picker whose callback, OnStatusSelect, keeps the chosen status Id and its
 * label. BulkChange reads that Id and the jobs' IsSelected flags, sends them to the job data
 * service, and then saves with a sync flag. Rows are ticked one at a time through SelectedJob or
 * all at once through ToggleAllNone.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
    public class BulkChangePageModel : BasePopupPageModel
    {
        private readonly IJobDataService _jobDataService;
        private readonly ISettingsService _settingsService;
        private readonly IStaticDataService _staticDataService;
        private readonly IDialogService _dialogService;

        private Command _selectStatusCommand;
        private Command _bulkChangeCommand;

        /// <summary>
        /// Options shown by the status picker. The list stays empty until the await in Init
        /// completes, so a picker opened earlier shows nothing.
        /// </summary>
        private List<ListPickerItem> _jobStatuses = new List<ListPickerItem>();
        /// <summary>
        /// Holds status Ids as strings because the picker takes its selected keys in that form.
        /// BulkChange reads only the first entry.
        /// </summary>
        private List<string> _selectedJobStatuses = new List<string>();

        public BulkChangePageModel(ILogService logService, IMessagingService messagingService, ITranslator translator,
            IJobDataService jobDataService, ISettingsService settingsService, IStaticDataService staticDataService, IDialogService dialogService
            ) :
            base("BulkChangePageModel", logService, messagingService, translator)
        {
            _jobDataService = jobDataService;
            _settingsService = settingsService;
            _staticDataService = staticDataService;
            _dialogService = dialogService;


            PageTitle = Translator.Translate("BulkChange");
            StatusDescription = Translator.Translate("NoStatusSelected");

        }

        private Command _toggleAllNoneCommand;
        private bool _isAll;

        private ObservableCollection<JobMasterView> _jobs;
        public ObservableCollection<JobMasterView> Jobs
        {
            get { return _jobs; }
            set
            {
                if (Equals(Jobs, value)) return;
                _jobs = value;
                RaisePropertyChanged(nameof(ToggleAllNoneCommand));
                RaisePropertyChanged(nameof(Jobs));
            }
        }

        public override async void Init(object initData)
        {
            base.Init(initData);

            // Any other init data leaves Jobs null and the status list empty.
            if (initData is ObservableCollection<JobMasterView> initJobs)
            {
                Jobs = initJobs;
                _jobStatuses = await _staticDataService.GetIntersectionStatusesForJobs(Jobs);
            }
        }

        private JobMasterView _selectedJob;
        public JobMasterView SelectedJob
        {
            get { return _selectedJob; }
            set
            {
                // Works as a tap toggle: each new value flips that job's IsSelected, and the
                // property is then reset to null. Without the reset, tapping the same row again
                // would hit the Equals check and do nothing. The nested null assignment stops at
                // the first check on its second pass.
                if (Equals(_selectedJob, value)) return;
                _selectedJob = value;
                RaisePropertyChanged(nameof(SelectedJob));

                if (_selectedJob != null)
                {
                    _selectedJob.IsSelected = !_selectedJob.IsSelected;
                }

                SelectedJob = null;
            }
        }

        private string _statusDescription;
        public string StatusDescription
        {
            get => _statusDescription;
            set
            {
                if (string.Equals(_statusDescription, value)) return;
                _statusDescription = value;
                RaisePropertyChanged(nameof(StatusDescription));
            }
        }


        public Command SelectStatusCommand => _selectStatusCommand ?? (_selectStatusCommand = new Command(async () => await SelectStatus()));

        public Command BulkChangeCommand => _bulkChangeCommand ?? (_bulkChangeCommand = new Command(async () => await BulkChange()));


        private async System.Threading.Tasks.Task SelectStatus()
        {

            // Single choice with no select-all. Saving with nothing chosen is allowed, and it
            // reaches OnStatusSelect with an empty list. The current keys let the picker show the
            // earlier choice.
            var initData = new PickerInitData
            {
                PageTitle = Translator.Translate("JobStatus"),
                IsMultiSelect = false,
                CanSelectAllNone = false,
                ClearSelectedIfAll = false,
                CanSaveWhenNoItemsSelected = true,
                ListData = _jobStatuses,
                Keys = _selectedJobStatuses,
                OnSelect = OnStatusSelect
            };

            await CoreMethods.PushPageModel<ListPickerPageModel>(initData, true, true);
        }

        private async System.Threading.Tasks.Task OnStatusSelect(List<ListPickerItem> items)
        {
            // An empty list resets the label to the "NoStatusSelected" text and clears the kept
            // Ids, which makes BulkChange stop at its first check.
            StatusDescription = items.Count > 0 ? items[0].Description1 : Translator.Translate("NoStatusSelected");
            _selectedJobStatuses = items.Select(x => x.Id.ToString()).ToList();
        }

        private async System.Threading.Tasks.Task BulkChange()
        {
            // Checks the status first and the jobs second, so the user sees only one alert per
            // attempt.
            if (_selectedJobStatuses.Count == 0)
            {
                await _dialogService.DisplayAlert("BulkChangeErrorTitle", "NoJobStatusSelectedMessage", "OK");
                return;
            }

            // Each ticked job is sent as a pair of its Id and its JobMasterId.
            var selectedJobs = Jobs.Where(w => w.IsSelected).Select(j => new JobIds(j.Id, j.JobMasterId)).ToList();

            if (selectedJobs.Count == 0)
            {
                await _dialogService.DisplayAlert("BulkChangeErrorTitle", "NoJobsSelectedMessage", "OK");
                return;
            }

            // The Id was stored as a string, so it is turned back into a number here.
            var statusId = _selectedJobStatuses[0].ToInt();


            await _jobDataService.UpdateJobStatus(selectedJobs, statusId);

            // Runs only after the update has been awaited, and it passes a SyncFlag with CanSync
            // set as the object returned from this popup.
            await SaveAction(new SyncFlag{ CanSync = true });
        }

        public Command ToggleAllNoneCommand => _toggleAllNoneCommand ?? (_toggleAllNoneCommand = new Command(ToggleAllNone));

        private void ToggleAllNone()
        {
            // Flips on each press whatever the rows' own flags are. The first press ticks every
            // job because the field starts false, even if some rows were already ticked by hand.
            _isAll = !_isAll;
            foreach (var item in Jobs)
            {
                item.IsSelected = _isAll;
            }

            RefreshAllNone();
        }

        private void RefreshAllNone()
        {
            RaisePropertyChanged(nameof(AllNoneText));
            RaisePropertyChanged(nameof(AllNoneIcon));
        }

        /// <summary>
        /// Names the action the next press will take: "SelectNone" after everything has been
        /// ticked.
        /// </summary>
        public string AllNoneText => Translator.Translate(_isAll ? "SelectNone" : "SelectAll");

        public string AllNoneIcon => _isAll ? "\uDB80\uDD57" : "\uDB80\uDD32";
    }
}
