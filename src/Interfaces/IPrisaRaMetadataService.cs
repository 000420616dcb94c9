/*
 * Saves and reads asset metadata and history: version numbers, defect and condition inspection
 * types and history, permissions, asset attribute and extra field definitions and data, media,
 * contract items, map styles and settings. Most data follows a Save-list and Get pair, and every
 * Save method returns a bool. History, asset data and map style Saves take assumeTableIsEmpty,
 * which defaults to false, and most have a matching IsEmpty check. Edited asset data goes through
 * a dirty cycle: one record is saved with SaveDirty…, pages are read with GetDirty…, and records
 * are cleared with Clean… by int ids or by processed views.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Interfaces
{
    public interface IPrisaRaMetadataService
    {
        Task<List<VersionNumber>> GetVersionNumbers();
        /// <summary>
        /// Fetches one version number by its VersionNumberType, in contrast to the full list above.
        /// </summary>
        Task<VersionNumber> GetVersionNumber(VersionNumberType type);
        Task<bool> SaveVersionNumber(VersionNumber versionNumber);
        Task<bool> SaveDefectTypes(List<DefectTypeView> defectTypeViews);
        /// <summary>
        /// A single defect type is addressed by asset class, component and defect type id together;
        /// the list overload below drops the last id.
        /// </summary>
        Task<DefectType> GetDefectType(int assetClassId, int componentId, int defectTypeId);
        Task<List<DefectType>> GetDefectTypes(int assetClassId, int componentId);
        /// <summary>
        /// assumeTableIsEmpty defaults to false; DefectInspectionHistoryIsEmpty is the matching
        /// emptiness check.
        /// </summary>
        Task<bool> SaveDefectInspectionHistory(List<DefectInspectionInfoView> defectInspections, bool assumeTableIsEmpty = false);
        /// <summary>
        /// History is keyed by a string assetId together with an int assetClassId.
        /// </summary>
        Task<List<DefectInspectionInfoView>> GetDefectInspectionHistory(string assetId, int assetClassId);
        Task<bool> DefectInspectionHistoryIsEmpty();
        Task<bool> SaveConditionInspectionTypes(List<ConditionInspectionTypeView> conditionInspectionTypes);
        Task<bool> SaveConditionInspectionFactors(List<ConditionInspectionFactorView> conditionInspectionFactors);
        Task<List<ConditionInspectionType>> GetConditionInspectionTypes(int assetClassId, int componentId);
        /// <summary>
        /// Factors are read by inspectionTypeId, not by asset class or component.
        /// </summary>
        Task<List<ConditionInspectionFactorView>> GetConditionInspectionFactors(int inspectionTypeId);
        Task<bool> SaveConditionInspectionHistory(List<ConditionInspectionInfoView> conditionInspectionViews, bool assumeTableIsEmpty = false);
        Task<bool> ConditionInspectionHistoryIsEmpty();
        Task<bool> SaveAssetClassPermissions(List<AssetClassPermissionView> views);
        Task<List<AssetClassPermissionView>> GetAssetClassPermissions();
        /// <summary>
        /// This overload takes an assetClassId and returns a single view instead of the whole list.
        /// </summary>
        Task<AssetClassPermissionView> GetAssetClassPermissions(int assetClassId);
        Task<bool> SaveContractTypePermissions(List<ContractTypePermissionView> views);
        Task<bool> SaveServiceTypePermissions(List<ServiceTypePermissionView> views);
        Task<List<ServiceTypePermissionView>> GetServiceTypePermissions();
        Task<List<ContractTypePermissionView>> GetContractPermissions();
        Task<bool> SaveAssetAttributeFields(List<AssetAttributeFieldView> fields);
        /// <summary>
        /// tabTypeid keeps its lower-case d; fields are chosen by tab type and asset class group.
        /// </summary>
        Task<List<AssetAttributeFieldView>> GetAssetAttributeFields(int tabTypeid, int assetClassGroupId);
        /// <summary>
        /// assetClassGroupId is optional and defaults to null.
        /// </summary>
        Task<List<AssetAttributeFieldView>> GetAssetAttributeInfoFields(int? assetClassGroupId = null);
        Task<AssetAttributeFieldView> GetAssetAttributeField(int assetClassGroupId, string fieldName);
        Task<bool> SaveAssetExtraFields(List<AssetExtraFieldView> fields);
        Task<List<AssetExtraFieldView>> GetAssetExtraFields(int tabTypeId, int assetClassId, int componentId);
        Task<bool> AssetExtraFieldDataIsEmpty();
        /// <summary>
        /// Unlike GetDefectInspectionHistory, condition history is read by the string assetId
        /// alone.
        /// </summary>
        Task<List<ConditionInspectionInfoView>> GetConditionInspectionHistory(string assetId);
        Task<bool> SaveAssetAttributes(List<AssetAttributeDataView> assets, bool assumeTableIsEmpty = false);
        Task<AssetAttributeDataView> GetAssetAttribute(string assetId, int assetClassId);
        /// <summary>
        /// Batch read of several string asset ids within one asset class.
        /// </summary>
        Task<List<AssetAttributeDataView>> GetAssetAttributes(int assetClassId, List<string> assetIds);
        Task<List<AssetClassFieldView>> GetAssetClassAttributeFields(int assetClassId);
        Task<bool> AssetAttributesIsEmpty();
        /// <summary>
        /// Takes a single view, not a list; it pairs with GetDirtyAssetAttributes and
        /// CleanAssetAttributes below.
        /// </summary>
        Task<bool> SaveDirtyAssetAttributes(AssetAttributeDataView asset);
        /// <summary>
        /// This second SaveAssetExtraFields overload takes extra field data views rather than field
        /// definitions, and it accepts assumeTableIsEmpty.
        /// </summary>
        Task<bool> SaveAssetExtraFields(List<AssetExtraFieldDataView> assets, bool assumeTableIsEmpty = false);
        Task<bool> SaveDirtyAssetExtraFieldsData(AssetExtraFieldDataView asset);
        Task<AssetExtraFieldDataView> GetAssetExtraFieldsData(string assetId, int assetClassId, int componentId);
        Task<bool> SaveAssetClassGroupReferences(List<AssetClassGroupReferenceView> response);
        Task<bool> SaveAssetClassComponents(List<AssetClassComponentView> componentViews);
        Task<bool> SaveAssetClassUtilityPointDepths(List<AssetClassUtilityPointDepthView> utilityPontDepthViews);
        /// <summary>
        /// The depth is a decimal, looked up within one asset class.
        /// </summary>
        Task<AssetClassUtilityPointDepthView> GetAssetClassUtilityPointDepth(int assetClassId, decimal depthValue);
        Task<List<AssetAttributeHierachyDataView>> GetAssetAttributesBySystemNameId(int systemNameId, int assetClassId);
        /// <summary>
        /// Returns a tuple of one page of dirty views and a List&lt;int&gt;, with skip and pageSize
        /// choosing the page. That list has the same type as the ids parameter of
        /// CleanAssetAttributes.
        /// </summary>
        Task<(List<AssetAttributeDataView>, List<int>)> GetDirtyAssetAttributes(int skip, int pageSize);
        Task<(List<AssetExtraFieldDataView>, List<int>)> GetDirtyAssetExtraFields(int skip, int pageSize);
        /// <summary>
        /// The Clean overloads take either int ids or the processed views.
        /// </summary>
        Task CleanAssetAttributes(List<int> ids);
        Task CleanAssetAttributes(List<AssetAttributeDataView> processedAssetAttributeDataViews);
        Task CleanAssetExtraFields(List<int> ids);
        Task CleanAssetExtraFields(List<AssetExtraFieldDataView> processedAssetExtraFieldDataViews);
        Task<AssetClassGroupReferenceView> GetAssetClassGroupReference(int assetClassId);
        Task<List<AssetAttributeFieldView>> GetAssetAttributeComponentFields(int assetClassGroupId);
        /// <summary>
        /// A component is selected by asset class plus four attribute ints.
        /// </summary>
        Task<AssetClassComponentView> GetAssetClassComponent(int assetClassId, int attribute1, int attribute2, int attribute3, int attribute4);
        /// <summary>
        /// Works request numbers are strings, while condition inspection data ids are ints; the
        /// media save and get methods below follow the same split.
        /// </summary>
        Task<List<string>> DefectInspectionWorksRequstNumbersAwaitingMedia();
        Task<List<int>> ConditionInspectionDataIdsAwaitingMedia();
        Task<bool> SaveDefectInspectionHistoryMedia(List<MediaView> views, string worksRequestNumber);
        Task<bool> SaveConditionInspectionHistoryMedia(List<MediaView> views, int inspectionDataId);
        Task<List<DefectInspectionHistoryMediaView>> GetDefectInspectionHistoryMedia(List<string> worksRequestIds);
        Task<List<ConditionInspectionHistoryMediaView>> GetConditionInspectionHistoryMedia(List<int> inspectionDataIds);
        Task<bool> SaveContractActivityItems(List<ContractActivityItemView> contractActivityItems);
        Task<List<ContractActivityItemView>> GetContractActivityItems(string contractTitleId);
        Task<List<ContractActivityItemView>> GetContractActivityItems(List<int> contractItemIds);
        Task<bool> SaveInspectionNoDefectHistory(List<InspectionNoDefectInfoView> inspectionNoDefectInfoView, bool assumeTableIsEmpty = false);
        Task<bool> SaveInspectionNoDefect(InspectionNoDefectInfoView inspectionNoDefectInfoView);
        Task<bool> InspectionNoDefectHistoryIsEmpty();
        /// <summary>
        /// Reads no-defect records for several string asset ids within one asset class.
        /// </summary>
        Task<List<InspectionNoDefectInfoView>> GetInspectionNoDefects(int assetClassId, List<string> assetIds);

        /// <summary>
        /// Map style methods follow the same Save, Get and IsEmpty pattern, with
        /// assumeTableIsEmpty.
        /// </summary>
        Task<bool> SaveMapStyles(List<MapStyleView> mapStyles, bool assumeTableIsEmpty = false);
        Task<List<MapStyleView>> GetMapStyles();
        Task<bool> MapStylesIsEmpty();
        Task<bool> SaveStaticStyleRules(List<MapStyleStaticRuleView> mapStyles, bool assumeTableIsEmpty = false);
        Task<List<MapStyleStaticRuleView>> GetStaticStyleRules();
        Task<bool> SaveStyleAssetClasses(List<MapStyleAssetClassView> mapStyles, bool assumeTableIsEmpty = false);
        /// <summary>
        /// Style asset classes are read per assetClassId rather than as a whole list.
        /// </summary>
        Task<List<MapStyleAssetClassView>> GetStyleAssetClasses(int assetClassId);
        Task<bool> StyleAssetClassesIsEmpty();
        /// <summary>
        /// Used to calculate MapStyleId for SpecialAssetFind style rendering Point layer
        /// </summary>
        Task<int> CalculateMapStyleIdForAsset(int assetClassId, string assetId);
        /// <summary>
        /// Used keep Iterating loops fast when more data is knowin in the calling context
        /// </summary>
        int CalculateMapStyleIdForAsset(AssetAttributeDataView attributeData, List<MapStyleAssetClassView> rules, bool prisaRaModeIsEnabled);


        /// <summary>
        /// Used to generate asset popup label text
        /// </summary>
        Task<string> GetAssetLabel(int assetClassId, string assetId, string labelAttributeKey);

        /// <summary>
        /// PrisaRa settings are saved here and read back by GetSystemSettings, which returns the
        /// same view type.
        /// </summary>
        Task<bool> SavePrisaRaSettings(List<PrisaRaSettingView> settings);
        Task<List<PrisaRaSettingView>> GetSystemSettings();
        /// <summary>
        /// Returns the depth views for an asset class as a list, not a bool.
        /// </summary>
        Task<List<AssetClassUtilityPointDepthView>> DepthToInvertValidRanges(int assetClassId);


        /// <summary>
        /// The prisaraModeIsOn flag changes what the popup detail contains.
        /// </summary>
        Task<string> GetAssetPopupDetail(string assetId, int assetClassId, int assetClassGroupId, bool includeAttributeTitle, bool prisaraModeIsOn);    }
}
