/*
 * Declares the Refit contracts for sign-in and for the job client's sync traffic, plus the service
 * used to sign in and obtain a token. IApiAuth calls carry no Authorization header, so they can
 * run before any token exists. IApiAuthService offers a scheme refresh, a login that yields a
 * LoginResultType, and a token getter. IApiClient covers jobs, binary attachments, reference data
 * with matching gone lists, tree nodes, route plans, messages and device registration; each call
 * sends a Bearer header whose token is supplied where the client is built.
 */
using DalvaNex.Client.Models;
using Refit;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiAuth
    {
        [Get("/login/scheme")]
        Task<AuthenticationScheme> GetAuthenticationScheme();

        /// <summary>
        /// Login and Refresh both resolve to LoginSuccess; Refresh posts a RefreshRequest body
        /// instead of credentials.
        /// </summary>
        [Post("/login")]
        Task<LoginSuccess> Login([Body]AuthRequest authRequest);

        [Post("/login/refresh")]
        Task<LoginSuccess> Refresh([Body]RefreshRequest refreshRequest);
    }

    public interface IApiAuthService
    {
        Task RefreshAuthenticationScheme();
        Task<Enums.LoginResultType> Login(string username, string password);
        Task<string> GetToken();
    }

	public interface IApiClient
	{
        /// <summary>
        /// Routes fill braced path segments from id arguments and send the remaining GET arguments,
        /// such as the lastSyncTime and jobMasterIds strings, as query values.
        /// </summary>
        [Get("/jobs/synclist")]
        [Headers("Authorization: Bearer")]
        Task<JobSyncView> GetSyncList(string lastSyncTime);

        [Get("/jobs/jobdata")]
        [Headers("Authorization: Bearer")]
        Task<JobDataResponse> GetJobData(string jobMasterIds);

        /// <summary>
        /// Jobs go up as a JSON list in the body, and the JobDataUpdateResponse carries the
        /// server's reply for the whole batch.
        /// </summary>
        [Post("/jobs/jobdata")]
        [Headers("Authorization: Bearer")]
        Task<JobDataUpdateResponse> UploadJobs([Body]List<JobMasterView> jobs);

        /// <summary>
        /// Calls that return HttpResponseMessage hand back the raw response, and Refit does not
        /// throw for a failure status on them, so callers must check the status themselves.
        /// </summary>
        [Post("/jobs/changestatus")]
        [Headers("Authorization: Bearer")]
        Task<HttpResponseMessage> ChangeStatus([Body]JobStatusHistoryViewWrapper wrapper);

        [Get("/jobs/fieldbinarydata/{fieldBinaryDataId}")]
        [Headers("Authorization: Bearer")]
        Task<HttpResponseMessage> GetFieldBinaryData(int fieldBinaryDataId);

        /// <summary>
        /// Multipart sends multipart/form-data. AliasAs names the part files, and the ByteArrayPart
        /// supplies the bytes along with its file name and content type.
        /// </summary>
        [Multipart]
        [Post("/jobs/{jobMasterId}/fieldbinarydata")]
        [Headers("Authorization: Bearer")]
        Task<List<JobFieldBinaryDetailView>> UploadFieldBinaryData(int jobMasterId, [AliasAs("files")]ByteArrayPart bytes);

        [Get("/jobs/gridbinarydata/{gridBinaryDataId}")]
        [Headers("Authorization: Bearer")]
        Task<HttpResponseMessage> GetGridBinaryData(int gridBinaryDataId);

        /// <summary>
        /// Same upload shape as field binary data, but on the grid route and answered with grid
        /// detail views.
        /// </summary>
        [Multipart]
        [Post("/jobs/{jobMasterId}/gridbinarydata")]
        [Headers("Authorization: Bearer")]
        Task<List<JobGridBinaryDetailView>> UploadGridBinaryData(int jobMasterId, [AliasAs("files")]ByteArrayPart bytes);

        [Get("/versions")]
        [Headers("Authorization: Bearer")]
        Task<List<VersionNumber>> GetVersionNumbers(int staticDataVersionNumber);

        /// <summary>
        /// Each reference-data read below takes a nullable from and is paired with a gone call.
        /// Most gone calls return bare integer ids, while GetGoneJobTypes returns its own response
        /// type.
        /// </summary>
        [Get("/jobtypes")]
        [Headers("Authorization: Bearer")]
        Task<JobTypesResponse> GetJobTypes(DateTime? from);

        [Get("/jobtypes/gone")]
        [Headers("Authorization: Bearer")]
        Task<GoneJobTypesResponse> GetGoneJobTypes(DateTime? from);

        /// <summary>
        /// The id list is a query argument, so how it appears in the URL depends on Refit's
        /// collection formatting settings.
        /// </summary>
        [Get("/jobtypes/pagecollections")]
        [Headers("Authorization: Bearer")]
        Task<List<PageCollectionView>> GetPageCollections(List<int> pageCollectionSnapshotIds);

        [Get("/crews")]
        [Headers("Authorization: Bearer")]
        Task<CrewsResponse> GetCrews(DateTime? from);

        [Get("/crews/gone")]
        [Headers("Authorization: Bearer")]
        Task<List<int>> GetGoneCrews(DateTime? from);

        [Get("/crews/routes")]
        [Headers("Authorization: Bearer")]
        Task<RoutesResponse> GetRouteSummary(string crewIds);

        [Get("/settings")]
        [Headers("Authorization: Bearer")]
        Task<SettingsResponse> GetSettings(DateTime? from);

        [Get("/joblistconfig")]
        [Headers("Authorization: Bearer")]
        Task<JobListConfigsResponse> GetJobListConfig(DateTime? from);

        [Get("/joblistconfig/gone")]
        [Headers("Authorization: Bearer")]
        Task<List<int>> GetGoneJobListConfigTypes(DateTime? from);

        [Get("/lookuptypes")]
        [Headers("Authorization: Bearer")]
        Task<LookupTypesResponse> GetLookupTypes(DateTime? from);

        [Get("/lookuptypes/gone")]
        [Headers("Authorization: Bearer")]
        Task<List<int>> GetGoneLookupTypes(DateTime? from);

        /// <summary>
        /// Two lookup overloads: this GET names one lookup type in the path, while the POST below
        /// carries a LookupsRequestView body. Both send from, skip and take as query values.
        /// </summary>
        [Get("/lookuptypes/{lookupTypeId}/lookups")]
        [Headers("Authorization: Bearer")]
        Task<LookupsResponse> GetLookups(int lookupTypeId, DateTime? from, int skip, int take);

        [Post("/lookuptypes/lookups")]
        [Headers("Authorization: Bearer")]
        Task<LookupsResponse> GetLookups([Body] LookupsRequestView lookupsRequestView, DateTime? from, int skip, int take);

        [Post("/lookuptypes/lookups/gone")]
        [Headers("Authorization: Bearer")]
        Task<List<int>> GetGoneLookups([Body]LookupsRequestView lookupsRequestView, DateTime? from, int skip, int take);

        /// <summary>
        /// Unlike the POST gone call above, this per-type form takes no skip or take.
        /// </summary>
        [Get("/lookuptypes/{lookupTypeId}/lookups/gone")]
        [Headers("Authorization: Bearer")]
        Task<List<int>> GetGoneLookups(int lookupTypeId, DateTime? from);

        [Get("/jobstatustypetrees")]
        [Headers("Authorization: Bearer")]
        Task<JobStatusTypeTreesResponse> GetJobStatusTypeTrees(DateTime? from);

        [Get("/jobstatustypetrees/gone")]
        [Headers("Authorization: Bearer")]
        Task<List<int>> GetGoneJobStatusTypeTrees(DateTime? from);

        [Get("/jobprioritytypes")]
        [Headers("Authorization: Bearer")]
        Task<JobPriorityTypesResponse> GetJobPriorityTypes(DateTime? from);

        [Get("/jobprioritytypes/gone")]
        [Headers("Authorization: Bearer")]
        Task<List<int>> GetGoneJobPriorityTypes(DateTime? from);

        [Get("/treenodes")]
        [Headers("Authorization: Bearer")]
        Task<TreeNodesResponse> GetTreeNodes(string treeNodeIds);

        /// <summary>
        /// This paged sync form shares its name with GetTreeNodes by id string, and the argument
        /// list picks the route; onlyActive is sent as a query value.
        /// </summary>
        [Get("/treenodes/sync")]
        [Headers("Authorization: Bearer")]
        Task<TreeNodesResponse> GetTreeNodes(string from, int skip, int take, bool onlyActive);
        
        [Get("/treenodes/changed")]
        [Headers("Authorization: Bearer")]
        Task<ChangedTreeNodesResponse> GetChangedTreeNodes(string externalIds, DateTime? from);

        [Get("/treenodes/gone")]
        [Headers("Authorization: Bearer")]
        Task<List<int>> GetGoneTreeNodes(string externalIds, DateTime? from);

        /// <summary>
        /// Posting a RoutePlanRequest returns a RoutePlanStateResponse, and GetCrewRoutePlanState
        /// below reads a plan's state again by crew id and plan id.
        /// </summary>
        [Post("/crews/{crewId}/routeplans")]
        [Headers("Authorization: Bearer")]
        Task<RoutePlanStateResponse> RequestCrewRoutePlan(int crewId, [Body]RoutePlanRequest routePlan);
        
        [Get("/crews/{crewId}/routeplans/{routePlanId}")]
        [Headers("Authorization: Bearer")]
        Task<RoutePlanStateResponse> GetCrewRoutePlanState(int crewId, int routePlanId);

        [Get("/messages")]
        [Headers("Authorization: Bearer")]
        Task<MessagesResponse> GetMessages(string crewIds, DateTime? from);

        [Post("/messages/{messageId}/receipts")]
        [Headers("Authorization: Bearer")]
        Task<HttpResponseMessage> PostMessageReceipt(int messageId, [Body]MessageReceiptStatusIdWrapper messageReceiptStatusIdWrapper);

        /// <summary>
        /// A PUT with a TimestampRefresh body against one job, identified by jobMasterId in the
        /// path.
        /// </summary>
        [Put("/jobs/{jobMasterId}/lastUpdated")]
        [Headers("Authorization: Bearer")]
        Task<HttpResponseMessage> UpdateLastUpdated(int jobMasterId, [Body]TimestampRefresh refresh);

        [Post("/user/location")]
        [Headers("Authorization: Bearer")]
        Task<HttpResponseMessage> PostUserLocation([Body]LocationView location);

        [Post("/cloudnotification/installation")]
        [Headers("Authorization: Bearer")]
        Task<HttpResponseMessage> CloudNotificationInstallDevice([Body]CloudDeviceModel cloudDeviceModel);

        /// <summary>
        /// deviceId is a path segment, so Refit URL-encodes it into the route.
        /// </summary>
        [Delete("/cloudnotification/installation/{deviceId}")]
        [Headers("Authorization: Bearer")]
        Task<HttpResponseMessage> CloudNotificationUninstallDevice(string deviceId);
    }
}
