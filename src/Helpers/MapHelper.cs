/*
 * Static map utilities for ArcGIS Runtime views and layers: a Web Mercator tile scheme whose scale
 * halves per level, scale and zoom conversions, and extension methods that read an asset class and
 * geometry type from a feature layer's table name. The group checks match that parsed asset class
 * against MapGroupView entries, and a comparer orders feature layers by geometry type. Other
 * helpers convert between device Location and MapPoint with projection, validate points, pick the
 * element nearest a point, combine graphic extents and step the view's scale by factors of two.
 */
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using DalvaNex.Client.Models;
using FreshTinyIoC;
using Plugin.Permissions.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalvaNex.Client.Helpers
{
    public static class MapHelper
    {
        /// <summary>
        /// ScaleByExtent uses this level's scale as its fallback when no extent can be projected.
        /// </summary>
        public const int DefaultZoomLevel = 18;
        // Esri LOD info
        public const double LevelZeroResolution = 156543.033928;
        /// <summary>
        /// Each later level halves both this scale and LevelZeroResolution; see GetAerialTileInfo.
        /// </summary>
        public const double LevelZeroScale = 5.91657527591555E+08;
        public const int TileHeight = 256;
        public const int TileWidth = 256;
        public const int MaxLevel = 23;
        //Depending on the standard display resolution setting 
        //(Small/Normal/Large- 96, 120, 141), the map view scales are slightly different.
        public const int DPI = 96;
        /// <summary>
        /// Builds 24 levels, 0 through MaxLevel, by repeated halving. For example, level 1 gets
        /// resolution 78271.516964 and a scale of about 2.958e8.
        /// </summary>
        public static TileInfo GetAerialTileInfo()
        {
            SpatialReference mapType = SpatialReferences.WebMercator;

            List<LevelOfDetail> listOfLevels = new List<LevelOfDetail>();
            listOfLevels.Add(new LevelOfDetail(0, LevelZeroResolution, LevelZeroScale));
            double tempRes = LevelZeroResolution;
            double tempScale = LevelZeroScale;
            // Runs to MaxLevel inclusive.
            for (int i = 1; i <= MaxLevel; i++)
            {
                tempRes /= 2.0;
                tempScale /= 2.0;
                listOfLevels.Add(new LevelOfDetail(i, tempRes, tempScale));
            }
            // This is the top-left corner of the Web Mercator square, from which tiles of
            // TileWidth by TileHeight pixels at DPI are indexed.
            MapPoint origin = new MapPoint(-2.0037508342787E+07, 2.0037508342787E+07, mapType);
            TileInfo newTileInfo = new TileInfo(DPI, TileImageFormat.Png8, listOfLevels, origin, mapType, TileWidth, TileHeight);
            return newTileInfo;
        }

        /// <summary>
        /// Level 1 maps to LevelZeroScale because the exponent is level minus one. Level 18 gives
        /// 5.9166e8 / 2^17, about 4514.
        /// </summary>
        public static double ScaleByZoomLevel(int level)
        {
            return LevelZeroScale / Math.Pow(2, level - 1);
        }

        /// <summary>
        /// Reads the middle segments of a table name shaped Version_AssetClass_GeometryType. For
        /// example, "v1_water_main_point" splits into four parts; skipping the first and taking 4 -
        /// 2 = 2 gives "water_main". A null layer, table or name, or fewer than three segments,
        /// gives an empty string, never null.
        /// </summary>
        public static string GetAssetClassName(this FeatureLayer layer)
        {
            if (layer == null)
            {
                return string.Empty;
            }

            if (layer.FeatureTable == null)
            {
                return string.Empty;
            }

            string tableName = layer.FeatureTable.TableName;
            if (string.IsNullOrEmpty(tableName))
            {
                return string.Empty;
            }

            string[] tableNameArray = tableName.Split('_');
            //They should be [Version]_[AssetClass]_[GeometryType]
            if (tableNameArray.Count() > 2)
            {
                IEnumerable<string> assetClassArray = tableNameArray.Skip(1).Take(tableNameArray.Count() - 2);
                return string.Join("_", assetClassArray);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the view whose AssetClassValue matches the layer's parsed asset class, or null.
        /// The break leaves only the current group's loop, so scanning continues and a match in a
        /// later group replaces an earlier one. The groups list must be non-null here, and values
        /// are compared without lowercasing first.
        /// </summary>
        public static AssetClassView GetAssetClassView(this FeatureLayer layer, List<MapGroupView> groups)
        {
            AssetClassView output = null;

            foreach (MapGroupView groupView in groups)
            {
                if (groupView != null)
                {
                    foreach (AssetClassView view in groupView.AssetClasses)
                    {
                        if (view != null)
                        {
                            var assetClass = GetAssetClassName(layer);
                            if (assetClass != null)
                            {
                                if (StringHelper.SameAs(view.AssetClassValue, assetClass)) //I have to use stringhelper due to localization
                                {
                                    output = view;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Returns true when any group holds a view matching the layer's parsed asset class; both
        /// sides are lowercased before StringHelper.SameAs. A null groups list gives false.
        /// </summary>
        public static bool ShouldBeDisplayedInGroups(this FeatureLayer layer, List<MapGroupView> groups)
        {
            if (groups == null)
            {
                return false;
            }

            bool output = false;
            foreach (MapGroupView groupView in groups)
            {
                if (groupView != null)
                {
                    foreach (AssetClassView view in groupView.AssetClasses)
                    {
                        if (view != null)
                        {
                            var assetClass = GetAssetClassName(layer);
                            if (assetClass != null)
                            {
                                if (StringHelper.SameAs(view.AssetClassValue.ToLower(), assetClass.ToLower())) //I have to use stringhelper due to localization
                                {
                                    output = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Returns true when some view matches both the layer's asset class and one of
        /// assetClassIds. The assetClassIds list must be non-null, and an empty one gives false.
        /// Output is never reset once set, so a single match anywhere is enough.
        /// </summary>
        public static bool CanBeSelectedInGroups(this FeatureLayer layer, List<MapGroupView> groups, List<int> assetClassIds)
        {
            if (groups == null)
            {
                return false;
            }

            bool output = false;
            foreach (int assetClassId in assetClassIds)
            {
                foreach (MapGroupView groupView in groups)
                {
                    if (groupView != null)
                    {
                        foreach (AssetClassView view in groupView.AssetClasses)
                        {
                            if (view != null)
                            {
                                var assetClass = GetAssetClassName(layer);
                                if (assetClass != null)
                                {
                                    if (StringHelper.SameAs(view.AssetClassValue.ToLower(), assetClass.ToLower()) && view.AssetClassId == assetClassId) //I have to use stringhelper due to localization
                                    {
                                        output = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Prefers the table's own geometry type and falls back to the table name's suffix only
        /// when that type is Unknown. FeatureTable and TableName must be non-null here, and an
        /// unrecognised suffix leaves Unknown.
        /// </summary>
        public static GeometryType GetGeometryType(this FeatureLayer layer)
        {
            if (layer.FeatureTable.GeometryType != GeometryType.Unknown)
            {
                return layer.FeatureTable.GeometryType;
            }

            //The geometry type is not known, so try to get it from the table name
            GeometryType output = GeometryType.Unknown;
            string tableName = layer.FeatureTable.TableName.ToLower();
            // The multipoint test must come before the point test, because a name ending in
            // multipoint also ends in point.
            if (tableName.EndsWith("multipoint"))
            {
                output = GeometryType.Multipoint;
            }
            else if (tableName.EndsWith("point"))
            {
                output = GeometryType.Point;
            }
            else if (tableName.EndsWith("linestring"))
            {
                output = GeometryType.Polyline;
            }
            else if (tableName.EndsWith("polygon"))
            {
                output = GeometryType.Polygon;
            }
            else if (tableName.EndsWith("envelope"))
            {
                output = GeometryType.Envelope;
            }

            return output;
        }

        /// <summary>
        /// The returned comparer sorts polygon and envelope layers first, polylines next and point
        /// layers last. Any pair involving a non-feature layer compares equal.
        /// </summary>
        public static IComparer<Layer> SortLayer()
        {
            return new SortLayerByGeometryTypeComparer();
        }

        private class SortLayerByGeometryTypeComparer : IComparer<Layer>
        {
            public int Compare(Layer l1, Layer l2)
            {
                if (l1 is FeatureLayer == false)
                {
                    return 0;
                }

                if (l2 is FeatureLayer == false)
                {
                    return 0;
                }

                var f1 = (FeatureLayer)l1;
                var f2 = (FeatureLayer)l2;

                if (f1.GetGeometryType() == f2.GetGeometryType())
                {
                    return 0;
                }

                // This is reached only when the two types differ; a point-type f1 then ranks after
                // f2 whatever f2 is.
                if (f1.GetGeometryType() == GeometryType.Point || f1.GetGeometryType() == GeometryType.Multipoint)
                {
                    return 1;
                }

                if (f1.GetGeometryType() == GeometryType.Polygon || f1.GetGeometryType() == GeometryType.Envelope)
                {
                    return -1;
                }

                // A polyline ranks before point types and after every other type.
                if (f1.GetGeometryType() == GeometryType.Polyline)
                {
                    if (f2.GetGeometryType() == GeometryType.Point || f2.GetGeometryType() == GeometryType.Multipoint)
                    {
                        return -1;
                    }
                    else
                    {
                        return 1;
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// Longitude becomes X and latitude becomes Y in sourceSpatialReference; for example,
        /// latitude 51.5 and longitude -0.12 give X -0.12, Y 51.5. Equal references return that
        /// point unprojected. A null location, a NaN coordinate, or a projection giving null, empty
        /// or non-point geometry returns null.
        /// </summary>
        public static MapPoint ToMapPoint(this Location location, SpatialReference sourceSpatialReference, SpatialReference targetSpatialReference)
        {
            MapPoint output = null;

            if (location != null)
            {
                if (!double.IsNaN(location.Latitude) && !double.IsNaN(location.Longitude))
                {
                    MapPoint sourcePoint = new MapPoint(location.Longitude, location.Latitude, sourceSpatialReference);
                    if (sourceSpatialReference.IsEqual(targetSpatialReference))
                    {
                        output = sourcePoint;
                    }
                    else
                    {
                        Geometry geometry = GeometryEngine.Project(sourcePoint, targetSpatialReference);
                        if (geometry != null)
                        {
                            if (!geometry.IsEmpty)
                            {
                                if (geometry is MapPoint)
                                {
                                    output = (MapPoint)geometry;
                                }
                            }
                        }
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Takes Y as latitude and X as longitude. A point that fails IsValid is returned as is
        /// without projection, while a valid point whose reference differs from
        /// SpatialReferences.Wgs84 by != is projected to WGS 84 first.
        /// </summary>
        public static Location ToLocation(this MapPoint point)
        {
            Location output = new Location(point.Y, point.X);
            if (point.IsValid())
            {
                if (point.SpatialReference != SpatialReferences.Wgs84)
                {
                    MapPoint wgs84Point = (MapPoint)GeometryEngine.Project(point, SpatialReferences.Wgs84);
                    output = new Location(wgs84Point.Y, wgs84Point.X);
                }
            }
            return output;
        }

        /// <summary>
        /// Besides the null, empty and NaN checks, an exact zero on either axis counts as invalid,
        /// so points on the equator or prime meridian are rejected.
        /// </summary>
        public static bool IsValid(this MapPoint point)
        {
            if (point == null)
            {
                return false;
            }

            if (point.IsEmpty)
            {
                return false;
            }

            if (double.IsNaN(point.X))
            {
                return false;
            }

            if (double.IsNaN(point.Y))
            {
                return false;
            }

            if (point.X.Equals(0))
            {
                return false;
            }

            if (point.Y.Equals(0))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Follows the same rules as the MapPoint overload: a NaN or an exact zero latitude or
        /// longitude is invalid.
        /// </summary>
        public static bool IsValid(this Location point)
        {
            if (point == null)
            {
                return false;
            }

            if (double.IsNaN(point.Latitude))
            {
                return false;
            }

            if (double.IsNaN(point.Longitude))
            {
                return false;
            }

            if (point.Latitude.Equals(0))
            {
                return false;
            }

            if (point.Longitude.Equals(0))
            {
                return false;
            }

            return true;
        }

        public static bool IsValid(this Envelope envelope)
        {
            if (envelope == null)
            {
                return false;
            }

            if (envelope.IsEmpty)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes the base-2 logarithm of minScale / MapScale / 2, then rounds it and makes it
        /// non-negative. For example, with MinScale 0 the minScale is ScaleByZoomLevel(1) =
        /// 5.9166e8; a MapScale of about 4514 gives a ratio of 2^17, halved to 2^16, so the result
        /// is 16.
        /// </summary>
        public static double CurrentZoomLevel(this MapView mapView)
        {
            // A basemap that sets no MinScale (Bing) leaves it 0; zoom level 1's scale stands in.
            var minScale = mapView.Map.MinScale > 0 ? mapView.Map.MinScale : ScaleByZoomLevel(1);
            return Math.Abs(Math.Round(Math.Log(minScale / mapView.MapScale / 2) / Math.Log(2), 0));
        }

        /// <summary>
        /// Fits the longer side of the extent, in Web Mercator metres, to the main page's matching
        /// dimension; metersPerInch / dpi is the length of one pixel. For example, a 1000 m wide
        /// extent on a 400-wide page at 96 dpi gives 1000 / 400 / 0.00026458 * 2, about 18898.
        /// </summary>
        public static double ScaleByExtent(this MapView mapView, Envelope extent)
        {
            int dpi = DPI;  // from ESRI ---> Google Tile: 96ppi 
            double metersPerInch = 0.0254;

            // use this to check maximum zoom level
            Basemap baseMap = mapView.Map?.Basemap;
            // DPI is replaced by the tile scheme's Dpi only when the first base layer is an
            // ImageTiledLayer.
            if (baseMap != null)
            {
                Layer layer = baseMap.BaseLayers.FirstOrDefault();
                if (layer is ImageTiledLayer tile)
                {
                    dpi = tile.TileInfo.Dpi;
                }
            }

            // This is the fallback when extent is null or cannot be projected: about 4514, from
            // ScaleByZoomLevel(18).
            double scale = MapHelper.ScaleByZoomLevel(DefaultZoomLevel);
            if (extent != null)
            {
                Envelope projectedExtent = GeometryEngine.Project(extent, SpatialReferences.WebMercator)?.Extent;

                if (projectedExtent != null)
                {
                    if (projectedExtent.Width > projectedExtent.Height)
                    {
                        scale = projectedExtent.Width / Application.Current.MainPage.Width / (metersPerInch / dpi) * 2;
                    }
                    else
                    {
                        scale = projectedExtent.Height / Application.Current.MainPage.Height / (metersPerInch / dpi) * 2;
                    }
                }
            }

            return scale;
        }

        /// <summary>
        /// Returns the centre of the geometry's extent as a WGS 84 Location. A null geometry gives
        /// a Location with NaN latitude and longitude, which IsValid rejects.
        /// </summary>
        public static Location GetLocation(this Geometry geometry)
        {
            Location output = new Location(double.NaN, double.NaN);
            if (geometry != null)
            {
                output = geometry.Extent.GetCenter().ToLocation();
            }
            return output;
        }

        /// <summary>
        /// Does a linear scan that keeps the smallest GeometryEngine.Distance, measured in the
        /// units of the geometries' spatial reference. Ties keep the earlier element, and an empty
        /// sequence gives null.
        /// </summary>
        public static GeoElement FindNearestGeoElement(this IEnumerable<GeoElement> geoElements, MapPoint point)
        {
            GeoElement output = null;
            double minDistance = double.MaxValue;
            foreach (var geoElement in geoElements)
            {
                double distance = GeometryEngine.Distance(point, geoElement.Geometry);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    output = geoElement;
                }
            }

            return output;
        }

        /// <summary>
        /// For each graphic with geometry, projects into the point's reference if needed, finds the
        /// nearest coordinate to point and measures that distance geodesically in metres. A
        /// candidate counts only if both positions lie within distanceTolerance on screen, and the
        /// smallest such distance wins; if none passes, the result is null.
        /// </summary>
        public static Esri.ArcGISRuntime.UI.Graphic FindNearestGraphic(this IEnumerable<Esri.ArcGISRuntime.UI.Graphic> geoElements, MapPoint point, MapView mapView, double distanceTolerance = 0)
        {
            Esri.ArcGISRuntime.UI.Graphic output = null;
            double distance = double.MaxValue;
            foreach (var geoElement in geoElements)
            {
                Esri.ArcGISRuntime.Geometry.Geometry geometry1 = geoElement.Geometry;
                if (geometry1 != null)
                {
                    if (!geoElement.Geometry.SpatialReference.IsEqual(point.SpatialReference))
                    {
                        geometry1 = GeometryEngine.Project(geoElement.Geometry, point.SpatialReference);
                    }

                    var proximity = GeometryEngine.NearestCoordinate(geometry1, point);
                    if (proximity != null)
                    {
                        var nearestPoint = proximity.Coordinate;
                        if (nearestPoint != null)
                        {
                            //GeodeticDistanceResult requires both input geometries must have geographic coordinate system. 
                            var tempDistance = GeometryEngine.DistanceGeodetic(nearestPoint, point, LinearUnits.Meters, AngularUnits.Degrees, GeodeticCurveType.Geodesic);

                            //This last check is to tell whether those two geometries are near enough (to a jacket box)
                            Xamarin.Forms.Point pointOnScreenOriginal = mapView.LocationToScreen(point);
                            Xamarin.Forms.Point pointOnScreenNearest = mapView.LocationToScreen(nearestPoint);
                            // Written as not-greater-than, so an equal distance passes (with the
                            // default 0, only an exact screen match does), and a NaN screen
                            // distance also passes.
                            if (!(pointOnScreenOriginal.Distance(pointOnScreenNearest) > distanceTolerance))
                            {
                                if (tempDistance.Distance < distance)
                                {
                                    distance = tempDistance.Distance;
                                    output = geoElement;
                                }
                            }
                        }
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Combines the extents of graphics with non-empty geometry, dropping WGS 84 points whose X
        /// lies outside -180 to 180 or whose Y lies outside -90 to 90; other geometries are kept
        /// unchecked. Returns null for null or empty input, or when nothing survives the filter.
        /// </summary>
        public static Envelope GetExtent(this IEnumerable<Esri.ArcGISRuntime.UI.Graphic> graphics)
        {
            if (graphics == null)
            {
                return null;
            }

            if (graphics.Count() <= 0)
            {
                return null;
            }

            var geometries = graphics.Where(x =>
            {
                if (x.Geometry == null)
                {
                    return false;
                }

                if (x.Geometry.IsEmpty)
                {
                    return false;
                }

                if (x.Geometry is MapPoint point && x.Geometry.SpatialReference.IsEqual(SpatialReferences.Wgs84))
                {
                    //No good to use any point with 0,0x,y or NaN, Infinite,,,  
                    //due the ESRI bug (see LocationToScreen)
                    if (point.X >= -180 && point.X <= 180 && point.Y >= -90 && point.Y <= 90)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }).Select(x => x.Geometry);

            if (geometries == null)
            {
                return null;
            }

            // geometries is a lazy query, so both this count and CombineExtents run the filter
            // over graphics.
            if (geometries.Count() <= 0)
            {
                return null;
            }

            return GeometryEngine.CombineExtents(geometries);
        }

        public static void RegisterArcGisLicense(string licenseKey)
        {
            //Do this as early possible during the application startup in Xamarin.Forms application.
            Esri.ArcGISRuntime.ArcGISRuntimeEnvironment.SetLicense(licenseKey);
        }
        
        /// <summary>
        /// Halving the scale is one level in the tile scheme above, whose scales halve per level;
        /// for example, 4514 becomes 2257. A null view or a NaN scale does nothing.
        /// </summary>
        public static async Task ZoomInByOneLevel(this MapView mapView)
        {
            if (mapView != null)
            {
                if (!double.IsNaN(mapView.MapScale))
                {
                    var newScale = mapView.MapScale / 2.0;
                    await mapView.SetViewpointScaleAsync(newScale);
                }
            }
        }

        /// <summary>
        /// Doubling the scale steps one level out, with the same guards as ZoomInByOneLevel.
        /// </summary>
        public static async Task ZoomOutByOneLevel(this MapView mapView)
        {
            if (mapView != null)
            {
                if (!double.IsNaN(mapView.MapScale))
                {
                    var newScale = mapView.MapScale * 2.0;
                    await mapView.SetViewpointScaleAsync(newScale);
                }
            }
        }

        /// <summary>
        /// Builds a WGS 84 point graphic with X as longitude and Y as latitude, carrying Address,
        /// CrewName and SymbolType (from icon.Name) attributes. Returns null if either coordinate
        /// is missing.
        /// </summary>
        public static Esri.ArcGISRuntime.UI.Graphic GetDepotGraphic(double? lat, double? lng, string address, string crewName, SVGIcons icon)
        {
            if (!lat.HasValue || !lng.HasValue)
            {
                return null;
            }

            MapPoint depotPoint = new MapPoint(lng.Value, lat.Value, SpatialReferences.Wgs84);
            Dictionary<string, object> attributes = new Dictionary<string, object>();
            attributes.Add("Address", address);
            attributes.Add("CrewName", crewName);
            attributes.Add("SymbolType", icon.Name);
            return new Esri.ArcGISRuntime.UI.Graphic(depotPoint, attributes);
        }

        /// <summary>
        /// Takes the extent of the first available of: the visible area, the centre-and-scale
        /// viewpoint, then the bounding-geometry viewpoint. Returns null if none is available.
        /// </summary>
        public static Envelope GetCurrentBoundingBox(this MapView mapView)
        {
            Envelope boundingBox = mapView.VisibleArea?.Extent;
            if (boundingBox == null)
            {
                boundingBox = mapView.GetCurrentViewpoint(ViewpointType.CenterAndScale)?.TargetGeometry?.Extent;
            }

            if (boundingBox == null)
            {
                boundingBox = mapView.GetCurrentViewpoint(ViewpointType.BoundingGeometry)?.TargetGeometry?.Extent;
            }

            return boundingBox;
        }
    }
}
