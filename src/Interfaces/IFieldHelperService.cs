/*
 * Declares the helper contract that page models and business rules use to build page controls,
 * find controls and set their values, expand macros, fetch picker lists, lookups and settings, and
 * save, create, delete or change the status of jobs. Two settable properties, WizardPages and
 * PageModelCoreMethods, carry state shared by every caller of the same instance. Most members
 * return tasks, so callers await lookups, saves and status checks. Sub-field parsing, translation,
 * control lookup and message publishing are synchronous.
 */
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Models;
using Esri.ArcGISRuntime.Geometry;
using FreshMvvm;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Interfaces
{
    public interface IFieldHelperService
    {
        /// <summary>
        /// Settable and shared across calls on the same instance; TeardownPages instead receives
        /// the WizardPages it works on as a parameter.
        /// </summary>
        WizardPages WizardPages { get; set; }
        IPageModelCoreMethods PageModelCoreMethods { get; set; }
        /// <summary>
        /// defaultValue is an empty string when the caller omits it.
        /// </summary>
        string GetPageFieldParameter(PageFieldView pageFieldInfo, PageFieldParameterType parameterType, string defaultValue = "");
        string GetSystemField(string fieldName, string text, JobMasterView jobMaster);
        /// <summary>
        /// jobMaster is passed by ref, so an implementation may replace the caller's JobMasterView
        /// reference and not only change its members.
        /// </summary>
        void SetSystemField(ref JobMasterView jobMaster, JobFieldDetailView fieldData);
        /// <summary>
        /// HasSubField and GetSubField take the same (fieldName, text) pair, so a caller can test
        /// with the first before extracting with the second.
        /// </summary>
        bool HasSubField(string fieldName, string text);
        string GetSubField(string fieldName, string text);
        /// <summary>
        /// The business rule helper, core methods and wizard control come in as arguments here, not
        /// from this interface's properties.
        /// </summary>
        Task<BaseControl> BuildControl(PageFieldView pageField, JobTypeView jobType, IBusinessRuleHelperService businessRuleHelper, IPageModelCoreMethods pageModelCoreMethods, IWizardControl wizardControl);
        Task<FieldValue> GetControlValueExpandMacro(string fieldName, JobMasterView jobData, string subFieldName);
        ITextField GetControlByFieldName(string fieldName);
        ITextField GetControlByPageFieldId(int pageFieldId);
        Task<bool> ScrollAndFocusControl(int pageFieldId);
        bool ChangePageVisibility(string pageName, bool isVisible);
        string GetTranslation(string key);
        Task<List<ListPickerItem>> GetCrewList(int? jobTypeId);
        Task<List<ListPickerItem>> GetPriorities(int jobTypeId);
        Task<List<ListPickerItem>> GetLookupItems(string lookupType);
        Task<List<ListPickerItem>> GetFilteredLookupItems(string lookupType, string filterCode);
        Task<List<ListPickerItem>> GetFilteredLookupItems(string lookupType, List<string> filterCodes);
        Task<string> GetCurrentLocation();
        /// <summary>
        /// Every parameter after macro is optional: with none given, jobData is null, controlValue
        /// and subFieldName are empty, controlId is 0, stripBrackets is true, and useSubFields and
        /// retainPipes are false.
        /// </summary>
        Task<string> ExpandMacro(string macro, JobMasterView jobData = null, string controlValue = "", int controlId = 0, bool stripBrackets = true, bool useSubFields = false, bool retainPipes = false, string subFieldName = "");
        Task<string> GetLookupValue(string lookupDesc, string lookupKey);
        Task<string> GetLookupKey(string lookupDesc, string lookupValue);
        /// <summary>
        /// preventCascadingBusinessRules is false unless the caller passes true.
        /// </summary>
        Task<bool> SetControlValue(int pageFieldId, string controlValue, bool preventCascadingBusinessRules = false);
        Task<bool> SaveJob(JobMasterView job, List<WizardPageControl> pages);
        Task<int> SaveFieldBinaryData(JobFieldBinaryData binary);
        bool IsDataField(int fieldTypeId);
        Task<string> GetParentJobField(string fieldName);
        /// <summary>
        /// translateTitle is true unless the caller passes false.
        /// </summary>
        Task ShowBrowserPopup(string url, string title, bool translateTitle = true);
        Task LaunchExternal(string url);
        void PublishMessage(IMessage message);
        Task SaveJobStatusHistory(int jobDataId, int jobDataJobMasterId, int messageJobStatusTypeId);
        Task<string> GetJobPriorityKeyById(int? jobPriorityTypeId);
        /// <summary>
        /// By parameter name, this check takes statuses the job must not have, while the parent and
        /// child checks below take statuses that are allowed.
        /// </summary>
        Task<bool> ValidateJobStatus(int jobId, List<string> invalidStatuses);
        Task<bool> ValidateParentJobStatus(int parentJobMasterId, List<string> validStatuses);
        Task<bool> ValidateChildJobStatus(int parentJobMasterId, List<string> validStatuses);
        Task<bool> CreateJob(JobTypeView jobType, JobStatusTypeView jobStatusType, JobMasterView job, int? crewId, string crewName);
        Task<bool> SetChildJobStatus(int parentJobMasterId, JobStatusTypeView status);
        Task<bool> SetJobStatus(int jobMasterId, JobStatusTypeView status);
        string GenerateJobNumber();
        Task<string> GetSystemSetting(string key);
        Task<int> GetSystemSettingInt(string key);
        Task<bool> GetSystemSettingBool(string key);
        Task ConstructFollowLink(string title, string onlineUrl, string lookupName);
        Task<JobStatusTypeView> GetJobStatusById(int jobStatusTypeId);
        void TeardownPages(WizardPages wizardPages);
        Task DeleteJob(int jobDataId);
        void PublishValidationMessage(string message);
        void RefreshPageTitle();
    }
}
