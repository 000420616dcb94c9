/*
 * Declares access to local GIS data: the geopackage and tile sources, map groups and asset
 * classes, asset and snail-trail graphics within an extent or found by keyword or address, and
 * edits to assets and trails. Database attach, detach and merge calls take a path, and
 * CloseConnection takes only a GisDatabaseType. Getters for dirty assets and dirty snail trails
 * return the same types that UpdateAsset and UpdateSnailTrail take.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using DalvaNex.Client.Models;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Data;
using DalvaNex.Client.Enums;
using Esri.ArcGISRuntime.UI;

namespace DalvaNex.Client.Interfaces
{
    public interface IGisDataService
    {
        string DataBasePath { get; set; }
        /// <summary>
        /// GisDatabasePath is read-only, while DataBasePath is settable.
        /// </summary>
        string GisDatabasePath { get; }
        bool GisGeopackageExists { get; }
        bool AerialPackageExists { get; }
        bool OsmPackageExists { get; }
        Task<GeoPackage> GetGisGeopackage();
        /// <summary>
        /// A tile is addressed by zoom level, row and column.
        /// </summary>
        Task<MapTile> GetTile(int zoom, int row, int column);
		Task<List<MapGroup>> GetMapGroups();
        Task<List<AssetClass>> GetAssetClasses();
		Task<List<MapGroupView>> GetMapGroupViews();
        /// <summary>
        /// The extent arrives as minx, maxx, miny, maxy, with both x bounds first, so passing minx,
        /// miny, maxx, maxy gives a different box; the defect-no-inspection flag defaults to false.
        /// </summary>
        Task<List<Graphic>> GetAssetGraphicsByExtent(double minx, double maxx, double miny, double maxy, List<int> assetClassIds, bool queryDefectNoInspectionTable = false);
        /// <summary>
        /// prisaraModeIsEnabled must be given here; useLinkedAssetStyle defaults to false.
        /// </summary>
        Task<List<Graphic>> GetAssetGraphicsByJobAssets(List<JobAssetView> assets, bool prisaraModeIsEnabled, bool useLinkedAssetStyle = false);
        Task AttachDatabase(GisDatabaseType type, string path, string databaseAlias);
        Task DetachDatabase(GisDatabaseType type, string path);
        Task MergeDeltaPackage(string path, string deltaAlias);
        /// <summary>
        /// Uses the same minx, maxx, miny, maxy order as the asset extent query.
        /// </summary>
        Task<List<Graphic>> GetSnailTrailGraphicsByExtent(double minx, double maxx, double miny, double maxy);
        Task SaveSnailTrail(SnailTrail snailTrail);
        Task<List<SnailTrail>> GetDirtySnailTrails();
        Task UpdateSnailTrail(SnailTrail snailTrail);
        Task SaveAsset(Esri.ArcGISRuntime.Geometry.Geometry geometry, int assetClassId, string assetId, int componentId);
        Task<List<AssetMapObject>> GetDirtyAssets();
        Task<AssetMapObject> GetAsset(int assetClassId, string assetKey, bool prisaraModeIsEnabled);
        Task UpdateAsset(AssetMapObject asset);
        /// <summary>
        /// Returns the GeometryTableType that UpdateComponent takes as its first argument for the
        /// same assetId.
        /// </summary>
        Task<GeometryTableType> DetermineGeometryTable(string assetId);
        Task UpdateComponent(GeometryTableType geometryTableType, string assetId, int componentId);
        Task DeleteAsset(int assetClassId, string assetId, bool isDirty);
        Task<int> GetComponentId(string assetKey, int assetClassId);
        Task<AssetClass> GetAssetClass(int assetClassId);
        /// <summary>
        /// Overload of GetAssetClass that looks up by name instead of by id.
        /// </summary>
        Task<AssetClass> GetAssetClass(string assetClassName);
        Task CloseConnection(GisDatabaseType type);
        /// <summary>
        /// Here prisaraModeIsEnabled defaults to false, while GetAsset and
        /// GetAssetGraphicsByJobAssets require it.
        /// </summary>
        Task<List<Graphic>> GetAssetGraphicsByKeyword(List<int> assetClassIds, string keyword, AddressSearchMode searchMode, bool prisaraModeIsEnabled = false);
        Task<List<string>> GetAssetIdsByClassAndComponent(int assetClassId, List<int> componentIds);
        Task<Graphic> GetNearestAssetGraphic(int assetClassId, double x, double y);
        Task<string> GetInternalIdByExternalId(string assetKey, int assetClassId);
        Task<Geometry> GetAssetGeometryByAddress(string address, bool prisaRaModeIsEnabled);
    }
}
