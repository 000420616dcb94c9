/*
 * Wraps calls on the ApiPrisaRaMetadata client of an injected IApiWrapperService so that
 * exceptions thrown by those remote calls are logged and swallowed rather than passed to the
 * caller. Each method awaits a single remote call inside a try block, and every catch clause hands
 * the exception to the injected ILogService and does not rethrow. Callers learn of failure only
 * from the return value. Most reads return null, the GIS export list, version numbers and settings
 * return a freshly built empty object or list, the bool uploads return false, and the _WithSuccess
 * uploads return null. Optional DateTime filters are turned into sortable strings before sending,
 * and one overload builds a byte range for partial downloads.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using DalvaNex.Client.Exceptions;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Refit;

namespace DalvaNex.Client.Services
{
    public class ApiPrisaRaMetadataService : IApiPrisaRaMetadataService
    {
        /// <summary>
        /// Receives every exception caught in this class; since no catch block rethrows, this log
        /// entry is the only trace a failed call leaves.
        /// </summary>
        private readonly ILogService _logService;
        /// <summary>
        /// Supplies the ApiPrisaRaMetadata client used by every remote call; the property is read
        /// afresh on each call, so whatever instance the wrapper exposes at that moment is the one
        /// used.
        /// </summary>
        private readonly IApiWrapperService _apiWrapperService;
        /// <summary>
        /// Stores both dependencies as given with no null checks, so a null argument only shows up
        /// on the first call that uses it.
        /// </summary>
        public ApiPrisaRaMetadataService(ILogService logService, IApiWrapperService apiWrapperService)
        {
            _logService = logService;
            _apiWrapperService = apiWrapperService;
        }

        /// <summary>
        /// Starts from a new empty response rather than null, so on any failure the caller still
        /// receives an object with default contents. The from string is forwarded unchanged, with
        /// none of the date formatting the DateTime-based methods apply.
        /// </summary>
        public async Task<GisExportInfoResponse> GetGisExports(string from)
        {
            GisExportInfoResponse gisExportsResponse = new GisExportInfoResponse();

            try
            {
                gisExportsResponse = await _apiWrapperService.ApiPrisaRaMetadata.GetGisExports(from);
            }
            catch (NoNetworkConnectionException nne)
            {
                // Network loss, Refit's ApiException and any other exception are all handled
                // identically. The specific clauses must stay above catch (Exception), because C#
                // rejects a clause made unreachable by an earlier catch of a base type.
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return gisExportsResponse;
        }

        /// <summary>
        /// Returns the raw HttpContent for a whole export, or null if the call threw, so callers
        /// must check for null before reading the content.
        /// </summary>
        public async Task<HttpContent> GetGisExport(int gisExportId)
        {
            HttpContent httpContent = null;

            try
            {
                httpContent = await _apiWrapperService.ApiPrisaRaMetadata.GetGisExport(gisExportId);
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return httpContent;
        }

        /// <summary>
        /// Partial-download overload of GetGisExport; it goes to a separate endpoint method and
        /// returns null on failure, like the full overload.
        /// </summary>
        public async Task<HttpContent> GetGisExport(int gisExportId, long byteFrom, long byteTo)
        {
            HttpContent httpContent = null;

            try
            {
                // Builds a value in HTTP Range header syntax, where both ends are inclusive:
                // byteFrom 0 and byteTo 1023 give "bytes=0-1023", which is the first 1024 bytes.
                // Nothing checks that byteFrom is at most byteTo or that either is non-negative,
                // so such values are sent exactly as formatted.
                string rangeToSend = $"bytes={byteFrom}-{byteTo}";

                httpContent = await _apiWrapperService.ApiPrisaRaMetadata.GetGisExportByRange(gisExportId, rangeToSend);
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return httpContent;
        }

        public async Task GetGisExportFromPrisaRaServer(int gisExportId)
        {
        }

        /// <summary>
        /// Returns true only when the awaited upload completes without throwing; any exception is
        /// logged and turned into false. No result from the upload call is read.
        /// </summary>
        public async Task<bool> UploadSnailTrail(SnailTrail snailTrail)
        {
            try
            {
                await _apiWrapperService.ApiPrisaRaMetadata.UploadSnailTrail(snailTrail);
                return true;
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
                return false;
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
                return false;
            }
            catch (Exception e)
            {
                _logService.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Marks each returned VersionNumber with IsPrisaRa = true before handing the list back.
        /// When the call itself throws, versions still holds the initial empty list, so that list
        /// is what the caller receives.
        /// </summary>
        public async Task<List<VersionNumber>> GetVersionNumbers(int staticDataVersionNumber)
        {
            List<VersionNumber> versions = new List<VersionNumber>();

            try
            {
                versions = await _apiWrapperService.ApiPrisaRaMetadata.GetVersionNumbers(staticDataVersionNumber);
                foreach (var version in versions)
                {
                    version.IsPrisaRa = true;
                }
                // Returning inside the try block means the final return below is reached only
                // after one of the catch blocks has run.
                return versions;
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return versions;
        }

        #region Defect Management

        /// <summary>
        /// Unlike GetVersionNumbers, the fallback here is null, not an empty list, so null signals
        /// a failed fetch while an empty list is whatever the server sent.
        /// </summary>
        public async Task<List<DefectTypeView>> GetDefectTypes()
        {
            List<DefectTypeView> defectTypes = null;

            try
            {
                defectTypes = await _apiWrapperService.ApiPrisaRaMetadata.GetDefectTypes();
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return defectTypes;
        }

        /// <summary>
        /// The skip and take arguments are nullable and are forwarded unchanged, null included;
        /// from is optional and formatted before sending.
        /// </summary>
        public async Task<DefectInspectionHistoryView> GetDefectInspectionHistory(DateTime? from, int? skip, int? take)
        {
            DefectInspectionHistoryView result = null;

            try
            {
                // The "s" standard format yields yyyy-MM-ddTHH:mm:ss, dropping fractional seconds
                // and any time zone marker, so the DateTime's Kind is not conveyed. A null from
                // stays null and is passed on as null.
                string fromString = from.HasValue ? from.Value.ToString("s") : null;
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetDefectInspectionHistory(fromString, skip, take);
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Follows the same pattern as GetDefectTypes: the list comes straight from the client, and
        /// null is returned on any failure.
        /// </summary>
        public async Task<List<ConditionInspectionTypeView>> GetConditionInspectionTypes()
        {
            List<ConditionInspectionTypeView> conditionInspectionTypes = null;

            try
            {
                conditionInspectionTypes = await _apiWrapperService.ApiPrisaRaMetadata.GetConditionInspectionTypes();
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return conditionInspectionTypes;
        }

        /// <summary>
        /// Like GetConditionInspectionTypes, with null as the result of any failure.
        /// </summary>
        public async Task<List<ConditionInspectionFactorView>> GetConditionInspectionFactors()
        {
            List<ConditionInspectionFactorView> conditionInspectionFactors = null;

            try
            {
                conditionInspectionFactors = await _apiWrapperService.ApiPrisaRaMetadata.GetConditionInspectionFactors();
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return conditionInspectionFactors;
        }

        /// <summary>
        /// Mirrors GetDefectInspectionHistory, with the same "s" date formatting and nullable
        /// paging arguments passed through as given.
        /// </summary>
        public async Task<ConditionInspectionHistoryView> GetConditionInspectionHistory(DateTime? from, int? skip, int? take)
        {
            ConditionInspectionHistoryView result = null;

            try
            {
                string fromString = from.HasValue ? from.Value.ToString("s") : null;
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetConditionInspectionHistory(fromString,skip,take);
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return result;
        }

        /// <summary>
        /// Catches only Exception. That still covers NoNetworkConnectionException and ApiException,
        /// since every catchable type derives from it, so the outcome matches the three-clause
        /// methods: a log entry and null.
        /// </summary>
        public async Task<List<MediaView>> GetConditionInspectionHistoryMedia(int inspectionDataId)
        {
            List<MediaView> result = null;

            try
            {
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetConditionInspectionHistoryMedia(inspectionDataId);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return result;
        }

        /// <summary>
        /// The worksRequestNumber is passed as given, with no validation; null is returned on
        /// failure.
        /// </summary>
        public async Task<List<MediaView>> GetDefectInspectionHistoryMedia(string worksRequestNumber)
        {
            List<MediaView> result = null;

            try
            {
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetDefectInspectionHistoryMedia(worksRequestNumber);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return result;
        }

        /// <summary>
        /// The call made is GetAssetAttributeFieldDefinitions, which takes no arguments. Compare
        /// GetAssetAttributes below, which takes date and paging arguments and calls a different
        /// client method.
        /// </summary>
        public async Task<List<AssetAttributeFieldView>> GetAssetAttributeFields()
        {
            List<AssetAttributeFieldView> result = null;

            try
            {
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetAssetAttributeFieldDefinitions();
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return result;
        }

        /// <summary>
        /// This parameterless overload calls GetAssetExtraFieldDefinitions. The overload taking
        /// from, skip and pageSize calls the client's GetAssetExtraFields instead.
        /// </summary>
        public async Task<List<AssetExtraFieldView>> GetAssetExtraFields()
        {
            List<AssetExtraFieldView> result = null;

            try
            {
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetAssetExtraFieldDefinitions();
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return result;
        }

        /// <summary>
        /// Uses a single catch (Exception), so any failure is logged and becomes false; true means
        /// only that the awaited call completed.
        /// </summary>
        public async Task<bool> UploadAssetDetail(AssetDetail asset)
        {
            try
            {
                await _apiWrapperService.ApiPrisaRaMetadata.UploadAssetDetail(asset);
                return true;
            }
            catch (Exception e)
            {
                _logService.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Here skip and pageSize are non-nullable, unlike the int? paging of the history methods,
        /// so callers must always supply them. The from?.ToString("s") form gives the same string,
        /// or null, as the HasValue form used elsewhere.
        /// </summary>
        public async Task<AssetAttributeDataResponseView> GetAssetAttributes(DateTime? from, int skip, int pageSize)
        {
            AssetAttributeDataResponseView result = null;

            try
            {
                var fromString = from?.ToString("s");
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetAssetAttributes(fromString, skip, pageSize);
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return result;
        }

        /// <summary>
        /// Paged counterpart of the parameterless GetAssetExtraFields, with the same date
        /// formatting and the same null result on failure.
        /// </summary>
        public async Task<AssetExtraFieldDataResponseView> GetAssetExtraFields(DateTime? from, int skip, int pageSize)
        {
            AssetExtraFieldDataResponseView result = null;

            try
            {
                var fromString = from?.ToString("s");
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetAssetExtraFields(fromString, skip, pageSize);
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return result;
        }

        /// <summary>
        /// Reference data fetched with no arguments; the result is null on any failure.
        /// </summary>
        public async Task<List<AssetClassGroupReferenceView>> GetAssetClassGroupReferences()
        {
            List<AssetClassGroupReferenceView> result = null;

            try
            {
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetAssetClassGroupReferences();
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return result;
        }

        /// <summary>
        /// Discards the list the endpoint returns and reports only whether the call completed. Use
        /// UploadAssetAttributes_WithSuccess when the returned items are needed.
        /// </summary>
        public async Task<bool> UploadAssetAttributes(List<AssetAttributeDataView> assets)
        {
            try
            {
                await _apiWrapperService.ApiPrisaRaMetadata.UploadAssetAttributes(assets);
                return true;
            }
            catch (Exception e)
            {
                _logService.LogException(e);  
            }
            // Reached only after the catch block has run, since a successful try returns true
            // first.
            return false;
        }

        /// <summary>
        /// Makes the same client call as UploadAssetAttributes but hands back its result. A null
        /// result therefore means either that the call threw or that the server itself returned
        /// null.
        /// </summary>
        public async Task<List<AssetAttributeDataView>> UploadAssetAttributes_WithSuccess(List<AssetAttributeDataView> assets)
        {
            try
            {
                return await _apiWrapperService.ApiPrisaRaMetadata.UploadAssetAttributes(assets);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return null;
        }

        /// <summary>
        /// Bool form of the extra-field upload: the returned list is ignored, and false follows any
        /// logged exception.
        /// </summary>
        public async Task<bool> UploadAssetExtraFields(List<AssetExtraFieldDataView> assets)
        {
            try
            {
                await _apiWrapperService.ApiPrisaRaMetadata.UploadAssetExtraFields(assets);
                return true;
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return false;
        }

        /// <summary>
        /// List form of the extra-field upload, returning the endpoint's result or null when an
        /// exception was caught.
        /// </summary>
        public async Task<List<AssetExtraFieldDataView>> UploadAssetExtraFields_WithSuccess(List<AssetExtraFieldDataView> assets)
        {
            try
            {
                return await _apiWrapperService.ApiPrisaRaMetadata.UploadAssetExtraFields(assets);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return null;
        }

        /// <summary>
        /// Parameterless reference fetch with a single catch clause; the result is null on failure.
        /// </summary>
        public async Task<List<AssetClassComponentView>> GetAssetClassComponents()
        {
            List<AssetClassComponentView> result = null;

            try
            {
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetAssetClassComponents();
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return result;
        }

        /// <summary>
        /// Same shape as GetAssetClassComponents: one client call, null on failure.
        /// </summary>
        public async Task<List<AssetClassUtilityPointDepthView>> GetAssetClassUtilityPointDepths()
        {
            List<AssetClassUtilityPointDepthView> result = null;
            try
            {
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetAssetClassUtilityPointDepths();
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return result;
        }

        public async Task<List<ContractActivityItemView>> GetContractActivityItems()
        {
            List<ContractActivityItemView> result = null;
            try
            {
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetContractActivityItems();
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return result;
        }

        /// <summary>
        /// Formats from like the other history methods but uses a single catch clause; the result
        /// is null on any failure.
        /// </summary>
        public async Task<InspectionNoDefectHistoryView> GetInspectionNoDefectHistory(DateTime? from, int? skip, int? take)
        {
            InspectionNoDefectHistoryView inspectionNoDefectHistoryView = null;

            try
            {
                string fromString = from.HasValue ? from.Value.ToString("s") : null;
                inspectionNoDefectHistoryView = await _apiWrapperService.ApiPrisaRaMetadata.GetInspectionNoDefectHistory(fromString, skip, take);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return inspectionNoDefectHistoryView;
        }

        /// <summary>
        /// Here skip and take are int? and may be forwarded as null; from is formatted with the "s"
        /// pattern when present.
        /// </summary>
        public async Task<MapStylesResponseView> GetMapStyles(DateTime? from, int? skip, int? take)
        {
            MapStylesResponseView result = null;
            try
            {
                var fromString = from?.ToString("s");
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetMapStyles(fromString, skip, take);
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return result;
        }

        /// <summary>
        /// Same date and paging handling as GetMapStyles, with null returned on failure.
        /// </summary>
        public async Task<MapStyleAssetClassResponseView> GetMapStyleAssetClasses(DateTime? from, int? skip, int? take)
        {
            MapStyleAssetClassResponseView result = null;
            try
            {
                string fromString = from?.ToString("s");
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetMapStyleAssetClasses(fromString, skip, take);
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return result;
        }

        /// <summary>
        /// Takes only a from filter, with no paging arguments, and calls the client's
        /// GetMapStyleStaticRules.
        /// </summary>
        public async Task<MapStyleStaticRuleResponseView> GetStyleStaticRules(DateTime? from)
        {
            MapStyleStaticRuleResponseView result = null;
            try
            {
                var fromString = from?.ToString("s");
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetMapStyleStaticRules(fromString);
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return result;
        }

        /// <summary>
        /// Starts from an empty list, as GetVersionNumbers does, so a call that throws yields an
        /// empty collection instead of null.
        /// </summary>
        public async Task<List<PrisaRaSettingView>> GetPrisaRaSettings()
        {
            var result = new List<PrisaRaSettingView>();
            try
            {
                result = await _apiWrapperService.ApiPrisaRaMetadata.GetPrisaRaSettings();
            }
            catch (NoNetworkConnectionException nne)
            {
                _logService.LogException(nne);
            }
            catch (ApiException ae)
            {
                _logService.LogException(ae);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return result;
        }
    }
}
