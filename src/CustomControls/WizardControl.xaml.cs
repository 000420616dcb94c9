using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using DalvaNex.Client.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.CustomControls
{
	public partial class WizardControl : Grid, IWizardControl
	{
		/// <summary>
		/// One-based position among the currently visible flow pages, not an index into
		/// FlowPageList. It is 0 until the first page is shown, so ChangePage(1) at job open is
		/// never skipped.
		/// </summary>
		private int _currentPageNumber = 0;
		private bool _isFirstPage = true;
		private bool _isLastPage = true;
		/// <summary>
		/// -1 while editing an existing row. Otherwise it holds the number of the newly added row,
		/// which a cancelled grid edit deletes from the parent grid.
		/// </summary>
		private int _newRowNumber = -1;
		/// <summary>
		/// Non-zero when the grid page was opened from a grid field. CloseGridPage scrolls the
		/// parent back to that field and resets this to 0.
		/// </summary>
		private int _gridPageFieldId = 0;
		private WizardPageControl _currentPage = null;
		/// <summary>
		/// These hold the flow page left when a grid or popup page opened. Each is restored when
		/// its child page closes and set to null afterwards.
		/// </summary>
		private WizardPageControl _stashedGridPage = null;
		private WizardPageControl _stashedPopupPage = null;
		private readonly WizardPages _wizardPages = new WizardPages();
		private readonly SidePanel _sidePanel = new SidePanel();
		private bool _canDeleteJob = false;
		private Command _closePageCommand = null;
		private Command _deleteJobCommand = null;
		private Command _prevPageCommand = null;
		private Command _nextPageCommand = null;
		private readonly IList<string> _currentPageErrors = new List<string>();
		/// <summary>
		/// Set by IncludeCustomErrorMessage and not touched by ValidatePage. Page changes, row
		/// moves and closes treat it as a failed check and reset it.
		/// </summary>
		private bool _inValidatePageWithCustomMessageFlag = false;
		/// <summary>
		/// Null until AllowPrevNavigationOnInvalidPage is first read, so the setting is fetched
		/// once per control.
		/// </summary>
		private bool? _allowPrevNavigationOnInvalidPage = null;
		private PageFieldView _statusPickerPageFieldInfo = null;
		/// <summary>
		/// Row cursor for grid child pages. Once ShowGridPage has run, currentGridRows holds at
		/// least the edited row.
		/// </summary>
		private int currentGridRowIndex;
		private List<GridColumnView> currentGridColumns;
		private IList<GridRowInfo> currentGridRows;

		public WizardControl()
		{
			InitializeComponent();
			SidePanelView.BindingContext = _sidePanel;
		}

		#region Bindable Properties

		public static readonly BindableProperty DialogServiceProperty = BindableProperty.Create(
			"DialogService",
			typeof(IDialogService),
			typeof(WizardControl),
			default(IDialogService),
			BindingMode.OneWay);

		public IDialogService DialogService
		{
			get { return (IDialogService)GetValue(DialogServiceProperty); }
			set
			{
				// Skips SetValue and the extra change notification when the value is unchanged.
				// The same pattern repeats for each bindable property below.
				if (Equals(DialogService, value))
				{
					return;
				}

				SetValue(DialogServiceProperty, value);
				OnPropertyChanged("DialogService");
			}
		}

		public static readonly BindableProperty MessagingServiceProperty = BindableProperty.Create(
			"MessagingService",
			typeof(IMessagingService),
			typeof(WizardControl),
			default(IMessagingService),
			BindingMode.OneWay,
			propertyChanged: OnMessagingServicePropertyChanged);

		/// <summary>
		/// Subscriptions use the control as subscriber, and TeardownAndCloseJob unsubscribes each
		/// of these message types. Add or remove both sides together. A null service is ignored.
		/// </summary>
		private static void OnMessagingServicePropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
		{
			if (newvalue != null)
			{
				if (bindable is WizardControl control)
				{
					// Subscribe to messages from the FreshMvvm framework and the open form (WizardControl part of Wizard Page)

					control.MessagingService?.Subscribe<RefreshPageButtonsMessage>(
						control,
						(sender, message) =>
							{
								control.RefreshPageButtons(message);
							});
					control.MessagingService?.Subscribe<ShowPageMessage>(
						control,
						async (sender, message) =>
							{
								await control.ChangePage(message);
							});
					control.MessagingService?.Subscribe<ShowMessagePopup>(
						control,
						async (sender, message) =>
							{
								await control.DisplayDialogWithCustomMessage(message.Message);
							});
					
					control.MessagingService?.Subscribe<ShowErrorMessage>(
						control,
						async (sender, message) =>
							{
								await control.ShowErrorMessage(message);
							});
					
					control.MessagingService?.Subscribe<ValidateCurrentPageMessage>(
						control,
						async (sender, message) =>
						{
							// Validated without a dialog; the outcome is written back to the
							// requesting field as "Y" or "N".
							var validationState = await control.ValidatePage(message.TargetField.ParentPage, true, false);
							await message.TargetField.UpdateFieldValue(validationState ? "Y" : "N");
						});
					
					control.MessagingService?.Subscribe<ValidateErrorMessage>(
						control,
						(sender, message) =>
							{
								control.IncludeCustomErrorMessage(
									message.Message);
							});
					
					control.MessagingService?.Subscribe<ShowHideSidePanelMessage>(
						control,
						async (sender, message) =>
							{
								await control.ShowHideSidePanel(message);
							});
					control.MessagingService?.Subscribe<ShowHideSidePanelItemMessage>(
						control,
						(sender, message) =>
							{
								control.ShowHideSidePanelItem(message);
							});

					control.MessagingService?.Subscribe<AddSidePanelItemMessage>(
						control,
						(sender, message) =>
							{
								control.AddSidePanelItem(message);
							});
					control.MessagingService?.Subscribe<RemoveSidePanelItemMessage>(
						control,
						(sender, message) =>
							{
								control.RemoveSidePanelItem(message);
							});
					control.MessagingService?.Subscribe<UpdatePageButtonMessage>(
						control,
						(sender, message) =>
							{
								control.UpdateButtons(message);
							}
					);
					control.MessagingService?.Subscribe<RefreshPageTitleMessage>(
						control,
						async (sender, message) =>
							{
								await control.RefreshPageTitle();
							}
					);
				}
			}
		}

		/// <summary>
		/// The message text is shown as given; only the title and button caption go through the
		/// translator.
		/// </summary>
		private async Task DisplayDialogWithCustomMessage(string message)
		{
			var translatedTitle = Translator.Translate("Message");
			var translatedOk = Translator.Translate("OK");

			await DialogService.DisplayUntranslatedAlert(
				translatedTitle,
				message,
				translatedOk);
		}

		/// <summary>
		/// Queued errors are shown by the next ValidatePage call that displays a dialog. The flag
		/// makes the next page change, row move or close stop even if the page itself validates.
		/// </summary>
		private void IncludeCustomErrorMessage(string message)
		{
			_inValidatePageWithCustomMessageFlag = true;
			_currentPageErrors.Add(message);
		}

		public IMessagingService MessagingService
		{
			get { return (IMessagingService)GetValue(MessagingServiceProperty); }
			set
			{
				if (Equals(MessagingService, value))
				{
					return;
				}

				SetValue(MessagingServiceProperty, value);
				OnPropertyChanged("MessagingService");
			}
		}

		public static readonly BindableProperty PageModelCoreMethodsProperty = BindableProperty.Create(
			"PageModelCoreMethods",
			typeof(FreshMvvm.IPageModelCoreMethods),
			typeof(WizardControl),
			default(FreshMvvm.IPageModelCoreMethods),
			BindingMode.OneWay);

		public FreshMvvm.IPageModelCoreMethods PageModelCoreMethods
		{
			get { return (FreshMvvm.IPageModelCoreMethods)GetValue(PageModelCoreMethodsProperty); }
			set
			{
				if (Equals(PageModelCoreMethods, value))
				{
					return;
				}

				SetValue(PageModelCoreMethodsProperty, value);
				OnPropertyChanged("PageModelCoreMethods");
			}
		}

		public static readonly BindableProperty JobTypeConfigProperty = BindableProperty.Create(
			"JobTypeConfig",
			typeof(JobTypeView),
			typeof(WizardControl),
			default(JobTypeView),
			BindingMode.OneWay,
			propertyChanged: OnJobTypeConfigPropertyChanged);

		/// <summary>
		/// Only a non-null config builds the pages. SetupPages returns at once when FieldHelper is
		/// unset, so FieldHelper, BusinessRuleHelper, JobData and MessagingService have to be bound
		/// before JobTypeConfig.
		/// </summary>
		private static void OnJobTypeConfigPropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
		{
			if (newvalue != null)
			{
				if (bindable is WizardControl control)
				{
					control.JobTypeConfig = (JobTypeView)newvalue;
					control.SetupPages(control.JobTypeConfig);
				}
			}
		}

		public JobTypeView JobTypeConfig
		{
			get { return (JobTypeView)GetValue(JobTypeConfigProperty); }
			set
			{
				if (Equals(JobTypeConfig, value))
				{
					return;
				}

				SetValue(JobTypeConfigProperty, value);
				OnPropertyChanged("JobTypeConfig");
			}
		}

		public static readonly BindableProperty FieldHelperProperty = BindableProperty.Create(
			"FieldHelper",
			typeof(IFieldHelperService),
			typeof(WizardControl),
			default(IFieldHelperService),
			BindingMode.OneWay);

		public IFieldHelperService FieldHelper
		{
			get { return (IFieldHelperService)GetValue(FieldHelperProperty); }
			set
			{
				if (Equals(FieldHelper, value))
				{
					return;
				}

				SetValue(FieldHelperProperty, value);
				OnPropertyChanged("FieldHelper");
			}
		}

		public static readonly BindableProperty BusinessRuleHelperProperty = BindableProperty.Create(
			"BusinessRuleHelper",
			typeof(IBusinessRuleHelperService),
			typeof(WizardControl),
			default(IBusinessRuleHelperService),
			BindingMode.OneWay);

		public IBusinessRuleHelperService BusinessRuleHelper
		{
			get { return (IBusinessRuleHelperService)GetValue(BusinessRuleHelperProperty); }
			set
			{
				if (Equals(BusinessRuleHelper, value))
				{
					return;
				}

				SetValue(BusinessRuleHelperProperty, value);
				OnPropertyChanged("BusinessRuleHelper");
			}
		}

		public static readonly BindableProperty TranslatorProperty = BindableProperty.Create(
			"Translator",
			typeof(ITranslator),
			typeof(WizardControl),
			default(ITranslator),
			BindingMode.OneWay);

		public ITranslator Translator
		{
			get { return (ITranslator)GetValue(TranslatorProperty); }
			set
			{
				if (Equals(Translator, value))
				{
					return;
				}

				SetValue(TranslatorProperty, value);
				OnPropertyChanged("Translator");
			}
		}

		public static readonly BindableProperty StaticDataServiceProperty = BindableProperty.Create(
			"StaticDataService",
			typeof(IStaticDataService),
			typeof(WizardControl),
			default(IStaticDataService),
			BindingMode.OneWay);

		public IStaticDataService StaticDataService
		{
			get { return (IStaticDataService)GetValue(StaticDataServiceProperty); }
			set
			{
				if (Equals(StaticDataService, value))
				{
					return;
				}

				SetValue(StaticDataServiceProperty, value);
				OnPropertyChanged("StaticDataService");
			}
		}

		public static readonly BindableProperty JobDataProperty = BindableProperty.Create(
			"JobData",
			typeof(JobMasterView),
			typeof(WizardControl),
			default(JobMasterView),
			BindingMode.OneWay);

		public JobMasterView JobData
		{
			get { return (JobMasterView)GetValue(JobDataProperty); }
			set
			{
				if (Equals(JobData, value))
				{
					return;
				}

				SetValue(JobDataProperty, value);
				OnPropertyChanged("JobData");
			}
		}

		public static readonly BindableProperty JobStatusTreeProperty = BindableProperty.Create(
			"JobStatusTree",
			typeof(JobStatusTypeTreeView),
			typeof(WizardControl),
			default(JobStatusTypeTreeView),
			BindingMode.OneWay);

		public JobStatusTypeTreeView JobStatusTree
		{
			get { return (JobStatusTypeTreeView)GetValue(JobStatusTreeProperty); }
			set
			{
				if (Equals(JobStatusTree, value))
				{
					return;
				}

				SetValue(JobStatusTreeProperty, value);
				OnPropertyChanged("JobStatusTree");
			}
		}
		#endregion

		private bool _isBusy;

		/// <summary>
		/// A change of busy state re-evaluates the buttons straight away.
		/// </summary>
		public bool IsBusy
		{
			get
			{
				return _isBusy;
			}

			set
			{
				if (_isBusy == value)
				{
					return;
				}

				_isBusy = value;
				OnPropertyChanged("IsBusy");
				UpdateButtons();
			}
		}

		private bool _isModalPage;

		public bool IsModalPage
		{
			get
			{
				return _isModalPage;
			}

			set
			{
				if (_isModalPage == value)
				{
					return;
				}

				_isModalPage = value;
				OnPropertyChanged("IsModalPage");
			}
		}

        /// <summary>
        /// Builds every page once and opens the job, and the order matters. The status picker field
        /// is found while pages are built, and the picker is configured before data loads. Data
        /// loads with IsScaffolding set. Scaffolding is cleared only after the side panel is
        /// prepared, and before the first page is shown.
        /// </summary>
        private async Task SetupPages(JobTypeView jobType)
        {
            if (FieldHelper == null)
            {
                return;
            }

            // Check permissions to enable / disable Delete button
            UpdateCanDeleteJob(JobData.CanDeleteJob, false, false);

            if (jobType?.PageCollections == null)
            {
                // Terminate busy display
                MessagingService.Publish(new ChangeBusyStatusMessage { IsBusy = false });

                return;
            }
            FieldHelper.PageModelCoreMethods = PageModelCoreMethods;
            FieldHelper.WizardPages = _wizardPages;
            BusinessRuleHelper.FieldHelper = FieldHelper;
            BusinessRuleHelper.JobData = JobData;
            BusinessRuleHelper.WizardControl = this;

            foreach (PageCollectionView pageCollection in jobType.PageCollections)
            {
                // Flow pages and popup pages
                foreach (PageView thisPage in pageCollection.Pages)
                {
                    // The super special status picker must be identified
                    StoreStatusPickerControl(thisPage);

                    var wizardPage = new WizardPageControl
                                         {
                                             WizardControl = this,
                                             FieldHelper = FieldHelper,
                                             BusinessRuleHelper = BusinessRuleHelper,
                                             PageModelCoreMethods = PageModelCoreMethods
                                         };

                    await wizardPage
                        .SetPage(
                            thisPage,
                            jobType);

                    // Normally Pages are only visible via business rules, therefore we cannot quickly
                    // count how many flow pages there will be. So we'll assign them to two
                    // different list (flow, popup), and we count those visible pages later
                    // as we move between pages.
                    if (wizardPage.IsPopupPage)
                    {
                        _wizardPages.PopupPageList.Add(
                            wizardPage);
                    }
                    else
                    {
                        _wizardPages.FlowPageList.Add(
                            wizardPage);
                    }
                    
                    // Side panel config
                    if (!string.IsNullOrEmpty(thisPage.IconCode))
                    {
                        var item = new SidePanelItem(wizardPage, thisPage.IconCode, thisPage.IsVisible);
                        _sidePanel.Items.Add(item);
                    }
                }
                
                // Grid pages
                foreach (PageView thisPage in pageCollection.GridPages)
                {
                    var wizardPage = new WizardPageControl
                                         {
                                            IsGridPage = true,
                                            WizardControl = this,
                                            FieldHelper = FieldHelper,
                                            BusinessRuleHelper = BusinessRuleHelper,
                                            PageModelCoreMethods = PageModelCoreMethods
                                        };

                    await wizardPage.SetPage(
                            thisPage,
                            jobType);

                    _wizardPages.GridPageList.Add(
                        wizardPage);
                }
            }

            // The pages above need to be pre-loaded before we can pick 
            // up any specialized status picker details
            SetupStatusPicker();

            // First pass assign business rules
            BusinessRuleHelper.IsScaffolding = true;
            await LoadData();

            // Now we can set up status picker data that may have
            // been assigned from the business rules
            await _wizardPages.StatusPickerControl.UpdateJobStatusTypeId(JobData.JobStatusTypeId);

            // Actual initial business rule firing
            await FireJobOpenedBusinessRules(_wizardPages.FlowPageList);
            // Source-changed rules run after the job-opened rules, flow pages before popup pages,
            // with the status picker last.
            await FireSourceChangedBusinessRules(_wizardPages.FlowPageList);
            await FireSourceChangedBusinessRules(_wizardPages.PopupPageList);
            await _wizardPages.StatusPickerControl.FireBusinessRules(BusinessRuleCategoryType.Event, TriggerEventType.SourceChanged, isDownStreamAllowed: false);	// the status picker needs source change firing explicitly (special case)

            // Update buttons
            UpdateButtons();

            // Side panel must be setup before any show / restore code is fired
            _sidePanel.Prepare();

            // Second pass respect anything that got hidden that should not be shown
            BusinessRuleHelper.IsScaffolding = false;

            // By the way: pages are structured in a linear fashion on the database, however pages
            // can be either visible or not based on business rules. Hence, the database page numbers
            // are sporadic from the user's perspective. We count actual Visible pages during user navigation
            await ChangePage(pageNumber: 1, isJobOpen: true);

            // Terminate busy display
            MessagingService.Publish(new ChangeBusyStatusMessage { IsBusy = false });
        }

		private async Task FireJobOpenedBusinessRules(List<WizardPageControl> pages)
		{
			foreach (var wizardPage in pages)
			{
				// Action turn on/off fields
				await wizardPage.FireBusinessRules(
					BusinessRuleCategoryType.Event,
					TriggerEventType.JobOpened,
					isDownStreamAllowed: true);
			}
		}

		private async Task FireSourceChangedBusinessRules(List<WizardPageControl> pages)
		{
			foreach (var wizardPage in pages)
			{
				await wizardPage.FireBusinessRules(
					BusinessRuleCategoryType.Event,
					TriggerEventType.SourceChanged,
					isDownStreamAllowed: true);
			}
		}

		private async Task FireJobClosedBusinessRules(List<WizardPageControl> pages)
		{
			foreach (var wizardPage in pages)
			{
				// Action turn on/off fields
				await wizardPage.FireBusinessRules(
					BusinessRuleCategoryType.Event,
					TriggerEventType.JobClosed);
			}
		}

		/// <summary>
		/// Loads every flow and popup page from JobData, then drops the binary collections. A
		/// second call would load pages with no binary data.
		/// </summary>
		private async Task LoadData()
        {
            foreach (var wizardPage in _wizardPages.FlowPageList)
            {
                await wizardPage.LoadData(
                    JobData);
            }

            foreach (var wizardPage in _wizardPages.PopupPageList)
            {
                await wizardPage.LoadData(
                    JobData);
            }

            // The binary collections are only needed for initial display.
            // We don't want to keep them around after that (actually wasteful
            // when bulk data is supplied to a picture)
            if (JobData.FieldBinaryData != null)
            {
                JobData.FieldBinaryData.Clear();
                JobData.FieldBinaryData = null;
            }
            if (JobData.GridBinaryData != null)
            {
                JobData.GridBinaryData.Clear();
                JobData.GridBinaryData = null;
            }
        }

        /// <summary>
        /// Must run after every page has been built, since StoreStatusPickerControl fills
        /// _statusPickerPageFieldInfo during that loop.
        /// </summary>
        private void SetupStatusPicker()
        {
            StatusPickerControl.FieldHelper = FieldHelper;
            StatusPickerControl.BusinessRuleHelper = BusinessRuleHelper;
            StatusPickerControl.PageModelCoreMethods = PageModelCoreMethods;
            StatusPickerControl.JobStatusTree = JobStatusTree;
	        StatusPickerControl.Translator = Translator;
			StatusPickerControl.WizardControl = this;

            // Specialized status picker data (if any discovered)
            if (_statusPickerPageFieldInfo != null)
            {
                StatusPickerControl.PageFieldInfo = _statusPickerPageFieldInfo;
                StatusPickerControl.UpdateIsReadOnly(_statusPickerPageFieldInfo.IsReadOnly);
            }

            // Store the status pickers on the wizard pages for access on later page changes
            _wizardPages.StatusPickerControl = StatusPickerControl;
        }

        /// <summary>
        /// Keeps only the first matching field across all pages; later pages that have one are
        /// ignored. Within a page the scan stops at the first match.
        /// </summary>
        private void StoreStatusPickerControl(PageView page)
        {
			foreach (var thisPageField in page.PageFields)
			{
				if (thisPageField.FieldTypeId == (int)ControlType.StatusPicker)
				{
                    if (_statusPickerPageFieldInfo != null)
                    {
                        break;
                    }

					// There should be no more than one of them. This is the special wizard job status control. 
					_statusPickerPageFieldInfo = thisPageField;
					break;
				}
			}
        }

        /// <summary>
        /// Changes the page.
        /// </summary>
        /// <returns>The page.</returns>
        /// <param name="pageNumber">Page number.</param>
        /// <param name="mustValidate">If set to <c>true</c> must validate.</param>
        /// <param name="isJobOpen">If set to <c>true</c> is job open.</param>
        private async Task ChangePage(int pageNumber, bool mustValidate = false, bool isJobOpen = false)
        {
            // Requesting the page already shown does nothing: no page-closed rules, validation or
            // save.
            if (pageNumber == _currentPageNumber)
            {
                return;
            }

            if (_currentPage != null)
            {
                // Business rule: run any [when page close] logic
                //          and: on/off field logic
                //!!! At this point we know we are changing visible pages
                //    On the flip, we need to save any data from the old page
                await _currentPage.FireBusinessRules(
                    BusinessRuleCategoryType.Event,
                    TriggerEventType.PageClosed);
	            // Page-closed rules have already run even when validation keeps the user on this
	            // page.
	            if (!await ValidatePage(_currentPage, mustValidate))
	            {
		            _inValidatePageWithCustomMessageFlag = false;
		            return;
	            }

	            // A page that validates can still be held here. A ValidateErrorMessage received
	            // since the last check sets this flag, so the user stays on the page and nothing
	            // is saved.
	            if (_inValidatePageWithCustomMessageFlag)
	            {
		            _inValidatePageWithCustomMessageFlag = false;
		            return;
	            }

                // Each move saves only the page being left.
                await FieldHelper.SaveJob(
                    JobData,
                    new List<WizardPageControl> {_currentPage});
            }

            // Counter the next visible flow page... we are only counting
            // pages where their IsVisible attribute is true
	        var visiblePageCounter = 0;
            // Maps the one-based visible page number to a FlowPageList entry. If fewer pages are
            // visible than requested, nothing is shown and _currentPageNumber keeps its old value.
            foreach (WizardPageControl thisPage in _wizardPages.FlowPageList)
            {
                if (thisPage.PageIsVisible)
                {
                    visiblePageCounter++;

                    // Is this the one they are looking for?
                    if (visiblePageCounter == pageNumber)
                    {

                        _currentPageNumber = pageNumber;

                        await ShowPage(thisPage, false, "", isJobOpen);
                        break;
                    }
                }
            }
            // Recomputed whether or not a page was found.
            SetIsFirstLastPage();
            UpdateButtons();
        }

        /// <summary>
        /// Called when a message to open a wizard page has been received
        /// </summary>
        /// <param name="message">The message.</param>
        private async Task ChangePage(ShowPageMessage message)
        {
            // Before we do the switch we may have popup pages, so we have to establish if the
            // requested wizard page is a popup page request or not
            var foundPage = false;

            // Scaffolding requests never open popup pages; they fall through to the flow page
            // search.
            if (!message.IsScaffolding)
            {
                foreach (WizardPageControl popupPage in _wizardPages.PopupPageList)
                {
                    if (StringHelper.SameAs(popupPage.Page.Title, message.PageName))
                    {
                        foundPage = true;
                        await ShowPage(popupPage);
                        UpdateButtons();
                        break;
                    }
                }
            }

			if (!foundPage)
			{
				// Here for a normal page - everything to do with business rules has
				// already been done before here (i.e. the new page IsVisible event)
				var targetPageNumber = -1;
				var visiblePageCounter = 0;
				foreach (WizardPageControl wizardPageToMatch in _wizardPages.FlowPageList)
				{
					if (wizardPageToMatch.PageIsVisible)
					{
						visiblePageCounter++;
						// Hidden pages are not counted, so a request naming a hidden page does
						// nothing.
						if (StringHelper.SameAs(wizardPageToMatch.Page.Title, message.PageName))
						{
							targetPageNumber = visiblePageCounter;
							break;
						}
					}
				}

				// This throws the wizard page control to the front of the app
				if (targetPageNumber > -1)
					await ChangePage(targetPageNumber, message.MustValidate, false);
			}
        }

        /// <summary>
        /// Validates the page.
        /// </summary>
        /// <returns>The page.</returns>
        /// <param name="validatePage">The page to validate.</param>
        /// <param name="mustValidate">If set to <c>true</c> must validate.</param>
        /// <param name="showDialog">If set to <c>true</c> show dialog.</param>
        public async Task<bool> ValidatePage(WizardPageControl validatePage, bool mustValidate, bool showDialog = true)
        {
            // Here our page field validation is done, i.e. is some field px not blank
            var pageIsValid = true;
            // Runs to the end even when validatePage is null or mustValidate is false. Both cases
            // report valid and still clear any queued custom errors. The custom-message flag is
            // left for the caller to reset.
            if (validatePage != null)
            {
                if (mustValidate)
                {
                    pageIsValid = await validatePage.Validate();
                    if (!pageIsValid && showDialog)
                    {
                        // Only report it once
                        var translatedMessage = Translator.Translate("InvalidPageMessage");
                        // The generic message appears only when no custom errors are queued.
                        // Example: errors A and B give "A", a newline, then "B". With no errors
                        // the result is the translated InvalidPageMessage alone.
                        var fullMessage = _currentPageErrors.Count > 0 ? "" : translatedMessage;

                        // Fetch any custom error message(s)
                        foreach (var currentPageError in _currentPageErrors)
                        {
                            if (StringHelper.NotEmpty(fullMessage))
                            {
                                fullMessage += "\n";
                            }
                            fullMessage += currentPageError;
                        }

                        // Wrap the display in overrideable translations
                        var translatedTitle = Translator.Translate("InvalidPageTitle");
                        var translatedOk = Translator.Translate("OK");

                        await DialogService.DisplayUntranslatedAlert(
                            translatedTitle,
                            fullMessage,
                            translatedOk);
                    }
                }
            }
            // Reset errors
            _currentPageErrors.Clear();
            return pageIsValid;
        }

        /// <summary>
        /// Show the given wizard page.
        /// </summary>
        /// <returns>The page.</returns>
        /// <param name="page">Page.</param>
        private async Task ShowPage(
            WizardPageControl page,  
            bool isBackwards = false, 
            string pageTitle = "", 
            bool isJobOpen = false,
            bool showCancelButton = false)
        {
            // If this is to show a popup page, ignore it if we have a stashed (open) popup page
            if (page == null || (!isBackwards && page.IsPopupPage && _stashedPopupPage != null))
                return;

            // Flow pages show the side panel
	        var showSidePanel = true;

            // isBackwards keeps an existing stash when a page is re-shown. SwapPopupPage relies on
            // this when it replaces an open popup.
            if (page.IsGridPage)
            {
                showSidePanel = false;

                // Is grid page row navigation set?
                var isEnabled = await FieldHelper.GetSystemSettingBool("GridNavigationEnabled");
                // When GridNavigationEnabled is off the grid page is modal and the prev/next
                // columns collapse, so one row is edited at a time.
                IsModalPage = !isEnabled;
                // Stash away the current flow page
                if (!isBackwards)
                {
                    _stashedGridPage = _currentPage;
                }
            }
            else if (page.IsPopupPage)
            {
                // Move over to matching popup
                showSidePanel = false;
                // Popup pages are always modal.
                IsModalPage = true;
                // Stash away the current flow page
                if (!isBackwards)
                {
                    _stashedPopupPage = _currentPage;
                }
            }
            else
            {
                // Just in case!!! (in case a custom page nav is implemented for back navigation straight to a grid page)
                IsModalPage = false;
            }

            UpdateSaveButton(page.IsGridPage, IsModalPage);
            UpdateCancelButton(page.IsGridPage);
            // Reapplies the stored delete permission. On grid pages the same column also shows
            // when cancelling the edit is allowed.
            UpdateCanDeleteJob(_canDeleteJob, page.IsGridPage, showCancelButton);
            UpdatePrevNextButtons(IsModalPage);

            // The side panel is updated on the main thread, so it may change after the rest of
            // this method has run.
            Device.BeginInvokeOnMainThread(() =>
		    {
                _sidePanel.UpdateVisibility(showSidePanel);
            });

            // CurrentPage on FieldHelper's WizardPages is kept in step with _currentPage;
            // NavigateGridPage reads it back.
            _currentPage = page;
            FieldHelper.WizardPages.CurrentPage = _currentPage;

            // Re-add page to Grid (Put at back so overlays appear on front etc.)
            if (MainPanel.Children?.Count > 0)
                MainPanel.Children?.Clear();

            // Page-opened rules run while MainPanel is empty, before the page is added and
            // refreshed. Focus rules run only after the refresh, with job-opened focus before
            // page-opened focus.
            await _currentPage.FireBusinessRules(BusinessRuleCategoryType.Event, TriggerEventType.PageOpened);
            
            MainPanel.Children?.Add(_currentPage);

            _currentPage.Refresh();
            if (isJobOpen)
				await _currentPage.FireFocusFieldRules(TriggerEventType.JobOpened);
            await _currentPage.FireFocusFieldRules(TriggerEventType.PageOpened);

            // An explicit title wins. Grid pages pass their own title; other pages build the job
            // title.
            PageTitleLabel.Text = StringHelper.NotEmpty(pageTitle) ? pageTitle : await BuildJobTitle();
            
            UpdateButtons();
		}

		/// <summary>
		/// Each command is created on first access and reused afterwards.
		/// </summary>
		public Command ClosePageCommand => _closePageCommand ?? (_closePageCommand = new Command(async () => await ClosePage()));
        public Command DeleteJobCommand => _deleteJobCommand ?? (_deleteJobCommand = new Command(async () => await DeleteJob()));
        public Command PrevPageCommand => _prevPageCommand ?? (_prevPageCommand = new Command(async () => await PrevPage()));
        public Command NextPageCommand => _nextPageCommand ?? (_nextPageCommand = new Command(async () => await NextPage()));

        /// <summary>
        /// On a grid page this button is Cancel, and the row edit is dropped without saving. On
        /// other pages it deletes the whole job after confirmation and then closes it.
        /// </summary>
        private async Task DeleteJob()
        {
            if (_currentPage?.IsGridPage == true)
            {
                var okToCancelGridPage = await DialogService.DisplayAlert("CancelGridEditTitle", "CancelGridEditMessage", "Yes", "No");
                if (okToCancelGridPage)
                {
				    // Effectively backs out any changes by not saving the grid data
                    await CloseGridPage(saveGridData: false);
                }
            }
            else
            {
                // Maintain firm control of job deletion business rules
                var okToDelete = await DialogService.DisplayAlert("DeleteJobTitle", "DeleteJobMessage", "Yes", "No");
                if (okToDelete)
                {
                    await FieldHelper.DeleteJob(JobData.Id);

                    // Close it off
                    TeardownAndCloseJob();
                }
            }
        }

        /// <summary>
        /// First means no visible page comes before the current one, and last means none comes
        /// after it. Example: visible pages 1 to 3 with page 3 current give isFirst false and
        /// isLast true. Before any page is shown (0), with pages visible, isFirst is true and
        /// isLast is false.
        /// </summary>
        private void SetIsFirstLastPage()
        {
            var isFirst = true;
            var isLast = true;

            // We have to account for internal flow pages that are not visible!!!
            // The page number we aim to get to involves counting visible flow pages only
            var visibleFlowPageCounter = 0;
            foreach (WizardPageControl thisPage in _wizardPages.FlowPageList)
            {
                if (thisPage.PageIsVisible)
                {
					visibleFlowPageCounter++;
					if (visibleFlowPageCounter < _currentPageNumber)
                    {
                        isFirst = false;
                    }
					if (visibleFlowPageCounter > _currentPageNumber)
                    {
                        isLast = false;
                    }
                }
            }

            _isFirstPage = isFirst;
            _isLastPage = isLast;
        }

        public void RefreshPageButtons(RefreshPageButtonsMessage message)
        {
            if (message != null)
            {
                SetIsFirstLastPage();
                UpdateButtons();
            }
        }

        /// <summary>
        /// Updates the buttons according to the state of the page.
        /// </summary>
        private void UpdateButtons()
        {
            // These locals hold disabled state: true turns a button off. Busy disables all three
            // buttons. On the first or last flow page, prev or next is off.
            var prevEnabled = _isBusy || _isFirstPage;
            var nextEnabled = _isBusy || _isLastPage;
            var closeEnabled = _isBusy;

            if (_currentPage != null)
            {
                if (_currentPage.IsGridPage)
                {
                    // One or less - no need to scroll
                    prevEnabled = (currentGridRowIndex == 0);
                    // For grid rows, prev is off on the first row, and next is off on the last row
                    // or when there are no rows. Example: 3 rows at index 2 turns next off. The
                    // page's own flags are overwritten with these values.
                    nextEnabled = (currentGridRows == null ||
                                   currentGridRowIndex >= currentGridRows.Count - 1);
                    _currentPage.IsPrevButtonDisabled = prevEnabled;
                    _currentPage.IsNextButtonDisabled = nextEnabled;
                }
                else
                {
                    // These should not be busy, but if they are it's overriding us as well
                    var prevOverride = _currentPage.IsPrevButtonDisabled;
                    var nextOverride = _currentPage.IsNextButtonDisabled;
                    var closeOverride = _currentPage.IsCloseButtonDisabled;

                    // Overrides from UpdatePageButtonMessage are keyed by page title. They go
                    // through GetBit with the page's own flag, and the result is OR-ed onto the
                    // position-based state.
                    if (_wizardPages.FlagOverrides.ContainsKey(_currentPage.Page.Title))
                    {
                        var overrides = _wizardPages.FlagOverrides[_currentPage.Page.Title];
                        prevOverride = overrides.GetBit(PageFlagType.PrevButtonDisabled, prevOverride);
                        nextOverride = overrides.GetBit(PageFlagType.NextButtonDisabled, nextOverride);
                        closeOverride = overrides.GetBit(PageFlagType.CloseButtonDisabled, closeOverride);
                    }

                    // Final overrides
                    prevEnabled |= prevOverride;
                    nextEnabled |= nextOverride;
                    closeEnabled |= closeOverride;
                }
            }

            PrevButton.IsDisabled = prevEnabled;
            NextButton.IsDisabled = nextEnabled;
            ExitButton.IsDisabled = closeEnabled;
        }

        /// <summary>
        /// Creates an override entry per page title on first use and keeps it for the life of the
        /// control. A later message is needed to lift it. Pages that share a title share the entry.
        /// </summary>
        private void UpdateButtons(UpdatePageButtonMessage message)
        {
            foreach (var pageName in message.PageNames)
            {
                // We just need the single latest instance
                PageFlags pageOverrideFlags;
                if (_wizardPages.FlagOverrides.ContainsKey(pageName))
                {
                    pageOverrideFlags = _wizardPages.FlagOverrides[pageName];
                }
                else
                {
                    pageOverrideFlags = new PageFlags();
                    _wizardPages.FlagOverrides.Add(
                        pageName,
                        pageOverrideFlags);
                }

                // Only the bit for the named button changes; any other PageButtonType changes
                // nothing.
                switch (message.PageButtonType)
                {
                    case PageButtonType.Prev:
                        pageOverrideFlags.SetBit(
                            PageFlagType.PrevButtonDisabled,
                            message.IsDisabled);
                        break;

                    case PageButtonType.Next:
                        pageOverrideFlags.SetBit(
                            PageFlagType.NextButtonDisabled,
                            message.IsDisabled);
                        break;

                    case PageButtonType.Close:
                        pageOverrideFlags.SetBit(
                            PageFlagType.CloseButtonDisabled,
                            message.IsDisabled);
                        break;
                }
            }

            UpdateButtons();
        }

        /// <summary>
        /// Changes to the previous page.
        /// </summary>
        private async Task PrevPage()
        {
            // Ignored while busy or before any page is shown. The page flag and its title override
            // are checked again here, not just by the button state.
            if (_currentPage == null || _isBusy)
                return;

            var prevDisabled = _currentPage.IsPrevButtonDisabled;
            if (_wizardPages.FlagOverrides.ContainsKey(_currentPage.Page.Title))
            {
                prevDisabled = _wizardPages.FlagOverrides[_currentPage.Page.Title].GetBit(
                    PageFlagType.PrevButtonDisabled,
                    prevDisabled);
            }
            if (!prevDisabled)
            {
                if (_currentPage.IsGridPage)
                {
                    var newGridRowIndex = currentGridRowIndex - 1;
                    // Clamped to the first row.
                    if (newGridRowIndex < 0)
                        newGridRowIndex = 0;

                    await NavigateGridPage(
                        newGridRowIndex,
                        currentGridColumns);
                }
                else if (!_isFirstPage)
                {
                    var newPageNumber = _currentPageNumber - 1;

                    var mustValidate = true;
                    // Backward moves skip validation only when AllowPrevNavigationOnInvalidPage is
                    // true; forward moves always validate.
                    if (_allowPrevNavigationOnInvalidPage == null)
                    {
                        var allowed = await FieldHelper.GetSystemSettingBool("AllowPrevNavigationOnInvalidPage");
                        _allowPrevNavigationOnInvalidPage = allowed;
                    }
                    if (_allowPrevNavigationOnInvalidPage != null
                        && _allowPrevNavigationOnInvalidPage.Value)
                    {
                        mustValidate = false;
                    }

					await ChangePage(newPageNumber, mustValidate);
				}
			}
		}

		/// <summary>
		/// Changes to the next page.
		/// </summary>
		private async Task NextPage()
        {
            if (_currentPage == null || _isBusy)
                return;

            var nextDisabled = _currentPage.IsNextButtonDisabled;
            if (_wizardPages.FlagOverrides.ContainsKey(_currentPage.Page.Title))
            {
                nextDisabled = _wizardPages.FlagOverrides[_currentPage.Page.Title].GetBit(
                    PageFlagType.NextButtonDisabled,
                    nextDisabled);
            }
            if (!nextDisabled)
            {
                if (_currentPage.IsGridPage)
                {
                    var newGridRowIndex = currentGridRowIndex + 1;
                    // Clamped to the last row.
                    if (newGridRowIndex > currentGridRows.Count - 1)
                        newGridRowIndex = currentGridRows.Count - 1;

                    await NavigateGridPage(
                        newGridRowIndex,
                        currentGridColumns);
                }
                else if (!_isLastPage)
                {
                    var newPageNumber = _currentPageNumber + 1;

                    await ChangePage(newPageNumber, mustValidate: true);
                }
            }
        }

        /// <summary>
        /// Closes the page.
        /// </summary>
        /// <returns>The page.</returns>
        /// <param name="forceClose">If set to <c>true</c> force close.</param>
        public async Task ClosePage(bool forceClose = false)
        {
	        // With no page shown, a CloseJobMessage is published only when the job has no flow
	        // pages at all.
	        if (_currentPage == null)
	        {
		        // Publish a close message (Done after they close a page with X where all pages are invalid)
		        if (_wizardPages.FlowPageList.Count == 0)
		        {
			        CloseJobMessage message = new CloseJobMessage();
			        MessagingService.Publish(message, "WizardControl");
		        }

                return;
            }

            // Custom validation custom on custom close... forceClose remains true from here on out...
            var customValidation = _currentPage.CustomValidation;
            // A page with custom validation always counts as a forced close. From here on,
            // close-disabled flags and the standard page validation are skipped, and the page is
            // told whether its own check ran and passed.
            if (customValidation != null)
            {
                forceClose = true;
                var custom = customValidation.CustomValidationRequirement();
                if (custom.ValidationRequired)
                {
                    var isValid = custom.ValidationOutcome;
                    if (!isValid)
	                {
		                // Uses the page's own warning key when it has one. Answering No leaves the
		                // page open and reports no outcome back to the page.
		                var yesNoMessage = await DialogService.DisplayAlert(
			                "InvalidPageTitle",
			                custom.WarningMessageKey
			                ?? "CloseInvalidPageMessage",
			                "Yes",
			                "No");
						if (!yesNoMessage)
		                {
			                return;
		                }
	                }

                    var customOutcome = new CustomValidationOutcome
                                            {
                                                PerformedValidation = true,
                                                ValidationSucceeded = isValid
                                            };

                    customValidation.CustomValidationOutcome(
                        customOutcome);
                }
                else
                {
                    // No validation was required, so outcome not known or required
                    var customOutcome = new CustomValidationOutcome
                                            {
                                                PerformedValidation = false
                                            };

                    customValidation.CustomValidationOutcome(
                        customOutcome);
                }
            }

            // Interception check - if the current page / overridden has closed disabled for some reason... disallow closing
            if (!forceClose)
            {
                // Close-disabled flags are checked here as well, so a close that does not come
                // through the button still respects them.
                var closingDisabled = _currentPage.IsCloseButtonDisabled;
                if (_wizardPages.FlagOverrides.ContainsKey(_currentPage.Page.Title))
                {
                    // We just need the single latest instance
                    closingDisabled = _wizardPages.FlagOverrides[_currentPage.Page.Title].GetBit(
                        PageFlagType.CloseButtonDisabled,
                        closingDisabled);

                }
                if (closingDisabled)
                    return;
            }

            if (!forceClose)
            {
                // We warn the user at the end if they have an invalid page
                if (_currentPage.IsGridPage || _currentPage.IsPopupPage)
                {
                    if (!await ValidatePage(_currentPage, true))
                        return;
                }
                else if (!await ValidatePage(_currentPage, true, false)
                         || _inValidatePageWithCustomMessageFlag)
                {
                    _inValidatePageWithCustomMessageFlag = false;
                    // Check system setting to allow / don't allow user to close a wizard with an invalid page
                    var isAllowed = await FieldHelper.GetSystemSettingBool("CanCloseJobWithErrors");
                    if (isAllowed)
                    {
                        var yesNoMessage = await DialogService.DisplayAlert("CloseInvalidJob", "CloseInvalidJobMessage", "Yes", "No");
                        if (!yesNoMessage)
                            return;
                    }
                    else
                    {
                        // No close option, just a warning message
                        await DialogService.DisplayAlert("CloseInvalidJob", "CannotCloseInvalidJobMessage", "OK");
                        return;
                    }
                }
            }

            // Cleared so a queued custom error does not block the next page change after this
            // close.
            if (_inValidatePageWithCustomMessageFlag)
            {
                _inValidatePageWithCustomMessageFlag = false;
            }

	        if (_currentPage.IsGridPage)
	        {
		        // Save changes, refresh overlying grid and close
                await CloseGridPage(saveGridData: true);
	        }
	        else if (_currentPage.IsPopupPage)
	        {
				// Business rule: run any [when page close] logic
				await _currentPage.FireBusinessRules(BusinessRuleCategoryType.Event, TriggerEventType.PageClosed);

				// Only the popup page is saved before returning to the page it opened from. The
				// stash is cleared afterwards so another popup can open.
				await FieldHelper.SaveJob(
		            JobData,
		            new List<WizardPageControl> { _currentPage });

		        await ShowPage(_stashedPopupPage, true);
                _stashedPopupPage = null;

                UpdateButtons();
                _sidePanel.UpdateVisibility(true);
            }
	        else
	        {
                // Business rule: run any [close job] logic
                await FireJobClosedBusinessRules(_wizardPages.FlowPageList);

				// Third: Save the job
                //          NOTE: Must be regardless of wait spinner (because of the message stuff below)
                JobData.JobStatusTypeId = StatusPickerControl.JobStatusTypeId;
                JobData.JobStatusDescription = StatusPickerControl.DisplayText;
		        // Every flow page is saved here, not just the current one; popup pages are not in
		        // this list.
		        await FieldHelper.SaveJob(
			        JobData,
			        _wizardPages.FlowPageList);

		        // Close it off
		        TeardownAndCloseJob();
	        }
        }

        /// <summary>
        /// With saveGridData true, page-closed rules run and the row is pushed back into the parent
        /// grid. With false both are skipped; a row added for this edit (_newRowNumber above -1) is
        /// deleted from the parent; otherwise an edited existing row keeps its old values and the
        /// parent grid is refreshed, showing rows kept by an earlier row move.
        /// </summary>
        private async Task CloseGridPage(bool saveGridData)
        {
	        if (saveGridData)
	        {
				// Business rule: run any [when page close] logic
				await _currentPage.FireBusinessRules(BusinessRuleCategoryType.Event, TriggerEventType.PageClosed);

                // Recapture grid fields from this row to update parent row
                _currentPage.RefreshGridData();
                await _stashedGridPage.RefreshGrid(_currentPage.GridPageFieldId);
	        }
            else if (_newRowNumber > -1)
            {
                await _stashedGridPage.DeleteGridRow(_currentPage.GridPageFieldId, _newRowNumber);
            }
            else
            {
                await _stashedGridPage.RefreshGrid(_currentPage.GridPageFieldId);
            }

            // The parent page is shown before scrolling to the originating field, and the stash is
            // cleared only afterwards.
            await ShowPage(_stashedGridPage, true);
            if (_gridPageFieldId != 0)
            {
                await _stashedGridPage.ScrollToField(_gridPageFieldId);
                _gridPageFieldId = 0;
            }

            _stashedGridPage = null;
            UpdateButtons();
        }

        /// <summary>
        /// Completes the page and closes.
        /// </summary>
        /// <returns>The and close job.</returns>
        private void TeardownAndCloseJob()
        {
            // Add this to teardown logic to address a potential memory leak
            MessagingService.Unsubscribe<RefreshPageButtonsMessage>(this);
            MessagingService.Unsubscribe<ShowPageMessage>(this);
            MessagingService.Unsubscribe<ShowMessagePopup>(this);
            MessagingService.Unsubscribe<ValidateCurrentPageMessage>(this);
            MessagingService.Unsubscribe<ValidateErrorMessage>(this);
            MessagingService.Unsubscribe<ShowHideSidePanelMessage>(this);
            MessagingService.Unsubscribe<ShowHideSidePanelItemMessage>(this);
            MessagingService.Unsubscribe<AddSidePanelItemMessage>(this);
            MessagingService.Unsubscribe<RemoveSidePanelItemMessage>(this);
            MessagingService.Unsubscribe<UpdatePageButtonMessage>(this);
            MessagingService.Unsubscribe<ShowErrorMessage>(this);
            MessagingService.Unsubscribe<RefreshPageTitleMessage>(this);
            // Pages are torn down only after every subscription is removed. CloseJobMessage is
            // published last with the "WizardControl" key, as ClosePage also does.
            FieldHelper.TeardownPages(_wizardPages);

            var message = new CloseJobMessage();
			MessagingService.Publish(
				message,
				"WizardControl");
        }

        public DateTimeType GetGridDateTimeTypeByPageFieldId(int gridPageId, int pageFieldId)
        {
            // DateTime is returned when JobTypeConfig is unset or the grid page or field is not
            // found.
            DateTimeType dateTimeType = DateTimeType.DateTime;

            // Lookup the wizard page
            var pageFound = false;
            if (JobTypeConfig != null)
            {
                foreach (PageCollectionView pageCollection in JobTypeConfig.PageCollections)
                {
                    foreach (PageView page in pageCollection.GridPages)
                    {
                        if (page.PageId == gridPageId)
                        {
                            foreach (PageFieldView pageFieldView in page.PageFields)
                            {
                                if (pageFieldView.PageFieldId == pageFieldId)
                                {
                                    pageFound = true;
                                    var dateTimeTypeDescription = FieldHelper.GetPageFieldParameter(pageFieldView, PageFieldParameterType.DateTimeType);
                                    dateTimeType = DateTimeTypeHelper.GetDateTimeType(dateTimeTypeDescription);
                                    break;
                                }
                            }
                        }
                        if (pageFound) break;
                    }
                    if (pageFound) break;
                }
            }

            // Always something - give them a DateTime by default (which useful to them as its an underlying solid type)
            return dateTimeType;
        }

		/// <summary>
		/// In-wizard handy page swap to grid child page
		/// </summary>
		/// <returns>The grid page.</returns>
		/// <param name="gridPageId">Grid page identifier.</param>
		/// <param name="gridPageFieldId">Grid page field identifier. Can be 0 meaning the row edit has been opened by the form footer Add/Edit button, rather than by an event fired from the grid.</param>
		/// <param name="row">Row.</param>
		/// <param name="gridColumns">Grid columns.</param>
		/// <param name="pageTitle">Page title.</param>
		/// <param name="gridRows">Grid rows.</param>
		/// <param name="newRowNumber">Row number of a newly added row, or -1 when editing an existing row.</param>
		/// <param name="isNewRow">If set to <c>true</c> is new row.</param>
		public async Task ShowGridPage(int gridPageId, int gridPageFieldId, GridRowInfo row, List<GridColumnView> gridColumns, string pageTitle, IList<GridRowInfo> gridRows = null, int newRowNumber = -1, bool showCancelButton = false, bool isNewRow = false)
        {
            // Lookup the wizard page
            foreach (WizardPageControl gridPage in _wizardPages.GridPageList)
            {
                // Only the first grid page with this id is used; an unknown id does nothing.
                if (gridPage.Page.PageId == gridPageId)
                {
                    // First set and load values
                    gridPage.ResetControlBehaviour();
                    FieldHelper.WizardPages.CurrentPage = gridPage;
                    gridPage.GridPageFieldId = gridPageFieldId;

                    _newRowNumber = newRowNumber;
                    // Without a row list the edited row becomes the only row, so prev and next are
                    // both disabled on the grid page.
                    currentGridRows = gridRows ?? new List<GridRowInfo> { row };

                    currentGridColumns = gridColumns;
                    currentGridRowIndex = currentGridRows.IndexOf(row);

                    await gridPage.SetGridData(row, gridColumns);
                    // Defaults for a new row are applied before the source-changed rules fire.
                    if (isNewRow)
                        await gridPage.SetDefaultValues();
                    await gridPage.FireBusinessRules(BusinessRuleCategoryType.Event,	TriggerEventType.SourceChanged,	isDownStreamAllowed: true);
                    // Remembered so CloseGridPage can scroll the parent back to this field. A
                    // value of 0 means the footer button opened the edit, and nothing scrolls.
                    _gridPageFieldId = gridPageFieldId;

                    // Show this page now
                    await ShowPage(
                        page: gridPage,
                        pageTitle: pageTitle,
                        showCancelButton: showCancelButton);
                    break;
                }
            }
        }

        /// <summary>
        /// In grid page navigation (switch to another row)
        /// </summary>
        /// <returns>The grid page.</returns>
        /// <param name="newGridRowIndex">Index of the row to switch to.</param>
        /// <param name="gridColumns">Grid columns.</param>
        private async Task NavigateGridPage(int newGridRowIndex, List<GridColumnView> gridColumns)
		{
			// A change of row - hide the current page
			if (_currentPage != null)
			{
				// Business rule: run any [when page close] logic
				await _currentPage.FireBusinessRules(BusinessRuleCategoryType.Event, TriggerEventType.PageClosed);

				// Row moves always validate. A failure, or a queued custom error, keeps the
				// current row and its values.
				if (!await ValidatePage(_currentPage, true))
					return;

				if (_inValidatePageWithCustomMessageFlag)
				{
					_inValidatePageWithCustomMessageFlag = false;
					return;
				}

				// First save away the current page data
				_currentPage.RefreshGridData();

				// Determine the requested row and page
				var currentGridRow = currentGridRows[newGridRowIndex];
				// The page is read back from FieldHelper's WizardPages, which ShowGridPage and
				// ShowPage set to the grid page being edited.
				var currentWizardPage = FieldHelper.WizardPages.CurrentPage;

				// First set and load values
				currentWizardPage.ResetControlBehaviour();
				await currentWizardPage.SetGridData(currentGridRow, gridColumns);

                // Page-opened rules here do not cascade downstream, while the source-changed rules
                // that follow do.
                await _currentPage.FireBusinessRules(BusinessRuleCategoryType.Event, TriggerEventType.PageOpened, isDownStreamAllowed: false);
                await currentWizardPage.FireBusinessRules(BusinessRuleCategoryType.Event, TriggerEventType.SourceChanged, isDownStreamAllowed: true);

                currentGridRowIndex = newGridRowIndex;
				// After a row move no row counts as newly added, so a later cancel deletes
				// nothing.
				_newRowNumber = -1;
				UpdateButtons();
			}
		}

        /// <summary>
        /// Get the corresponding PageFieldId for the given wizard pages and field names
        /// </summary>
        /// <param name="gridPageId">Grid page identifier.</param>
        /// <param name="fieldName">Field name.</param>
        public int GetGridPageFieldIdByFieldName(int gridPageId, string fieldName)
        {
            // Returns 0 when no field matches; the first match by StringHelper.SameAs wins.
            int pageFieldId = 0;

            // Lookup the wizard page
            var pageFound = false;
            if (JobTypeConfig != null)
            {
                foreach (PageCollectionView pageCollection in JobTypeConfig.PageCollections)
                {
                    foreach (PageView page in pageCollection.GridPages)
                    {
                        if (page.PageId == gridPageId)
                        {
                            foreach (PageFieldView pageFieldView in page.PageFields)
                            {
                                if (StringHelper.SameAs(pageFieldView.FieldName, fieldName))
                                {
                                    pageFound = true;
                                    pageFieldId = pageFieldView.PageFieldId;
                                    break;
                                }
                            }
                        }
                        if (pageFound) break;
                    }
                    if (pageFound) break;
                }
            }

            return pageFieldId;
        }

        private async Task ShowHideSidePanel(ShowHideSidePanelMessage message)
        {
            if (message.IsVisible)
            {
                await ShowSidePanel();
            }
            else
            {
                await HideSidePanel();
            }
        }

        public async Task ShowSidePanel()
        {
	        await _sidePanel.ShowPanel(true);
        }

        public async Task HideSidePanel()
        {
	        await _sidePanel.HidePanel(true);
        }

        public async Task SaveJobStatusHistory(int jobStatusTypeId)
        {
            await FieldHelper.SaveJobStatusHistory(
                JobData.Id,
                JobData.JobMasterId,
                jobStatusTypeId);
        }

        public void ShowSidePanelItem(SidePanelItem item)
        {
	        _sidePanel.ShowPanelItem(item);
        }

        public void HideSidePanelItem(SidePanelItem item)
        {
			_sidePanel.HidePanelItem(item);
        }

        /// <summary>
        /// An explicit Item wins. Otherwise the first panel item whose page matches PageId (when
        /// given) and PageName (when given) is changed. With neither given, the first item that has
        /// a page is affected.
        /// </summary>
        private void ShowHideSidePanelItem(ShowHideSidePanelItemMessage message)
        {
            if (message.Item != null)
            {
                if (message.IsVisible)
                {
                    ShowSidePanelItem(message.Item);
                }
                else
                {
                    HideSidePanelItem(message.Item);
                }
            }
            else
            {
                foreach (SidePanelItem item in _sidePanel.Items)
                {
                    if (item.Page != null)
                    {
                        var pageView = item.Page.Page;
                        if (message.PageId != null && pageView.PageId != message.PageId.GetValueOrDefault())
                            continue;

                        if (message.PageName == null || StringHelper.SameAs(message.PageName, pageView.Title))
                        {
                            if (message.IsVisible)
                            {
                                ShowSidePanelItem(item);
                            }
                            else
                            {
                                HideSidePanelItem(item);
                            }

                            break;
                        }
                    }
                }
            }
        }

        private void AddSidePanelItem(AddSidePanelItemMessage message)
        {
	        _sidePanel.AddPanelItem(message.Item);
        }

        private void RemoveSidePanelItem(RemoveSidePanelItemMessage message)
        {
            _sidePanel.RemovePanelItem(message.Item);
        }

        public async Task SwapPopupPage(WizardPageControl originalPageControl, WizardPageControl replacementPageControl)
        {
            // The standard path is to use the title for a locater, and since we cannot 
            // establish if we are on the very first or last page we should also
            // check our popup page list for a match
            replacementPageControl.Page.Title = originalPageControl.Page.Title;
            // Every occurrence of the original control is replaced. The copied title lets lookups
            // by page name reach the replacement.
            for (int pageIndex = 0; pageIndex < _wizardPages.PopupPageList.Count; pageIndex++)
            {
                if (_wizardPages.PopupPageList[pageIndex] == originalPageControl)
                {
                    _wizardPages.PopupPageList[pageIndex] = replacementPageControl;
                }
            }

            // isBackwards keeps the existing popup stash and gets past the guard that blocks a
            // second popup.
            await ShowPage(
                page: replacementPageControl,
                isBackwards: true);

            SetIsFirstLastPage();
            UpdateButtons();
        }

        private void UpdateSaveButton(bool isGridPage, bool isModalPage)
        {
            // Grid and modal pages save and return; flow pages save and close the job.
            if (isGridPage || isModalPage)
            {
                // Update save button text and icon
                ExitButton.IconText = "\uDB80\uDD2C";
                ExitButton.LabelText = Translator.Translate("Save");
            }
            else
            {
                // Update close wizard button text and icon
                ExitButton.IconText = "\uDB80\uDE06";
                ExitButton.LabelText = Translator.Translate("SaveAndClose");
            }
        }

        private void UpdateCancelButton(bool isGridPage)
        {
            if (isGridPage)
            {
                // Update cancel button text and icon
                DeleteButton.IconText = "\uDB80\uDD56";
                DeleteButton.LabelText = Translator.Translate("Cancel");
            }
            else
            {
                // Update delete button text and icon
                DeleteButton.IconText = "\uDB80\uDDB4";
                DeleteButton.LabelText = Translator.Translate("DeleteJobTitle");
            }
        }

        private void UpdatePrevNextButtons(bool isModalPage)
        {
            // Columns 2 and 3 collapse to zero width on modal pages and share the remaining space
            // otherwise.
            BottomButtons.ColumnDefinitions[2].Width = !isModalPage ? new GridLength(1, GridUnitType.Star) : new GridLength(0, GridUnitType.Absolute);
            BottomButtons.ColumnDefinitions[3].Width = !isModalPage ? new GridLength(1, GridUnitType.Star) : new GridLength(0, GridUnitType.Absolute);
        }

        /// <summary>
        /// The permission is stored first, so ShowPage can reapply it when the user returns to a
        /// flow page.
        /// </summary>
        private void UpdateCanDeleteJob(bool canDeleteJob, bool isGridPage = false, bool canCancelEdit = false)
        {
            // Store for when we return to the flow page
            _canDeleteJob = canDeleteJob;

            // We'll support a cancel row edit on the grid, which as the same
            // occupies the delete bottom button.
            var showDeleteOrCancelButton = (canDeleteJob || (isGridPage && canCancelEdit));

            // Hide the delete button if the the user does not have permission
            BottomButtons.ColumnDefinitions[1].Width = showDeleteOrCancelButton ? new GridLength(1, GridUnitType.Star) : new GridLength(0, GridUnitType.Absolute);
        }

        private async Task ShowErrorMessage(ShowErrorMessage message)
        {
			await DialogService.DisplayAlert(
				message.Title,
				message.Message,
				"OK");
        }

        private async Task RefreshPageTitle()
        {
            // Grid and popup pages keep the title passed when they were shown.
            if (_currentPage != null && !_currentPage.IsGridPage && !_currentPage.IsPopupPage)
                PageTitleLabel.Text = await BuildJobTitle();
        }

        public async Task<string> BuildJobTitle()
        {
            string pageTitle = string.Empty;

            if (_currentPage != null && !_currentPage.IsGridPage && !_currentPage.IsPopupPage)
            {
                pageTitle = _currentPage.Page.Title;

                // Job title setting (obey a stored system setting)
                if (Device.Idiom == TargetIdiom.Desktop || Device.Idiom == TargetIdiom.Tablet)
                {
                    if (JobData != null)
                    {
						// JobNumber shows if it has a value
						if (await FieldHelper.GetSystemSettingBool("ShowJobNumberInPageTitle"))
						{
							string jobNumber = string.Empty;
							// ExternalTaskId is used in preference to JobNumber.
							if (StringHelper.NotEmpty(JobData.ExternalTaskId))
							{
								jobNumber = JobData.ExternalTaskId;
							}
							else if (StringHelper.NotEmpty(JobData.JobNumber))
							{
								jobNumber = JobData.JobNumber;
							}
							if (StringHelper.NotEmpty(jobNumber))
							{
								if (StringHelper.NotEmpty(pageTitle))
								{
									pageTitle += " - ";
								}

								pageTitle += jobNumber;
							}
						}

                        // JobAddress shows if it has a value
                        if (await FieldHelper.GetSystemSettingBool("ShowJobAddressInPageTitle") && StringHelper.NotEmpty(JobData.JobAddress))
                        {
                            if (StringHelper.NotEmpty(pageTitle))
                            {
                                pageTitle += " - ";
                            }

                            pageTitle += JobData.JobAddress;
                        }

						// JobDescription shows if it has a value
						if (await FieldHelper.GetSystemSettingBool("ShowJobDescriptionInPageTitle") && StringHelper.NotEmpty(JobData.JobDescription))
						{
							if (StringHelper.NotEmpty(pageTitle))
							{
								pageTitle += " - ";
							}

							pageTitle += JobData.JobDescription;
						}
                    }
                }
            }
            return pageTitle;
        }

		public string GetJobAddress()
		{
            string jobAddress = string.Empty;

		    if (JobData != null)
		    {
                jobAddress = JobData.JobAddress;
		    }

            return jobAddress;
		}
	}
}
