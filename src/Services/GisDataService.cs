/*
 * Reads and writes map data kept in SQLite files on the device: a GeoPackage of asset layers, plus
 * two tile databases for aerial and street-map backgrounds. Each query method first asks
 * GetDatabaseConnection for a connection, which opens one per database kind on first use and
 * caches it in a field. Asset queries union six geometry index tables (point, line and plant, each
 * single and multi), join the asset class lookup, decode stored WKB into Web Mercator geometries
 * and wrap them as Graphic objects carrying id and symbol attributes. A delta package is merged by
 * attaching it under an alias, replacing matching rows table by table, then detaching it. Most
 * methods log exceptions and return an empty or null result rather than throw.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Symbology;
using Xamarin.Essentials;

namespace DalvaNex.Client.Services
{

    /// <summary>
    /// The four private connection and GeoPackage fields are lazy caches shared by every method. So
    /// any method that changes the state of the Gis connection, such as attaching a database,
    /// affects every later query on it.
    /// </summary>
    public class GisDataService : IGisDataService
    {
        private readonly ILogService _logService;
        private readonly ISqliteService _sqliteService;
        private readonly ISettingsService _settingsService;
        private readonly IPrisaRaMetadataService _prisaRaMetadataService;
        private readonly IStaticDataService _staticDataService;

        /// <summary>
        /// Connection to the layer GeoPackage. It is set the first time
        /// GetDatabaseConnection(GisDatabaseType.Gis) succeeds. It stays null while the file is
        /// absent, so each later call tries to open it again.
        /// </summary>
        private SQLiteAsyncConnection _layerDatabaseConnection;
        /// <summary>
        /// Cached connection to the aerial tile database, filled the same way as the layer
        /// connection.
        /// </summary>
        private SQLiteAsyncConnection _aerialDatabaseConnection;
        /// <summary>
        /// Cached connection to the street-map tile database, filled the same way as the layer
        /// connection.
        /// </summary>
        private SQLiteAsyncConnection _osmDatabaseConnection;

        /// <summary>
        /// Esri GeoPackage handle opened once by GetGisGeopackage. It is kept apart from the SQLite
        /// connection to the same file.
        /// </summary>
        private GeoPackage _gisGeoPackage;

        /// <summary>
        /// Folder that holds all three database files. Null means not yet chosen. The getters below
        /// and the connection helper set it to the app data directory on first read. A value
        /// assigned before then redirects every file lookup.
        /// </summary>
        public string DataBasePath { get; set; }
        /// <summary>
        /// Full path of the layer GeoPackage. Reading it may set DataBasePath as a side effect.
        /// </summary>
        public string GisDatabasePath
        {
            get
            {
                if (DataBasePath == null)
                {
                    DataBasePath = FileSystem.AppDataDirectory;
                }
                return Path.Combine(DataBasePath, LayerGisDatabaseName);
            }
        }
        /// <summary>
        /// Checks the disk on every read and caches nothing. GetMapGroupViews and
        /// GetAssetGraphicsByJobAssets use it to return empty lists before any connection is
        /// opened.
        /// </summary>
        public bool GisGeopackageExists
        {
            get
            {
                return File.Exists(GisDatabasePath);
            }
        }
        
        /// <summary>
        /// Same default-folder rule as GisDatabasePath, with the path built inline for the aerial
        /// file.
        /// </summary>
        public bool AerialPackageExists
        {
            get
            {
                if (DataBasePath == null)
                {
                    DataBasePath = FileSystem.AppDataDirectory;
                }
                return File.Exists(Path.Combine(DataBasePath, AerialGisDatabaseName));
            }
        }

        /// <summary>
        /// Same default-folder rule, for the street-map file.
        /// </summary>
        public bool OsmPackageExists
        {
            get
            {
                if (DataBasePath == null)
                {
                    DataBasePath = FileSystem.AppDataDirectory;
                }
                return File.Exists(Path.Combine(DataBasePath, OsmGisDatabaseName));
            }
        }

        /// <summary>
        /// File names are resolved against DataBasePath. A file is opened only when the combined
        /// path already exists.
        /// </summary>
        public const string LayerGisDatabaseName = "Gis.gpkg";
        public const string AerialGisDatabaseName = "aerial.mbtiles";
        public const string OsmGisDatabaseName = "osm.mbtiles";

        /// <summary>
        /// Only stores the services. No database is touched until a method first asks for a
        /// connection.
        /// </summary>
        public GisDataService(ILogService logService, ISqliteService sqliteService, ISettingsService settingsService, IPrisaRaMetadataService prisaRaMetadataService, IStaticDataService staticDataService)
        {
            _logService = logService;
            _sqliteService = sqliteService;
            _settingsService = settingsService;
            _prisaRaMetadataService = prisaRaMetadataService;
            _staticDataService = staticDataService;
        }

        /// <summary>
        /// The ?? assignment opens the GeoPackage on the first call and returns the cached instance
        /// afterwards. There is no catch here, so if opening throws, the field stays null and the
        /// exception reaches the caller.
        /// </summary>
        public async Task<GeoPackage> GetGisGeopackage()
        {
            return _gisGeoPackage ?? (_gisGeoPackage = await GeoPackage.OpenAsync(GisDatabasePath));
        }

        /// <summary>
        /// Goes through GetDatabaseConnection, so it opens the connection first if it was never
        /// opened.
        /// </summary>
        public async Task CloseConnection(GisDatabaseType type)
        {
            var connection = await GetDatabaseConnection(type);
            await connection.CloseAsync();
        }

        /// <summary>
        /// Maps the enum to its cached field. The ?? assignment opens each kind at most once, as
        /// long as the open succeeds. When the helper returns null because the file is missing,
        /// nothing is cached. Any enum value not listed returns null.
        /// </summary>
        private async Task<SQLiteAsyncConnection> GetDatabaseConnection(GisDatabaseType type)
        {
            switch (type)
            {
                case GisDatabaseType.Gis:
                    return _layerDatabaseConnection ?? (_layerDatabaseConnection = await GetDatabaseConnection(LayerGisDatabaseName));
                case GisDatabaseType.Aerial:
                    return _aerialDatabaseConnection ?? (_aerialDatabaseConnection = await GetDatabaseConnection(AerialGisDatabaseName));
                case GisDatabaseType.OpenStreetMap:
                    return _osmDatabaseConnection ?? (_osmDatabaseConnection = await GetDatabaseConnection(OsmGisDatabaseName));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns null when the file does not exist or opening fails, and logs the exception. If
        /// the constructor succeeds but enabling write-ahead logging throws, the variable is
        /// already assigned, so a non-null connection is still returned.
        /// </summary>
        private async Task<SQLiteAsyncConnection> GetDatabaseConnection(string databaseName)
        {
            SQLiteAsyncConnection connection = null;
            try
            {
                if (DataBasePath == null) DataBasePath = FileSystem.AppDataDirectory;

                var databasePath = Path.Combine(DataBasePath, databaseName);
                if (File.Exists(databasePath))
                {
                    // ReadWrite without the Create flag means the file must already exist. The
                    // File.Exists check above makes sure of that before the constructor runs.
                    connection = new SQLiteAsyncConnection(databasePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.SharedCache);
                    // Write-ahead logging lets SQLite readers keep reading while a write is in
                    // progress. ConfigureAwait(false) lets the rest of this method resume off the
                    // caller's synchronization context.
                    await connection.EnableWriteAheadLoggingAsync().ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return connection;
        }

        /// <summary>
        /// Attaches an extra database file to the cached connection of the given kind. Later
        /// statements on that same connection can then address its tables as alias.table. The path
        /// is bound as a parameter. The alias goes into the SQL text because SQLite takes a schema
        /// name there, not a bound value. Failures are only logged.
        /// </summary>
        public async Task AttachDatabase(GisDatabaseType type, string path, string databaseAlias)
        {
            try
            {
                var connection = await GetDatabaseConnection(type);
                var attachSql = $"ATTACH DATABASE ? AS {databaseAlias};";
                await connection.ExecuteAsync(attachSql, path);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
        }

        /// <summary>
        /// The alias is written as a quoted string, which SQLite accepts for DETACH. Failures are
        /// only logged, so a caller cannot tell whether the alias is still attached.
        /// </summary>
        public async Task DetachDatabase(GisDatabaseType type, string deltaAlias)
        {
            try
            {
                var connection = await GetDatabaseConnection(type);
                var detachSql = $"DETACH DATABASE '{deltaAlias}';";
                await connection.ExecuteAsync(detachSql);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
        }


        /// <summary>
        /// Picks the tile source from the aerial toggle at call time. Changing the setting
        /// therefore switches source on the next request without reopening anything. Returns null
        /// when the chosen file is missing.
        /// </summary>
        public async Task<MapTile> GetTile(int zoom, int row, int column)
        {
            var type = _settingsService.IsAerialLayerToggled ? GisDatabaseType.Aerial : GisDatabaseType.OpenStreetMap;
            var connection = await GetDatabaseConnection(type);


            if (connection != null)
            {
                // FirstOrDefaultAsync yields null when no tile matches the zoom, row and column.
                return await connection.Table<MapTile>().Where(i => i.Row == row && i.ZoomLevel == zoom && i.Column == column).FirstOrDefaultAsync();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds one view per map group that has at least one usable asset class. When the
        /// GeoPackage file is missing, it returns an empty list without opening a connection.
        /// </summary>
        public async Task<List<MapGroupView>> GetMapGroupViews()
        {
            var mapGroupViews = new List<MapGroupView>();

            if (!GisGeopackageExists)
            {
                return mapGroupViews;
            }
            
            // Each map group row links one group to one asset class. The GroupBy below folds these
            // rows back into groups.
            var mapGroups = await GetMapGroups();

            // Only active, non-deleted classes come back, so groups whose classes are all inactive
            // disappear from the result.
            var allAssetClasses = await GetAssetClasses();

            // prisara metadata extensions
            var allAssetClassesPermissions = new List<AssetClassPermissionView>();
            // Reads the mode flag, with false as the default. Permissions are loaded only when the
            // flag is set.
            var prisaRaModeIsEnabled = await _staticDataService.GetSystemSettingBool("PrisaRaModeIsEnabled", false);            
            if (prisaRaModeIsEnabled)
            {
                allAssetClassesPermissions = await _prisaRaMetadataService.GetAssetClassPermissions();
            }

            // The grouping key is both id and name, so rows sharing an id but differing in name
            // form separate groups. LINQ GroupBy keeps first-appearance order, and GetMapGroups
            // sorts by name. Example: rows (1,"Water",10), (1,"Water",11), (2,"Power",12) give
            // group 1 with [10,11] and group 2 with [12].
            foreach (var group in mapGroups.GroupBy(x => new { x.MapGroupId, x.MapGroupName }, x => x.AssetClassId, (key, value) => new { MapGroup = key, AssetClassIds = value.ToList() }))
            {
                var assetClassIds = group.AssetClassIds;
                // Keeps the loaded classes whose id is in this group's list. Ids with no matching
                // class are dropped without notice.
                var assetClasses = allAssetClasses.Where(x => assetClassIds.Any(y => y == x.AssetClassId));
                // Count() runs the filter. A group with no matching class adds no view.
                if (assetClasses != null && assetClasses.Count() > 0)
                {
                    if (prisaRaModeIsEnabled)
                    {
                        // Permissions are attached only in PrisaRa mode; otherwise the view is
                        // built without them.
                        var assetClassesPermissions = allAssetClassesPermissions.Where(x => assetClassIds.Any(y => y == x.AssetClassId));
                        mapGroupViews.Add(new MapGroupView(group.MapGroup.MapGroupId, group.MapGroup.MapGroupName, assetClasses, assetClassesPermissions));   
                    }
                    else 
                    {
                        mapGroupViews.Add(new MapGroupView(group.MapGroup.MapGroupId, group.MapGroup.MapGroupName, assetClasses));
                    }
                    
                }
            }                        

            return mapGroupViews;
        }

        /// <summary>
        /// Returns groups not flagged deleted, sorted by name. The query is passed as a lambda, so
        /// AttemptAndRetry can invoke it more than once (count 3). Errors are logged and leave the
        /// list empty.
        /// </summary>
        public async Task<List<MapGroup>> GetMapGroups()
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            var mapGroups = new List<MapGroup>();
            try
            {
                var list = await _sqliteService.AttemptAndRetry(() =>  connection.Table<MapGroup>().Where(x=> !x.IsDeleted).OrderBy(x=> x.MapGroupName).ToListAsync(), 3);
                mapGroups.AddRange(list);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return mapGroups;
        }

        /// <summary>
        /// Returns active, non-deleted classes sorted by AssetClassValue, each with zoom limits and
        /// an info-field count. Info fields are fetched before the connection check, so that call
        /// runs even when the GeoPackage is missing.
        /// </summary>
        public async Task<List<AssetClass>> GetAssetClasses()
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            var assetClasses = new List<AssetClass>();
            var infoFields = await _prisaRaMetadataService.GetAssetAttributeInfoFields();
            
            if (connection != null)
            {
                try
                {
                    var list = await _sqliteService.AttemptAndRetry(() => connection.Table<AssetClass>().Where(x=>!x.IsDeleted && x.IsActive).OrderBy(x=> x.AssetClassValue).ToListAsync(), 3);
                    assetClasses.AddRange(list);

                    // Loads the whole zoom-level table once, without the retry wrapper, and
                    // matches it in memory rather than querying per class.
                    var assetClassesZoomLevels = await connection.Table<AssetClassZoomLevel>().ToListAsync();
                    assetClasses.ForEach(assetClass =>
                    {
                        // When several zoom rows share a class id, the first in table order wins.
                        var zoomLevel = assetClassesZoomLevels.FirstOrDefault(x => x.AssetClassId.Equals(assetClass.AssetClassId));
                        if (zoomLevel == null)
                        {
                            // With no zoom row, a class defaults to a visible range of 14 to 23.
                            assetClass.MinZoomLevel = 14;
                            assetClass.MaxZoomLevel = 23;
                        }
                        else
                        {
                            assetClass.MinZoomLevel = zoomLevel.MinZoomLevel;
                            assetClass.MaxZoomLevel = zoomLevel.MaxZoomLevel;
                        }

                        if (infoFields != null)
                        {
                            // Counts the info fields whose group id equals the class's
                            // AssetClassGroupID. Example: fields with group ids 5, 5 and 7 give a
                            // class in group 5 a count of 2. When infoFields is null, the count is
                            // left as it was.
                            assetClass.NumberOfInfoFields = infoFields.Where(i => i.AssetClassGroupId == assetClass.AssetClassGroupID).Count();
                        }

                    });
                }
                catch (Exception e)
                {
                    _logService.LogException(e);
                }
            }
            return assetClasses;
        }

        /// <summary>
        /// Expects the delta package to be already attached under deltaAlias. It replaces attribute
        /// rows one asset class at a time. Every main row whose class appears in the delta's
        /// LUT_Asset_Class is deleted, then every delta attribute row is inserted.
        /// </summary>
        public async Task MergeFGAssetAttributesFromDeltaPackage(string path, string deltaAlias)
        {
            try
            {
                var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
                // Checks the attached schema. If the delta has no MapAssetAttribute table, main is
                // left untouched.
                var hasMapAssetAttributeTable = await TableExists($"MapAssetAttribute", deltaAlias);

                if (!hasMapAssetAttributeTable)
                {
                    return;
                }
                // The delete relies on the delta also having LUT_Asset_Class. If it is missing,
                // this statement fails, the exception is logged, and the insert never runs.
                var deleteSql = $"delete from " +
                                $"main.MapAssetAttribute where " +
                                $"(MapAssetClassId) " +
                                $"in ( select asset_class_id from {deltaAlias}.LUT_Asset_Class );";

                var insertSql = $"insert into main.MapAssetAttribute (MapAssetAttributeId, MapAssetClassId, AttributeKey, AttributeValue, LastUpdated, MapAssetId) select MapAssetAttributeId, MapAssetClassId, AttributeKey, AttributeValue, LastUpdated, MapAssetId from {deltaAlias}.MapAssetAttribute;";

                // Delete must run before insert. The other order would remove the rows just copied
                // in, since their class ids are in the delta's class list.
                await connection.ExecuteAsync(deleteSql);
                await connection.ExecuteAsync(insertSql);
            }
            catch (Exception e)
            {

                _logService.LogException(e);
            }


        }

        /// <summary>
        /// Replaces the rows of one table in main with the delta's version. Rows are matched on
        /// compareKeys. Main rows whose key also appears in the delta are deleted, then all delta
        /// rows are inserted. Main rows with keys absent from the delta survive.
        /// </summary>
        public async Task MergeTableFromDeltaPackage(string tableName, List<string> compareKeys, string deltaAlias)
        {
            try
            {
                var connection = await GetDatabaseConnection(GisDatabaseType.Gis);

                // Used as a SQLite row value. Example: keys asset_class_id and asset_id give
                // "delete from main.map_point_index where (asset_class_id, asset_id) in ( select
                // asset_class_id, asset_id from d.map_point_index )". A single key gives a plain
                // one-column IN.
                var compare = String.Join(", ", compareKeys);
                var deleteSql = $"delete from " +
                    $"main.{tableName} where " +
                    $"({compare}) " + 
                    $"in ( select {compare} from {deltaAlias}.{tableName} );";

                // The column list comes from main's table, not the delta's. So the delta table
                // must contain every main column except id and pkid, or the insert fails.
                var columnInfo = await connection.GetTableInfoAsync(tableName);
                var columnNamesToInclude = columnInfo.Select(x => x.Name.ToLower()).ToList();
                // Column names were lowercased above, so these removals match id and pkid in any
                // case. The delta's values for those columns are never copied.
                columnNamesToInclude.Remove("id");
                columnNamesToInclude.Remove("pkid");
                var columnNames = string.Join(",", columnNamesToInclude);
                var insertSql = $"insert into main.{tableName} ({columnNames}) select {columnNames} from {deltaAlias}.{tableName};";
               

                // Checked after the SQL is built but before anything executes. A delta without
                // this table therefore leaves the main table unchanged.
                var hasTable = await TableExists(tableName, deltaAlias);
                if (!hasTable)
                {
                    return;
                }
                
                // Delete before insert, so rows with matching keys are replaced rather than left
                // as duplicates. Example: main keys {1,2}, delta keys {2,3} leave main with 1 from
                // main, plus 2 and 3 from the delta.
                await connection.ExecuteAsync(deleteSql);
                await connection.ExecuteAsync(insertSql);
            }
            catch (Exception e)
            {

                _logService.LogException(e);
            }


        }

        /// <summary>
        /// Counts sqlite_master entries of type table with that name in the given schema. The name
        /// is bound and the schema alias is in the text. SQLite's default binary comparison makes
        /// the name match case-sensitive. Table names are unique within a schema, so the count is 0
        /// or 1. It always uses the Gis connection, which is where the delta gets attached.
        /// </summary>
        private async Task<bool> TableExists(string tableName, string dbAlias = "main")
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            var tableExistsSql = $@"SELECT count(*) FROM {dbAlias}.sqlite_master WHERE type ='table' AND name = ?;";
            var result =  await connection.ExecuteScalarAsync<int>(tableExistsSql, tableName);
            return result == 1;
        }

        /// <summary>
        /// The attach must come first and the detach last, because every merge in between refers to
        /// deltaAlias on the same cached Gis connection. Each table merge catches its own errors,
        /// so one failing table does not stop the rest. If the attach fails, each merge fails in
        /// turn and is logged.
        /// </summary>
        public async Task MergeDeltaPackage(string path, string deltaAlias)
        {
            await AttachDatabase(GisDatabaseType.Gis, path, deltaAlias);

            // Lookup tables are merged before the geometry index tables, each keyed on its own id
            // column.
            await MergeTableFromDeltaPackage("map_group", new List<string>{ "Map_Group_ID" }, deltaAlias);
            await MergeTableFromDeltaPackage("asset_class_web_map_zoom_level", new List<string>{ "asset_class_id" }, deltaAlias);
            await MergeTableFromDeltaPackage("LUT_Asset_Class", new List<string>{ "Asset_Class_ID" }, deltaAlias);

            // An asset is identified by class and id together. The same asset_id under another
            // class is a different row and is kept.
            var compareColumns = new List<string> {"asset_class_id", "asset_id"};

            await MergeTableFromDeltaPackage("map_point_index", compareColumns, deltaAlias);
            await MergeTableFromDeltaPackage("map_point_multi_index", compareColumns, deltaAlias);
            await MergeTableFromDeltaPackage("map_line_index", compareColumns, deltaAlias);
            await MergeTableFromDeltaPackage("map_line_multi_index", compareColumns, deltaAlias);
            await MergeTableFromDeltaPackage("map_plant_index", compareColumns, deltaAlias);
            await MergeTableFromDeltaPackage("map_plant_multi_index", compareColumns, deltaAlias);
            // Snail trail rows are replaced by transaction, not by asset.
            await MergeTableFromDeltaPackage("snail_trail_index", new List<string> { "transaction_id" }, deltaAlias);

            await DetachDatabase(GisDatabaseType.Gis, deltaAlias);
        }

        /// <summary>
        /// Returns graphics for assets of the given classes whose key column contains the keyword,
        /// ignoring case. Blank keywords, a null class list and an empty class list all return an
        /// empty list before any query runs.
        /// </summary>
        public async Task<List<Graphic>> GetAssetGraphicsByKeyword(List<int> assetClassIds, string keyword, AddressSearchMode searchMode, bool prisaraModeIsEnabled = false)
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            var graphics = new List<Graphic>();

            if (string.IsNullOrWhiteSpace(keyword) || assetClassIds == null || assetClassIds.Count <= 0)
            {
                return graphics;
            }
            try
            {
                // The column searched depends on the mode: address search uses address; otherwise
                // it is asset_id in PrisaRa mode and external_id outside it.
                var assetKeyColumn = searchMode == AddressSearchMode.Address ? "address" : prisaraModeIsEnabled ? "asset_id" : "external_id";
                var whereExternalId = $"LOWER({assetKeyColumn}) LIKE ?1 ";
                // Substring match: "main st" becomes "%main st%", which matches a column value of
                // "12 Main St" once both sides are lowercased. A % or _ typed in the keyword acts
                // as a LIKE wildcard.
                var keywordPattern = $"%{keyword.ToLower()}%";
                // Class ids are joined straight into an IN list. Example: [4, 9] becomes
                // "m.asset_class_id in (4,9)".
                var whereAssetClassId = $"m.asset_class_id in ({string.Join(",", assetClassIds)})";
                var whereConditions = $"where {whereAssetClassId} and {whereExternalId} ";
                // Adding zero makes the right side a numeric expression, so an id stored as text
                // such as '12' compares equal to the integer 12. It also keeps SQLite from using
                // an index on Asset_Class_ID for this term.
                var joinCondition = " join LUT_Asset_Class ac on m.asset_class_id = ac.Asset_Class_ID + 0 ";


                // Each branch adds a constant type column naming the table family: 1 for point, 2
                // for line, 3 for plant. All six branches share the numbered ?1 placeholder, so
                // the single keywordPattern argument binds every branch.
                var query = $"select      m.*, ac.Asset_Class, 1 as type from map_point_index m {joinCondition} {whereConditions}"
                                + $" UNION ALL select m.*, ac.Asset_Class, 1 as type from map_point_multi_index m {joinCondition} {whereConditions}"
                                + $" UNION ALL select m.*, ac.Asset_Class, 2 as type from map_line_index m {joinCondition} {whereConditions}"
                                + $" UNION ALL select m.*, ac.Asset_Class, 2 as type from map_line_multi_index m {joinCondition} {whereConditions}"
                                + $" UNION ALL select m.*, ac.Asset_Class, 3 as type from map_plant_index m {joinCondition} {whereConditions}"
                                + $" UNION ALL select m.*, ac.Asset_Class, 3 as type from map_plant_multi_index m {joinCondition} {whereConditions}";


                var queryResult = await connection.QueryAsync<AssetMapObject>(query, keywordPattern);

                Geometry geometry = null;
                var assetAttributes = new Dictionary<string, object>();
                foreach (var asset in queryResult)
                {
                    // Rows for which the helper returns no geometry are skipped silently and
                    // produce no graphic.
                    geometry = GeometryHelper.GeometryFromWkb(asset.Wkb, SpatialReferences.WebMercator);
                    if (geometry != null)
                    {
                        // Cleared before each row so Add does not throw on the keys already added
                        // for the previous asset.
                        assetAttributes.Clear();
                        assetAttributes.Add("AssetClassId", asset.AssetClassId);
                        assetAttributes.Add("AssetId", asset.AssetId);
                        assetAttributes.Add("ComponentId", asset.ComponentId);
                        assetAttributes.Add("MapSymbolType", (int)asset.MapSymbolType);
                        assetAttributes.Add("Label", asset.Label);
                        assetAttributes.Add("ExternalId", asset.ExternalId);
                        assetAttributes.Add("Address", asset.Address);                        
                        assetAttributes.Add("AssetClassName", asset.AssetClassName);
                        // The symbol key is the stored Symbol when it is positive. Otherwise it is
                        // the numeric map symbol type as text. Example: Symbol 17 gives "17", and
                        // Symbol 0 with a type whose value is 2 gives "2".
                        var symbol = asset.Symbol <= 0 ? ((int)asset.MapSymbolType).ToString() : asset.Symbol.ToString();
                        assetAttributes.Add("Symbol", symbol);

                        var graphic = new Graphic(geometry, assetAttributes);
                        geometry = null;
                        graphics.Add(graphic);
                    }
                }
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return graphics;
        }


        /// <summary>
        /// Returns the geometry of the first address-layer asset (ac.IsAddressLayer = 1) whose
        /// address contains the text, ignoring case. It returns null when the text is empty,
        /// nothing matches, or the query fails. There is no ORDER BY, so with several matches
        /// SQLite decides which row is first.
        /// </summary>
        public async Task<Geometry> GetAssetGeometryByAddress(string address, bool prisaRaModeIsEnabled)
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            Geometry geometry = null;

            if (address.NotEmpty())
            {
                try
                {
                    var whereExternalId = "LOWER(address) LIKE ?1 ";
                    var addressPattern = $"%{address.ToLower()}%";
                    var whereAssetClassIsAddressLayer = "ac.IsAddressLayer = 1 ";
                    var whereClause = $"WHERE {whereAssetClassIsAddressLayer} and {whereExternalId} ";
                    var joinCondition = " JOIN LUT_Asset_Class ac ON m.asset_class_id = ac.Asset_Class_ID + 0 ";

                    var query = $"SELECT m.*, ac.Asset_Class, 1 as type from map_point_index m {joinCondition} {whereClause}"
                                        + $" UNION ALL select m.*, ac.Asset_Class, 1 as type from map_point_multi_index m {joinCondition} {whereClause}"
                                        + $" UNION ALL select m.*, ac.Asset_Class, 2 as type from map_line_index m {joinCondition} {whereClause}"
                                        + $" UNION ALL select m.*, ac.Asset_Class, 2 as type from map_line_multi_index m {joinCondition} {whereClause}"
                                        + $" UNION ALL select m.*, ac.Asset_Class, 3 as type from map_plant_index m {joinCondition} {whereClause}"
                                        + $" UNION ALL select m.*, ac.Asset_Class, 3 as type from map_plant_multi_index m {joinCondition} {whereClause}";

                    var results = await connection.QueryAsync<AssetMapObject>(query, addressPattern);
                    if (results.Count > 0)
                    {
                        geometry = GeometryHelper.GeometryFromWkb(results[0].Wkb, SpatialReferences.WebMercator);
                    }
                }
                catch (Exception e)
                {
                    _logService.LogException(e);
                }

            }
            return geometry;
        }
        
        /// <summary>
        /// Finds the single asset of a class whose bounding-box centre lies closest to (x, y). It
        /// returns null when the class has no rows, the geometry does not decode, or the query
        /// fails.
        /// </summary>
        public async Task<Graphic> GetNearestAssetGraphic(int assetClassId, double x, double y)
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            try
            {
                // assetClassId, x and y are written into the SQL text. Doubles are formatted with
                // the invariant culture, so the decimal separator in the SQL text is always a
                // point.
                var assetClassTableWhereClause = $"where m.asset_class_id = {assetClassId}";
                // Squared distance from the point to the box centre. Comparing squares keeps the
                // same order as true distances without a square root. Example: box x 0–10, y 0–4
                // has centre (5,2). Point (8,6) scores 3²+4² = 25. Distance is measured to the box
                // centre, not the shape itself.
                var closestPointIsNotCached = FormattableString.Invariant($"((xmax + xmin)/2 - {x})*((xmax + xmin)/2 - {x}) + ((ymax + ymin)/2 - {y})*((ymax + ymin)/2 - {y}) as distance");
                var joinCondition = " join LUT_Asset_Class ac on m.asset_class_id = ac.Asset_Class_ID + 0 ";

                // The union is wrapped in a subquery so ORDER BY and LIMIT 1 apply to all six
                // tables together, not only to the last branch.
                var query = $"select * from (select      m.*, ac.Asset_Class, 1 as type, {closestPointIsNotCached} from map_point_index m {joinCondition} {assetClassTableWhereClause}"
                    + $" UNION ALL select m.*, ac.Asset_Class, 1 as type, {closestPointIsNotCached} from map_point_multi_index m {joinCondition} {assetClassTableWhereClause}"
                    + $" UNION ALL select m.*, ac.Asset_Class, 2 as type, {closestPointIsNotCached} from map_line_index m {joinCondition} {assetClassTableWhereClause}"
                    + $" UNION ALL select m.*, ac.Asset_Class, 2 as type, {closestPointIsNotCached} from map_line_multi_index m {joinCondition} {assetClassTableWhereClause}"
                    + $" UNION ALL select m.*, ac.Asset_Class, 3 as type, {closestPointIsNotCached} from map_plant_index m {joinCondition} {assetClassTableWhereClause}"
                    + $" UNION ALL select m.*, ac.Asset_Class, 3 as type, {closestPointIsNotCached} from map_plant_multi_index m {joinCondition} {assetClassTableWhereClause}" + $") r " +
                    $" order by r.distance LIMIT 1";


                var queryResult = await connection.QueryAsync<AssetMapObject>(query);
                var asset = queryResult.FirstOrDefault();
                if (asset == null)
                {
                    return null;
                }
                
                var geometry = GeometryHelper.GeometryFromWkb(asset.Wkb, SpatialReferences.WebMercator);
                if (geometry == null)
                {
                    return null;
                }
                        
                var assetAttributes = new Dictionary<string, object>();
                assetAttributes.Add("AssetClassId", asset.AssetClassId);
                assetAttributes.Add("AssetId", asset.AssetId);
                assetAttributes.Add("ComponentId", asset.ComponentId);
                assetAttributes.Add("MapSymbolType", (int)asset.MapSymbolType);
                assetAttributes.Add("Label", asset.Label);
                assetAttributes.Add("ExternalId", asset.ExternalId);
                assetAttributes.Add("Address", asset.Address);                
                assetAttributes.Add("AssetClassName", asset.AssetClassName);
                // Same fallback as elsewhere: a positive stored Symbol, otherwise the numeric
                // symbol type.
                var symbol = asset.Symbol <= 0 ? ((int)asset.MapSymbolType).ToString() : asset.Symbol.ToString();
                
                // A dirty asset overrides the fallback with "dirty|" plus the raw Symbol. Symbol
                // 17 gives "dirty|17", and a Symbol of 0 gives "dirty|0".
                if (asset.IsDirty)
                {
                    symbol =  string.Format("dirty|{0}",asset.Symbol);
                }
                assetAttributes.Add("Symbol", symbol);

                return new Graphic(geometry, assetAttributes);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return null;
        }

        /// <summary>
        /// Runs one six-table query per class id and returns all graphics whose bounding boxes
        /// overlap the extent, in the order of the ids given. One try wraps the whole loop, so an
        /// error in a later class still returns the graphics already built for earlier ones.
        /// </summary>
        public async Task<List<Graphic>> GetAssetGraphicsByExtent(double minx, double maxx, double miny, double maxy, List<int> assetClassIds, bool queryDefectNoInspectionTable = false)
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            var graphics = new List<Graphic>();

            if (assetClassIds == null || assetClassIds.Count <= 0)
            {
                return graphics;
            }
            try
            {
                foreach (var assetClassId in assetClassIds)
                {
                    // A strict overlap test. Boxes that only touch the extent edge are excluded.
                    // Example: with maxx 100, a box with xmin 100 fails xmin < 100. Invariant
                    // formatting keeps a point as the decimal separator in the SQL.
                    var whereExtentClause = FormattableString.Invariant($"xmin < { maxx } AND xmax > { minx } AND ymin < { maxy } AND ymax > { miny }");
                    var whereAssetClauseId = $"m.asset_class_id = {assetClassId}";
                    var whereConditions = $"where {whereAssetClauseId} and {whereExtentClause} ";
                    var joinCondition = " join LUT_Asset_Class ac on m.asset_class_id = ac.Asset_Class_ID + 0 ";

                    var query = $"select      m.*, ac.Asset_Class, 1 as type from map_point_index m {joinCondition} {whereConditions}"
                                    + $" UNION ALL select m.*, ac.Asset_Class, 1 as type from map_point_multi_index m {joinCondition} {whereConditions}"
                                    + $" UNION ALL select m.*, ac.Asset_Class, 2 as type from map_line_index m {joinCondition} {whereConditions}"
                                    + $" UNION ALL select m.*, ac.Asset_Class, 2 as type from map_line_multi_index m {joinCondition} {whereConditions}"
                                    + $" UNION ALL select m.*, ac.Asset_Class, 3 as type from map_plant_index m {joinCondition} {whereConditions}"
                                    + $" UNION ALL select m.*, ac.Asset_Class, 3 as type from map_plant_multi_index m {joinCondition} {whereConditions}";
                    var queryResult  = await connection.QueryAsync<AssetMapObject>(query);
                    
                    
                    // Collects ids from every returned row, including rows whose geometry later
                    // fails to decode.
                    var assetIds = queryResult.Select(x => x.AssetId).ToList();
                    var assetNoDefectInfo = new List<InspectionNoDefectInfoView>();
                    if (queryDefectNoInspectionTable)
                    {
                        // Looked up per class only when requested, so the no-defect prefix can
                        // apply. Otherwise the list stays empty and the prefix is never used.
                        assetNoDefectInfo = await _prisaRaMetadataService.GetInspectionNoDefects(assetClassId, assetIds);
                    }

                    Geometry geometry = null;
                    var assetAttributes = new Dictionary<string, object>();
                    foreach(var asset in queryResult)
                    {
                        geometry = GeometryHelper.GeometryFromWkb(asset.Wkb, SpatialReferences.WebMercator);
                        if (geometry != null)
                        {
                            assetAttributes.Clear();
                            assetAttributes.Add("AssetClassId", asset.AssetClassId);
                            assetAttributes.Add("AssetId", asset.AssetId);
                            assetAttributes.Add("ComponentId", asset.ComponentId);
                            assetAttributes.Add("MapSymbolType", (int)asset.MapSymbolType);
                            assetAttributes.Add("Label", asset.Label);
                            assetAttributes.Add("ExternalId", asset.ExternalId);
                            assetAttributes.Add("Address", asset.Address);                            
                            assetAttributes.Add("AssetClassName", asset.AssetClassName);
                            var symbol = asset.Symbol <= 0 ? ((int)asset.MapSymbolType).ToString() : asset.Symbol.ToString();
                            // A "nodefect|" prefix with the raw Symbol replaces the fallback for
                            // assets listed in the no-defect result.
                            if (assetNoDefectInfo.Count > 0 && assetNoDefectInfo.Any(x => x.AssetId.Equals(asset.AssetId)))
                            {
                                symbol =  string.Format("nodefect|{0}",asset.Symbol );
                            }
                            // The dirty check runs last, so a dirty asset shows "dirty|" even when
                            // it is also listed as having no defects.
                            if (asset.IsDirty)
                            {
                                symbol =  string.Format("dirty|{0}",asset.Symbol);
                            }
                            assetAttributes.Add("Symbol", symbol);                            

                            var graphic = new Graphic(geometry, assetAttributes);
                            geometry = null;
                            graphics.Add(graphic);
                        }
                    }

                    queryResult = null;
                    
                }
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return graphics;
        }

        /// <summary>
        /// Draws the assets linked to a job. Assets are matched on key and on layer. In PrisaRa
        /// mode the layer values are compared directly with asset_class_id; otherwise they are
        /// asset class names, which are mapped to ids first.
        /// </summary>
        public async Task<List<Graphic>> GetAssetGraphicsByJobAssets(List<JobAssetView> assets, bool prisaRaModeIsEnabled, bool useLinkedAssetStyle = false)
        {
            // Returns empty when the list is null or the GeoPackage file is missing, checked
            // before any connection is opened.
            var graphics = new List<Graphic>();
            if (assets == null || !GisGeopackageExists)
            {
                return graphics;
            }
            
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            if (assets == null || assets.Count <= 0)
            {
                return graphics;
            }
            try
            {
                // Only assets with a non-empty AssetKey take part. If none remain, an empty list
                // is returned.
                var keys = assets.Where(x => !x.AssetKey.IsEmpty()).Select(x => x.AssetKey);
                if (keys == null || keys.Count() == 0)
                {
                    return graphics;
                }
                // Keys are written as quoted literals, with each single quote doubled. Example: A1
                // and O'Neil become 'A1', 'O''Neil'.
                var assetIds = "'" + string.Join("', '", keys.Select(x => x.Replace("'", "''"))) + "'";
                // Distinct uses the default ordinal string comparison. The layer values become
                // bound parameters further down.
                var assetLayers = assets.Where(x => !x.AssetLayer.IsEmpty()).Select(x => x.AssetLayer).Distinct();
                var assetLayerValues = assetLayers.Cast<object>().ToList();
                var assetKeyColumn = prisaRaModeIsEnabled ? "asset_id" : "external_id";
                var joinCondition = " join LUT_Asset_Class ac on m.asset_class_id = ac.Asset_Class_ID + 0 ";

                // Outside PrisaRa mode, layers hold class names. Each is matched to a class by a
                // trimmed, case-insensitive comparison of AssetClassValue. A name with no match
                // becomes 0.
                if (!prisaRaModeIsEnabled)
                {
                    var assetClasses = await GetAssetClasses();
                    assetLayerValues = assetLayers.Select(x =>
                    {
                        var assetClass = assetClasses.FirstOrDefault(ac => ac.AssetClassValue.ToLower().Trim().Equals(x.ToLower().Trim()));
                        if (assetClass == null)
                        {
                            return 0;
                        }
                        return assetClass.AssetClassId;
                    }).Cast<object>().ToList();                    
                }
                // Builds one numbered placeholder per layer value. Three values give "?1,?2,?3".
                // With no layer values the list is empty, and SQLite's "in ()" matches no rows.
                var assetLayersList = string.Join(",", assetLayerValues.Select((x, i) => $"?{i + 1}"));
                var query = $"select      m.*, ac.Asset_Class, 1 as type from map_point_index       m {joinCondition} where {assetKeyColumn} IN ({assetIds}) and m.asset_class_id in ({assetLayersList})"
                                    + $" UNION ALL select m.*, ac.Asset_Class, 1 as type from map_point_multi_index m {joinCondition} where {assetKeyColumn} IN ({assetIds}) and m.asset_class_id in ({assetLayersList})"
                                    + $" UNION ALL select m.*, ac.Asset_Class, 2 as type from map_line_index        m {joinCondition} where {assetKeyColumn} IN ({assetIds}) and m.asset_class_id in ({assetLayersList})"
                                    + $" UNION ALL select m.*, ac.Asset_Class, 2 as type from map_line_multi_index  m {joinCondition} where {assetKeyColumn} IN ({assetIds}) and m.asset_class_id in ({assetLayersList})"
                                    + $" UNION ALL select m.*, ac.Asset_Class, 3 as type from map_plant_index       m {joinCondition} where {assetKeyColumn} IN ({assetIds}) and m.asset_class_id in ({assetLayersList})"
                                    + $" UNION ALL select m.*, ac.Asset_Class, 3 as type from map_plant_multi_index m {joinCondition} where {assetKeyColumn} IN ({assetIds}) and m.asset_class_id in ({assetLayersList})";
                // The numbered placeholders repeat in all six branches, so a single argument array
                // binds every branch.
                var queryResult = await connection.QueryAsync<AssetMapObject>(query, assetLayerValues.ToArray());

                Geometry geometry = null;
                Dictionary<string, object> assetAttributes = null;
                foreach(var asset in queryResult)
                {
                    geometry = GeometryHelper.GeometryFromWkb(asset.Wkb, SpatialReferences.WebMercator);
                    if (geometry != null)
                    {
                        assetAttributes = new Dictionary<string, object>();
                        assetAttributes.Add("AssetClassId", asset.AssetClassId);
                        assetAttributes.Add("AssetId", asset.AssetId);
                        assetAttributes.Add("ComponentId", asset.ComponentId);
                        assetAttributes.Add("MapSymbolType", (int)asset.MapSymbolType);
                        assetAttributes.Add("Label", asset.Label);
                        assetAttributes.Add("ExternalId", asset.ExternalId);
                        assetAttributes.Add("Address", asset.Address);                        
                        assetAttributes.Add("AssetClassName", asset.AssetClassName);
                        // Linked style gives "type|symbol". Example: symbol type value 1 and
                        // Symbol 17 give "1|17". Otherwise the raw Symbol is stored with no
                        // fallback for values of zero or below.
                        if (useLinkedAssetStyle)
                        {
                            assetAttributes.Add("Symbol", $"{(int)asset.MapSymbolType}|{asset.Symbol}");
                        }
                        else
                        {
                            assetAttributes.Add("Symbol", asset.Symbol);
                        }
                        

                        var graphic = new Graphic(geometry, assetAttributes);
                        geometry = null;
                        graphics.Add(graphic);
                    } 
                }
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return graphics;
        }

        /// <summary>
        /// Returns snail-trail graphics whose boxes overlap the extent, using the same strict test
        /// as the asset extent query, with no class filter.
        /// </summary>
        public async Task<List<Graphic>> GetSnailTrailGraphicsByExtent(double minx, double maxx, double miny, double maxy)
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            var graphics = new List<Graphic>();
            try
            {
                var extentWhereClause = FormattableString.Invariant($"xmin < { maxx } AND xmax > { minx } AND ymin < { maxy } AND ymax > { miny }");
                var query = $@"select * from snail_trail_index where {extentWhereClause}";
                var queryResult = await connection.QueryAsync<SnailTrail>(query);

                Geometry geometry = null;
                var attributes = new Dictionary<string, object>();
                foreach (var snailTrail in queryResult)
                {
                    geometry = GeometryHelper.GeometryFromWkb(snailTrail.WKB, SpatialReferences.WebMercator);
                    if (geometry != null)
                    {
                        // Cleared before each trail so Add does not throw on the keys left from
                        // the previous one.
                        attributes.Clear();
                        attributes.Add("ID", snailTrail.ID);
                        attributes.Add("TransactionId", snailTrail.TransactionId);
                        attributes.Add("StartTime", snailTrail.StartTime);
                        attributes.Add("EndTime", snailTrail.EndTime);

                        var graphic = new Graphic(geometry, attributes);
                        geometry = null;
                        graphics.Add(graphic);
                    }
                }
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return graphics;
        }

        /// <summary>
        /// Inserts through sqlite-net's mapping of SnailTrail. Errors are only logged, so the
        /// caller is not told when the save fails.
        /// </summary>
        public async Task SaveSnailTrail(SnailTrail snailTrail)
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            try
            {
                // A trail recorded here goes up with the next sync.
                snailTrail.IsDirty = true;
                await connection.InsertAsync(snailTrail);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
        }

        /// <summary>
        /// Returns trails flagged is_dirty = 1. On failure it logs the error and returns an empty
        /// list, never null.
        /// </summary>
        public async Task<List<SnailTrail>> GetDirtySnailTrails()
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            try
            {
                var query = $"select * from snail_trail_index where is_dirty = 1 ; ";
                return await connection.QueryAsync<SnailTrail>(query);                
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return new List<SnailTrail>();
        }

        /// <summary>
        /// sqlite-net updates the row by the primary key mapped for SnailTrail, writing every
        /// mapped column. Clearing IsDirty before this call drops the trail from
        /// GetDirtySnailTrails.
        /// </summary>
        public async Task UpdateSnailTrail(SnailTrail snailTrail)
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            try
            {
                await connection.UpdateAsync(snailTrail);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
        }

        /// <summary>
        /// Inserts a new asset row into the index table chosen by geometry type. The box comes from
        /// the geometry extent, and the asset id and WKB bytes are bound as parameters. is_dirty is
        /// set to 1 so GetDirtyAssets picks the row up. external_id is not written.
        /// </summary>
        public async Task SaveAsset(Geometry geometry, int assetClassId, string assetId, int componentId)
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            try
            {

                var geometryBytes = GeometryHelper.ToWKB(geometry);

                // These defaults apply to any geometry type the switch does not list, which is
                // stored as a single point.
                var indexTableName = "map_point_index";
                var symbol = $"{(int)MapSymbolType.Point}";

                switch (geometry.GeometryType)
                {
                    case GeometryType.Point:
                        indexTableName = "map_point_index";
                        symbol = $"{(int)MapSymbolType.Point}";
                        break;
                    case GeometryType.Multipoint:
                        indexTableName = "map_point_multi_index";
                        symbol = $"{(int)MapSymbolType.Point}";
                        break;
                    case GeometryType.Polyline:
                        indexTableName = "map_line_index";
                        symbol = $"{(int)MapSymbolType.Line}";
                        break;
                    case GeometryType.Polygon:
                        indexTableName = "map_plant_index";
                        symbol = $"{(int)MapSymbolType.Polygon}";  //Allow plant to preview as polygon on map
                        break;
                }

                // Extent bounds and ids are formatted with the invariant culture into the SQL
                // text. The two ? placeholders take assetId, then the WKB bytes, in that order.
                var insertAssetSql = $"insert into {indexTableName} (xmin, xmax, ymin, ymax, asset_id, asset_class_id, component_id, symbol, disposal_date, geom, is_dirty) " +
                                    FormattableString.Invariant($"values ({geometry.Extent.XMin}, {geometry.Extent.XMax}, {geometry.Extent.YMin}, {geometry.Extent.YMax}, ?, {assetClassId}, {componentId}, '{symbol}', null, ?, 1); ");
                await connection.ExecuteAsync(insertAssetSql, assetId, geometryBytes);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }


        }


        /// <summary>
        /// Finds one asset by class and key. The key column is asset_id in PrisaRa mode and
        /// external_id otherwise. The extra is_multi column (0 or 1) and the type column are what
        /// UpdateAsset uses later to find the table again.
        /// </summary>
        public async Task<AssetMapObject> GetAsset(int assetClassId, string assetKey, bool prisaraModeIsEnabled)
        {
            string sql;
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            AssetMapObject asset = null;
            try
            {
                var assetKeyColumn = prisaraModeIsEnabled ? "asset_id" : "external_id" ;
                var joinCondition = " join LUT_Asset_Class ac on m.asset_class_id = ac.Asset_Class_ID + 0 ";

                sql = $"SELECT m.*, ac.Asset_Class, 1 as type, 0 as is_multi FROM map_point_index m {joinCondition} WHERE m.asset_class_id = {assetClassId} and {assetKeyColumn} = ?1 "
                    + $"UNION ALL SELECT m.*, ac.Asset_Class, 1 as type, 1 as is_multi FROM map_point_multi_index m {joinCondition} WHERE m.asset_class_id = {assetClassId} and {assetKeyColumn} = ?1 "
                    + $"UNION ALL SELECT m.*, ac.Asset_Class, 2 as type, 0 as is_multi FROM map_line_index m {joinCondition} WHERE m.asset_class_id = {assetClassId} and {assetKeyColumn} = ?1 "
                    + $"UNION ALL SELECT m.*, ac.Asset_Class, 2 as type, 1 as is_multi FROM map_line_multi_index m {joinCondition} WHERE m.asset_class_id = {assetClassId} and {assetKeyColumn} = ?1 "
                    + $"UNION ALL SELECT m.*, ac.Asset_Class, 3 as type, 0 as is_multi FROM map_plant_index m {joinCondition} WHERE m.asset_class_id = {assetClassId} and {assetKeyColumn} = ?1 "
                    + $"UNION ALL SELECT m.*, ac.Asset_Class, 3 as type, 1 as is_multi FROM map_plant_multi_index m {joinCondition} WHERE m.asset_class_id = {assetClassId} and {assetKeyColumn} = ?1 ";

                var assets = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<AssetMapObject>(sql, assetKey), 3);
                // An asset is returned only when exactly one row matched. Zero rows or duplicates
                // across tables give null.
                if (assets.Count == 1)
                {
                    asset = assets[0];
                }
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return asset;
        }

        /// <summary>
        /// Returns all rows flagged is_dirty = 1 from the six tables. Each row is tagged with type
        /// and is_multi so UpdateAsset can work out its table. These queries have no class join.
        /// </summary>
        public async Task<List<AssetMapObject>> GetDirtyAssets()
        {
            string sql;
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            var records = new List<AssetMapObject>();
            try
            {
                sql = "SELECT *, 1 as type, 0 as is_multi FROM map_point_index WHERE is_dirty = 1 "
                    + "UNION ALL SELECT *, 1 as type, 1 as is_multi FROM map_point_multi_index WHERE is_dirty = 1 "
                    + "UNION ALL SELECT *, 2 as type, 0 as is_multi FROM map_line_index WHERE is_dirty = 1 "
                    + "UNION ALL SELECT *, 2 as type, 1 as is_multi FROM map_line_multi_index WHERE is_dirty = 1 "
                    + "UNION ALL SELECT *, 3 as type, 0 as is_multi FROM map_plant_index WHERE is_dirty = 1 "
                    + "UNION ALL SELECT *, 3 as type, 1 as is_multi FROM map_plant_multi_index WHERE is_dirty = 1 ";

                records = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<AssetMapObject>(sql), 3);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return records;
        }

        /// <summary>
        /// Works out the table from the symbol type and multi flag, then updates is_dirty and
        /// symbol on the row with that pkid. Line maps to "line", Polygon to "plant", anything else
        /// to "point". Example: Line with IsMulti gives map_line_multi_index.
        /// </summary>
        public async Task UpdateAsset(AssetMapObject asset)
        {
            string sql;
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            try
            {
                var geometry = "point";
                if (asset.MapSymbolType == MapSymbolType.Line)
                {
                    geometry = "line";
                }
                else if (asset.MapSymbolType == MapSymbolType.Polygon)
                {
                    geometry = "plant";
                }

                var multi = asset.IsMulti ? "_multi" : string.Empty;
                var mapObjectTableName = "map_" + geometry + multi + "_index";
                // Convert.ToInt32 turns the bool into 1 or 0.
                sql = $"update {mapObjectTableName} set is_dirty = {Convert.ToInt32(asset.IsDirty)}, symbol = {asset.Symbol} where pkid = {asset.PKID}";

                await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(sql), 3);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
        }

        /// <summary>
        /// Looks for the asset id only in the three single-geometry tables. UNION drops duplicate
        /// tags, so several rows in one table still count once. The tags 1, 3 and 5 are cast
        /// directly to GeometryTableType.
        /// </summary>
        public async Task<GeometryTableType> DetermineGeometryTable(string assetId)
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            try
            {
                var query = $@"
                    SELECT 1 as GeometryTableId FROM map_line_index
                    WHERE asset_id = ?1
                    UNION
                    SELECT 3 as GeometryTableId FROM map_point_index
                    WHERE asset_id = ?1
                    UNION
                    SELECT 5 as GeometryTableId FROM map_plant_index
                    WHERE asset_id = ?1
                ";

                var scalarValues = await connection.QueryScalarsAsync<int>(query, assetId);
                if (scalarValues.Count == 1)
                {
                    return (GeometryTableType)scalarValues[0];
                }
                
                // Both exceptions are caught just below and only logged. So callers see None
                // whether the id is missing or found in more than one table.
                if (scalarValues.Count == 0)
                {
                    throw new Exception("AssetId not found within any geometry tables. Is this an unsupported multi asset?");  
                }
                throw new Exception("AssetId is contained within multiple geometry tables.");
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return GeometryTableType.None;
        }


        /// <summary>
        /// Sets component_id on every row with that asset id in the table chosen by
        /// geometryTableType. Unlike most methods here, it logs and then rethrows. So an unlisted
        /// value such as None ends in an exception at the caller.
        /// </summary>
        public async Task UpdateComponent(GeometryTableType geometryTableType, string assetId, int componentId)
        {
            try
            {   
                var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
                
                var query = "";

                switch (geometryTableType)
                {
                    case GeometryTableType.Line:
                        query = $"UPDATE map_line_index SET component_id = {componentId} WHERE asset_id = ?";
                        break;                    
                    case GeometryTableType.LineMulti:                    
                        query = $"UPDATE map_line_multi_index SET component_id = {componentId} WHERE asset_id = ?";
                        break;
                    case GeometryTableType.Point:
                        query = $"UPDATE map_point_index SET component_id = {componentId} WHERE asset_id = ?";
                        break;
                    case GeometryTableType.PointMulti:      
                        query = $"UPDATE map_point_multi_index SET component_id = {componentId} WHERE asset_id = ?";
                        break;
                    case GeometryTableType.Plant:
                        query = $"UPDATE map_plant_index SET component_id = {componentId} WHERE asset_id = ?";
                        break;                    
                    case GeometryTableType.PlantMulti:
                        query = $"UPDATE map_plant_multi_index SET component_id = {componentId} WHERE asset_id = ?";
                        break;                    
                }
            
                if (!query.IsEmpty())
                {
                    await connection.ExecuteAsync(query, assetId);
                    return;
                }
                
                throw new Exception($"Unsupported GeometryTableType when updating component_id on geometry");
            }
            catch (Exception e)
            {
                _logService.LogException(e);
                throw e;
            }
        }

        /// <summary>
        /// Deletes matching rows from all six tables in turn. Only rows whose is_dirty equals the
        /// flag are removed, so true removes local rows while false leaves them alone. One try
        /// covers all six, so a failure stops the remaining deletes.
        /// </summary>
        public async Task DeleteAsset(int assetClassId, string assetId, bool isDirty)
        {
            string sql;
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            try
            {
                sql = $"delete from map_point_index where is_dirty = {Convert.ToInt32(isDirty)} and asset_id = ? and asset_class_id = {assetClassId}";
                await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(sql, assetId), 3);

                sql = $"delete from map_point_multi_index where is_dirty = {Convert.ToInt32(isDirty)} and asset_id = ? and asset_class_id = {assetClassId}";
                await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(sql, assetId), 3);

                sql = $"delete from map_line_index where is_dirty = {Convert.ToInt32(isDirty)} and asset_id = ? and asset_class_id = {assetClassId}";
                await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(sql, assetId), 3);

                sql = $"delete from map_line_multi_index where is_dirty = {Convert.ToInt32(isDirty)} and asset_id = ? and asset_class_id = {assetClassId}";
                await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(sql, assetId), 3);

                sql = $"delete from map_plant_index where is_dirty = {Convert.ToInt32(isDirty)} and asset_id = ? and asset_class_id = {assetClassId}";
                await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(sql, assetId), 3);

                sql = $"delete from map_plant_multi_index where is_dirty = {Convert.ToInt32(isDirty)} and asset_id = ? and asset_class_id = {assetClassId}";
                await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(sql, assetId), 3);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
        }

        /// <summary>
        /// Returns the component_id from the first row the union yields for this key and class.
        /// componentId stays 0 when the query throws.
        /// </summary>
        public async Task<int> GetComponentId(string assetKey, int assetClassId)
        {
            string sql;
            var componentId = 0;
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            try
            {
                // Always matches asset_id, so assetKey must be the internal id whatever the mode.
                var keyColumn = "asset_id";
                sql = $"select component_id from map_point_index where {keyColumn} = ?1 and asset_class_id = {assetClassId}"
                    + $" UNION ALL select component_id from map_point_multi_index where {keyColumn} = ?1 and asset_class_id = {assetClassId}"
                    + $" UNION ALL select component_id from map_line_index where {keyColumn} = ?1 and asset_class_id = {assetClassId}"
                    + $" UNION ALL select component_id from map_line_multi_index where {keyColumn} = ?1 and asset_class_id = {assetClassId}"
                    + $" UNION ALL select component_id from map_plant_index where {keyColumn} = ?1 and asset_class_id = {assetClassId}"
                    + $" UNION ALL select component_id from map_plant_multi_index where {keyColumn} = ?1 and asset_class_id = {assetClassId}";

                componentId = await _sqliteService.AttemptAndRetry(() => connection.ExecuteScalarAsync<int>(sql, assetKey), 3);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return componentId;
        }

        /// <summary>
        /// Converts an external id to the asset_id within one class by taking the first matching
        /// row across the six tables. Returns null when the query throws.
        /// </summary>
        public async Task<string> GetInternalIdByExternalId(string assetKey, int assetClassId)
        {
            string sql;
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            string internalId = null;
            try
            {
                sql = $"select asset_id from map_point_index where external_id = ?1 and asset_class_id = {assetClassId}"
                    + $" UNION ALL select asset_id from map_point_multi_index where external_id = ?1 and asset_class_id = {assetClassId}"
                    + $" UNION ALL select asset_id from map_line_index where external_id = ?1 and asset_class_id = {assetClassId}"
                    + $" UNION ALL select asset_id from map_line_multi_index where external_id= ?1 and asset_class_id = {assetClassId}"
                    + $" UNION ALL select asset_id from map_plant_index where external_id = ?1 and asset_class_id = {assetClassId}"
                    + $" UNION ALL select asset_id from map_plant_multi_index where external_id = ?1 and asset_class_id = {assetClassId}";

                internalId = await _sqliteService.AttemptAndRetry(() => connection.ExecuteScalarAsync<string>(sql, assetKey), 3);
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return internalId;
        }

        /// <summary>
        /// Loads one active, non-deleted class by id, with zoom limits defaulting to 14–23 when no
        /// zoom row exists. Returns null when no class matches or any step fails.
        /// </summary>
        public async Task<AssetClass> GetAssetClass(int assetClassId)
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            AssetClass assetClass = null;
            try
            {
                assetClass = await _sqliteService.AttemptAndRetry(() => connection.Table<AssetClass>().Where(x => !x.IsDeleted && x.IsActive && x.AssetClassId == assetClassId).FirstOrDefaultAsync(), 3);
                var assetClassesZoomLevels = await _sqliteService.AttemptAndRetry(() => connection.Table<AssetClassZoomLevel>().Where(x => x.AssetClassId == assetClassId).FirstOrDefaultAsync(), 3);
                if (assetClassesZoomLevels == null)
                {
                    assetClass.MinZoomLevel = 14;
                    assetClass.MaxZoomLevel = 23;
                }
                else
                {
                    assetClass.MinZoomLevel = assetClassesZoomLevels.MinZoomLevel;
                    assetClass.MaxZoomLevel = assetClassesZoomLevels.MaxZoomLevel;
                }
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return assetClass;
        }

        /// <summary>
        /// Lists asset ids of one class, optionally limited to given component ids. A class id of
        /// zero or below returns an empty list without querying. A null or empty component list
        /// means all components. UNION ALL keeps duplicates across tables.
        /// </summary>
        public async Task<List<string>> GetAssetIdsByClassAndComponent(int assetClassId, List<int> componentIds)
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            var assetIds = new List<string>();

            if (assetClassId > 0)
            {
                try
                {
                    var whereClause = $"WHERE asset_class_id = {assetClassId}";
                    if (componentIds?.Count > 0)
                    {
                        var componentsParameters = componentIds.ToCommaString();
                        whereClause+= $" AND component_id IN ({componentsParameters})";
                    }
                    var query = $"SELECT asset_id AS AssetId FROM map_point_index {whereClause} UNION ALL SELECT asset_id AS AssetId FROM map_point_multi_index {whereClause} UNION ALL SELECT asset_id AS AssetId FROM map_line_index {whereClause} UNION ALL SELECT asset_id AS AssetId FROM map_line_multi_index {whereClause} UNION ALL SELECT asset_id AS AssetId FROM map_plant_index {whereClause} UNION ALL SELECT asset_id AS AssetId FROM map_plant_multi_index {whereClause}";
                    
                    var assets = await connection.QueryAsync<AssetQuery>(query);

                    foreach (var asset in assets)
                    {
                        assetIds.Add(asset.AssetId);
                    }
                }
                catch (Exception e)
                {
                    _logService.LogException(e);
                }

            }
            return assetIds;
        }


        /// <summary>
        /// Finds a class by equality on AssetClassValue, not the trimmed, lowercased comparison
        /// used in GetAssetGraphicsByJobAssets. Zoom defaults match the id-based overload, and null
        /// is returned when nothing matches or a step fails.
        /// </summary>
        public async Task<AssetClass> GetAssetClass(string assetClassName)
        {
            var connection = await GetDatabaseConnection(GisDatabaseType.Gis);
            AssetClass assetClass = null;
            try
            {
                var retAssetClass = await _sqliteService.AttemptAndRetry(() => connection.Table<AssetClass>().Where(x => !x.IsDeleted && x.IsActive && x.AssetClassValue == assetClassName).FirstOrDefaultAsync(), 3);
                assetClass = retAssetClass;
                var assetClassesZoomLevels = await _sqliteService.AttemptAndRetry(() => connection.Table<AssetClassZoomLevel>().Where(x => x.AssetClassId == assetClass.AssetClassId).FirstOrDefaultAsync(), 3);

                if (assetClassesZoomLevels == null)
                {
                    assetClass.MinZoomLevel = 14;
                    assetClass.MaxZoomLevel = 23;
                }
                else
                {
                    assetClass.MinZoomLevel = assetClassesZoomLevels.MinZoomLevel;
                    assetClass.MaxZoomLevel = assetClassesZoomLevels.MaxZoomLevel;
                }
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            return assetClass;
        }

    }
}
