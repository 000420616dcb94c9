/*
 * Declares the HTTP contract for the job, configuration, route plan, message, location and cloud
 * notification endpoints. Refit builds the implementation from the attributes, so each method's
 * verb and path template decide the request it sends. Parameters named in a template fill that
 * part of the URL, and the remaining simple parameters go into the query string. [Body] parameters
 * become the request body, as JSON unless UrlEncoded form encoding is given. Methods returning
 * HttpResponseMessage give back the raw response for the caller to read.
 */
using DalvaNex.Client.Models;
using Refit;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{    
    public interface IApiClient
    {
        #region Job methods

        /// <summary>
        /// The lastSyncTime string is sent in the query as the caller gives it, so the caller must
        /// format it the way the server reads it.
        /// </summary>
        [Get("/sync")]
        Task<JobSyncView> GetSyncList(string lastSyncTime = null);
        
        /// <summary>
        /// jobMasterIds is one query value, so a caller with several ids must join them into a
        /// single string.
        /// </summary>
        [Get("/api/jobs")]
        Task<JobDataResponse> GetJobData(string jobMasterIds);
        
        /// <summary>
        /// The job list is sent as a JSON body.
        /// </summary>
        [Post("/api/jobs")]
        Task<JobDataUpdateResponse> UploadJobs([Body]List<JobMasterView> jobs);
        
        /// <summary>
        /// The wrapper is serialized as the JSON body, and no response model is deserialized.
        /// </summary>
        [Post("/api/jobs/addhistory")]
        Task<HttpResponseMessage> ChangeStatus([Body] JobStatusHistoryViewWrapper wrapper);

        /// <summary>
        /// The Accept header asks for raw bytes, which the caller reads from the returned response
        /// content, for example with ReadAsByteArrayAsync.
        /// </summary>
        [Headers("Accept: application/octet-stream")]
        [Get("/api/jobs/getfieldbinarydata/{fieldBinaryDataId}")]
        Task<HttpResponseMessage> GetFieldBinaryData(int fieldBinaryDataId);

        /// <summary>
        /// The Multipart attribute describes how the file part is sent.
        /// </summary>
        [Multipart]
        [Post("/api/jobs/{jobMasterId}/uploadfieldbinarydata")]
        Task<List<JobFieldBinaryDetailView>> UploadFieldBinaryData(int jobMasterId, [AliasAs("files")]ByteArrayPart bytes);

        /// <summary>
        /// Same pattern as the field download, but keyed by a grid binary data id.
        /// </summary>
        [Headers("Accept: application/octet-stream")]
        [Get("/api/jobs/getgridbinarydata/{gridBinaryDataId}")]
        Task<HttpResponseMessage> GetGridBinaryData(int gridBinaryDataId);

        /// <summary>
        /// As with the field upload, the bytes are sent as a multipart form part named files, and
        /// the reply is deserialized into a list of grid binary details.
        /// </summary>
        [Multipart]
        [Post("/api/jobs/{jobMasterId}/uploadgridbinarydata")]
        Task<List<JobGridBinaryDetailView>> UploadGridBinaryData(int jobMasterId, [AliasAs("files")]ByteArrayPart bytes);

        #endregion
        #region FieldConfig Methods

        /// <summary>
        /// The static data version number fills the last path segment.
        /// </summary>
        [Get("/api/landing/GetVersionNumbers/{staticDataVersionNumber}")]
        Task<List<VersionNumber>> GetVersionNumbers(int staticDataVersionNumber);

        /// <summary>
        /// When from is supplied it is sent as a query parameter. Each matching GetGone call below
        /// takes the same argument but returns only a list of integers.
        /// </summary>
        [Get("/api/landing/GetJobTypes")]
        Task<JobTypesResponse> GetJobTypes(DateTime? from = null);
        
        [Get("/api/landing/GetGoneJobTypes")]
        Task<GoneJobTypesResponse> GetGoneJobTypes(DateTime? from = null);

        /// <summary>
        /// This sends a POST with the id list as a JSON array body, for example [3, 7], rather than
        /// putting the ids in the query string.
        /// </summary>
        [Post("/api/landing/GetPageCollections")]
        Task<List<PageCollectionView>> GetPageCollections([Body]List<int> pageCollectionSnapshotIds);
        
        [Get("/api/landing/GetCrews")]
        Task<CrewsResponse> GetCrews(DateTime? from = null);
       
        [Get("/api/landing/GetGoneCrews")]
        Task<List<int>> GetGoneCrews(DateTime? from = null);
        
        /// <summary>
        /// crewIds is one query string value, not a list.
        /// </summary>
        [Get("/api/landing/GetRouteSummary")]
        Task<RoutesResponse> GetRouteSummary(string crewIds);

        [Get("/api/landing/GetSettings")]
        Task<SettingsResponse> GetSettings(DateTime? from = null);

        [Get("/api/landing/GetJobListConfig")]
        Task<JobListConfigsResponse> GetJobListConfig(DateTime? from = null);
        
        [Get("/api/landing/GetGoneJobListConfigTypes")]
        Task<List<int>> GetGoneJobListConfigTypes(DateTime? from = null);
         
        [Get("/api/landing/GetLookupTypes")]
        Task<LookupTypesResponse> GetLookupTypes(DateTime? from = null);
        
        [Get("/api/landing/GetGoneLookupTypes")]
        Task<List<int>> GetGoneLookupTypes(DateTime? from = null);
        
        /// <summary>
        /// GetLookups has two overloads. This one sends a GET with lookupTypeId in the query
        /// template and adds from, skip and take as further query parameters. The POST overload
        /// below sends a form-encoded LookupsRequestView instead.
        /// </summary>
        [Get("/api/landing/GetLookups?lookupTypeId={lookupTypeId}")]
        Task<LookupsResponse> GetLookups(int lookupTypeId, DateTime? from = null, int skip = 0, int take = 0);

        /// <summary>
        /// Only the request view is form-encoded into the body, while from, skip and take still
        /// travel in the query string.
        /// </summary>
        [Post("/api/landing/GetLookups")]
        Task<LookupsResponse> GetLookups([Body(BodySerializationMethod.UrlEncoded)] LookupsRequestView lookupsRequestView, DateTime? from = null, int skip = 0, int take = 0);
        
        [Post("/api/landing/GetGoneLookups")]
        Task<List<int>> GetGoneLookups([Body(BodySerializationMethod.UrlEncoded)] LookupsRequestView lookupsRequestView, DateTime? from = null, int skip = 0, int take = 0);        
      
        /// <summary>
        /// This is the GET form of GetGoneLookups, with lookupTypeId in the query template and no
        /// paging parameters.
        /// </summary>
        [Get("/api/landing/GetGoneLookups?lookupTypeId={lookupTypeId}")]
        Task<List<int>> GetGoneLookups(int lookupTypeId, DateTime? from = null);
        
        [Get("/api/landing/GetJobStatusTypeTrees")]
        Task<JobStatusTypeTreesResponse> GetJobStatusTypeTrees(DateTime? from = null);
      
        [Get("/api/landing/GetGoneJobStatusTypeTrees")]
        Task<List<int>> GetGoneJobStatusTypeTrees(DateTime? from = null);
        
        [Get("/api/landing/GetJobPriorityTypes")]
        Task<JobPriorityTypesResponse> GetJobPriorityTypes(DateTime? from = null);
       
        [Get("/api/landing/GetGoneJobPriorityTypes")]
        Task<List<int>> GetGoneJobPriorityTypes(DateTime? from = null);
        
        /// <summary>
        /// Both GetTreeNodes overloads call the same GET path. This one sends only treeNodeIds,
        /// while the next sends paging and an onlyActive flag.
        /// </summary>
        [Get("/api/landing/GetTreeNodes")]
        Task<TreeNodesResponse> GetTreeNodes(string treeNodeIds);
       
        /// <summary>
        /// Here from is typed as a string rather than DateTime?. onlyActive defaults to true, so a
        /// caller must pass false to send onlyActive=false.
        /// </summary>
        [Get("/api/landing/GetTreeNodes")]
        Task<TreeNodesResponse> GetTreeNodes(string from = null, int skip = 0, int take = 0, bool onlyActive = true);
      
        /// <summary>
        /// Both externalIds and from are sent as query parameters.
        /// </summary>
        [Get("/api/landing/GetChangedTreeNodes")]
        Task<ChangedTreeNodesResponse> GetChangedTreeNodes(string externalIds, DateTime? from = null);
        
        [Get("/api/landing/GetGoneTreeNodes")]
        Task<List<int>> GetGoneTreeNodes(string externalIds, DateTime? from = null);

        #endregion
        #region Route Plan Methods

        /// <summary>
        /// crewId fills the path, and the RoutePlanRequest is form-encoded into the POST body.
        /// </summary>
        [Post("/api/landing/plans/request/{crewId}")]
        Task<RoutePlanStateResponse> RequestCrewRoutePlan(int crewId, [Body(BodySerializationMethod.UrlEncoded)] RoutePlanRequest routePlan);
        
        /// <summary>
        /// This uses the same request path with routePlanId added, and it returns the same
        /// RoutePlanStateResponse type as RequestCrewRoutePlan.
        /// </summary>
        [Get("/api/landing/plans/request/{crewId}/{routePlanId}")]
        Task<RoutePlanStateResponse> GetCrewRoutePlanState(int crewId, int routePlanId);        

        #endregion
        #region Messages

        [Get("/api/landing/GetMessages")]
        Task<MessagesResponse> GetMessages(string crewIds, DateTime? from = null);
        
        /// <summary>
        /// messageId fills the path, and the receipt status wrapper is form-encoded into the body.
        /// </summary>
        [Post("/api/landing/PostMessageReceipt/{messageId}")]
        Task<HttpResponseMessage> PostMessageReceipt(int messageId, [Body(BodySerializationMethod.UrlEncoded)] MessageReceiptStatusIdWrapper messageReceiptStatusIdWrapper);

        /// <summary>
        /// jobMasterId fills the path, and the TimestampRefresh object is form-encoded into the
        /// body.
        /// </summary>
        [Post("/api/jobs/{jobMasterId}/updatelastupdated")]
        Task<HttpResponseMessage> UpdateLastUpdated(int jobMasterId, [Body(BodySerializationMethod.UrlEncoded)] TimestampRefresh refresh);

        #endregion
        #region Location Methods

        /// <summary>
        /// Location Update
        /// </summary>
        [Post("/api/UserLocation")]
        Task<HttpResponseMessage> PostUserLocation(LocationView location);

        #endregion
        #region Cloud Notifications

        [Post("/api/CloudNotification/Install")]
        Task<HttpResponseMessage> CloudNotificationInstallDevice(CloudDeviceModel cloudDeviceModel);

        /// <summary>
        /// deviceId is a string placed in a path segment, so Refit URL-escapes it.
        /// </summary>
        [Delete("/api/CloudNotification/Uninstall/{deviceId}")]
        Task<HttpResponseMessage> CloudNotificationUninstallDevice(string deviceId);

        #endregion
    }
}
