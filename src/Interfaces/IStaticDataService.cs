/*
 * Declares the local reference-data store that the client reads and refreshes: job types with
 * their pages, statuses and status trees, priorities, crews, lookups, job list configuration,
 * version numbers, system settings, and a tree of nodes with name-value attributes. Reads return
 * view models, or ListPickerItem lists for pickers, and writes take server response objects or
 * view lists and report the outcome as a bool. Most data sets pair a Save call with a DeleteGone
 * call that takes the ids to remove. Tree nodes and their attributes are addressed by external
 * string id, with integer-id overloads for deletes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// Local reference data: job types, statuses, priorities, crews, lookups, settings, tree nodes.
    /// </summary>
    public interface IStaticDataService
    {
        Task<List<JobTypeView>> GetJobTypes();
        Task<JobTypeView> GetJobTypePages(int jobTypeId);
        /// <summary>
        /// This overload takes a user id and an access type, plus an optional parameter type id and
        /// value that default to 0 and empty text, and it returns picker items rather than job type
        /// views.
        /// </summary>
        Task<List<ListPickerItem>> GetJobTypes(int userId, AccessType accessType, int parameterTypeId = 0, string parameterValue = "");
        Task<JobTypeView> GetJobTypeByName(string jobTypeName, bool includePages = false);
        Task<bool> DeleteOrphanPageCollections();
        /// <summary>
        /// GetPriorities has one overload for a single job type and one with no arguments.
        /// </summary>
        Task<List<ListPickerItem>> GetPriorities(int jobTypeId);
        /// <summary>
        /// Takes the jobs themselves rather than their ids and returns status picker items for that
        /// set.
        /// </summary>
        Task<List<ListPickerItem>> GetIntersectionStatusesForJobs(ObservableCollection<JobMasterView> jobs);
        Task<List<ListPickerItem>> GetJobStatuses();
        Task<List<ListPickerItem>> GetPriorities();
        /// <summary>
        /// This and GetCategories are the only synchronous members and return their lists directly,
        /// without a Task.
        /// </summary>
        List<ListPickerItem> GetStartOnRange();
        List<ListPickerItem> GetCategories();
        Task<List<ListPickerItem>> GetCrewList(List<int> userCrews);
        Task<JobListConfigView> GetJobListConfiguration();
        Task<List<string>> GetSearchableJobListFields();
        Task<JobTypeView> GetJobType(int jobTypeId);
        Task<JobStatusTypeView> GetJobStatusTypeByCode(string jobStatusCode);
        Task<JobStatusTypeView> GetJobStatusTypeById(int jobStatusTypeId);
        /// <summary>
        /// The tree id is nullable, so callers may pass no id at all.
        /// </summary>
        Task<JobStatusTypeTreeView> GetJobStatusTypeTree(int? jobStatusTypeTreeId);
        Task<List<ListPickerItem>> GetLookupItems(string lookupType);
        Task<LookupTypeView> GetLookupType(string lookupDesc);
        Task<string> GetLookupValue(string lookupDesc, string lookupKey);
        Task<string> GetLookupKey(string lookupDesc, string lookupValue);
        Task<List<ListPickerItem>> GetFilteredLookupItems(string lookupType, string filterCode);
        Task<List<ListPickerItem>> GetFilteredLookupItems(string lookupType, List<string> filterCodes);
        Task<List<LookupView>> GetFilteredLookupsByStartWithFilterCode(string lookupType, string filterCode);
        Task<List<VersionNumber>> GetVersionNumbers();
        /// <summary>
        /// Reads the version for one VersionNumberType, and SaveVersionNumber writes it back.
        /// </summary>
        Task<VersionNumber> GetVersionNumber(VersionNumberType type);
        Task<bool> SaveVersionNumber(VersionNumber versionNumber);
        /// <summary>
        /// Given the page collection ids that are needed, returns those the store does not hold.
        /// </summary>
        Task<List<int>> GetMissingPageCollectionIds(List<int> requiredIds);
        Task<bool> SaveJobTypeSnapshots(JobTypesResponse response);
        Task<bool> SavePageCollections(List<PageCollectionView> pageCollections);
        Task<bool> SaveUserPermissions(List<UserPermissionView> permissions);
        Task<bool> DeleteGoneJobTypes(List<int> jobTypeIds);
        Task<bool> SaveCrews(CrewsResponse response);
        Task<List<ListPickerItem>> GetCrewListForJobType(int? jobTypeId);
        Task<List<CrewView>> GetCrews(List<int> userCrews);
        Task<bool> DeleteGoneCrews(List<int> crewIds);
        Task<bool> SaveSettings(SettingsResponse response);
        Task<bool> SaveJobListConfigTypes(JobListConfigsResponse response);
        Task<bool> DeleteGoneJobListConfigTypes(List<int> jobListConfigTypeIds);
        Task<bool> SaveLookupTypes(List<LookupTypeView> lookupTypes);
        Task<bool> DeleteGoneLookupTypes(List<int> lookupTypeIds);
        Task<bool> SaveTreeNodes(List<TreeNodeView> views, bool inJobSync = false);
        /// <summary>
        /// Tree nodes are written one at a time by external id: a new node names its parent's
        /// external id, and MarkTreeNode sets a colour code.
        /// </summary>
        Task<bool> AddTreeNode(string externalParentId, string externalId, string description);
        Task<bool> UpdateTreeNode(string externalId, string description);
        Task<bool> MarkTreeNode(string externalId, string colorCode);
        Task<TreeNodeView> GetTreeNode(string externalId);
        Task<HashSet<string>> GetRootTreeNodeExternalIds();
        Task<List<TreeNodeView>> GetSubTreeNodes(string externalParentId);
        Task<bool> DeleteGoneTreeNodes(List<int> treeNodeIds);
        Task<bool> SaveTreeNodeAttributes(int treeNodeId, string externalId, List<TreeNodeAttributeView> views);
        Task<bool> AddTreeNodeAttribute(string externalId, string name, string value);
        Task<bool> UpdateTreeNodeAttribute(string externalId, string name, string value);
        Task<TreeNodeAttributeView> GetTreeNodeAttribute(string externalId, string name);
        Task<List<TreeNodeAttributeView>> GetTreeNodeAttributes(string externalId);
        /// <summary>
        /// DeleteTreeNodeAttributes has three overloads: one external id, one tree node id, or a
        /// list of tree node ids.
        /// </summary>
        Task<bool> DeleteTreeNodeAttributes(string externalId);
        Task<bool> DeleteTreeNodeAttributes(int treeNodeId);
        /// <summary>
        /// Setting reads take a key and a default supplied by the caller, with typed variants for
        /// bool and int and a string form below.
        /// </summary>
        Task<bool> GetSystemSettingBool(string key, bool defaultValue = false);
        Task<int> GetSystemSettingInt(string key, int defaultValue = 0);
        Task<string> GetSystemSetting(string key, string defaultValue = "");
        Task<bool> SaveJobStatusTypeTrees(JobStatusTypeTreesResponse response);
        Task<bool> DeleteGoneJobStatusTypeTrees(List<int> treeIds);
        Task<bool> SaveJobPriorityTypes(JobPriorityTypesResponse response);
        Task<bool> DeleteGoneJobPriorityTypes(List<int> priorityIds);
        Task<string> GetCrewNames(List<int> crewIds);
        Task<CrewView> GetCrew(int crewId);
        Task<string> GetClosedJobStatuses();
        /// <summary>
        /// Takes a nullable priority id, like GetJobStatusTypeTree.
        /// </summary>
        Task<JobPriorityTypeView> GetJobPriorityById(int? jobPriorityTypeId);
        Task<List<int>> GetJobStatusTypeIdsForJobStatusCodes(List<string> jobStatusCodes);
        Task<bool> SaveTreeNodeAttributes(List<TreeNodeAttributeView> views);
        Task<bool> DeleteTreeNodeAttributes(List<int> treeNodeIds);
        Task<bool> DeleteGoneLookups(List<int> lookupIds);
        /// <summary>
        /// SaveLookups takes a list of lookup views, while SaveLookupTypes handles the lookup types
        /// separately.
        /// </summary>
        Task<bool> SaveLookups(List<LookupView> lookups);
    }
}
