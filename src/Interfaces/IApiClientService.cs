/*
 * Declares the asynchronous calls the client makes to its server for job sync, job and binary
 * upload and download, reference data, crews, routes, job status changes, messages, user location
 * and cloud notification device registration. Most reference data comes in pairs: a Get call takes
 * a nullable lastUpdated time and a matching GetGone call returns a list of int ids. Several id
 * sets travel as one string, such as jobMasterIds, treeNodeIds and externalIds, while others go as
 * List<int>.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiClientService
    {
        /// <summary>
        /// The sync time is a string here, not the nullable DateTime that the reference-data calls
        /// take.
        /// </summary>
        Task<JobSyncView> GetSyncList(string lastSyncTime);
        Task<JobDataResponse> GetJobData(string jobMasterIds);
        Task<JobDataUpdateResponse> UploadJobs(List<JobMasterView> jobs);
        /// <summary>
        /// Binaries are uploaded one at a time per job, apart from UploadJobs; the bool carries the
        /// result.
        /// </summary>
        Task<bool> UploadFieldBinary(int jobMasterId, JobFieldBinaryData fieldBinary);
        Task<bool> UploadGridBinary(int jobMasterId, JobGridBinaryData gridBinary);
        /// <summary>
        /// Downloads return raw bytes for one binary data id.
        /// </summary>
        Task<byte[]> GetFieldBinaryData(int fieldBinaryDataId);
        Task<byte[]> GetGridBinaryData(int gridBinaryDataId);
        Task<List<VersionNumber>> GetVersionNumbers(int staticDataVersionNumber);
        Task<JobTypesResponse> GetJobTypes(System.DateTime? lastUpdated);
        Task<GoneJobTypesResponse> GetGoneJobTypes(System.DateTime? lastUpdated);
        Task<List<PageCollectionView>> GetPageCollections(List<int> pageCollectionIds);
        Task<CrewsResponse> GetCrews(System.DateTime? lastUpdated);
        Task<List<int>> GetGoneCrews(System.DateTime? lastUpdated);
        Task<RoutesResponse> GetRouteSummary(List<int> crews);
        Task<SettingsResponse> GetSettings(System.DateTime? lastUpdated);
        Task<JobListConfigsResponse> GetJobListConfigTypes(System.DateTime? lastUpdated);
        Task<List<int>> GetGoneJobListConfigTypes(System.DateTime? lastUpdated);
        Task<LookupTypesResponse> GetLookupTypes(System.DateTime? lastUpdated);
        Task<List<int>> GetGoneLookupTypes(System.DateTime? lastUpdated);
        /// <summary>
        /// Two overloads pick lookups either by a single lookupTypeId or by a LookupsRequestView;
        /// skip and take page the results.
        /// </summary>
        Task<LookupsResponse> GetLookups(int lookupTypeId, System.DateTime? lastUpdated, int skip, int take);
        Task<LookupsResponse> GetLookups(LookupsRequestView lookupsRequestView, System.DateTime? lastUpdated, int skip, int take);
        Task<List<int>> GetGoneLookups(int lookupTypeId, System.DateTime? lastUpdated);
        /// <summary>
        /// Unlike the int overload above, this GetGoneLookups overload also takes skip and take.
        /// </summary>
        Task<List<int>> GetGoneLookups(LookupsRequestView lookupsRequestView, System.DateTime? lastUpdated, int skip, int take);
        Task<JobStatusTypeTreesResponse> GetJobStatusTypeTrees(System.DateTime? lastUpdated);
        Task<List<int>> GetGoneJobStatusTypeTrees(System.DateTime? lastUpdated);
        Task<JobPriorityTypesResponse> GetJobPriorityTypes(System.DateTime? lastUpdated);
        Task<List<int>> GetGoneJobPriorityTypes(System.DateTime? lastUpdated);
        /// <summary>
        /// onlyActive defaults to false, and from is nullable; skip and take page the nodes.
        /// </summary>
        Task<TreeNodesResponse> GetTreeNodes(System.DateTime? from, int skip, int take, bool onlyActive = false);
        Task<TreeNodesResponse> GetTreeNodes(string treeNodeIds);
        /// <summary>
        /// from defaults to null here, while GetGoneTreeNodes below requires a value to be passed,
        /// even if null.
        /// </summary>
        Task<ChangedTreeNodesResponse> GetChangedTreeNodes(string externalIds, System.DateTime? from = null);
        Task<List<int>> GetGoneTreeNodes(string externalIds, System.DateTime? from);
        Task<bool> ChangeJobStatus(List<JobStatusHistoryView> statuses);
        /// <summary>
        /// Both route plan calls return RoutePlanStateResponse; the status call names a plan by
        /// crewId plus routePlanId.
        /// </summary>
        Task<RoutePlanStateResponse> RequestCrewRoutePlan(int crewId, List<int> jobMasterIds, double latitude, double longitude);
        Task<RoutePlanStateResponse> GetCrewRoutePlanStatus(int crewId, int routePlanId);
        Task<MessagesResponse> GetMessages(List<int> crews, System.DateTime? from);
        Task<bool> PostMessageReceipt(int messageId, int messageReceiptStatusId);
        Task<bool> UpdateLastUpdated(int jobMasterId, string lastSyncTime);
        Task<bool> LogUserLocation(LocationView location);
        Task<bool> CloudNotificationInstallDevice(CloudDeviceModel cloudDeviceModel);
        Task<bool> CloudNotificationUninstallDevice(string deviceId);
    }
}
