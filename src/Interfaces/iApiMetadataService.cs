/*
 * Defines the HTTP surface for GIS exports, defect and condition inspections, asset attributes,
 * map styles and settings, and a typed interface that callers use in front of it. The first
 * interface is a Refit contract, and Refit builds its implementation. It fills braced route
 * segments from arguments of the same name and sends other GET arguments as query-string values,
 * so renaming a parameter changes the request. Every endpoint carries an Authorization header with
 * the Bearer scheme but takes no token argument, so the token has to be attached where the client
 * is built. The second interface takes typed paging and date arguments instead of preformatted
 * strings.
 */
using DalvaNex.Client.Models;
using Refit;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiPrisaRaMetadata
    {
        [Get("/Gis/GisExports")]
        [Headers("Authorization: Bearer")]
        Task<GisExportInfoResponse> GetGisExports(string from);

        /// <summary>
        /// Same route as GetGisExport below, but byteFrom is sent verbatim as the HTTP Range
        /// header. It must therefore be a whole header value such as bytes=1024- or bytes=0-1023,
        /// not a bare number.
        /// </summary>
        [Get("/Gis/GisExport/{gisExportId}")]
        [Headers("Authorization: Bearer")]
        Task<HttpContent> GetGisExportByRange(int gisExportId, [Header("Range")] string byteFrom);

        /// <summary>
        /// Returns the raw HttpContent rather than a deserialized model, so the caller reads the
        /// export body itself as a stream or bytes.
        /// </summary>
        [Get("/Gis/GisExport/{gisExportId}")]
        [Headers("Authorization: Bearer")]
        Task<HttpContent> GetGisExport(int gisExportId);

        /// <summary>
        /// The SnailTrail object is serialized as the request body and no payload comes back; the
        /// typed interface reports the outcome as a bool.
        /// </summary>
        [Post("/Gis/SnailTrial")]
        [Headers("Authorization: Bearer")]
        Task UploadSnailTrail([Body] SnailTrail snailTrail);

        /// <summary>
        /// staticDataVersionNumber travels as a query value on the /versions/prisara route, which
        /// is separate from the /versions route of the job client.
        /// </summary>
        [Get("/versions/prisara")]
        [Headers("Authorization: Bearer")]
        Task<List<VersionNumber>> GetVersionNumbers(int staticDataVersionNumber);

        [Get("/DefectInspection/DefectTypes")]
        [Headers("Authorization: Bearer")]
        Task<List<DefectTypeView>> GetDefectTypes();

        /// <summary>
        /// The history reads share one paging pattern: from is a preformatted string, and skip and
        /// take are nullable query values. The typed interface accepts DateTime? in place of the
        /// string.
        /// </summary>
        [Get("/DefectInspection/History")]
        [Headers("Authorization: Bearer")]
        Task<DefectInspectionHistoryView> GetDefectInspectionHistory(string from, int? skip, int? take);

        [Get("/ConditionInspection/ConditionInspectionTypes")]
        [Headers("Authorization: Bearer")]
        Task<List<ConditionInspectionTypeView>> GetConditionInspectionTypes();

        [Get("/ConditionInspection/ConditionInspectionFactors")]
        [Headers("Authorization: Bearer")]
        Task<List<ConditionInspectionFactorView>> GetConditionInspectionFactors();

        [Get("/ConditionInspection/History")]
        [Headers("Authorization: Bearer")]
        Task<ConditionInspectionHistoryView> GetConditionInspectionHistory(string from, int? skip, int? take);

        [Get("/AssetAttributes/FieldDefinitions")]
        [Headers("Authorization: Bearer")]
        Task<List<AssetAttributeFieldView>> GetAssetAttributeFieldDefinitions();

        [Get("/AssetAttributes/ExtraFieldDefinitions")]
        [Headers("Authorization: Bearer")]
        Task<List<AssetExtraFieldView>> GetAssetExtraFieldDefinitions();

        [Post("/Asset/Detail")]
        [Headers("Authorization: Bearer")]
        Task UploadAssetDetail(AssetDetail asset);

        /// <summary>
        /// Paged like the histories, but the typed versions of this call and the paged
        /// GetAssetExtraFields take non-nullable skip and pageSize, so their callers must always
        /// supply a page window.
        /// </summary>
        [Get("/AssetAttributes")]
        [Headers("Authorization: Bearer")]
        Task<AssetAttributeDataResponseView> GetAssetAttributes(string from, int? skip, int? take);

        [Get("/AssetAttributes/ExtraFields")]
        [Headers("Authorization: Bearer")]
        Task<AssetExtraFieldDataResponseView> GetAssetExtraFields(string from, int? skip, int? take);

        [Get("/AssetClasses/GroupReferences")]
        [Headers("Authorization: Bearer")]
        Task<List<AssetClassGroupReferenceView>> GetAssetClassGroupReferences();

        [Get("/AssetClasses/Components")]
        [Headers("Authorization: Bearer")]
        Task<List<AssetClassComponentView>> GetAssetClassComponents();

        [Get("/AssetClasses/UtilityPointDepths")]
        [Headers("Authorization: Bearer")]
        Task<List<AssetClassUtilityPointDepthView>> GetAssetClassUtilityPointDepths();

        /// <summary>
        /// Unlike UploadAssetDetail, these uploads return the server's list of records. The typed
        /// interface exposes both a bool form and a _WithSuccess form that hands this list back.
        /// </summary>
        [Post("/AssetAttributes")]
        [Headers("Authorization: Bearer")]
        Task<List<AssetAttributeDataView>> UploadAssetAttributes([Body] List<AssetAttributeDataView> assets);

        [Post("/AssetAttributes/ExtraFields")]
        [Headers("Authorization: Bearer")]
        Task<List<AssetExtraFieldDataView>> UploadAssetExtraFields([Body] List<AssetExtraFieldDataView> assets);

        /// <summary>
        /// The two media reads key on different identifiers: an integer inspection data id here and
        /// a works request number string below.
        /// </summary>
        [Get("/ConditionInspection/HistoryMedia")]
        [Headers("Authorization: Bearer")]
        Task<List<MediaView>> GetConditionInspectionHistoryMedia(int inspectionDataId);

        [Get("/DefectInspection/HistoryMedia")]
        [Headers("Authorization: Bearer")]
        Task<List<MediaView>> GetDefectInspectionHistoryMedia(string worksRequestNumber);

        [Get("/ContractActivities")]
        [Headers("Authorization: Bearer")]
        Task<List<ContractActivityItemView>> GetContractActivityItems();

        [Get("/DefectInspection/NoDefectHistory")]
        [Headers("Authorization: Bearer")]
        Task<InspectionNoDefectHistoryView> GetInspectionNoDefectHistory(string from, int? skip, int? take);

        [Get("/Styles")]
        [Headers("Authorization: Bearer")]
        Task<MapStylesResponseView> GetMapStyles(string from, int? skip, int? take);

        [Get("/Styles/rules")]
        [Headers("Authorization: Bearer")]
        Task<MapStyleAssetClassResponseView> GetMapStyleAssetClasses(string from, int? skip, int? take);

        /// <summary>
        /// Static rules take only from, with no skip or take, matching the typed
        /// GetStyleStaticRules.
        /// </summary>
        [Get("/Styles/staticRules")]
        [Headers("Authorization: Bearer")]
        Task<MapStyleStaticRuleResponseView> GetMapStyleStaticRules(string from);

        [Get("/Settings/prisara")]
        [Headers("Authorization: Bearer")]
        Task<List<PrisaRaSettingView>> GetPrisaRaSettings();
    }

    /// <summary>
    /// Wrapper over IApiPrisaRaMetadata that takes typed arguments in place of preformatted
    /// strings. The DateTime from values are turned into the string the endpoint expects.
    /// </summary>
    public interface IApiPrisaRaMetadataService
    {
        /// <summary>
        /// Unlike the other date-filtered reads, from stays a raw string here, so the caller
        /// formats this date itself.
        /// </summary>
        Task<GisExportInfoResponse> GetGisExports(string from);
        Task<HttpContent> GetGisExport(int gisExportId);
        /// <summary>
        /// This overload takes two byte offsets, while the Refit GetGisExportByRange takes one
        /// Range header string, so the implementation has to build that header from byteFrom and
        /// byteTo.
        /// </summary>
        Task<HttpContent> GetGisExport(int gisExportId, long byteFrom, long byteTo);
        Task<bool> UploadSnailTrail(SnailTrail snailTrail);
        Task<List<VersionNumber>> GetVersionNumbers(int staticDataVersionNumber);
        Task<List<DefectTypeView>> GetDefectTypes();
        Task<DefectInspectionHistoryView> GetDefectInspectionHistory(DateTime? from, int? skip, int? take);
        Task<List<ConditionInspectionTypeView>> GetConditionInspectionTypes();
        Task<List<ConditionInspectionFactorView>> GetConditionInspectionFactors();
        Task<ConditionInspectionHistoryView> GetConditionInspectionHistory(DateTime? from, int? skip, int? take);
        Task<InspectionNoDefectHistoryView> GetInspectionNoDefectHistory(DateTime? from, int? skip, int? take);
        Task<List<AssetAttributeFieldView>> GetAssetAttributeFields();
        /// <summary>
        /// This parameterless GetAssetExtraFields shares its name with the paged overload below,
        /// and the number of arguments decides which one a call binds to.
        /// </summary>
        Task<List<AssetExtraFieldView>> GetAssetExtraFields();
        Task<bool> UploadAssetDetail(AssetDetail asset);
        Task<AssetAttributeDataResponseView> GetAssetAttributes(DateTime? from, int skip, int pageSize);
        Task<AssetExtraFieldDataResponseView> GetAssetExtraFields(DateTime? from, int skip, int pageSize);
        Task<List<AssetClassGroupReferenceView>> GetAssetClassGroupReferences();
        Task<List<AssetClassComponentView>> GetAssetClassComponents();
        Task<List<AssetClassUtilityPointDepthView>> GetAssetClassUtilityPointDepths();
        Task<bool> UploadAssetAttributes(List<AssetAttributeDataView> assets);
        /// <summary>
        /// The _WithSuccess variants return the server's list instead of a bool, for callers that
        /// need the records the server sent back.
        /// </summary>
        Task<List<AssetAttributeDataView>> UploadAssetAttributes_WithSuccess(List<AssetAttributeDataView> assets);
        Task<bool> UploadAssetExtraFields(List<AssetExtraFieldDataView> assets);
        Task<List<AssetExtraFieldDataView>> UploadAssetExtraFields_WithSuccess(List<AssetExtraFieldDataView> assets);
        Task<List<MediaView>> GetConditionInspectionHistoryMedia(int inspectionDataId);
        Task<List<MediaView>> GetDefectInspectionHistoryMedia(string worksRequestNumber);
        Task<List<ContractActivityItemView>> GetContractActivityItems();
        Task<MapStylesResponseView> GetMapStyles(DateTime? from, int? skip, int? pageSize);
        Task<MapStyleAssetClassResponseView> GetMapStyleAssetClasses(DateTime? from, int? skip, int? pageSize);
        Task<MapStyleStaticRuleResponseView> GetStyleStaticRules(DateTime? from);
        Task<List<PrisaRaSettingView>> GetPrisaRaSettings();
    }
}
