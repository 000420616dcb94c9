/*
 * Serves the job wizard as a shared helper. It builds field controls from page-field definitions,
 * finds controls across the wizard's page lists, expands bracketed macros in field text, and moves
 * values between controls and a job record. Reads and writes on JobMasterView work by reflection,
 * matching property names either to a field name or to keys in pipe-separated "Key=Value" text, so
 * GetSystemField, SetSystemField, HasSubField and GetSubField all share that text format.
 * WizardPages must be assigned before any control lookup, any macro that reads a control, or any
 * page-visibility change is used. Saving gathers page data into the job, serializes it, persists
 * it and then marks the job dirty, while status, lookup and setting queries are passed on to the
 * data services.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using DalvaNex.Client.Models;
using DalvaNex.Client.PageModels;
using FreshMvvm;
using Xamarin.Essentials;
using Xamarin.Forms;

#endregion

namespace DalvaNex.Client.Services
{
	/// <summary>
	/// Holds no state of its own beyond the two public properties; every persistent read or write
	/// goes through the injected services.
	/// </summary>
	public class FieldHelperService : IFieldHelperService
	{
        #region Private Members

	    /// <summary>
	    /// The injected services are kept for the helper's lifetime; all data access, messaging,
	    /// translation and settings reads go through them.
	    /// </summary>
	    private readonly IDateHelperService _dateHelperService;
        private readonly ILogService _logService;
	    private readonly ITranslator _translator;
        private readonly IStaticDataService _staticDataService;
        private readonly IMessagingService _messagingService;
        private readonly ISettingsService _settingsService;
	    private readonly IGisDataService _gisDataService;
	    private readonly ILocationService _locationService;
        private readonly IJobDataService _jobDataService;

        #endregion

	    #region Constructor

        public FieldHelperService(IDateHelperService dateHelperService, ILogService logService, ITranslator translator, IStaticDataService staticDataService, 
            IMessagingService messagingService, ISettingsService settingsService, IGisDataService gisDataService, ILocationService locationService,
            IJobDataService jobDataService)
	    {
            _dateHelperService = dateHelperService;
            _logService = logService;
	        _translator = translator;
	        _staticDataService = staticDataService;
	        _messagingService = messagingService;
            _settingsService = settingsService;
	        _gisDataService = gisDataService;
	        _locationService = locationService;
	        _jobDataService = jobDataService;
        }

        #endregion Constructor

        #region Public Members

	    /// <summary>
	    /// The wizard's page collections, searched by GetControlByFieldName,
	    /// GetControlByPageFieldId, ScrollAndFocusControl and ChangePageVisibility; those read it
	    /// without a null check, so it must be set first.
	    /// </summary>
	    public WizardPages WizardPages { get; set; }

	    /// <summary>
	    /// Navigation used only by ShowBrowserPopup to push the in-app browser page; while it is
	    /// null, the in-app browser path does nothing.
	    /// </summary>
	    public IPageModelCoreMethods PageModelCoreMethods { get; set; }

        /// <summary>
        /// Copies the status id, description and colour onto every child of the parent job and
        /// saves each one. Returns false for a zero parent id, a null status or a parent with no
        /// children; otherwise the result is that of the last child's save.
        /// </summary>
        public async Task<bool> SetChildJobStatus(int parentJobMasterId, JobStatusTypeView status)
	    {
	        var retval = false;
	        if (parentJobMasterId == 0 || status == null)
	        {
	            return retval;
	        }

	        var childJobMasters = await _jobDataService.GetChildJobs(parentJobMasterId);
	        foreach (var jobMasterView in childJobMasters)
	        {
	            jobMasterView.JobStatusTypeId = status.JobStatusTypeId;
	            jobMasterView.JobStatusDescription = status.Description;
                jobMasterView.JobStatusColourHex = status.ColorHex;

	            retval = await _jobDataService.SaveInternalJob(jobMasterView);
	        }

	        return retval;
	    }

        /// <summary>
        /// Same status copy for a single job; returns false when the status is null, the job is not
        /// found or the save reports false.
        /// </summary>
        public async Task<bool> SetJobStatus(int jobMasterId, JobStatusTypeView status)
        {
            var retval = false;
            if (status == null)
            {
                return retval;
            }

            var jobMaster = await _jobDataService.GetJobByJobMasterId(jobMasterId);
            if (jobMaster != null)
            {
                jobMaster.JobStatusTypeId = status.JobStatusTypeId;
                jobMaster.JobStatusDescription = status.Description;
                jobMaster.JobStatusColourHex = status.ColorHex;
                retval = await _jobDataService.SaveInternalJob(jobMaster);
            }

            return retval;
        }

        /// <summary>
        /// Returns true when the list is null or empty. Otherwise it returns false when any other
        /// job uses one of the status codes' type ids.
        /// </summary>
        public async Task<bool> ValidateJobStatus(int jobId, List<string> invalidStatuses)
        {
            var retval = true;
            if (invalidStatuses?.Count > 0)
            {
                // Codes are first mapped to status type ids, returned as strings, because the job
                // store compares by id rather than by code.
                var statusTypeIdsAsStrings = await _staticDataService.GetJobStatusTypeIdsForJobStatusCodes(invalidStatuses);
                // The store answers whether the statuses are in use, so the answer is negated: an
                // invalid status found in use makes validation fail.
                retval = !await _jobDataService.GetAreStatusesUsedByAnyJobs(jobId, statusTypeIdsAsStrings);
            }

            return retval;
        }

        /// <summary>
        /// Loads the parent job and then its status type, and checks whether that status code is in
        /// validStatuses. Membership uses List.Contains, so the code must match an entry exactly.
        /// </summary>
        public async Task<bool> ValidateParentJobStatus(int parentJobMasterId, List<string> validStatuses)
	    {
	        var retval = false;

	        var parentJobMaster = await _jobDataService.GetJobByJobMasterId(parentJobMasterId);
	        var jobStatusType = await _staticDataService.GetJobStatusTypeById(parentJobMaster.JobStatusTypeId);
	        if (validStatuses.Contains(jobStatusType.JobStatusCode))
	        {
	            retval = true;
	        }

	        return retval;
	    }

	    /// <summary>
	    /// Maps the allowed codes to type ids and asks the job store whether all children of the
	    /// parent use one of them.
	    /// </summary>
	    public async Task<bool> ValidateChildJobStatus(int parentJobMasterId, List<string> validChildStatuses)
        {
	        var statusTypeIdsAsStrings = await _staticDataService.GetJobStatusTypeIdsForJobStatusCodes(validChildStatuses);
	        return await _jobDataService.GetAreStatusesUsedByAllChildJobs(parentJobMasterId, statusTypeIdsAsStrings);
        }

        /// <summary>
		/// Creates the new job and saves its field and grid binary data onto it
		/// </summary>
		/// <returns><c>true</c>, if new job was created, <c>false</c> otherwise.</returns>
		/// <param name="job">Job.</param>
		public async Task<bool> CreateJob(JobTypeView jobType, JobStatusTypeView jobStatusType, JobMasterView job, int? crewId, 
            string crewName)
        {
            // The binary lists are captured first because job is reassigned below to the view
            // returned by the data service.
            var fieldBinaryData = job.FieldBinaryData;
            var gridBinaryData = job.GridBinaryData;

            var jobMaster = new JobMaster(job);

            // Missing coordinates are passed to the data service as 0.
            job = await _jobDataService.CreateJob(jobType.JobTypeId, 
                jobType.IconCode, jobStatusType, crewId, crewName, 
                jobMaster, jobMaster.Latitude ?? 0, jobMaster.Longitude ?? 0, jobMaster.JobAddress);

            // When creation fails, no binary data is saved and nothing is marked dirty.
            if (job == null)
                return false;

            // Each field binary row is pointed at the new job id and saved one at a time through
            // SaveFieldBinaryData, whereas grid rows are all re-pointed first and then saved in
            // one call.
            foreach (var fbd in fieldBinaryData)
            {
                fbd.JobId = job.Id;
                await SaveFieldBinaryData(fbd);
            }

            foreach (var gbd in gridBinaryData)
            {
                gbd.JobId = job.Id;
            }
            await _jobDataService.SaveInternalGridBinaryData(gridBinaryData);

            // Marked dirty last, after all related data has been written.
            await _jobDataService.MakeJobDirty(job.Id);

            return true;
        }

        /// <summary>
        /// Returns the value of the first parameter whose TypeId equals the enum value, or
        /// defaultValue when the field, its parameter list or a match is missing.
        /// </summary>
        public string GetPageFieldParameter(PageFieldView pageFieldInfo, PageFieldParameterType parameterType, string defaultValue = "")
        {
            var retval = defaultValue;

            if (pageFieldInfo?.Parameters != null)
            {
                foreach (var parameter in pageFieldInfo.Parameters)
                {
                    if (parameter.TypeId == (int)parameterType)
                    {
                        retval = parameter.Value;
                        break;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Reads job values by reflection, scanning every property. If a property's name equals
        /// fieldName, retval becomes that property's value. If its name is a key in fieldValue's
        /// "Key=Value|Key=Value" text, that key's value is replaced and the whole text is rebuilt.
        /// The result comes from the last matching property; fieldValue is returned unchanged when
        /// nothing matches or every matched value is null. fieldValue must not be null, since
        /// HasSubField splits it for each property not matched by name.
        /// </summary>
        public string GetSystemField(string fieldName, string fieldValue, JobMasterView jobMaster)
        {
            var retval = fieldValue;

            // Non-public and static properties are included, so a field name can match members
            // outside the view's public surface.
            var properties = jobMaster.GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static);
            foreach (var property in properties)
            {
                var gotMatch = false;
                var fieldContainsKeyValuePair = false;

                if (StringHelper.SameAs(property.Name, fieldName))
                {
                    gotMatch = true;
                }
                else if (HasSubField(property.Name, fieldValue))
                {
                    gotMatch = true;
                    fieldContainsKeyValuePair = true;
                }

                if (gotMatch)
                {
                    try
                    {
                        var propertyValue = property.GetValue(jobMaster);
                        if (propertyValue != null)
                        {
                            // Invariant culture keeps numbers in a fixed form, e.g. 1.5 stays
                            // "1.5" rather than "1,5", which SetSystemField's invariant double
                            // parse reads back.
                            retval = Convert.ToString(propertyValue, CultureInfo.InvariantCulture);

                            // Nullable dates are always formatted by the date helper service;
                            // non-nullable dates are formatted only when above DateTime.MinValue,
                            // so an unset date keeps its invariant string form.
                            if (property.PropertyType == typeof(DateTime?))
                            {
                                var dateValue = property.GetValue(jobMaster) as DateTime?;
                                retval = _dateHelperService.DateTimeToString(dateValue);
                            }
                            if (property.PropertyType == typeof(DateTime))
                            {
                                var dateValue = property.GetValue(jobMaster) as DateTime?;
                                if (dateValue.HasValue && dateValue.Value > DateTime.MinValue)
                                {
                                    retval = _dateHelperService.DateTimeToString((DateTime)propertyValue);
                                }
                            }

                            // Example: fieldValue "Description=TEST|Name=Bob" with a job
                            // Description of "Pipe" gives "Description=Pipe|Name=Bob". Only the
                            // first pair with that key is rewritten, and segments that are not
                            // key=value pairs are kept as they were.
                            if (fieldContainsKeyValuePair)
                            {
                                //MoveInstallDueDate|Description=TEST
                                var fieldValueParameters = new List<string>(fieldValue.Split('|'));
                                for (var i = 0; i < fieldValueParameters.Count; i++)
                                {
                                    var keyValuePair = new List<string>(fieldValueParameters[i].Split('='));
                                    if (keyValuePair.Count == 2 && StringHelper.SameAs(keyValuePair[0], property.Name))
                                    {
                                        fieldValueParameters[i] = keyValuePair[0] + "=" + retval;
                                        break;
                                    }
                                }

                                // The segments are joined back with '|' in their original order,
                                // so the text keeps its shape apart from the replaced value.
                                retval = "";
                                for (var i = 0; i < fieldValueParameters.Count; i++)
                                {
                                    if (i > 0)
                                    {
                                        retval += "|";
                                    }
                                    retval += fieldValueParameters[i];
                                }

                                // fieldValue is updated so that later properties matching other
                                // keys build on the text already filled in; for example, a later
                                // Name property holding "Smith" turns the example above into
                                // "Description=Pipe|Name=Smith".
                                fieldValue = retval;
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        _logService.LogError("Could not get value for field {0} from JobMaster", property.Name);
                        _logService.LogException(x, "GetSystemField", @"C:\Repos\V7\DalvaNex.Client\DalvaNex.Client\DalvaNex.Client\Services\FieldHelperService.cs", 291);
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// True when any '|'-separated segment of text is a key=value pair whose key matches
        /// fieldName under StringHelper.SameAs. A segment must split into exactly two parts on '=',
        /// so "Url=a=b" never matches. text must not be null.
        /// </summary>
        public bool HasSubField(string fieldName, string text)
        {
            var retval = false;

            //Format = Description=Text|Name=Text

            var parent = new List<string>(text.Split('|'));
            foreach (var child in parent)
            {
                var keyValuePair = new List<string>(child.Split('='));
                if (keyValuePair.Count == 2 && StringHelper.SameAs(keyValuePair[0], fieldName))
                {
                    retval = true;
                    break;
                }
            }

            return retval;
        }

        /// <summary>
        /// Returns the value part of the first matching pair, or empty text when text is empty or
        /// no pair matches. Example: "Latitude=1.5|Longitude=2.5" with fieldName "Longitude" gives
        /// "2.5".
        /// </summary>
        public string GetSubField(string fieldName, string text)
        {
            var retval = String.Empty;

            if (StringHelper.NotEmpty(text))
            {
                //Format = Description=Text|Name=Text

                var parent = new List<string>(text.Split('|'));
                foreach (var child in parent)
                {
                    var keyValuePair = new List<string>(child.Split('='));
                    if (keyValuePair.Count == 2 && StringHelper.SameAs(keyValuePair[0], fieldName))
                    {
                        retval = keyValuePair[1];
                        break;
                    }
                }
            }
           
            return retval;
        }

        /// <summary>
        /// Creates the control class for the field's FieldTypeId; an id not listed here returns
        /// null with no wiring. Signature and Drawing share one control type, and TreeView and Map
        /// are told whether they are the only control on the page.
        /// </summary>
        public async Task<BaseControl> BuildControl(PageFieldView pageField, JobTypeView jobType, IBusinessRuleHelperService businessRuleHelper, IPageModelCoreMethods pageModelCoreMethods, IWizardControl wizardControl)
        {
            BaseControl baseControl = null;
            var controlType = (ControlType)pageField.FieldTypeId;

            switch (controlType)
            {
                case ControlType.Textbox:
                    baseControl = new TextboxControl();
                    break;
                case ControlType.ListPicker:
                    baseControl = new ListPickerControl();
                    break;
                case ControlType.DateTime:
                    baseControl = new DateTimeControl();
                    break;
                case ControlType.Numeric:
                    baseControl = new NumericControl();
                    break;
                case ControlType.Button:
                    baseControl = new ButtonControl();
                    break;
                case ControlType.GPS:
                    baseControl = new GpsControl();
                    break;
                case ControlType.Checkbox:
                    baseControl = new CheckboxControl();
                    break;
                case ControlType.Signature:
                case ControlType.Drawing:
                    baseControl = new SignatureControl();
                    break;
                case ControlType.Picture:
                    baseControl = new PictureControl();
                    break;
                case ControlType.TreeView:
                    baseControl = new TreeViewControl(pageField.IsSingleControlOnPage);
                    break;
                case ControlType.Scanner:
                    baseControl = new ScannerControl();
                    break;
                case ControlType.Instruction:
                    baseControl = new InstructionControl();
                    break;
                case ControlType.ListSelector:
                    baseControl = new ListSelectorControl();
                    break;
                case ControlType.Grid:
                    baseControl = new GridControl();
                    break;
                case ControlType.Map:
                    baseControl = new MapControl(pageField.IsSingleControlOnPage);
	                // The map control's asynchronous initialization is awaited before use, and its
	                // field is flagged as a system field so that SaveJob's SetSystemField copies
	                // its values onto matching job properties.
	                var initializer = baseControl as IAsyncInitialization;
	                if (initializer != null) await initializer.Initialization;
	                pageField.IsSystemField = true;
                    break;
                case ControlType.Attachment:
                    baseControl = new AttachmentControl();
                    break;
                case ControlType.LinkButton:
                    baseControl = new LinkButtonControl();
                    break;
                case ControlType.PageRulePanel:
                    baseControl = new PageRulePanel();
                    break;
            }

            if (baseControl != null)
            {
                // Every dependency is assigned before SetPageFieldInfo is awaited, so all of them
                // are already set while it runs.
                baseControl.FieldHelper = this;
                baseControl.WizardControl = wizardControl;
                baseControl.BusinessRuleHelper = businessRuleHelper;
                baseControl.PageModelCoreMethods = pageModelCoreMethods;
                baseControl.JobTypeId = jobType.JobTypeId;
                baseControl.JobTypeParameters = jobType.Parameters;
                await baseControl.SetPageFieldInfo(pageField);
            }

            return baseControl;
        }

	    /// <summary>
	    /// When fieldName holds a macro, the expanded text is returned with useSubFields set, so
	    /// [Here] yields the full "Latitude=…|Longitude=…" text. Otherwise the control's text, or
	    /// one sub-field of it, is returned, plus grid data for grids, the alternative key for the
	    /// JobPriorityTypeId picker, or raw bytes for other controls. When no control has that
	    /// name, fieldName itself is returned as literal text.
	    /// </summary>
	    public async Task<FieldValue> GetControlValueExpandMacro(string fieldName, JobMasterView jobData, string subFieldName)
	    {
	        var controlValue = new FieldValue();

            if (ContainsMacro(fieldName))
            {
                var result = await ExpandMacro(fieldName, jobData, useSubFields: true);
                controlValue.Text = result; 
	        }
	        else
	        {
	            // The lookup goes through GetControlByFieldName, so WizardPages must be set.
	            var control = GetControlByFieldName(fieldName);
	            if (control != null)
	            {
	                controlValue.Text = StringHelper.NotEmpty(subFieldName) ? GetSubField(subFieldName, control.Text) : control.Text;

                    // The grid test comes first; the base-control branch, which fills Bytes,
                    // applies only to controls that matched neither earlier case.
                    if (control is GridControl grid)
	                    controlValue.GridData = grid.GetGridData(jobData.Id);
	                else if (StringHelper.SameAs(fieldName, "JobPriorityTypeId") && control is ListPickerControl listPickerControl)
	                    controlValue.Text = listPickerControl.AlternativeKey.ToString();
	                else if (control is BaseControl baseControl)
	                {
	                    var bytes = baseControl.GetControlValueBytes();
	                    controlValue.Bytes = bytes;
	                }

                }
                else
	            {
	                // Example: "Open" with no control named Open returns a value whose Text is
	                // "Open".
	                controlValue.Text = fieldName;
	            }
	        }

	        return controlValue;
	    }

	    /// <summary>
	    /// True when the text contains both '[' and ']' anywhere, in either order, so "a]b[" also
	    /// counts.
	    /// </summary>
	    private bool ContainsMacro(string macroText)
	    {
	        return macroText.IndexOf("[", StringComparison.Ordinal) > -1 && macroText.IndexOf("]", StringComparison.Ordinal) > -1;
	    }

        /// <summary>
        /// Searches in a fixed order: the current page, then the status picker if it requires the
        /// field, then flow pages, then popup pages, and the first hit wins. Grid pages are not
        /// searched by name. Returns null when nothing matches.
        /// </summary>
        public ITextField GetControlByFieldName(string fieldName)
        {
            ITextField control = null;

            if (WizardPages.CurrentPage != null)
            {
                control = WizardPages.CurrentPage.GetControlByFieldName(fieldName);
            }

            if (control == null && WizardPages.StatusPickerControl != null && WizardPages.StatusPickerControl.IsRequiredControl(fieldName))
            {
                control = WizardPages.StatusPickerControl;
            }

            if (control == null)
            {
                if (WizardPages.FlowPageList?.Count > 0)
                {
                    foreach (var wizardPage in WizardPages.FlowPageList)
                    {
                        control = wizardPage.GetControlByFieldName(fieldName);
                        if (control != null)
                            break;
                    }
                }
            }

            if (control == null)
            {
                if (WizardPages.PopupPageList?.Count > 0)
                {
                    foreach (var wizardPage in WizardPages.PopupPageList)
                    {
                        control = wizardPage.GetControlByFieldName(fieldName);
                        if (control != null)
                            break;
                    }
                }
            }

            return control;
        }

        /// <summary>
        /// Searches by page-field id: the status picker first when it requires the id, otherwise
        /// flow, popup and then grid pages in that order. Unlike the name lookup, the current page
        /// is not checked on its own.
        /// </summary>
        public ITextField GetControlByPageFieldId(int pageFieldId)
        {
            ITextField control = null;

            if (control == null && WizardPages.StatusPickerControl != null && WizardPages.StatusPickerControl.IsRequiredControl(pageFieldId))
            {
                control = WizardPages.StatusPickerControl;
            }
            else
            {
                if (control == null)
                {
                    if (WizardPages.FlowPageList?.Count > 0)
                    {
                        foreach (var wizardPage in WizardPages.FlowPageList)
                        {
                            control = wizardPage.GetControlByPageFieldId(pageFieldId);
                            if (control != null)
                                break;
                        }
                    }
                }

                if (control == null)
                {
                    if (WizardPages.PopupPageList?.Count > 0)
                    {
                        foreach (var wizardPage in WizardPages.PopupPageList)
                        {
                            control = wizardPage.GetControlByPageFieldId(pageFieldId);
                            if (control != null)
                                break;
                        }
                    }
                }

                if (control == null)
                {
                    if (WizardPages.GridPageList?.Count > 0)
                    {
                        foreach (var wizardPage in WizardPages.GridPageList)
                        {
                            control = wizardPage.GetControlByPageFieldId(pageFieldId);
                            if (control != null)
                                break;
                        }
                    }
                }
            }

            return control;
        }

	    /// <summary>
	    /// Delegates to the current page and returns true in every case, including when there is no
	    /// current page.
	    /// </summary>
	    public async Task<bool> ScrollAndFocusControl(int pageFieldId)
	    {

            if (WizardPages.CurrentPage != null)
            {
                await WizardPages.CurrentPage.ScrollAndFocusControl(pageFieldId);
            }
            return true;
	    }

        /// <summary>
        /// Finds a page by title, first among flow pages and then among popup pages, sets its
        /// visibility and reports whether a page was found. Popup pages are searched only when the
        /// flow list has at least one page. A match publishes a side-panel show/hide message, and a
        /// flow-page match also asks for the page buttons to be refreshed.
        /// </summary>
        public bool ChangePageVisibility(string pageTitle, bool isVisible)
        {
            var retval = false;
            var isFlowPage = false;
            if (WizardPages.FlowPageList?.Count > 0)
            {
                foreach (var wizardPage in WizardPages.FlowPageList)
                {
                    if (StringHelper.SameAs(wizardPage.Page.Title, pageTitle))
                    {
                        wizardPage.PageIsVisible = isVisible;
                        isFlowPage = true;
                        retval = true;
                        break;
                    }
                }

                if (!retval)
                {
                    foreach (var wizardPage in WizardPages.PopupPageList)
                    {
                        if (StringHelper.SameAs(wizardPage.Page.Title, pageTitle))
                        {
                            wizardPage.PageIsVisible = isVisible;
                            retval = true;
                            break;
                        }
                    }
                }
            }

            if (retval)
            {
                _messagingService.Publish(new ShowHideSidePanelItemMessage { PageName = pageTitle, IsVisible = isVisible });
                if (isFlowPage)
                { 
                    _messagingService.Publish(new RefreshPageButtonsMessage());
                }
            }

            return retval;
        }

        public void PublishMessage(IMessage message)
        {
            _messagingService.Publish(message);
        }

        public async Task SaveJobStatusHistory(int jobId, int jobMasterId, int jobStatusTypeId)
	    {
	        await _jobDataService.SaveJobStatusHistory(jobId, jobMasterId, jobStatusTypeId);
	    }

        /// <summary>
        /// Returns the priority's key, or empty text when no priority matches the id.
        /// </summary>
        public async Task<string> GetJobPriorityKeyById(int? jobPriorityTypeId)
        {
            var retval = string.Empty;

            var jobPriority = await _staticDataService.GetJobPriorityById(jobPriorityTypeId);
            if (jobPriority != null)
            {
                retval = jobPriority.PriorityKey;
            }

            return retval;
        }

        public string GetTranslation(string key)
        {
            return _translator.Translate(key);
        }

        /// <summary>
        /// This and the lookup methods below pass straight through to the static data service.
        /// </summary>
        public async Task<List<ListPickerItem>> GetCrewList(int? jobTypeId)
        {
            return await _staticDataService.GetCrewListForJobType(jobTypeId);
        }

        public async Task<List<ListPickerItem>> GetPriorities(int jobTypeId)
        {
            return await _staticDataService.GetPriorities(jobTypeId);
        }

        public async Task<List<ListPickerItem>> GetLookupItems(string lookupType)
        {
            return await _staticDataService.GetLookupItems(lookupType);
        }

        public async Task<string> GetLookupValue(string lookupDesc, string lookupKey)
        {
            return await _staticDataService.GetLookupValue(lookupDesc, lookupKey);
        }

        public async Task<string> GetLookupKey(string lookupDesc, string lookupValue)
        {
            return await _staticDataService.GetLookupKey(lookupDesc, lookupValue);
        }

        public async Task<List<ListPickerItem>> GetFilteredLookupItems(string lookupType, string filterCode)
        {
            return await _staticDataService.GetFilteredLookupItems(lookupType, filterCode);
        }

        public async Task<List<ListPickerItem>> GetFilteredLookupItems(string lookupType, List<string> filterCodes)
        {
            return await _staticDataService.GetFilteredLookupItems(lookupType, filterCodes);
        }

        /// <summary>
        /// Shows a busy indicator with a translated message while the location is read. The result
        /// uses invariant-culture numbers in the "Key=Value|Key=Value" form that GetSubField
        /// parses, e.g. "Latitude=51.5|Longitude=-0.12", and is empty when no location is returned.
        /// </summary>
        public async Task<string> GetCurrentLocation()
        {
            var retval = string.Empty;

            var message = GetTranslation("GettingLocation");
            _messagingService.Publish(new ChangeBusyStatusMessage { BusyMessage = message, IsBusy = true });
            var location = await _locationService.GetCurrentLocationAsync();
            // The busy indicator is cleared as soon as the location call completes, whether or not
            // a location came back.
            _messagingService.Publish(new ChangeBusyStatusMessage { IsBusy = false });

            if (location != null)
            {
                var latitude = location.Latitude.ToString(CultureInfo.InvariantCulture);
                var longitude = location.Longitude.ToString(CultureInfo.InvariantCulture);
                retval = $"Latitude={latitude}|Longitude={longitude}";
            }

            return retval;
        }

        /// <summary>
        /// Expands bracketed macros in each '|'-separated segment separately, then joins the
        /// segments back. Pipes between segments are dropped unless retainPipes is set, so "A|B"
        /// becomes "AB" by default, while a "|" produced by [Bar] survives because it is inserted
        /// after the split. Replacements run in a fixed order, so text produced by an earlier macro
        /// can be matched by a later one. With stripBrackets, all remaining '[' and ']' are removed
        /// afterwards, leaving an unknown "[Foo]" as "Foo". Empty input is returned as it is.
        /// </summary>
        public async Task<string> ExpandMacro(string macro, JobMasterView jobData, string controlValue = "", int controlId = 0, bool stripBrackets = true, bool useSubFields = false, bool retainPipes = false, string subFieldName = "")
        {
            if (StringHelper.IsEmpty(macro))
            {
                return macro;
            }

            var retval = string.Empty;
            // Because the text is split first, a macro cannot span a '|'.
            var checkStrings = macro.Split('|').ToList();
            for (var index = 0; index < checkStrings.Count; index++)
            {
                var checkString = checkStrings[index];

                #region Here

                const string macroValue = "[Here]";
                // [Here] reads the device location only when the macro is present. With
                // useSubFields the whole Latitude/Longitude text is inserted; otherwise "lat,
                // long" is inserted, which becomes ", " when no location was found.
                if (checkString.IndexOf(macroValue, StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    var location = await GetCurrentLocation();
                    if (useSubFields)
                    {
                        checkString = ReplaceMacro(checkString, macroValue, location); //Insert Whole Value
                    }
                    else
                    {
                        checkString = ReplaceMacro(checkString, macroValue, GetSubField("Latitude", location) + ", " + GetSubField("Longitude", location)); //Insert Lat Long Value
                    }
                }
                #endregion

                #region PrisaRaOpenStatus
                // The setting is read even when the macro is absent; "2" is the fallback value.
                checkString = ReplaceMacro(checkString, "[PrisaRaOpenStatus]", await _staticDataService.GetSystemSetting("PrisaRaOpenStatus", "2"));
                #endregion

                #region PrisaRaClosedStatus
                checkString = ReplaceMacro(checkString, "[PrisaRaClosedStatus]", await _staticDataService.GetSystemSetting("PrisaRaClosedStatus", "4"));
                #endregion

                #region Now
                // [Now] uses the static DateHelper with the current UTC time, not the injected
                // date helper service.
                checkString = ReplaceMacro(checkString, "[Now]", DateHelper.DateTimeToString(DateTime.UtcNow, false));
                #endregion

                #region Dash
                checkString = ReplaceMacro(checkString, "[Dash]", "-");
                #endregion

                #region Space
                checkString = ReplaceMacro(checkString, "[Space]", " ");
                #endregion

                #region Bar
                checkString = ReplaceMacro(checkString, "[Bar]", "|");
                #endregion

                #region CurrentUser
                checkString = ReplaceMacro(checkString, "[CurrentUser]", _settingsService.UserName);
                #endregion

                #region CurrentUserName
                checkString = ReplaceMacro(checkString, "[CurrentUserName]", _settingsService.UserFullName);
                #endregion

                #region CurrentUserId
                checkString = ReplaceMacro(checkString, "[CurrentUserId]", _settingsService.UserId.ToString());
                #endregion

                #region ExternalUserId
                checkString = ReplaceMacro(checkString, "[ExternalUserId]", _settingsService.ExternalUserId);
                #endregion

                #region CrewId
                // When jobData is null the replacement is null, which the string concatenation
                // inside ReplaceMacro treats as empty.
                checkString = ReplaceMacro(checkString, "[CrewId]", jobData?.CrewId.ToString());
                #endregion

                #region BlankValue
                // [Blank] and [Empty] both just remove the macro text.
                checkString = ReplaceMacro(checkString, "[Blank]", string.Empty);
                #endregion

                #region EmptyValue
                checkString = ReplaceMacro(checkString, "[Empty]", string.Empty);
                #endregion

                #region Guid

                // The Guid and the three generated numbers below are computed for every segment,
                // even when their macro is absent.
                checkString = ReplaceMacro(checkString, "[Guid]", System.Guid.NewGuid().ToString());

                #endregion

                #region ServiceRequestNumber 

                checkString = ReplaceMacro(checkString, "[ServiceRequestNumber]", DateHelper.DateTimeToUniqueString("", 2, false));

                #endregion

                #region TaskNumber

                checkString = ReplaceMacro(checkString, "[TaskNumber]", DateHelper.DateTimeToUniqueString("TN",1, false));

                #endregion

                #region WorkRequestNumber

                checkString = ReplaceMacro(checkString, "[WorkRequestNumber]", DateHelper.DateTimeToUniqueString("",0, false));

                #endregion

                #region ComputerUserName
                // [ComputerUserName] and [UniqueKey] are computed only when the segment contains
                // them.
                if (checkString.IndexOf("[ComputerUserName]", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    checkString = ReplaceMacro(checkString, "[ComputerUserName]", GetComputerUserName());
                }
                #endregion

                #region UniqueKey
                if (checkString.IndexOf("[UniqueKey]", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    checkString = ReplaceMacro(checkString, "[UniqueKey]", GenerateJobNumber());
                }
                #endregion

                #region CrewName
                // Get Crew Name
                if (checkString.IndexOf("[CrewName]", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    // Crew name and description are looked up by the job's crew id and give empty
                    // text when there is no job, no crew id or no crew record. They are replaced
                    // with StringHelper.Replace rather than ReplaceMacro.
                    var crewName = await GetCrewName(jobData?.CrewId);
                    checkString = StringHelper.Replace(checkString, "[CrewName]", crewName, StringComparison.InvariantCultureIgnoreCase);
                }
                #endregion

                #region CrewDescription
                // Get Crew Description

                if (checkString.IndexOf("[CrewDescription]", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    var crewDescription = await GetCrewDescription(jobData?.CrewId);
                    checkString = StringHelper.Replace(checkString, "[CrewDescription]", crewDescription, StringComparison.InvariantCultureIgnoreCase);
                }
                #endregion

                #region FieldDisplay

                // With a controlId, [FieldDisplay] takes that control's display text, and the
                // macro stays when the id is not found. Without an id, a non-empty controlValue
                // replaces the whole segment, not just the macro.
                if (checkString.IndexOf("[FieldDisplay]", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    if (controlId > 0)
                    {
                        var control = GetControlByPageFieldId(controlId);
                        if (control != null)
                        {
                            checkString = StringHelper.Replace(checkString, "[FieldDisplay]", control.DisplayText,
                                StringComparison.InvariantCultureIgnoreCase);
                        }
                    }
                    else if (StringHelper.NotEmpty(controlValue))
                    {
                        checkString = controlValue;
                    }
                }
                #endregion

                #region FieldValue

                // [FieldValue] is replaced by controlValue, and a subFieldName then narrows the
                // whole segment to that sub-field. A remaining "[&Name]" is replaced by the text
                // of the control called Name, or by its sub-field, which a map control supplies
                // itself. When no such control exists the reference becomes empty. Only the first
                // "[&" in the segment is resolved.
                if (checkString.IndexOf("[FieldValue]", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    checkString = ReplaceMacro(checkString, "[FieldValue]", controlValue);
                    if (StringHelper.NotEmpty(subFieldName))
                    {
                        checkString = GetSubField(subFieldName, checkString);
                    }
                    if (checkString.Contains("[&"))
                    {
                        var indexOpen = checkString.IndexOf("[&");
                        var indexClose = checkString.IndexOf("]", indexOpen);
                        if (indexOpen > -1 && indexClose > -1)
                        {
                            // Example: "x[&Street]y" gives indexOpen 1 and indexClose 9, so
                            // lookupString is "Street" and the result is "x" + Street's text +
                            // "y".
                            var lookupString = checkString.Substring(indexOpen + 2, (indexClose - indexOpen) - 2);
                            string replacement = String.Empty;
                            var control = GetControlByFieldName(lookupString);
                            if (control != null)
                            {
                                replacement = control.Text;

                                if (StringHelper.NotEmpty(subFieldName))
                                {
                                    if (control is IMapControl mapControl)
                                    {
                                        replacement = mapControl.GetSubField(subFieldName);
                                    }
                                    else
                                    {
                                        replacement = GetSubField(subFieldName, replacement);
                                    }
                                    
                                }
                            }

                            String openText = String.Empty;
                            if (indexOpen > 0)
                            {
                                openText = checkString.Substring(0, indexOpen);
                            }

                            String closeText = String.Empty;
                            if (indexClose < checkString.Length - 1)
                            {
                                closeText = checkString.Substring(indexClose + 1);
                            }

                            checkString = openText + replacement + closeText;
                        }
                    }
                }
                #endregion

                // Brackets are stripped only after every replacement, since each macro is matched
                // while its brackets are still present.
                if (stripBrackets)
                {
                    checkString = StripBrackets(checkString);
                }

                if (retainPipes)
                {
                    retval += checkString + (index < checkStrings.Count - 1 ? "|" : "");
                }
                else
                {
                    retval += checkString;
                }
            }

            return retval;
        }

        /// <summary>
        /// On UWP the user name comes from the platform's IUserDetailsService and stays empty if
        /// none is registered; on other platforms it is the device name from Xamarin.Essentials.
        /// </summary>
        private string GetComputerUserName()
        {
            var userName = string.Empty;

            if (Device.RuntimePlatform == "UWP")
            {
                // This is calling the UWP compiled package
                var userDetailsService = DependencyService.Get<IUserDetailsService>();
                if (userDetailsService != null)
                {
                    userName = userDetailsService.GetUserName();
                }
            }
            else
            {
                userName = DeviceInfo.Name;
            }

            return userName;
        }

        /// <summary>
        /// This and GetCrewDescription return empty text when crewId is null or the crew is not
        /// found.
        /// </summary>
        private async Task<string> GetCrewName(int? crewId)
        {
            var retval = string.Empty;

            if (crewId != null)
            {
                var crew = await _staticDataService.GetCrew(crewId.Value);
                if (crew != null)
                {
                    retval = crew.CrewName;
                }
            }

            return retval;
        }

        private async Task<string> GetCrewDescription(int? crewId)
        {
            var retval = string.Empty;

            if (crewId != null)
            {
                var crew = await _staticDataService.GetCrew(crewId.Value);
                if (crew != null)
                {
                    retval = crew.Description;
                }
            }

            return retval;
        }

        /// <summary>
        /// Null is turned into empty text before the update. With preventCascadingBusinessRules the
        /// control's three-argument update is called with true as its last argument. Returns false
        /// only when no control has that page-field id.
        /// </summary>
        public async Task<bool> SetControlValue(int pageFieldId, string controlValue, bool preventCascadingBusinessRules = false)
        {
            var success = false;

            var control = GetControlByPageFieldId(pageFieldId);
            if (control != null)
            {
                if (controlValue == null)
                    controlValue = String.Empty;

                if (preventCascadingBusinessRules)
                {
                    await control.UpdateFieldValue(controlValue, null, true);
                }
                else
                {
                    await control.UpdateFieldValue(controlValue);
                }

                success = true;
            }

            return success;
        }
        
        /// <summary>
        /// Replaces each case-insensitive occurrence of macro with replacement. It cuts up to the
        /// first ']' after the match, which for a bracketed macro is its own closing bracket. If no
        /// ']' is found, the text is returned unchanged.
        /// </summary>
        private string ReplaceMacro(string checkString, string macro, string replacement)
        {
            var retval = checkString;

            var indexOpen = checkString.IndexOf(macro, StringComparison.InvariantCultureIgnoreCase);
            if (indexOpen > -1)
            {
                var indexClose = checkString.IndexOf("]", indexOpen);
                if (indexClose > -1)
                {
                    var openText = string.Empty;
                    if (indexOpen > 0)
                    {
                        openText = checkString.Substring(0, indexOpen);
                    }

                    var closeText = string.Empty;
                    if (indexClose < checkString.Length - 1)
                    {
                        closeText = checkString.Substring(indexClose + 1);
                    }

                    // The recursion on the remaining text replaces later occurrences; e.g.
                    // "A[Dash]B[Dash]C" yields "A" + "-" + "B-C". The inserted replacement is not
                    // rescanned, so a replacement containing the macro does not loop.
                    retval = openText + replacement + ReplaceMacro(closeText, macro, replacement);
                }
            }

            return retval;
        }

        /// <summary>
        /// Removes every square bracket, including any that belong to values rather than macros.
        /// </summary>
        private string StripBrackets(string macroString)
        {
            return macroString.Replace("[", "").Replace("]", "");
        }

        /// <summary>
        /// Reads a property of the parent job whose id is kept in settings; 0 is used when no id is
        /// stored.
        /// </summary>
        public async Task<string> GetParentJobField(string fieldName)
	    {
            return await GetJobField(_settingsService.ParentJobMasterId ?? 0, fieldName);
	    }

        /// <summary>
        /// GetProperty needs the exact, case-sensitive public property name. Returns empty text
        /// when the name is empty, the job or property is missing, or the value is null.
        /// </summary>
        private async Task<string> GetJobField(int jobMasterId, string fieldName)
        {
            var retval = string.Empty; 

            if (StringHelper.IsEmpty(fieldName))
            {
                return retval;
            }

            var jobMaster = await _jobDataService.GetJobByJobMasterId(jobMasterId);
            if (jobMaster != null)
            {
                var properties = jobMaster.GetType().GetProperty(fieldName);
                if (properties != null)
                {
                    var value = properties.GetValue(jobMaster, null);
                    if (value != null)
                    {
                        retval = value.ToString();
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Merges every page's data into the job and persists it. For each page, field values are
        /// matched by page-field id and overwritten or appended, then copied onto job properties
        /// through SetSystemField. Grid rows for a page field are replaced as a whole, so an empty
        /// grid clears its stored rows. All grid data is also gathered for the binary save. Returns
        /// only the result of the job save.
        /// </summary>
        public async Task<bool> SaveJob(JobMasterView job, List<WizardPageControl> pages)
		{
            job.IsNew = false;
            var jobGridData = new List<JobGridDataView>();
		    foreach (var page in pages)
		    {
		        var pageData = await page.GetPageData(job.Id);

                if (page.Children != null)
                {
                    // check if the page we're processing if it has a map control
                    var hasMapData = page.Children.Any(x => x is MapControl);

                    // When several pages hold a map with assets, the assets of the last such page
                    // are kept.
                    if (pageData.Assets != null && hasMapData)
                    {
                        //MapControl found; assign asset I'd to the job
                        job.Assets = pageData.Assets;
                    }
                }

                //Iterate and check/update saved custom field data
                foreach (var fieldtext in pageData.FieldText)
                {
                    var jobFoundFlag = false;

                    // Matching is by PageFieldId only; the first existing detail with that id is
                    // overwritten.
                    foreach (var jobDetail in job.FieldDetails)
                    {
                        if (jobDetail.PageFieldId == fieldtext.PageFieldId)
                        {
                            jobDetail.FieldValue = fieldtext.FieldValue;
                            jobFoundFlag = true;
                            break;
                        }
                    }
                    if (!jobFoundFlag)
                    {
                        //New field
                        job.FieldDetails.Add(fieldtext);
                    }
                    //update JobData master record either by new column or serialized data
                    SetSystemField(ref job, fieldtext);
                }
                    
                //Iterate and check/update saved custom grid data
                foreach (var griddata in pageData.GridData)
                {
                    // Removing first means that saving the same grid again replaces its rows
                    // rather than duplicating them.
                    job.GridDetails.RemoveAll(x => x.PageFieldId == griddata.PageFieldId);


                    if (griddata.GridText.Count > 0)
                    {
                        job.GridDetails.AddRange(griddata.GridText);
                    }
                }
                //deal with potential binary data as well
                if (pageData.GridData?.Count > 0)
                {
                    jobGridData.AddRange(pageData.GridData);
                }
            }
            
            //Locate/update all detail records and serialize it back into a standard json string.
            //Note all are persisted to field details and not job master as we have no rules for converting detail to master
            job.SerializeJobData();
            //Locate/update first asset record and serialize it back into a standard json string.
            //Note all are persisted to field details and not job master as we have no rules for converting detail to master
            job.SerializeAssetData();

            //persist all data
            var success = await _jobDataService.SaveInternalJob(job, false);

            // The binary grid data is saved after the job record, and the dirty flag is set last.
            await _jobDataService.SaveInternalGridBinaryData(job.Id, jobGridData);

            await _jobDataService.MakeJobDirty(job.Id);

            return success;
        }

	    public async Task<int> SaveFieldBinaryData(JobFieldBinaryData binary)
	    {
	        return await _jobDataService.SaveInternalFieldBinaryData(binary);
        }

	    /// <summary>
	    /// Only Signature and Drawing count as non-data fields.
	    /// </summary>
	    public bool IsDataField(int fieldTypeId)
	    {
	        return fieldTypeId != (int)ControlType.Signature && fieldTypeId != (int) ControlType.Drawing;
	    }

        /// <summary>
        /// Copies one system field's value onto writable job properties, and ignores non-system
        /// fields. A property matches when its name equals the field name, and then takes the whole
        /// value. It also matches when its name is a key in the value's "Key=Value|…" text, and
        /// then takes that key's value; a pair with an empty value does not match. Conversion
        /// depends on the property type, and any conversion or assignment error is logged and
        /// skipped for that property.
        /// </summary>
        public void SetSystemField(ref JobMasterView jobMaster, JobFieldDetailView jobFieldDetail)
        {
            if (!jobFieldDetail.IsSystemField)
            {
                return;
            }

            var text = jobFieldDetail.FieldValue;
            var replacement = text;
            var key = jobFieldDetail.AlternativeKey;

            var properties = jobMaster.GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static);
	        foreach (var property in properties)
            {
                if (!property.CanWrite) continue;
                var gotMatch = false;

                if (StringHelper.SameAs(property.Name, jobFieldDetail.FieldName))
                {
                    gotMatch = true;
                }
                else
                {
                    var subString = GetSubField(property.Name, text);
                    if (StringHelper.NotEmpty(subString))
	                {
	                    replacement = subString;
	                    gotMatch = true;
	                }
	            }

	            if (gotMatch)
                {
                    try
                    {
                        // Date text that fails to parse clears a nullable date, whereas a parsed
                        // DateTime.MinValue leaves it unchanged. A non-nullable date changes only
                        // on a successful parse above MinValue.
                        if (property.PropertyType == typeof(DateTime?))
                        {
                            DateTime? newDate = null;
                            if (DateTime.TryParse(replacement, out DateTime parsedDate))
                            {
                                newDate = parsedDate;
                            }
                            if (!newDate.HasValue || newDate.Value > DateTime.MinValue)
                            {
                                property.SetValue(jobMaster, newDate);
                            }
                        }
                        else if (property.PropertyType == typeof(DateTime))
                        {
                            if (DateTime.TryParse(replacement, out DateTime parsedDate) && parsedDate > DateTime.MinValue)
                            {
                                property.SetValue(jobMaster, parsedDate);
                            }
                        }
                        else if (property.PropertyType == typeof(int?))
                        {
                            int? newInt = null;
                            // A positive AlternativeKey takes priority over the text; otherwise
                            // the text is parsed, and a failed parse sets null. Example: key 3
                            // with text "High" sets 3; key 0 with text "12" sets 12.
                            if (key > 0)
                            {
                                newInt = key;
                            }
                            else
                            {
                                if (Int32.TryParse(replacement, out int parsedInt))
                                {
                                    newInt = parsedInt;
                                }
                            }
                            property.SetValue(jobMaster, newInt);
                        }
                        else if (property.PropertyType == typeof(int))
                        {
                            // A non-nullable int changes only when the text parses.
                            if (Int32.TryParse(replacement, out int parsedInt))
                            {
                                property.SetValue(jobMaster, parsedInt);
                            }
                        }
                        else if (property.PropertyType == typeof(double?))
                        {
                            double? newDouble = null;
                            // Invariant text, as written by GetSystemField and GetCurrentLocation,
                            // is parsed first; the current culture is the fallback.
                            if (Double.TryParse(replacement, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedDouble)
                                || Double.TryParse(replacement, out parsedDouble))
                            {
                                newDouble = parsedDouble;
                            }
                            property.SetValue(jobMaster, newDouble);
                        }
                        else
                        {
                            // Any other type receives the raw string; for a non-string property
                            // the assignment throws and the catch below logs it.
                            property.SetValue(jobMaster, replacement);
                        }
                    }
                    catch (Exception x)
                    {
                        _logService.LogError("Could not copy field {0} into JobMaster", property.Name);
                        _logService.LogException(x, "SetSystemField", @"C:\Repos\V7\DalvaNex.Client\DalvaNex.Client\DalvaNex.Client\Services\FieldHelperService.cs", 1305);
                    }
                }
            }

        }

	    /// <summary>
	    /// Opens url in the system browser when the UseExternalBrowserForUrls setting is true.
	    /// Otherwise it pushes the in-app browser page modally with the title, translated unless
	    /// translateTitle is false, and does nothing while PageModelCoreMethods is unset.
	    /// </summary>
	    public async Task ShowBrowserPopup(string url, string title, bool translateTitle = true)
        {
            var useExternalBrowser = await GetSystemSettingBool("UseExternalBrowserForUrls");
            if (useExternalBrowser)
            {
                await LaunchExternal(url);
            }
            else
            { 
                if (PageModelCoreMethods != null)
                {
                    if (translateTitle)
                    {
                        title = GetTranslation(title);
                    }

                    var parameters = new BrowserInitData
                    {
                        PageTitle = title,
                        Source = url
                    };

                    await PageModelCoreMethods.PushPageModel<BrowserPageModel>(parameters, true);
                }
            }
        }

        public async Task LaunchExternal(string url)
        {
            await Launcher.OpenAsync(url);
        }

        /// <summary>
        /// Builds "&lt;user id, at least four digits&gt;-&lt;whole seconds since a fixed reference
        /// date, local time, in hex, right-padded with zeros to ten characters&gt;". Example: user
        /// 7 and 500000000 seconds give "0007-1DCD650000". "D4" pads but does not truncate, so user
        /// 12345 gives "12345". Two calls by the same user within the same second return the same
        /// text.
        /// </summary>
        public string GenerateJobNumber()
        {
            var userNumber = _settingsService.UserId.ToString("D4");
            var epoch = DateTime.Now - new DateTime(2007, 1, 1);
            var seconds = (int)Math.Round(epoch.TotalSeconds);
            var hexSeconds = seconds.ToString("X").PadRight(10, '0');

            return userNumber + "-" + hexSeconds;
        }

	    public async Task<string> GetSystemSetting(string key)
	    {
	        return await _staticDataService.GetSystemSetting(key);
	    }

        public async Task<int> GetSystemSettingInt(string key)
        {
            return await _staticDataService.GetSystemSettingInt(key);
        }

        public async Task<bool> GetSystemSettingBool(string key)
        {
            return await _staticDataService.GetSystemSettingBool(key);
        }
	    /// <summary>
	    /// Appends one piece per lookup item to the url: the item's Key is a format string and its
	    /// Description1 a macro expanded without a job. Example: Key "&amp;user={0}" with
	    /// Description1 "[CurrentUserId]" and user id 42 appends "&amp;user=42". Nothing happens
	    /// when onlineUrl is empty, and the title is passed on untranslated.
	    /// </summary>
	    public async Task ConstructFollowLink(string title, string onlineUrl, string lookupName)
        {
            if (StringHelper.NotEmpty(onlineUrl))
            {
                var url = onlineUrl;

                if (StringHelper.NotEmpty(lookupName))
                {
                    var lookupItems = await GetLookupItems(lookupName);
                    foreach (var lookupItem in lookupItems)
                    {
                        var paramFormat = lookupItem.Key;
                        var paramValue = lookupItem.Description1;
                        // Because jobData is null here, crew macros expand to empty text.
                        var expandedParamValue = await ExpandMacro(paramValue, null);
                        var param = String.Format(paramFormat, expandedParamValue);
                        url += param;
                    }
                }

                await ShowBrowserPopup(url, title, false);
            }
        }

        public async Task<JobStatusTypeView> GetJobStatusById(int jobStatusTypeId)
        {
            return await _staticDataService.GetJobStatusTypeById(jobStatusTypeId);
        }

        /// <summary>
        /// Tears down the controls on every flow, popup and grid page, then the status picker; a
        /// null argument is ignored, but the three page lists must be non-null.
        /// </summary>
        public void TeardownPages(WizardPages wizardPages)
        {
            if (wizardPages != null)
            {
                foreach (var wizardPage in wizardPages.FlowPageList)
                {
                    wizardPage.TeardownControls();
                }
                foreach (var wizardPage in wizardPages.PopupPageList)
                {
                    wizardPage.TeardownControls();
                }
                foreach (var wizardPage in wizardPages.GridPageList)
                {
                    wizardPage.TeardownControls();
                }

                if (wizardPages.StatusPickerControl != null)
                {
                    wizardPages.StatusPickerControl.Teardown();
                }
            }
        }

        public async Task DeleteJob(int jobId)
        {
            await _jobDataService.DeleteJob(jobId);
        }

        /// <summary>
        /// Publishes the text as a validation error message for subscribers to show.
        /// </summary>
        public void PublishValidationMessage(string message)
        {
            var busyMessage = new ValidateErrorMessage{Message = message};
            _messagingService.Publish(busyMessage);
        }

        /// <summary>
        /// Publishes a request for subscribers to refresh the page title.
        /// </summary>
        public void RefreshPageTitle()
        {
            var refreshPageTitleMessage = new RefreshPageTitleMessage();
            _messagingService.Publish(refreshPageTitleMessage);
        }

        #endregion Public Members

    }
}
