/*
 * Wraps the Refit client exposed by the wrapper service's ApiClient property, forwarding sync
 * downloads, uploads, route planning, messaging and cloud device registration calls. Most methods
 * catch exceptions, log them through the log service and return a fallback of null, an empty list
 * or false, so callers must check results rather than catch. GetJobData, GetFieldBinaryData,
 * GetGridBinaryData and UploadJobs have no catch, so their exceptions reach the caller.
 * GetVersionNumbers, GetJobTypes and GetPageCollections catch only NoNetworkConnectionException
 * and ApiException. The class keeps no state besides its two injected services.
 */
using DalvaNex.Client.Exceptions;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Polly;
using Refit;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace DalvaNex.Client.Services
{
    public class ApiClientService : IApiClientService
    {
        private readonly ILogService _logService;
        /// <summary>
        /// The client is read from the wrapper's ApiClient property on every call and never stored
        /// here, so each request uses whatever client the wrapper returns at that moment.
        /// </summary>
        private readonly IApiWrapperService _apiWrapperService;

        public ApiClientService(ILogService logService, IApiWrapperService apiWrapperService)
        {
            _logService = logService;
            _apiWrapperService = apiWrapperService;
        }

        /// <summary>
        /// Every exception is caught and logged, so a null result means either a failed call or a
        /// null body from the server; callers cannot tell which.
        /// </summary>
        public async Task<JobSyncView> GetSyncList(string lastSyncTime)
        {
            JobSyncView syncList = null;

            try
            {
                syncList = await _apiWrapperService.ApiClient.GetSyncList(lastSyncTime);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return syncList;
        }

        /// <summary>
        /// No catch here: network errors and Refit ApiExceptions propagate to the caller unlogged.
        /// </summary>
        public async Task<JobDataResponse> GetJobData(string jobMasterIds)
        {
            return await _apiWrapperService.ApiClient.GetJobData(jobMasterIds);
        }

        public async Task<byte[]> GetFieldBinaryData(int fieldBinaryDataId)
        {
            var response = await _apiWrapperService.ApiClient.GetFieldBinaryData(fieldBinaryDataId);
            // EnsureSuccessStatusCode throws HttpRequestException for any non-2xx status, so an
            // error body is never returned as file bytes; nothing here catches it.
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// Same flow as GetFieldBinaryData, but for binary data stored against grid cells.
        /// </summary>
        public async Task<byte[]> GetGridBinaryData(int gridBinaryDataId)
        {
            var response = await _apiWrapperService.ApiClient.GetGridBinaryData(gridBinaryDataId);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsByteArrayAsync();
        }

        public async Task<List<VersionNumber>> GetVersionNumbers(int staticDataVersionNumber)
        {
            // The list starts empty, so a caught failure returns an empty list rather than null; a
            // null body from the client would still replace it with null.
            List<VersionNumber> versions = new List<VersionNumber>();

            try
            {
                versions = await _apiWrapperService.ApiClient.GetVersionNumbers(staticDataVersionNumber);
            }
            catch (NoNetworkConnectionException ex)
            {
                _logService.LogException(ex);
            }
            catch (ApiException ex)
            {
                _logService.LogException(ex);
            }

            return versions;
        }

        /// <summary>
        /// Returns null after a network or API failure, which the caller must treat as "no job type
        /// changes available".
        /// </summary>
        public async Task<JobTypesResponse> GetJobTypes(DateTime? lastUpdated)
        {
            JobTypesResponse response = null;

            try
            {
                response = await _apiWrapperService.ApiClient.GetJobTypes(lastUpdated);
            }
            catch (NoNetworkConnectionException ex)
            {
                _logService.LogException(ex);
            }
            catch (ApiException ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<GoneJobTypesResponse> GetGoneJobTypes(DateTime? lastUpdated)
        {
            GoneJobTypesResponse response = null;

            try
            {
                response = await _apiWrapperService.ApiClient.GetGoneJobTypes(lastUpdated);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        /// <summary>
        /// Returns null on a network or API error, unlike GetVersionNumbers, which falls back to an
        /// empty list.
        /// </summary>
        public async Task<List<PageCollectionView>> GetPageCollections(List<int> pageCollectionIds)
        {
            List<PageCollectionView> response = null;

            try
            {
                response = await _apiWrapperService.ApiClient.GetPageCollections(pageCollectionIds);
            }
            catch (NoNetworkConnectionException ex)
            {
                _logService.LogException(ex);
            }
            catch (ApiException ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<CrewsResponse> GetCrews(DateTime? lastUpdated)
        {
            CrewsResponse response = null;

            try
            {
                response = await _apiWrapperService.ApiClient.GetCrews(lastUpdated);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<List<int>> GetGoneCrews(DateTime? lastUpdated)
        {
            // Starts as null, so a failure returns null. Most other list-returning Gone methods
            // here (job list configs, lookup types, lookups, status trees, priority types) start
            // from an empty list instead.
            List<int> response = null;

            try
            {
                response = await _apiWrapperService.ApiClient.GetGoneCrews(lastUpdated);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<RoutesResponse> GetRouteSummary(List<int> crews)
        {
            RoutesResponse response = null;

            try
            {
                // The crew id list is turned into a single string by CommaListHelper because the
                // client method takes one string argument.
                response = await _apiWrapperService.ApiClient.GetRouteSummary(CommaListHelper.ToCommaString(crews));
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<SettingsResponse> GetSettings(DateTime? lastUpdated)
        {
            SettingsResponse response = null;

            try
            {
                response = await _apiWrapperService.ApiClient.GetSettings(lastUpdated);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<JobListConfigsResponse> GetJobListConfigTypes(DateTime? lastUpdated)
        {
            JobListConfigsResponse response = null;

            try
            {
                // Calls the client's GetJobListConfig; the result type is the configs response,
                // not a list of types.
                response = await _apiWrapperService.ApiClient.GetJobListConfig(lastUpdated);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<List<int>> GetGoneJobListConfigTypes(DateTime? lastUpdated)
        {
            // Because of the empty default, a failed call looks to the caller like "nothing has
            // been removed".
            List<int> response = new List<int>();

            try
            {
                response = await _apiWrapperService.ApiClient.GetGoneJobListConfigTypes(lastUpdated);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<LookupTypesResponse> GetLookupTypes(DateTime? lastUpdated)
        {
            LookupTypesResponse response = null;

            try
            {
                response = await _apiWrapperService.ApiClient.GetLookupTypes(lastUpdated);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<List<int>> GetGoneLookupTypes(DateTime? lastUpdated)
        {
            List<int> response = new List<int>();

            try
            {
                response = await _apiWrapperService.ApiClient.GetGoneLookupTypes(lastUpdated);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        /// <summary>
        /// skip and take are forwarded unchanged for paging; for example, skip 200 with take 100
        /// asks for up to 100 items after the first 200.
        /// </summary>
        public async Task<LookupsResponse> GetLookups(int lookupTypeId, DateTime? lastUpdated, int skip, int take)
        {
            LookupsResponse response = null;

            try
            {
                response = await _apiWrapperService.ApiClient.GetLookups(lookupTypeId, lastUpdated, skip, take);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        /// <summary>
        /// This overload identifies the lookups by a request view object instead of a single lookup
        /// type id; error handling is the same.
        /// </summary>
        public async Task<LookupsResponse> GetLookups(LookupsRequestView lookupsRequestView, DateTime? lastUpdated, int skip, int take)
        {
            LookupsResponse response = null;

            try
            {
                response = await _apiWrapperService.ApiClient.GetLookups(lookupsRequestView, lastUpdated, skip, take);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<List<int>> GetGoneLookups(int lookupTypeId, DateTime? lastUpdated)
        {
            List<int> response = new List<int>();

            try
            {
                response = await _apiWrapperService.ApiClient.GetGoneLookups(lookupTypeId, lastUpdated);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        /// <summary>
        /// Paged variant of GetGoneLookups; on failure it returns an empty list, so a failed page
        /// cannot be told apart from an empty page.
        /// </summary>
        public async Task<List<int>> GetGoneLookups(LookupsRequestView lookupsRequestView, DateTime? lastUpdated, int skip, int take)
        {
            List<int> response = new List<int>();

            try
            {
                response = await _apiWrapperService.ApiClient.GetGoneLookups(lookupsRequestView, lastUpdated, skip, take);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<JobStatusTypeTreesResponse> GetJobStatusTypeTrees(DateTime? lastUpdated)
        {
            JobStatusTypeTreesResponse response = null;

            try
            {
                response = await _apiWrapperService.ApiClient.GetJobStatusTypeTrees(lastUpdated);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<List<int>> GetGoneJobStatusTypeTrees(DateTime? lastUpdated)
        {
            List<int> response = new List<int>();

            try
            {
                response = await _apiWrapperService.ApiClient.GetGoneJobStatusTypeTrees(lastUpdated);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<JobPriorityTypesResponse> GetJobPriorityTypes(DateTime? lastUpdated)
        {
            JobPriorityTypesResponse response = null;

            try
            {
                response = await _apiWrapperService.ApiClient.GetJobPriorityTypes(lastUpdated);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<List<int>> GetGoneJobPriorityTypes(DateTime? lastUpdated)
        {
            List<int> response = new List<int>();

            try
            {
                response = await _apiWrapperService.ApiClient.GetGoneJobPriorityTypes(lastUpdated);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<TreeNodesResponse> GetTreeNodes(string treeNodeIds)
        {
            TreeNodesResponse response = null;

            try
            {
                response = await _apiWrapperService.ApiClient.GetTreeNodes(treeNodeIds);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        /// <summary>
        /// from defaults to null and is passed as is, leaving the meaning of a missing start time
        /// to the server.
        /// </summary>
        public async Task<ChangedTreeNodesResponse> GetChangedTreeNodes(string externalIds, DateTime? from = null)
        {
            ChangedTreeNodesResponse response = null;

            try
            {
                response = await _apiWrapperService.ApiClient.GetChangedTreeNodes(externalIds, from);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<List<int>> GetGoneTreeNodes(string externalIds, DateTime? from)
        {
            // Returns null on failure, unlike the other list-returning Gone methods that default
            // to an empty list.
            List<int> response = null;

            try
            {
                response = await _apiWrapperService.ApiClient.GetGoneTreeNodes(externalIds, from);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<bool> ChangeJobStatus(List<JobStatusHistoryView> statuses)
        {
            bool retval = false;

            try
            {
                // The status list is wrapped in JobStatusHistoryViewWrapper because the client's
                // ChangeStatus takes the wrapper as its body.
                var request = new JobStatusHistoryViewWrapper
                {
                    JobChanges = statuses
                };

                var response = await _apiWrapperService.ApiClient.ChangeStatus(request);

                // Only HTTP 202 Accepted counts as success; a 200 OK or 204 No Content still
                // leaves retval false. A null response throws inside the try and also ends as
                // false.
                if (response.StatusCode == HttpStatusCode.Accepted) retval = true;
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return retval;
        }

        /// <summary>
        /// No catch: any exception from the upload propagates to the caller.
        /// </summary>
        public async Task<JobDataUpdateResponse> UploadJobs(System.Collections.Generic.List<JobMasterView> jobs)
        {
            return await _apiWrapperService.ApiClient.UploadJobs(jobs);
        }

        public async Task<bool> UploadFieldBinary(int jobMasterId, JobFieldBinaryData fieldBinary)
        {
            // retval starts true and only an exception turns it false. The client call's return
            // value is not inspected, so the result depends entirely on whether the client throws.
            bool retval = true;

            try
            {
                // The multipart file name carries the page field id as text, e.g. PageFieldId 42
                // gives "42". A null fieldBinary throws here and yields false.
                var byteArray = new ByteArrayPart(fieldBinary.FieldValueBytes, fieldBinary.PageFieldId.ToString());

                await _apiWrapperService.ApiClient.UploadFieldBinaryData(jobMasterId, byteArray);
            }
            catch (Exception ex)
            {
                retval = false;

                _logService.LogException(ex);
            }

            return retval;
        }

        public async Task<bool> UploadGridBinary(int jobMasterId, JobGridBinaryData gridBinary)
        {
            bool retval = true;

            try
            {
                // Packs three values into the file name, comma separated: PageFieldId 42,
                // GridColumnId 5, RowNumber 3 gives "42,5,3".
                string fileName = $"{gridBinary.PageFieldId},{gridBinary.GridColumnId},{gridBinary.RowNumber}";

                var byteArray = new ByteArrayPart(gridBinary.FieldValueBytes, fileName);

                await _apiWrapperService.ApiClient.UploadGridBinaryData(jobMasterId, byteArray);
            }
            catch (Exception ex)
            {
                retval = false;

                _logService.LogException(ex);
            }

            return retval;
        }

        public async Task<RoutePlanStateResponse> RequestCrewRoutePlan(int crewId, System.Collections.Generic.List<int> jobMasterIds, double latitude, double longitude)
        {
            RoutePlanStateResponse response = null;

            try
            {
                // Job ids and the start coordinates go in the request body; crewId is passed to
                // the client as a separate argument.
                var request = new RoutePlanRequest
                {
                    JobMasterIds = jobMasterIds,
                    StartLatitude = latitude,
                    StartLongitude = longitude
                };

                response = await _apiWrapperService.ApiClient.RequestCrewRoutePlan(crewId, request);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        /// <summary>
        /// Returns the same RoutePlanStateResponse type as RequestCrewRoutePlan, or null if the
        /// client call fails.
        /// </summary>
        public async Task<RoutePlanStateResponse> GetCrewRoutePlanStatus(int crewId, int routePlanId)
        {
            RoutePlanStateResponse response = null;

            try
            {
                response = await _apiWrapperService.ApiClient.GetCrewRoutePlanState(crewId, routePlanId);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<MessagesResponse> GetMessages(System.Collections.Generic.List<int> crews, DateTime? from)
        {
            MessagesResponse response = null;

            try
            {
                // Crew ids are flattened with CommaListHelper as in GetRouteSummary; from is
                // passed through unchanged, including null.
                response = await _apiWrapperService.ApiClient.GetMessages(CommaListHelper.ToCommaString(crews), from);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<bool> PostMessageReceipt(int messageId, int messageReceiptStatusId)
        {
            bool retval = false;

            try
            {
                var request = new MessageReceiptStatusIdWrapper
                {
                    MessageReceiptStatusId = messageReceiptStatusId
                };

                var response = await _apiWrapperService.ApiClient.PostMessageReceipt(messageId, request);

                // As in ChangeJobStatus, only 202 Accepted is treated as success.
                if (response.StatusCode == HttpStatusCode.Accepted) retval = true;
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return retval;
        }

        public async Task<bool> UpdateLastUpdated(int jobMasterId, string lastSyncTime)
        {
            bool retval = true;

            try
            {
                var timestampRefresh = new TimestampRefresh
                {
                    LastUpdated = lastSyncTime
                };

                var response = await _apiWrapperService.ApiClient.UpdateLastUpdated(jobMasterId, timestampRefresh);

                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status is thrown as an exception so it takes the same catch
                    // path as a transport error: it is logged and false is returned.
                    throw new Exception($"Could not update LastUpdated for JobMasterId - {jobMasterId}");
                }
            }
            catch (Exception ex)
            {
                retval = false;

                _logService.LogException(ex);
            }

            return retval;
        }

        /// <summary>
        /// Returns true unless the client call throws; no status code is checked.
        /// </summary>
        public async Task<bool> LogUserLocation(LocationView location)
        {
            bool retval = true;

            try
            {
                await _apiWrapperService.ApiClient.PostUserLocation(location);
            }
            catch (Exception ex)
            {
                retval = false;

                _logService.LogException(ex);
            }

            return retval;
        }

        public async Task<TreeNodesResponse> GetTreeNodes(DateTime? from, int skip, int take, bool onlyActive = false)
        {
            TreeNodesResponse response = null;

            try
            {
                // The "s" format gives a yyyy-MM-ddTHH:mm:ss string with no fraction or offset,
                // and the DateTime's Kind is not converted. A null from is sent as null.
                string fromDate = from.HasValue ? from.Value.ToString("s") : null;
                response = await _apiWrapperService.ApiClient.GetTreeNodes(fromDate, skip, take, onlyActive);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return response;
        }

        public async Task<bool> CloudNotificationInstallDevice(CloudDeviceModel cloudDeviceModel)
        {
            bool retval = true;

            try
            {
                var response = await _apiWrapperService.ApiClient.CloudNotificationInstallDevice(cloudDeviceModel);

                if (!response.IsSuccessStatusCode)
                {
                    // The null-conditional ?. keeps message building from throwing when the model
                    // is null; the message then ends after the dash.
                    throw new Exception($"Could not install cloud device - {cloudDeviceModel?.DeviceId}");
                }
            }
            catch (Exception ex)
            {
                retval = false;

                _logService.LogException(ex);
            }

            return retval;
        }

        public async Task<bool> CloudNotificationUninstallDevice(string deviceId)
        {
            bool retval = true;

            try
            {
                var response = await _apiWrapperService.ApiClient.CloudNotificationUninstallDevice(deviceId);

                // Any non-2xx status is thrown and caught below, so it is logged and false is
                // returned.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Could not uninstall cloud device - {deviceId}");
                }
            }
            catch (Exception ex)
            {
                retval = false;

                _logService.LogException(ex);
            }

            return retval;
        }
    }
}
