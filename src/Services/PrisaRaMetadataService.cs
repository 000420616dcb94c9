/*
 * Keeps an offline SQLite copy of asset metadata, inspection history, media links, map styles and
 * settings, and maps stored rows into view objects. Methods open a connection from ISqliteService,
 * build SQL and map the results. Saves pass lists to MergeRecords and combine the boolean results
 * with &=. Edited asset data cycles through IsDirty: SaveDirty methods set it, GetDirty methods
 * page the flagged rows with their Ids, and Clean methods clear it. Media works in pairs:
 * AwaitingMedia queries list keys whose media is not stored, and SaveMedia methods store links and
 * mark those history rows. System settings from IStaticDataService set the age windows and the
 * mode that changes labels and map-style matching.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace DalvaNex.Client.Services
{
    /// <summary>
    /// Stores and reads the offline asset data for PrisaRa mode through ISqliteService. Every
    /// read goes through AttemptAndRetry, and every bulk save goes through MergeRecords with the
    /// key columns that identify a row for that table.
    /// </summary>
    public class PrisaRaMetadataService : IPrisaRaMetadataService
    {
        private const int MaxInserts = 100;
        readonly ILogService _logService;
        readonly ISettingsService _settingsService;
        /// <summary>
        /// Provides the database connection and the AttemptAndRetry, MergeRecords and UpsertRecord
        /// wrappers that the methods here go through.
        /// </summary>
        readonly ISqliteService _sqliteService;        
        readonly ITranslator _translator;
        /// <summary>
        /// Supplies the system settings (age windows, the mode flag) and the lookup tables that
        /// turn stored codes into display values.
        /// </summary>
        readonly IStaticDataService _staticDataService;

        /// <summary>
        /// Only stores the injected services; nothing is opened or read at construction.
        /// </summary>
        public PrisaRaMetadataService(ITranslator translator,
            ILogService logService,
            ISqliteService sqliteService,
            ISettingsService settingsService,
            IStaticDataService staticDataService)
        {
            _translator = translator;
            _logService = logService;
            _sqliteService = sqliteService;            
            _settingsService = settingsService;
            _staticDataService = staticDataService;
        }

        /// <summary>
        /// Lists the stored version rows flagged as PrisaRa, in table order. Rows of the other mode
        /// in the same table are left out.
        /// </summary>
        public async Task<List<VersionNumber>> GetVersionNumbers()
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            var sql = @" SELECT * FROM VersionNumber WHERE IsPrisaRa=1";

            // The query is wrapped in a lambda that captures the connection and the SQL, so
            // AttemptAndRetry gets a new QueryAsync task each time it invokes it.
            return await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<VersionNumber>(sql);
            });
        }

        /// <summary>
        /// The type filter is built from the enum's integer value, so a member with value 3 gives
        /// VersionNumberTypeId=3. LIMIT 1 keeps at most one row even if several match.
        /// </summary>
        public async Task<VersionNumber> GetVersionNumber(VersionNumberType type)
        {
            VersionNumber versionNumber = null;

            var connection = await _sqliteService.GetDatabaseConnection();
            var sql = $@" SELECT * FROM VersionNumber WHERE VersionNumberTypeId={ (int)type } AND IsPrisaRa=1 LIMIT 1";

            var results= await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<VersionNumber>(sql);
            });

            // Returns null when no PrisaRa version of this type is stored.
            if (results.Count > 0)
            {
                versionNumber = results[0];
            }

            return versionNumber;
        }

        public async Task<bool> SaveVersionNumber(VersionNumber versionNumber)
        {

            // Only PrisaRa version rows are written here. Any other version is logged and
            // refused with false.
            if (!versionNumber.IsPrisaRa)
            {
                _logService.LogError("PrisaRa Metadata was asked to save a DalvaNex version, declining");
                return false;
            }

            var connection = await _sqliteService.GetDatabaseConnection();


            // The query selects the Id of the stored PrisaRa row with the same type id and is
            // handed to UpsertRecord with the record. Its IsPrisaRa=1 filter keeps rows of the
            // other mode that share the type id out of its result.
            var sql = $@" SELECT Id FROM VersionNumber WHERE VersionNumberTypeId={versionNumber.VersionNumberTypeId} AND IsPrisaRa=1 LIMIT 1";

            return await _sqliteService.UpsertRecord(connection, sql, versionNumber);

        }

        public async Task<bool> SaveDefectTypes(List<DefectTypeView> defectTypeViews)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // The whole list goes in one MergeRecords call. Rows are keyed by asset class,
            // component and defect type together, so one defect type id can appear under several
            // components.
            succeeded &= await _sqliteService.MergeRecords(connection, defectTypeViews, typeof(DefectType), "AssetClassId,ComponentId,DefectTypeId", false, true);

            return succeeded;
        }


        /// <summary>
        /// Looks up one defect type by the same three-part key that SaveDefectTypes merges on, and
        /// returns null when nothing matches.
        /// </summary>
        public async Task<DefectType> GetDefectType(int assetClassId, int componentId, int defectTypeId)
        {
            DefectType defectType = null;

            var connection = await _sqliteService.GetDatabaseConnection();
            var sql = string.Format("SELECT * FROM DefectType WHERE AssetClassId={0} AND ComponentId={1} AND DefectTypeId={2} LIMIT 1", assetClassId, componentId, defectTypeId);

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<DefectType>(sql);
            });

            if (results.Count > 0)
            {
                defectType = results[0];
            }

            return defectType;
        }

        /// <summary>
        /// Returns the defect types stored for one asset class and component pair, in table order.
        /// The list is empty when none exist.
        /// </summary>
        public async Task<List<DefectType>> GetDefectTypes(int assetClassId, int componentId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            var sql = $"SELECT * FROM DefectType WHERE AssetClassId={assetClassId}" +
                                              $" AND ComponentId={componentId}";

            return await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<DefectType>(sql);
            });
        }

        public async Task<bool> SaveDefectInspectionHistory(List<DefectInspectionInfoView> defectInspectionViews, bool assumeTableIsEmpty = false)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();

            //No Defect Rows
            var noDefectRows = defectInspectionViews.Where(defectInspectionView => defectInspectionView.IsNoDefect);
            // No-defect rows are merged on asset, asset class, defect type and inspection date.
            // One asset with the same defect type inspected on two dates therefore keeps two rows.
            succeeded &= await _sqliteService.MergeRecords(connection, noDefectRows, typeof(DefectInspectionInfo), "AssetId,AssetClassId,DefectType,InspectionDate", assumeTableIsEmpty);

            //Defect Rows
            var defectRows = defectInspectionViews.Where(defectInspectionView => !defectInspectionView.IsNoDefect);
            // Defect rows are merged on asset, class and ClientUniqueId instead. Both merges
            // always run, and &= makes the result false if either one reports failure.
            succeeded &= await _sqliteService.MergeRecords(connection, defectRows, typeof(DefectInspectionInfo), "AssetId,AssetClassId,ClientUniqueId", assumeTableIsEmpty);
            return succeeded;
        }

        public async Task<List<DefectInspectionInfoView>> GetDefectInspectionHistory(string assetId, int assetClassId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();

            // Trailing spaces are stripped before binding, so an id passed as "A12  " matches a
            // stored "A12". Leading spaces are kept.
            assetId = assetId.TrimEnd();

            // Only the listed columns are read, so other DefectInspectionInfo properties keep
            // their defaults on the returned records. Rows come back newest inspection first, and
            // each is wrapped in a view in that order.
            var sql = $"SELECT DefectType,InspectionDate,AssetId,AssetClassId,WorksRequestNumber,IsNoDefect,RepairMethod,Severity,Priority,AssignedOrLoggedByUser,ClientUniqueId" +
                $" FROM DefectInspectionInfo WHERE AssetId = ? AND AssetClassId = {assetClassId} ORDER BY InspectionDate DESC";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<DefectInspectionInfo>(sql, assetId);
            });
            return results.Select(record => new DefectInspectionInfoView(record)).ToList();
        }

        public async Task<bool> SaveConditionInspectionTypes(List<ConditionInspectionTypeView> conditionInspectionTypes)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // Condition inspection types are merged on inspection type, asset class and component
            // together.
            succeeded &= await _sqliteService.MergeRecords(connection, conditionInspectionTypes, typeof(ConditionInspectionType), "InspectionTypeId,AssetClassId,ComponentId", false, true);
            return succeeded;
        }
        public async Task<bool> SaveConditionInspectionFactors(List<ConditionInspectionFactorView> conditionInspectionFactors)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // Factors are merged on InspectionTypeFactorId alone. Their InspectionTypeId is the
            // column that GetConditionInspectionFactors filters on.
            succeeded &= await _sqliteService.MergeRecords(connection, conditionInspectionFactors, typeof(ConditionInspectionFactor), "InspectionTypeFactorId", false, true);
            return succeeded;
        }

        /// <summary>
        /// Returns the condition inspection types for one asset class and component pair, with no
        /// ordering.
        /// </summary>
        public async Task<List<ConditionInspectionType>> GetConditionInspectionTypes(int assetClassId, int componentId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            var sql = $"SELECT * FROM ConditionInspectionType WHERE AssetClassId={assetClassId}" +
                                               $" AND ComponentId={componentId}";

            return await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<ConditionInspectionType>(sql);
            });
        }
        /// <summary>
        /// Returns the factors of one inspection type, mapped into views in table order.
        /// </summary>
        public async Task<List<ConditionInspectionFactorView>> GetConditionInspectionFactors(int inspectionTypeId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();

            var sql = $"SELECT * FROM ConditionInspectionFactor WHERE InspectionTypeId={inspectionTypeId}";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<ConditionInspectionFactor>(sql);
            });
            return results.Select(record => new ConditionInspectionFactorView(record)).ToList();
        }

        public async Task<bool> SaveConditionInspectionHistory(List<ConditionInspectionInfoView> conditionInspectionViews, bool assumeTableIsEmpty = false)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();

            // History rows are keyed only by ClientUniqueId. The caller's assumeTableIsEmpty is
            // passed straight to MergeRecords.
            succeeded &= await _sqliteService.MergeRecords(connection, conditionInspectionViews, typeof(ConditionInspectionInfo), "ClientUniqueId", assumeTableIsEmpty);
            return succeeded;
        }

        public async Task<bool> SaveAssetClassPermissions(List<AssetClassPermissionView> views)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();

            // Permissions are merged on the asset class and permission id pair.
            succeeded &= await _sqliteService.MergeRecords(connection, views, typeof(AssetClassPermission), "AssetClassId,PermissionId", false, true);
            return succeeded;
        }
        /// <summary>
        /// Reads every stored permission row and wraps each one in a view.
        /// </summary>
        public async Task<List<AssetClassPermissionView>> GetAssetClassPermissions()
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            var sql = @" SELECT * FROM AssetClassPermission";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<AssetClassPermission>(sql);
            });
            return results.Select(record => new AssetClassPermissionView(record)).ToList();
        }

        public async Task<AssetClassPermissionView> GetAssetClassPermissions(int assetClassId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            var sql = string.Format(@" SELECT * FROM AssetClassPermission WHERE AssetClassId = {0}", assetClassId);

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<AssetClassPermission>(sql);
            });

            // At most one row per asset class is expected. Two or more rows are logged and give
            // null, and no rows gives null from SingleOrDefault. Because of this check,
            // SingleOrDefault never sees more than one item and cannot throw.
            if (results.Count > 1)
            {
                _logService.LogError($"Multiple permissions present for assetClassId={assetClassId}, ignoring all of them");
                return null;
            }

            return results.Select(record => new AssetClassPermissionView(record))
                          .SingleOrDefault();
        }

        public async Task<bool> SaveAssetAttributeFields(List<AssetAttributeFieldView> fields)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // The field rows are merged first on FieldId. Their nested LookupDefaults lists are
            // then flattened into rows of their own below.
            succeeded &= await _sqliteService.MergeRecords(connection, fields, typeof(AssetAttributeField), "FieldId", false, true);

            var assetAttributeFieldLookupDefaults = new List<AssetAttributeFieldLookupDefaultView>();
            // Each default becomes a row that carries its parent's FieldId plus the default's
            // AssetClassId and ValueId. Fields whose LookupDefaults is null add nothing. For
            // example, field 15 with two defaults produces two rows with FieldId 15.
            foreach (var field in fields)
            {
                if (field.LookupDefaults != null)
                {
                    foreach (var defaultDetails in field.LookupDefaults)
                    {
                        var assetAttributeFieldLookupDefault = new AssetAttributeFieldLookupDefaultView
                        {
                            AssetClassId = defaultDetails.AssetClassId,
                            FieldId = field.FieldId,
                            ValueId = defaultDetails.ValueId
                        };
                        assetAttributeFieldLookupDefaults.Add(assetAttributeFieldLookupDefault);
                    }
                }
            }

            // The defaults are merged only when the field merge succeeded. A failed first merge
            // returns false without touching the defaults table.
            if (succeeded)
            {
                succeeded &= await _sqliteService.MergeRecords(connection, assetAttributeFieldLookupDefaults, typeof(AssetAttributeFieldLookupDefault), "FieldId", false, true);
            }



            return succeeded;
        }

        /// <summary>
        /// Loads the fields of one tab and asset class group, then attaches their lookup defaults
        /// from a second, joined query.
        /// </summary>
        public async Task<List<AssetAttributeFieldView>> GetAssetAttributeFields(int tabTypeid, int assetClassGroupId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            var sql = string.Format(@"SELECT * FROM AssetAttributeField WHERE TabTypeId = {0} AND AssetClassGroupId = {1} ORDER BY SortOrder",
                                    tabTypeid,
                                    assetClassGroupId);

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<AssetAttributeField>(sql);
            });

            // Fields are indexed by FieldId so that defaults can be attached by key. ToDictionary
            // throws if the query returns two fields with the same FieldId. Each view starts with
            // an empty LookupDefaults list so that Add below works.
            var assetAttributeFieldViewDictionary = results
                .Select(record => new AssetAttributeFieldView(record)
                {
                    LookupDefaults = new List<AssetAttributeFieldView.LookupDefault>()
                })
                .ToDictionary(record => record.FieldId, record => record);

            // The join limits defaults to fields of the same tab and group as the first query, so
            // each default's FieldId names a field that is already in the dictionary.
            var subSql = string.Format(@"SELECT AssetAttributeFieldLookupDefault.* FROM AssetAttributeFieldLookupDefault JOIN AssetAttributeField ON AssetAttributeFieldLookupDefault.FieldId = AssetAttributeField.FieldId WHERE AssetAttributeField.TabTypeId = {0} AND AssetAttributeField.AssetClassGroupId = {1}",
                                       tabTypeid,
                                       assetClassGroupId);

            var subResults = (await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<AssetAttributeFieldLookupDefault>(subSql);
            })).ToList();

            // Defaults are appended to their field in the order the join returns them.
            foreach (var lookupDefault in subResults)
            {
                int fieldId = lookupDefault.FieldId;
                var convertedLookupDefault = new AssetAttributeFieldView.LookupDefault(lookupDefault);
                assetAttributeFieldViewDictionary[fieldId].LookupDefaults.Add(convertedLookupDefault);
            }

            // Dictionary enumeration order is not guaranteed, so the views are sorted by SortOrder
            // again before they are returned.
            return assetAttributeFieldViewDictionary.Values
                                                    .OrderBy(record => record.SortOrder)
                                                    .ToList();
        }

        /// <summary>
        /// Returns the group's fields that have a ComponentIdFieldNumber, across all tabs, ordered
        /// by tab and then SortOrder. Unlike GetAssetAttributeFields, no lookup defaults are
        /// loaded; each view gets an empty list.
        /// </summary>
        public async Task<List<AssetAttributeFieldView>> GetAssetAttributeComponentFields(int assetClassGroupId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            var sql = string.Format(@"SELECT * FROM AssetAttributeField WHERE AssetClassGroupId = {0} AND ComponentIdFieldNumber IS NOT NULL ORDER BY TabTypeId, SortOrder",
                                  assetClassGroupId);

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<AssetAttributeField>(sql);
            });

            return results.Select(record => new AssetAttributeFieldView(record)
            {
                LookupDefaults = new List<AssetAttributeFieldView.LookupDefault>()
            }).ToList();
        }

        public async Task<bool> SaveAssetExtraFields(List<AssetExtraFieldView> fields)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // This overload merges field definitions on FieldId. The other SaveAssetExtraFields
            // overload saves the extra-field values of each asset.
            succeeded &= await _sqliteService.MergeRecords(connection, fields, typeof(AssetExtraField), "FieldId", false, true);
            return succeeded;
        }

        public async Task<List<AssetExtraFieldView>> GetAssetExtraFields(int tabTypeId, int assetClassId, int componentId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            // The three ids are written into the SQL as integer text, and results are ordered by
            // FieldId.
            var sql = @"SELECT * FROM AssetExtraField WHERE TabTypeId = " + tabTypeId.ToString() +
                " AND AssetClassId = " + assetClassId.ToString() +
                " AND ComponentId = " + componentId.ToString() +
                " ORDER BY FieldId";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<AssetExtraField>(sql);
            });

            return results.Select(record => new AssetExtraFieldView(record)).ToList();

        }

        public async Task<List<ConditionInspectionInfoView>> GetConditionInspectionHistory(string assetId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();

            // As in the defect history read, the id loses its trailing spaces and is bound as a
            // parameter. Rows come back newest first across all asset classes.
            assetId = assetId.TrimEnd();

            var sql = @"SELECT * FROM ConditionInspectionInfo WHERE AssetId=? ORDER BY InspectionDate DESC";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<ConditionInspectionInfo>(sql, assetId);
            });

            return results.Select(record => new ConditionInspectionInfoView(record)).ToList();
        }

        public async Task<bool> SaveAssetAttributes(List<AssetAttributeDataView> views, bool assumeTableIsEmpty = false)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // Attribute data is merged on asset class and asset id. assumeTableIsEmpty and two
            // more flags are forwarded, while the dirty save below uses MergeRecords' default
            // arguments.
            succeeded &= await _sqliteService.MergeRecords(connection, views, typeof(AssetAttributeData), "AssetClassId,AssetId", assumeTableIsEmpty, false, true);
            return succeeded;
        }

        public async Task<bool> SaveDirtyAssetAttributes(AssetAttributeDataView view)
        {
            // IsDirty is set on the caller's own view before the merge, so the caller sees the
            // change. The row stays in GetDirtyAssetAttributes results until a Clean call resets
            // the flag.
            view.IsDirty = true;
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            succeeded &= await _sqliteService.MergeRecords(connection, new List<AssetAttributeDataView> { view }, typeof(AssetAttributeData), "AssetClassId,AssetId");
            return succeeded;
        }

        public async Task<AssetAttributeDataView> GetAssetAttribute(string assetId, int assetClassId)
        {

            var connection = await _sqliteService.GetDatabaseConnection();

            // The id is trimmed of trailing spaces, and the first matching row is returned, or
            // null when the asset has no attribute data.
            assetId = assetId.TrimEnd();

            var sql = $"SELECT * FROM AssetAttributeData WHERE AssetId=? and AssetClassId = {assetClassId} ";

            var query = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<AssetAttributeDataView>(sql, assetId);
            });
            return query.FirstOrDefault();
        }

        public async Task<List<AssetAttributeDataView>> GetAssetAttributes(int assetClassId, List<string> assetIds)
        {
            var connection = await _sqliteService.GetDatabaseConnection();

            // The ids are written into the IN list through ToQuotedCommaString rather than bound.
            // The rows map straight into views with no wrapping step.
            var ids = assetIds.ToQuotedCommaString();
            var sql = $"SELECT * FROM AssetAttributeData WHERE AssetClassId = {assetClassId} AND AssetId IN ({ids})";

            return await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<AssetAttributeDataView>(sql);
            });
        }

        public async Task<List<AssetClassFieldView>> GetAssetClassAttributeFields(int assetClassId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();

            // Joins field definitions to the group reference table, so the fields returned belong
            // to the group mapped to this asset class. Only four columns are read.
            var sql = $@"SELECT aaf.FieldId, aaf.FieldLabel, aaf.FieldTypeId, aaf.LuTableName FROM AssetAttributeField aaf";
            sql += $" JOIN AssetClassGroupReference acgr ON aaf.AssetClassGroupId = acgr.AssetClassGroupId";
            sql += $" WHERE acgr.AssetClassId = {assetClassId}";

            return await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<AssetClassFieldView>(sql);
            });
        }

        public async Task<bool> AssetAttributesIsEmpty()
        {
            var connection = await _sqliteService.GetDatabaseConnection();

            var sql = "SELECT COUNT(*) FROM AssetAttributeData";

            // COUNT(*) yields one scalar. FirstOrDefault turns an empty result list into 0, which
            // also reports the table as empty.
            var result = (await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryScalarsAsync<int>(sql);
            })).FirstOrDefault();

            return result == 0;
        }

        public async Task<bool> SaveAssetExtraFields(List<AssetExtraFieldDataView> views, bool assumeTableIsEmpty = false)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // This overload saves the extra-field values of each asset, merged on asset class,
            // asset and component, so an asset has one row per component.
            succeeded &= await _sqliteService.MergeRecords(connection, views, typeof(AssetExtraFieldData), "AssetClassId,AssetId,ComponentId", assumeTableIsEmpty, false, true);
            return succeeded;
        }

        public async Task<bool> SaveDirtyAssetExtraFieldsData(AssetExtraFieldDataView view)
        {
            // The extra-field counterpart of SaveDirtyAssetAttributes: it marks the caller's view
            // dirty in place and merges it on its own.
            view.IsDirty = true;
            var succeeded = true;

            var connection = await _sqliteService.GetDatabaseConnection();
            succeeded &= await _sqliteService.MergeRecords(connection, new List<AssetExtraFieldDataView> { view }, typeof(AssetExtraFieldData), "AssetClassId,AssetId,ComponentId");
            return succeeded;
        }

        public async Task<AssetExtraFieldDataView> GetAssetExtraFieldsData(string assetId, int assetClassId, int componentId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            assetId = assetId.TrimEnd();
            // The asset id is trimmed and bound; the class and component ids are written into the
            // SQL. The first match is returned as a view, or null.
            var sql = @"SELECT * FROM AssetExtraFieldData WHERE AssetId=? AND AssetClassId = " + assetClassId.ToString() +
                " AND ComponentId = " + componentId.ToString();

            var results = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<AssetExtraFieldData>(sql, assetId));
            return results.Select(record => new AssetExtraFieldDataView(record)).FirstOrDefault();
        }

        public async Task<bool> SaveAssetClassGroupReferences(List<AssetClassGroupReferenceView> views)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // Group references are merged on AssetClassId alone, so each asset class maps to a
            // single group reference row.
            succeeded &= await _sqliteService.MergeRecords(connection, views, typeof(AssetClassGroupReference), "AssetClassId", false, true);
            return succeeded;
        }

        public async Task<(List<AssetAttributeDataView>, List<int>)> GetDirtyAssetAttributes(int skip, int pageSize)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            // Pages through rows still flagged dirty. For example, skip 200 with pageSize 100
            // gives LIMIT 100 OFFSET 200, the 201st to 300th flagged rows. There is no ORDER BY,
            // and the offset counts only rows dirty at query time, so clearing flags between pages
            // changes which rows a given skip reaches.
            var sql = $"SELECT * FROM AssetAttributeData WHERE IsDirty=1 LIMIT {pageSize} OFFSET {skip}";

            var records = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<AssetAttributeData>(sql));

            // The views and the row Ids are returned in the same order. The Ids are what
            // CleanAssetAttributes(List<int>) needs to clear the flags.
            return (records.Select(a => new AssetAttributeDataView(a)).ToList(), records.Select(a => a.Id).ToList());
        }

        public async Task<(List<AssetExtraFieldDataView>, List<int>)> GetDirtyAssetExtraFields(int skip, int pageSize)
        {

            var connection = await _sqliteService.GetDatabaseConnection();
            // Uses the same paging as GetDirtyAssetAttributes, applied to extra-field data.
            var sql = $"SELECT * FROM AssetExtraFieldData WHERE IsDirty=1 LIMIT {pageSize} OFFSET {skip}";

            var records = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<AssetExtraFieldData>(sql));

            return (records.Select(a => new AssetExtraFieldDataView(a)).ToList(), records.Select(a => a.Id).ToList());
        }

        public async Task CleanAssetAttributes(List<int> ids)
        {
            // An empty list returns before a connection is opened, so no UPDATE with an empty IN
            // list is built.
            if (ids.Count == 0)
            {
                return;
            }

            var connection = await _sqliteService.GetDatabaseConnection();
            // The ids are joined by ToCommaString into the IN list. The UPDATE clears only IsDirty
            // and leaves the rest of each row as stored.
            var sql = @"UPDATE AssetAttributeData SET IsDirty=0 WHERE Id in (" + ids.ToCommaString() + ")";

            await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(sql));

        }

        public async Task CleanAssetAttributes(List<AssetAttributeDataView> processedAssetAttributeDataViews)
        {
            // Clears IsDirty on the caller's views, then merges them on asset class and asset id.
            // The merge result is not returned.
            processedAssetAttributeDataViews.ForEach(asset => asset.IsDirty = false);
            var connection = await _sqliteService.GetDatabaseConnection();
            await _sqliteService.MergeRecords(connection, processedAssetAttributeDataViews, typeof(AssetAttributeData), "AssetClassId,AssetId");

        }

        public async Task CleanAssetExtraFields(List<int> ids)
        {
            // Returns early on an empty list, the same way as the attribute version.
            if (ids.Count == 0)
            {
                return;
            }

            var connection = await _sqliteService.GetDatabaseConnection();
            var sql = @"UPDATE AssetExtraFieldData SET IsDirty=0 WHERE Id in (" + ids.ToCommaString() + ")";

            await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(sql));

        }

        public async Task CleanAssetExtraFields(List<AssetExtraFieldDataView> processedAssetExtraFieldDataViews)
        {
            // Clears IsDirty on the caller's views and merges them on asset class, asset and
            // component. The merge result is discarded.
            processedAssetExtraFieldDataViews.ForEach(asset => asset.IsDirty = false);
            var connection = await _sqliteService.GetDatabaseConnection();
            await _sqliteService.MergeRecords(connection, processedAssetExtraFieldDataViews, typeof(AssetExtraFieldData), "AssetClassId,AssetId,ComponentId");

        }

        public async Task<AssetClassGroupReferenceView> GetAssetClassGroupReference(int assetClassId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            // Returns the group reference of one asset class as a view, or null if none is stored.
            var sql = "SELECT * FROM AssetClassGroupReference WHERE AssetClassId=" + assetClassId.ToString();

            var results = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<AssetClassGroupReference>(sql));
            return results.Select(record => new AssetClassGroupReferenceView(record)).FirstOrDefault();
        }

        public async Task<bool> SaveAssetClassComponents(List<AssetClassComponentView> componentViews)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // Components are merged on the asset class and component id pair.
            succeeded &= await _sqliteService.MergeRecords(connection, componentViews, typeof(AssetClassComponent),"AssetClassId,ComponentId", false, true);
            return succeeded;
        }

        public async Task<bool> SaveAssetClassUtilityPointDepths(List<AssetClassUtilityPointDepthView> utilityPontDepthViews)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // Depth bands are merged on asset class and depth id. GetAssetClassUtilityPointDepth
            // later picks one band by depth value.
            succeeded &= await _sqliteService.MergeRecords(connection, utilityPontDepthViews, typeof(AssetClassUtilityPointDepth), "AssetClassId,DepthId", false, true);
            return succeeded;
        }


        public async Task<AssetAttributeFieldView> GetAssetAttributeField(int assetClassGroupId, string fieldName)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            // The label is matched exactly through a bound parameter. A null name is bound as an
            // empty string, which matches only fields whose label is empty.
            var sql = $@"SELECT * FROM AssetAttributeField WHERE AssetClassGroupId={assetClassGroupId} and FieldLabel = ?";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<AssetAttributeFieldView>(sql, fieldName ?? string.Empty);
            });

            return results.FirstOrDefault();
        }

        public async Task<List<AssetAttributeFieldView>> GetAssetAttributeInfoFields(int? assetClassGroupId = null)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            // With a group id, the filter adds "and AssetClassGroupId = n". With null it is left
            // out, and info fields from all groups are returned. Only fields with InfoField above
            // 0 count, ordered by that value.
            var agg = assetClassGroupId != null ? $" and AssetClassGroupId = {assetClassGroupId} " : string.Empty;
            var sql = @"SELECT * FROM AssetAttributeField WHERE InfoField > 0 " + agg + " order by InfoField";

            return await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<AssetAttributeFieldView>(sql);
            });

        }

        public async Task<bool> DefectInspectionHistoryIsEmpty()
        {
            var connection = await _sqliteService.GetDatabaseConnection();

            // Uses the same COUNT(*) pattern as AssetAttributesIsEmpty, applied to defect history.
            var sql = "SELECT COUNT(*) FROM DefectInspectionInfo";

            var result = (await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryScalarsAsync<int>(sql);
            })).FirstOrDefault();

            return result == 0;
        }

        public async Task<bool> ConditionInspectionHistoryIsEmpty()
        {
            var connection = await _sqliteService.GetDatabaseConnection();

            // Uses the same COUNT(*) pattern, applied to condition history.
            var sql = "SELECT COUNT(*) FROM ConditionInspectionInfo";

            var result = (await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryScalarsAsync<int>(sql);
            })).FirstOrDefault();

            return result == 0;
        }

        public async Task<bool> AssetExtraFieldDataIsEmpty()
        {
            var connection = await _sqliteService.GetDatabaseConnection();

            // Uses the same COUNT(*) pattern, applied to extra-field data.
            var sql = "SELECT COUNT(*) FROM AssetExtraFieldData";

            var result = (await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryScalarsAsync<int>(sql);
            })).FirstOrDefault();

            return result == 0;
        }

        public async Task<AssetClassUtilityPointDepthView> GetAssetClassUtilityPointDepth(int assetClassId, decimal depthValue)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            // Selects the band where DepthMin < depth <= DepthMax. With bands 0–1.5 and 1.5–3, a
            // depth of 1.5 picks only the first band. InvariantCulture keeps a decimal point in
            // the SQL whatever the device culture is.
            var sql = string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM AssetClassUtilityPointDepth WHERE AssetClassId={0} AND DepthMin < {1} AND DepthMax >= {2}", assetClassId, depthValue, depthValue);

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<AssetClassUtilityPointDepthView>(sql);
            });

            // Overlapping bands could return several rows; only the first is kept. Null means that
            // no band covers the depth.
            return results.FirstOrDefault();
        }

        public async Task<AssetClassComponentView> GetAssetClassComponent(int assetClassId, int attribute1, int attribute2, int attribute3, int attribute4)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            // An attribute4 of 0 drops the Attribute4 condition, so 0 means any value. The other
            // three attributes are always compared, zero included.
            var agg = attribute4 == 0 ? string.Empty : $"AND Attribute4 = {attribute4}";
            var sql = string.Format(@"SELECT * FROM AssetClassComponent WHERE AssetClassId={0} AND Attribute1 = {1} AND Attribute2 = {2} AND Attribute3 = {3} {4}", new object[] { assetClassId, attribute1, attribute2, attribute3, agg });

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<AssetClassComponentView>(sql);
            });

            return results.FirstOrDefault();
        }

        public async Task<List<string>> DefectInspectionWorksRequstNumbersAwaitingMedia()
        {
            // The age window in days comes from system settings, with a default of 182. Only
            // inspections on or after that many days before now are kept.
            var days = await _staticDataService.GetSystemSettingInt("DefectInspectionHistoryMediaMaxDays", 182);
            var date = DateTime.Now;
            date = date.AddDays(-days);
            // The bound is compared with InspectionDate as a tick count, so the query depends on
            // that column holding DateTime ticks. DateTime.Now is local time.
            var fromTicks = date.Ticks;

            var connection = await _sqliteService.GetDatabaseConnection();
            // Lists distinct works request numbers whose history rows have media, a non-null
            // number and MediaHasBeenStored of 0 or NULL. SaveDefectInspectionHistoryMedia sets
            // the flag to 1, which drops the number from later results.
            var sql = @"SELECT DISTINCT WorksRequestNumber FROM DefectInspectionInfo "
                        + " WHERE (MediaHasBeenStored=0 OR MediaHasBeenStored IS NULL) AND HasMedia=1 "
                        + $" AND InspectionDate >= {fromTicks} AND WorksRequestNumber is not null";

            return await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryScalarsAsync<string>(sql);
            });
        }

        public async Task<List<int>> ConditionInspectionDataIdsAwaitingMedia()
        {
            // Applies the same window logic to condition history with its own setting.
            // InspectionDataId 0 is excluded, and SaveConditionInspectionHistoryMedia sets the
            // flag that drops an id from later results.
            var days = await _staticDataService.GetSystemSettingInt("ConditionInspectionHistoryMediaMaxDays", 182);
            var date = DateTime.Now;
            date = date.AddDays(-days);
            var fromTicks = date.Ticks;

            var connection = await _sqliteService.GetDatabaseConnection();
            var sql = @"SELECT DISTINCT InspectionDataId FROM ConditionInspectionInfo "
                        + " WHERE (MediaHasBeenStored=0 OR MediaHasBeenStored IS NULL) AND HasMedia=1 "
                        + $" AND InspectionDate >= {fromTicks} AND InspectionDataId != 0";
            return await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryScalarsAsync<int>(sql);
            });
        }

        public async Task<bool> SaveDefectInspectionHistoryMedia(List<MediaView> views, string worksRequestNumber)
        {
            var connection = await _sqliteService.GetDatabaseConnection();


            // The conversion is a lazy query, and MergeRecords gets it only when the list is
            // non-empty.
            var converted = views.Select(v => new DefectInspectionHistoryMediaView(v, worksRequestNumber));

            var succeeded = true;

            if (views.Count > 0)
            {
                succeeded = await _sqliteService.MergeRecords(connection, converted, typeof(DefectInspectionHistoryMedia), "MediaId");
            }

            // After the merge, or when there was no media at all, each history row with this works
            // request number is marked as stored. Success needs at least one updated row: three
            // media for a number with two history rows gives true, but a number with no history
            // rows gives false even though its media were merged.
            if (succeeded)
            {
                var sql = $"UPDATE DefectInspectionInfo SET MediaHasBeenStored=1 WHERE WorksRequestNumber=?";
                succeeded = await _sqliteService.AttemptAndRetry(() =>
                {
                    return connection.ExecuteAsync(sql, worksRequestNumber);
                }) >= 1;
            }
            return succeeded;
        }

        /// <summary>
        /// The InspectionDataId counterpart of the defect version. An empty list still marks the
        /// history rows, and zero updated rows gives false.
        /// </summary>
        public async Task<bool> SaveConditionInspectionHistoryMedia(List<MediaView> views, int inspectionDataId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();


            var converted = views.Select(v => new ConditionInspectionHistoryMediaView(v, inspectionDataId));

            var succeeded = true;

            if (views.Count > 0)
            {
                succeeded = await _sqliteService.MergeRecords(connection, converted, typeof(ConditionInspectionHistoryMedia), "MediaId");
            }

            if (succeeded)
            {
                var sql = $"UPDATE ConditionInspectionInfo SET MediaHasBeenStored=1 WHERE InspectionDataId=?";
                succeeded = await _sqliteService.AttemptAndRetry(() =>
                {
                    return connection.ExecuteAsync(sql, inspectionDataId);
                }) >= 1;
            }
            return succeeded;
        }

        /// <summary>
        /// Reads the stored media links for several works request numbers at once. The numbers are
        /// written into the SQL through ToQuotedCommaString.
        /// </summary>
        public async Task<List<DefectInspectionHistoryMediaView>> GetDefectInspectionHistoryMedia(List<string> worksRequestIds)
        {
            var connection = await _sqliteService.GetDatabaseConnection();

            var sql = "SELECT * FROM DefectInspectionHistoryMedia"
                      + " WHERE WorksRequestNumber in (" + worksRequestIds.ToQuotedCommaString() + ")";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<DefectInspectionHistoryMedia>(sql);
            });

            return results.Select(record => new DefectInspectionHistoryMediaView(record)).ToList();
        }

        /// <summary>
        /// Reads the media links for several inspection data ids, written into the SQL through
        /// ToCommaString.
        /// </summary>
        public async Task<List<ConditionInspectionHistoryMediaView>> GetConditionInspectionHistoryMedia(List<int> inspectionDataIds)
        {
            var connection = await _sqliteService.GetDatabaseConnection();

            var sql = "SELECT * FROM ConditionInspectionHistoryMedia"
                      + " WHERE InspectionDataId in (" + inspectionDataIds.ToCommaString() + ")";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<ConditionInspectionHistoryMedia>(sql);
            });

            return results.Select(record => new ConditionInspectionHistoryMediaView(record)).ToList();
        }

        public async Task<bool> SaveContractActivityItems(List<ContractActivityItemView> contractActivityItems)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // Contract items are merged on ContractItemId. GetContractActivityItems reads them
            // back by title or by a list of ids.
            succeeded &= await _sqliteService.MergeRecords(connection, contractActivityItems, typeof(ContractActivityItem), "ContractItemId"
                , false, true);
            return succeeded;
        }
        public async Task<bool> SaveContractTypePermissions(List<ContractTypePermissionView> views)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // Contract type permissions are merged on ContractId.
            succeeded &= await _sqliteService.MergeRecords(connection, views, typeof(ContractTypePermission), "ContractId"
                , false, true);
            return succeeded;
        }
        public async Task<bool> SaveServiceTypePermissions(List<ServiceTypePermissionView> views)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // Service type permissions are merged on ServiceTypeId.
            succeeded &= await _sqliteService.MergeRecords(connection, views, typeof(ServiceTypePermission), "ServiceTypeId"
                , false, true);
            return succeeded;
        }

        public async Task<List<ContractActivityItemView>> GetContractActivityItems(string contractTitleId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            // The title id is bound as a parameter, and a null becomes an empty string. Items come
            // back ordered by ContractItemId.
            var sql = "SELECT * FROM ContractActivityItem WHERE ContractTitleId = ?" +
                 " ORDER BY ContractItemId";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<ContractActivityItem>(sql, contractTitleId ?? string.Empty);
            });

            return results.Select(record => new ContractActivityItemView(record)).ToList();
        }

        public async Task<List<ContractActivityItemView>> GetContractActivityItems(List<int> contractItemIds)
        {
            // The ids are joined with commas into the IN list, so [4, 9] gives "IN (4,9)". Results
            // are ordered by ContractItemId.
            var contractItemIdsString = string.Join(",", contractItemIds);
            var connection = await _sqliteService.GetDatabaseConnection();
            var sql = $"SELECT * FROM ContractActivityItem WHERE ContractItemId IN ({contractItemIdsString}) " +
                 $"ORDER BY ContractItemId";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<ContractActivityItem>(sql);
            });

            return results.Select(record => new ContractActivityItemView(record)).ToList();
        }

        /// <summary>
        /// Reads every contract type permission and wraps each one in a view.
        /// </summary>
        public async Task<List<ContractTypePermissionView>> GetContractPermissions()
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            var sql = @" SELECT * FROM ContractTypePermission";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<ContractTypePermission>(sql);
            });

            return results.Select(record => new ContractTypePermissionView(record)).ToList();
        }

        public async Task<bool> SaveInspectionNoDefectHistory(List<InspectionNoDefectInfoView> inspectionNoDefectInfoView, bool assumeTableIsEmpty = false)
        {
            var succeeded = true;
            // No-defect records are merged on the asset id and asset class pair. The caller's
            // assumeTableIsEmpty is forwarded.
            var connection = await _sqliteService.GetDatabaseConnection();

            //No Defect Rows
            succeeded &= await _sqliteService.MergeRecords(connection, inspectionNoDefectInfoView, typeof(InspectionNoDefectInfo), "AssetId,AssetClassId", assumeTableIsEmpty);

            return succeeded;
        }

        public async Task<bool> SaveInspectionNoDefect(InspectionNoDefectInfoView inspectionNoDefectInfoView)
        {
            // Saves one no-defect record through the list overload, with assumeTableIsEmpty left
            // false.
            return await SaveInspectionNoDefectHistory(new List<InspectionNoDefectInfoView>() { inspectionNoDefectInfoView });
        }

        public async Task<bool> InspectionNoDefectHistoryIsEmpty()
        {
            var connection = await _sqliteService.GetDatabaseConnection();

            // Uses the same COUNT(*) pattern as the other IsEmpty checks.
            var sql = "SELECT COUNT(*) FROM InspectionNoDefectInfo";

            var result = (await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryScalarsAsync<int>(sql);
            })).FirstOrDefault();

            return result == 0;
        }

        public async Task<List<InspectionNoDefectInfoView>> GetInspectionNoDefects(int assetClassId, List<string> assetIds)
        {

            // The setting is applied with AddMonths, so it counts months despite the variable's
            // name. The default of 6 keeps records inspected within the last six months.
            var days = await _staticDataService.GetSystemSettingInt("NoDefectsExpiryMonths", 6);
            var date = DateTime.Now;
            date = date.AddMonths(-days);
            var fromTicks = date.Ticks;

            var connection = await _sqliteService.GetDatabaseConnection();
            // Each asset id gets its own "?" placeholder and is bound from the parameters array.
            // Ids A1 and B2 give "in (?,?)", with both values bound in that order.
            var ids = string.Join(",", assetIds.Select(x => "?"));
            var parameters = assetIds.Cast<object>().ToArray();

            // The class id and the tick bound are written into the SQL. As in the media queries,
            // the date comparison uses DateTime ticks.
            var sql = $"SELECT * FROM InspectionNoDefectInfo where AssetClassId = {assetClassId} and AssetId in ({ids}) and InspectionDate >= {fromTicks}";
            return await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<InspectionNoDefectInfoView>(sql, parameters));
        }


        public async Task<List<ServiceTypePermissionView>> GetServiceTypePermissions()
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            // Reads every service type permission and wraps each one in a view.
            var sql = @" SELECT * FROM ServiceTypePermission";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<ServiceTypePermission>(sql);
            });

            return results.Select(record => new ServiceTypePermissionView(record)).ToList();
        }

        public async Task<List<AssetAttributeHierachyDataView>> GetAssetAttributesBySystemNameId(int systemNameId, int assetClassId)
        {
            string sql;
            var connection = await _sqliteService.GetDatabaseConnection();
            List<AssetAttributeHierachyDataView> attributesData = new List<AssetAttributeHierachyDataView>();
            try
            {
                // Reads the asset class's attribute rows for one system name. The SystemNameId <>
                // 0 condition means that passing 0 returns nothing.
                sql = $@"SELECT * FROM AssetAttributeData WHERE AssetClassId = {assetClassId} and SystemNameId = {systemNameId} and SystemNameId <> 0 and AssetClassId = {assetClassId} ";
                // The list is replaced by the query result, so an exception from the query leaves
                // the initial empty list to be returned.
                attributesData = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<AssetAttributeHierachyDataView>(sql));
                // Asset groups are filtered by the class id as a code prefix. Types and subtypes
                // load with an empty prefix and are narrowed for each row by FilterCode below.
                var assetGroups = await _staticDataService.GetFilteredLookupsByStartWithFilterCode("LUT_ASSET_GROUP", $"{assetClassId}");
                var assetTypes = await _staticDataService.GetFilteredLookupsByStartWithFilterCode("LUT_CORE_ASSET_TYPE", "");
                var assetSubTypes = await _staticDataService.GetFilteredLookupsByStartWithFilterCode("LUT_CORE_ASSET_SUB_TYPE", "");


                foreach (var attData in attributesData)
                {
                    // Each row's AttributesJson is parsed into field entries. The entries with
                    // FieldId 6, 7 and 8 supply the group, type and subtype names and ids.
                    var data = JsonConvert.DeserializeObject<List<AssetAttributeDataJsonProperty>>(attData.AttributesJson);

                    var assetGroup = data.FirstOrDefault(x => x.FieldId == 6);
                    if (assetGroup != null)
                    {
                        // The group value is matched against lookup keys with SameAs. The name and
                        // parsed id are set only when a lookup is found, and a value that is not
                        // an integer leaves the id at 0.
                        var assetGroupDetail = assetGroups.FirstOrDefault(ag => ag.LookupKey.SameAs(assetGroup.FieldValue));
                        if (assetGroupDetail != null)
                        {
                            attData.AssetGroup = assetGroupDetail.LookupValue;
                            int.TryParse(assetGroup.FieldValue, out var agi);
                            attData.AssetGroupId = agi;
                        }
                    }

                    var assetType = data.FirstOrDefault(x => x.FieldId == 7);
                    if (assetType != null)
                    {
                        // Types are matched by key and by a FilterCode built from the class and
                        // group value. For example, class 12 with group 3 needs "12|3".
                        var assetTypeDetail = assetTypes.FirstOrDefault(ag => ag.LookupKey.SameAs(assetType.FieldValue) && ag.FilterCode.SameAs($"{assetClassId}|{assetGroup.FieldValue}"));
                        if (assetTypeDetail != null)
                        {
                            attData.AssetType = assetTypeDetail.LookupValue;
                            int.TryParse(assetType.FieldValue, out var atid);
                            attData.AssetTypeId = atid;
                        }
                    }

                    var assetSubType = data.FirstOrDefault(x => x.FieldId == 8);
                    if (assetSubType != null)
                    {
                        // Subtypes need the code chain extended by the type value, so type 40 in
                        // the example above needs "12|3|40".
                        var assetSubTypeDetail = assetSubTypes.FirstOrDefault(ag => ag.LookupKey.SameAs(assetSubType.FieldValue) && ag.FilterCode.SameAs($"{assetClassId}|{assetGroup.FieldValue}|{assetType.FieldValue}"));
                        if (assetSubTypeDetail != null)
                        {
                            attData.AssetSubType = assetSubTypeDetail.LookupValue;
                            int.TryParse(assetSubType.FieldValue, out var astid);
                            attData.AssetSubTypeId = astid;
                        }
                    }
                }


            }
            catch (Exception exc)
            {
                // Any exception during the read or the name lookups is logged and not rethrown.
                // Rows already filled in keep their values, and the list is still returned.
                _logService.LogException(exc);
            }
            return attributesData;
        }

        public async Task<string> GetAssetLabel(int assetClassId, string assetId, string lableAttributeKey)
        {
            var label = string.Empty;

            // The asset's attribute row is loaded through GetAssetAttribute, which trims the id. A
            // missing row, or JSON that parses to null, leaves the label empty.
            var attributeData = await GetAssetAttribute(assetId, assetClassId);
            if (attributeData != null)
            {
                var attributes = JsonConvert.DeserializeObject<List<AssetAttributeDataJsonProperty>>(attributeData.AttributesJson);
                if (attributes != null)
                {
                    // A label is produced only when PrisaRa mode is off. In that mode the field
                    // is matched by exact, case-sensitive FieldName. In PrisaRa mode the result
                    // stays empty.
                    var prisaraModeIsOn = await _staticDataService.GetSystemSettingBool("PrisaRaModeIsEnabled", false);
                    if (!prisaraModeIsOn)
                    {
                        // When no attribute has the requested FieldName, the null-conditional
                        // yields null, so the method can return null rather than an empty string.
                        label = attributes.FirstOrDefault(x => x.FieldName.Equals(lableAttributeKey))?.FieldValue;
                    }
                }
            }
            return label;
        }

        public async Task<bool> SaveMapStyles(List<MapStyleView> mapStyles, bool assumeTableIsEmpty = false)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // Map styles are merged on StyleId, and assumeTableIsEmpty is forwarded.
            succeeded &= await _sqliteService.MergeRecords(connection, mapStyles, typeof(MapStyle), "StyleId", assumeTableIsEmpty);
            return succeeded;
        }

        public async Task<List<MapStyleView>> GetMapStyles()
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            // Reads every map style and wraps each one in a view.
            var sql = @"SELECT * FROM MapStyle";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<MapStyle>(sql);
            });
            return results.Select(record => new MapStyleView(record)).ToList();
        }
        public async Task<bool> MapStylesIsEmpty()
        {
            var connection = await _sqliteService.GetDatabaseConnection();

            // Uses the same COUNT(*) pattern as the other IsEmpty checks.
            var sql = "SELECT COUNT(*) FROM MapStyle";

            var result = (await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryScalarsAsync<int>(sql);
            })).FirstOrDefault();

            return result == 0;
        }

        public async Task<bool> SaveStaticStyleRules(List<MapStyleStaticRuleView> mapStyles, bool assumeTableIsEmpty = false)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // Static style rules are merged on StyleStaticRuleId, and assumeTableIsEmpty is
            // forwarded.
            succeeded &= await _sqliteService.MergeRecords(connection, mapStyles, typeof(MapStyleStaticRule), "StyleStaticRuleId", assumeTableIsEmpty);
            return succeeded;
        }

        public async Task<List<MapStyleStaticRuleView>> GetStaticStyleRules()
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            // Reads every static style rule and wraps each one in a view.
            var sql = @"SELECT * FROM StyleStaticRule";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<MapStyleStaticRule>(sql);
            });
            return results.Select(record => new MapStyleStaticRuleView(record)).ToList();
        }


        public async Task<bool> SaveStyleAssetClasses(List<MapStyleAssetClassView> mapStyles, bool assumeTableIsEmpty = false)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // Style-to-class rules are merged on StyleAssetClassId.
            succeeded &= await _sqliteService.MergeRecords(connection, mapStyles, typeof(MapStyleAssetClass), "StyleAssetClassId", assumeTableIsEmpty);
            return succeeded;
        }

        public async Task<List<MapStyleAssetClassView>> GetStyleAssetClasses(int assetClassId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            // Loads the whole MapStyleAssetClass table and filters it by asset class in memory.
            // The list is empty when the class has no rules.
            var sql = @"SELECT * FROM MapStyleAssetClass";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<MapStyleAssetClass>(sql);
            });
            return results.Where(record => record.AssetClassId == assetClassId).Select(record => new MapStyleAssetClassView(record)).ToList();
        }
        public async Task<bool> StyleAssetClassesIsEmpty()
        {
            var connection = await _sqliteService.GetDatabaseConnection();

            // Uses the same COUNT(*) pattern, applied to the style-to-class rules.
            var sql = "SELECT COUNT(*) FROM MapStyleAssetClass";

            var result = (await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryScalarsAsync<int>(sql);
            })).FirstOrDefault();

            return result == 0;
        }

        /// <summary>
        /// Resolves the style of a stored asset. With no rules for the class, or no attribute row,
        /// it returns 0. Otherwise it reads the mode setting and hands off to the synchronous
        /// overload.
        /// </summary>
        public async Task<int> CalculateMapStyleIdForAsset(int assetClassId, string assetId)
        {
            var style = 0;
            var rules = await GetStyleAssetClasses(assetClassId);
            if (rules == null || rules.Count() == 0)
            {
                return style;
            }

            var attributeData = await GetAssetAttribute(assetId, assetClassId);
            if (attributeData == null)
            {
                return style;
            }

            var prisaraModeIsOn = await _staticDataService.GetSystemSettingBool("PrisaRaModeIsEnabled", false);

            return CalculateMapStyleIdForAsset(attributeData, rules, prisaraModeIsOn);
        }

        /// <summary>
        /// Starts from the StyleId of the Priority 0 rule, or 0 if there is none. It then walks the
        /// rules that have both a key and a value, from highest Priority down, with ties going to
        /// the lower StyleAssetClassId. The first rule that any attribute matches sets the style
        /// and ends the loop.
        /// </summary>
        public int CalculateMapStyleIdForAsset(AssetAttributeDataView attributeData, List<MapStyleAssetClassView> rules, bool prisaRaModeIsEnabled)
        {
            var style = 0;
            // AttributesJson is parsed once per call, and the result is shared by every rule
            // check.
            var attributes = JsonConvert.DeserializeObject<List<AssetAttributeDataJsonProperty>>(attributeData.AttributesJson);

            //Get Default
            var defaultRule = rules.FirstOrDefault(r => r.Priority == 0);
            // Only the first Priority 0 rule serves as the default. If it also has a key and a
            // value, it is tested again as a theme rule below.
            if (defaultRule != null)
            {
                style = defaultRule.StyleId;
            }

            //Process Theme Rules
            rules = rules.Where(r => !string.IsNullOrEmpty(r.AttributeKey) && !string.IsNullOrEmpty(r.AttributeValue))
                .OrderByDescending(r => r.Priority).ThenBy(r => r.StyleAssetClassId)
                .ToList();

            // Example: the default is style 5, with rules Priority 2 "Material"="PVC|Clay" giving
            // style 9 and Priority 1 "Material"="PVC" giving style 7. An asset with Material Clay
            // gets 9, one with PVC also gets 9 because Priority 2 is checked first, and one with
            // Steel keeps 5.
            foreach (var rule in rules)
            {
                // In PrisaRa mode the rule values are comma separated and the key is a FieldId.
                // Otherwise the values are pipe separated and the key is a FieldName. For example,
                // "A, B" with a comma separator matches a field value of "A" or "B" after
                // trimming. Field values themselves are compared untrimmed and case-sensitive.
                var separator = prisaRaModeIsEnabled ? ',' : '|';
                var ruleValues = rule.AttributeValue.Split(separator).Select(a => a.Trim());

                // In PrisaRa mode the key is trimmed and compared with FieldId as text, so the key
                // " 14" matches FieldId 14. In the other mode, FieldName must equal the key
                // exactly as given, untrimmed.
                if (attributes.Any(a => (prisaRaModeIsEnabled ? a.FieldId.ToString().Equals(rule.AttributeKey.Trim()) : a.FieldName.Equals(rule.AttributeKey)) && ruleValues.Contains(a.FieldValue)))
                {
                    style = rule.StyleId;
                    break;
                }
            }

            return style;
        }

        public async Task<bool> SavePrisaRaSettings(List<PrisaRaSettingView> settings)
        {
            var succeeded = true;
            var connection = await _sqliteService.GetDatabaseConnection();
            // Settings are merged on Key. No flags are passed, so MergeRecords' default arguments
            // apply.
            succeeded &= await _sqliteService.MergeRecords(connection, settings, typeof(PrisaRaSetting), "Key");
            return succeeded;
        }

        public async Task<List<PrisaRaSettingView>> GetSystemSettings()
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            // Reads every stored PrisaRa setting row and wraps each one in a view.
            var sql = @"SELECT * FROM PrisaRaSetting";

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<PrisaRaSetting>(sql);
            });
            return results.Select(record => new PrisaRaSettingView(record)).ToList();
        }

        public async Task<List<AssetClassUtilityPointDepthView>> DepthToInvertValidRanges(int assetClassId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            // Returns every depth band of the asset class as views, in table order.
            var sql = string.Format(@"SELECT * FROM AssetClassUtilityPointDepth WHERE AssetClassId = {0}", assetClassId);

            var results = await _sqliteService.AttemptAndRetry(() =>
            {
                return connection.QueryAsync<AssetClassUtilityPointDepth>(sql);
            });

            return results.Select(r => new AssetClassUtilityPointDepthView(r)).ToList();
        }

        public async Task<string> GetAssetPopupDetail(string assetId, int assetClassId, int assetClassGroupId, bool includeAttributeTitle, bool prisaraModeIsOn)
        {
            // Popups are built only in PrisaRa mode. In any other mode the result is an empty
            // string.
            if (!prisaraModeIsOn)
            {
                // Only return detail popups for PrisaRa
                return string.Empty;
            }

            var detail = string.Empty;

            // Gets the group's info fields, those with InfoField above 0. A null list ends early
            // with an empty string.
            var infoFields = await GetAssetAttributeInfoFields(assetClassGroupId);
            if (infoFields == null)
            {
                return detail;
            }

            // The fields are sorted again by ComponentIdFieldNumber, replacing the InfoField order
            // from the query, so the popup lines follow that number.
            infoFields = infoFields.OrderBy(i => i.ComponentIdFieldNumber).ToList();

            var attributeData = await GetAssetAttribute(assetId, assetClassId);
            if (attributeData == null)
            {
                return detail;
            }

            var attributes = JsonConvert.DeserializeObject<List<AssetAttributeDataJsonProperty>>(attributeData.AttributesJson);
            if (attributes == null)
            {
                return detail;
            }

            // Fields missing from the JSON add no line. Each field that is present adds one line,
            // even when its translated value ends up empty.
            foreach (var infoField in infoFields)
            {
                var attributeJsonData = attributes.FirstOrDefault(x => x.FieldId == infoField.FieldId);
                if (attributeJsonData != null)
                {
                    var attributeValue = attributeJsonData.FieldValue;
                    if (!string.IsNullOrEmpty(infoField.LuTableName))
                    {
                        // Fields tied to a lookup table show a translated value instead of the
                        // stored code.
                        var lookup = await _staticDataService.GetLookupType(infoField.LuTableName);
                        if (lookup.IsFilteredLookup)
                        {

                            // Filtered lookups depend on other fields' values: the helper builds a
                            // prefilter from the info fields and parsed attributes, and the
                            // filtered items are fetched with it. The item whose Key equals the
                            // stored value supplies Description1, and no matching item gives an
                            // empty value. A null or empty item list keeps the raw stored value.
                            var prefilter_value = PrisaRaPageCollectionHelperService.CalculatePrefilterValueExpression(infoField, assetClassId, infoFields, attributes);

                            var lkps = await _staticDataService.GetFilteredLookupItems(infoField.LuTableName, prefilter_value);


                            if (lkps != null && lkps.Count > 0)
                            {
                                var itm = lkps.FirstOrDefault(x => x.Key.Equals(attributeJsonData.FieldValue));
                                attributeValue = itm != null ? itm.Description1 : string.Empty;
                            }
                        }
                        else
                        {
                            // Plain lookups translate the stored code directly through
                            // GetLookupValue.
                            attributeValue = await _staticDataService.GetLookupValue(infoField.LuTableName, attributeJsonData.FieldValue);
                        }
                    }
                    // Every line ends with Environment.NewLine, so the result has a trailing
                    // newline. With titles included, a line reads for example "Material : Clay".
                    detail += includeAttributeTitle ? infoField.FieldLabel + " : " + attributeValue + Environment.NewLine : attributeValue + Environment.NewLine;
                }

            }
            return detail;
        }
    }
}
