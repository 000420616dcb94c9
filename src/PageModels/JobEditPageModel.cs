using System;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using FreshMvvm;
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.PageModels
{
    /// <summary>
    /// Job edit page model class.
    /// </summary>
    public class JobEditPageModel : BasePopupPageModel
    {
        #region Private Variables

        /// <summary>
        /// The settings service.
        /// </summary>
        private readonly ISettingsService _settingsService;

        /// <summary>
        /// The job data service.
        /// </summary>
        private readonly IJobDataService _jobDataService;

        /// <summary>
        /// The static data service.
        /// </summary>
        private readonly IStaticDataService _staticDataService;

        /// <summary>
        /// The dialog service.
        /// </summary>
        private readonly IDialogService _dialogService;

        private JobMasterView _jobData;
        private JobTypeView _jobType;
        private JobStatusTypeTreeView _jobStatusTree;

        private JobTypeView _jobTypeConfig;

        /// <summary>
        /// The core methods used by this page model.
        /// </summary>
        // ReSharper disable once UnusedMember.Global
        public IPageModelCoreMethods PageModelCoreMethods => CoreMethods;

        /// <summary>
        /// The dialog service.
        /// </summary>
        // ReSharper disable once MemberCanBePrivate.Global
        public IDialogService DialogService => _dialogService;

        private IFieldHelperService _fieldHelper;
        private IBusinessRuleHelperService _businessRuleHelper;

        #endregion //Private Variables

        #region Programmer Defined

        /// <summary>
        /// The static data service.
        /// </summary>
        public IStaticDataService StaticDataService => _staticDataService;

        /// <summary>
        /// Property Job.
        /// </summary>
        public JobMasterView JobData
        {
            get => _jobData;
            set
            {
                if (Equals(_jobData, value)) return;

                _jobData = value;
                RaisePropertyChanged(nameof(JobData));
            }
        }

        /// <summary>
        /// Property JobType.
        /// </summary>
        public JobTypeView JobType
        {
            get => _jobType;
            set
            {
                if (Equals(_jobType, value)) return;

                _jobType = value;
                RaisePropertyChanged(nameof(JobType));
            }
        }

        /// <summary>
        /// Property JobStatusTree.
        /// </summary>
        public JobStatusTypeTreeView JobStatusTree
        {
            get => _jobStatusTree;
            set
            {
                if (Equals(_jobStatusTree, value)) return;

                _jobStatusTree = value;
                RaisePropertyChanged(nameof(JobStatusTree));
            }
        }

        /// <summary>
        /// Property JobTypeConfig.
        /// </summary>
        public JobTypeView JobTypeConfig
        {
            get => _jobTypeConfig;
            set
            {
                if (Equals(_jobTypeConfig, value)) return;

                _jobTypeConfig = value;
                RaisePropertyChanged(nameof(JobTypeConfig));
            }
        }

        public IFieldHelperService FieldHelper
        {
            get => _fieldHelper;
            set
            {
                if (Equals(_fieldHelper, value))
                {
                    return;
                }

                _fieldHelper = value;
                RaisePropertyChanged(nameof(FieldHelper));
            }
        }

        public IBusinessRuleHelperService BusinessRuleHelper
        {
            get => _businessRuleHelper;
            set
            {
                if (Equals(_businessRuleHelper, value))
                {
                    return;
                }

                _businessRuleHelper = value;
                RaisePropertyChanged(nameof(BusinessRuleHelper));
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JobEditPageModel"/> class.
        /// </summary>
        /// <param name="logService">The log service.</param>
        /// <param name="messagingService">The messaging service.</param>
        /// <param name="translator">The translator.</param>
        /// <param name="settingsService">The settings service.</param>
        /// <param name="jobDataService">The job data service.</param>
        /// <param name="staticDataService">The static data service.</param>
        /// <param name="fieldHelperService">The field helper service.</param>
        /// <param name="businessRuleService">The business rule helper service.</param>
        /// <param name="dialogService">The dialog service.</param>
        public JobEditPageModel(ILogService logService, IMessagingService messagingService, ITranslator translator, 
            ISettingsService settingsService, IJobDataService jobDataService, 
            IStaticDataService staticDataService, IFieldHelperService fieldHelperService,
            IBusinessRuleHelperService businessRuleService, IDialogService dialogService)
            : base(nameof(JobEditPageModel), logService, messagingService, translator)
        {
            _settingsService = settingsService;
            _jobDataService = jobDataService;
            _staticDataService = staticDataService;
            _dialogService = dialogService;

            FieldHelper = fieldHelperService;
            BusinessRuleHelper = businessRuleService;

            // Busy state can be driven by other view models through this message, so loading
            // indicators may change without this page model starting the work.
            MessagingService.Subscribe<ChangeBusyStatusMessage>(this, (sender, message) =>
            {
                ChangeBusyStatus(message);
            });

            MessagingService.Subscribe<CloseJobMessage>(this, (sender, message) =>
            {
                // Return to the Job list if requested by another view model
                CancelAction();
            });

            MessagingService.Subscribe<UriSchemeMessage>(this, async (sender, message) =>
            {
                await ProcessUriSchemeMessage(message);
            });
        }

        /// <summary>
        /// Process the message returned via the Uri Scheme handler.
        /// </summary>
        /// <param name="message">The message to process.</param>
        /// <returns></returns>
        private async Task ProcessUriSchemeMessage(UriSchemeMessage message)
        {
            // The URI is stored for later handling even when the host is neither "add" nor "edit";
            // only those two hosts raise a warning first, and the match uses SameAs rather than
            // plain equality.
            var host = message.Uri.Host;

            if (host.SameAs("add"))
            {
                await _dialogService.DisplayAlert("AddJobRequestReceivedTitle", "AddJobRequestOnEditMessage", "OK");
            }
            else if (host.SameAs("edit"))
            {
                await _dialogService.DisplayAlert("EditJobRequestReceivedTitle", "EditJobRequestOnEditMessage", "OK");
            }

            // The request is not acted on while a job is open; it is kept on App so it can be
            // processed after this page closes.
            App.ExternalUri = message.Uri;
        }

        /// <summary>
        /// Changes the busy status.
        /// </summary>
        /// <param name="message">The message.</param>
        private void ChangeBusyStatus(ChangeBusyStatusMessage message)
        {
            BusyMessage = message.BusyMessage;
            IsBusy = message.IsBusy;
        }

        /// <summary>
        /// Init the view model.
        /// </summary>
        /// <param name="initData"></param>
        public override async void Init(object initData)
        {
            base.Init(initData);

            BusyMessage = Translator.Translate("LoadingJob");
            IsBusy = true;
            // App.IsEditing is set here but not cleared in CancelAction, so any reset has to
            // happen outside this page model.
            App.IsEditing = true;

            if (initData is JobEditDetails jobDetails)
            {
                JobType = await _staticDataService.GetJobType(jobDetails.JobTypeId);
                // JobType can be null for an unknown id; the status tree is then requested with a
                // null id.
                var jobStatusTypeId = JobType?.JobStatusTypeTreeId;
                
                JobStatusTree = await _staticDataService.GetJobStatusTypeTree(jobStatusTypeId);

                // A JobId of zero means a new job is being created rather than an existing one
                // loaded.
                if (jobDetails.JobId == 0)
                {
                    // A child job needs a parent that has a server id; a ParentJobMasterId of zero
                    // means the parent has not synced yet, so creation is refused and the page
                    // closes.
                    if (_settingsService.IsChildJobs && _settingsService.ParentJobMasterId == 0)
                    {
                        await _dialogService.DisplayAlert("CannotCreateChildJobUnderNonSyncdParent",
                            "CannotCreateChildJobUnderNonSyncdParentMessage", "OK");
                        await CancelAction();
                    }
                    else
                    {
                        // Get the default status
                        var jobStatusType = JobStatusTree?.GetAllocatedDefault();

                        if (jobStatusType == null)
                        {
                            await _dialogService.DisplayAlert("NoJobStatusTreeTitle", "NoJobStatusTreeMessage",  "OK");
                            await CancelAction();
                        }
                        else
                        {
                            // JobType is dereferenced here without a null check; this branch
                            // relies on the status tree lookup having found a default, which in
                            // practice requires a loaded JobType.
                            JobData = await _jobDataService.CreateJob(jobDetails.JobTypeId, JobType.IconCode, 
                                jobStatusType, jobDetails.CrewId, jobDetails.CrewName, null, 
                                jobDetails.Latitude, jobDetails.Longitude, jobDetails.JobAddress);

                            // Whether a new job may be deleted by its creator comes from the job
                            // type's parameters and defaults to false.
                            var canDeleteNewJob = GetCanDeleteNewJob(JobType);

                            JobData.CanDeleteJob = canDeleteNewJob;
                        }
                    }
                }
                else
                {
                    JobData = await _jobDataService.GetJob(jobDetails.JobId);
                }

                // Get the form configuration this TypeView should use for capturing data.
                if (JobData != null)
                {
                    // The form layout is looked up by the job type id passed in, not by the type
                    // stored on the loaded job.
                    var jobTypeConfig = await _staticDataService.GetJobTypePages(jobDetails.JobTypeId);
                    JobTypeConfig = jobTypeConfig;
                }
                else
                {
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Retrieve the parameter from the job type data.
        /// </summary>
        /// <param name="jobType"></param>
        /// <returns></returns>
        private bool GetCanDeleteNewJob(JobTypeView jobType)
        {
            var canDelete = false;

            // Null or empty parameter lists give false; the null-conditional comparison is false
            // when Parameters is null.
            if (jobType?.Parameters?.Count > 0)
            {
                var param = jobType.Parameters.Find(parameter => parameter.TypeId == (int)JobTypeParameterTypes.CanDeleteNewJob);

                // Only a value matching "Y" under SameAs enables deletion; any other value, or a
                // missing parameter, leaves it disabled.
                if (param != null && param.Value.SameAs("Y"))
                {
                    canDelete = true;
                }
            }

            return canDelete;
        }

        /// <summary>
        /// Cancel out of the edit job view model.
        /// </summary>
        /// <param name="returnObject">The return object.</param>
        protected override async Task CancelAction(object returnObject = null)
        {
            // CanSync is true so the page receiving this result knows syncing may resume once
            // editing ends.
            var sync = new SyncFlag
            {
                CanSync = true
            };

            // Subscriptions are removed before leaving so this page model no longer reacts to
            // close, busy or URI messages after it is popped.
            MessagingService.Unsubscribe<ChangeBusyStatusMessage>(this);
            MessagingService.Unsubscribe<CloseJobMessage>(this);
            MessagingService.Unsubscribe<UriSchemeMessage>(this);

            // The map is switched back to the job list view before the page is popped, so the list
            // is showing when this page disappears.
            await MapBase.Instance.HookMapToJobListView();
            // The second argument to PopPageModel is passed as true so the page is popped in its
            // modal form.
            await CoreMethods.PopPageModel(sync, true);
        }

        #endregion //Programmer Defined
    }
}
