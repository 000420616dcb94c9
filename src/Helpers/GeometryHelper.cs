using System;
using System.Collections.Generic;
using System.Linq;
using Esri.ArcGISRuntime.Geometry;
using NetTopologySuite.IO;
using GeomGeometry = NetTopologySuite.Geometries.Geometry;
using GeometryType = Esri.ArcGISRuntime.Geometry.GeometryType;

namespace DalvaNex.Client.Helpers {
    /// <summary>
    /// https://stackoverflow.com/questions/53922499/how-to-convert-nettopologysuite-geometries-to-esri-runtime-geometries
    /// Given a WKT or WKB representation, returns an Esri.ArcGISRuntime.Geometry.Geometry.
    /// You will also need to convert the Esri.ArcGISRuntime.Geometry.Spatial to Esri.ArcGISRuntime.Geometry.SpatialReference using the Wkid property of the SpatialReference.
    /// Use a WKB representation for optimal processing
    /// </summary>
    public static class GeometryHelper {
        /// <summary>
        /// Each reader and writer is built on first use and then shared by every caller of this
        /// class for the life of the process.
        /// </summary>
        private static readonly Lazy<WKTReader> _wktReader = new Lazy<WKTReader>();
        private static readonly Lazy<WKBReader> _wKbReader = new Lazy<WKBReader>();
        private static readonly Lazy<WKTWriter> _wktWriter = new Lazy<WKTWriter>();
        private static readonly Lazy<WKBWriter> _wKbWriter = new Lazy<WKBWriter>();
        public static WKTWriter WktWriter => _wktWriter.Value;
        public static WKTReader WKTReader => _wktReader.Value;
        public static WKBWriter WKBWriter => _wKbWriter.Value;
        public static WKBReader WKBReader => _wKbReader.Value;
        #region Well Know Text (WKT)
        /// <summary>
        /// Returns an Esri polyline, polygon or point geometry from a Well Known Text description (WKT).
        /// </summary>
        /// <param name="wkt">Well Known Text.</param>
        /// <param name="spatialReference">
        /// Esri SpatialReference that defines the projection desired.
        /// Expecting the same projection defined in the incoming WKT e.g. WGS84 (aka WKID/EPSG 4326).
        /// </param>
        /// <returns></returns>
        public static Geometry GeometryFromWkt(string wkt, SpatialReference spatialReference) {
            // Any parse or conversion failure becomes null, so callers cannot tell bad WKT from a
            // shape type that is not converted.
            try {
                return ToEsriGeometry(WKTReader.Read(wkt), spatialReference);
            }
            catch {
                return null;
            }
        }
        /// <summary>
        /// Returns an Esri polyline, polygon or point geometry from a Well Known Binary (WKB) description. Which is an alternative to Well Known Text.
        /// </summary>
        /// <param name="wkb">Well Known Binary.</param>
        /// <param name="spatialReference">
        /// Esri SpatialReference that defines the projection desired.
        /// Expecting the same projection defined in the incoming WKB e.g. WGS84 (aka WKID/EPSG 4326).
        /// </param>
        /// <returns></returns>
        public static Geometry GeometryFromWkb(byte[] wkb, SpatialReference spatialReference) {
            // Malformed bytes and unsupported shapes both come back as null rather than throwing.
            try {
                return ToEsriGeometry(WKBReader.Read(wkb), spatialReference);
            }
            catch {
                return null;
            }
        }
        /// <summary>
        /// Returns a WKB byte array from an Esri geometry.
        /// </summary>
        /// <param name="geometry">Esri Geometry.</param>
        /// <returns></returns>
        public static byte[] ToWKB(this Geometry geometry) {
            // Null comes back both when the write fails and when the Esri shape has no
            // NetTopologySuite equivalent here.
            try {
                return WKBWriter.Write(ToNTSGeometry(geometry));
            }
            catch {
                return null;
            }

        }
        /// <summary>
        /// Returns a WKT representation from an Esri geometry.
        /// </summary>
        /// <param name="geometry">Esri Geometry.</param>
        /// <returns>Returns null when an unsupported geometry is passed through.</returns>
        public static string ToWKT(this Geometry geometry) {
            try {
                var ntsGeom = ToNTSGeometry(geometry);
                return ntsGeom != null ? WktWriter.Write(ntsGeom) : null;
            }
            catch (Exception) {
                return null;
            }
        }
        #endregion
        #region Esri to Nts geometries
        /// <summary>
        /// Returns a NetTopologySuite geometry from an Esri geometry.
        /// </summary>
        /// <param name="geom">Esri geometry to convert.</param>
        /// <returns>Returns null when an unsupported geometry is passed through.</returns>
        public static GeomGeometry ToNTSGeometry(this Geometry geom) {
            // Only points, multipoints, polylines with at least one part and single-part polygons
            // convert; any other input, including a polygon with several parts, yields null.
            GeomGeometry result = null;
            if (geom != null) {
                if (geom.GeometryType == GeometryType.Point)
                    result = geom.ToNTSPoint();
                else if (geom.GeometryType == GeometryType.Multipoint)
                    result = geom.ToNTSMultipoint();
                else if (geom.GeometryType == GeometryType.Polyline) {
                    // A one-part polyline becomes a LineString and a polyline with several parts
                    // becomes a MultiLineString, so the WKT or WKB type depends on the part count.
                    if (((Polyline)geom).Parts.Count == 1)
                        result = geom.ToNTSLine();
                    else if (((Polyline)geom).Parts.Count > 1)
                        result = geom.ToNTSMultiLine();
                }
                else if (geom.GeometryType == GeometryType.Polygon && ((Polygon)geom).Parts.Count == 1)
                    result = geom.ToNTSPolygon();
            }
            return result;
        }
        #endregion
        #region Nts to Esri geometries
        /// <summary>
        /// Returns an Esri MapGeometry from a NetTopologySuite geometry.
        /// </summary>
        /// <param name="geom">NetTopologySuite geometry to convert.</param>
        /// <param name="spatialReference">We implore setting the spatial reference i.e. the correct WKID to true north (used in KML for example).</param>
        /// <returns></returns>
        public static Geometry ToEsriGeometry(this GeomGeometry geom, SpatialReference spatialReference) {
            // Null input and shape types without a branch below both give null.
            Geometry result = null;
            if (geom != null) {
                if (geom.OgcGeometryType == NetTopologySuite.Geometries.OgcGeometryType.Point)
                    result = geom.ToEsriPoint(spatialReference);
                else if (geom.OgcGeometryType == NetTopologySuite.Geometries.OgcGeometryType.MultiPoint)
                    result = geom.ToEsriMultipoint(spatialReference);
                else if (geom.OgcGeometryType == NetTopologySuite.Geometries.OgcGeometryType.LineString ||
                         geom.OgcGeometryType == NetTopologySuite.Geometries.OgcGeometryType.MultiLineString)
                    result = geom.ToEsriLine(spatialReference);
                else if (geom.OgcGeometryType == NetTopologySuite.Geometries.OgcGeometryType.Polygon ||
                         geom.OgcGeometryType == NetTopologySuite.Geometries.OgcGeometryType.MultiPolygon)
                    result = geom.ToEsriPolygon(spatialReference);
            }
            return result;
        }
        private static MapPoint ToEsriPoint(this GeomGeometry geom, SpatialReference spatialReference) {
            MapPoint result = null;
            if (geom is NetTopologySuite.Geometries.Point) {
                var point = (NetTopologySuite.Geometries.Point)geom;
                result = new MapPoint(point.X, point.Y, spatialReference);
            }
            return result;
        }
        private static NetTopologySuite.Geometries.Point ToNTSPoint(this Geometry geom) {
            NetTopologySuite.Geometries.Point result = null;
            if (geom is MapPoint point)
                result = new NetTopologySuite.Geometries.Point(point.X, point.Y);
            return result;
        }
        private static Multipoint ToEsriMultipoint(this GeomGeometry geom, SpatialReference spatialReference) {
            Multipoint result = null;
            if (geom is NetTopologySuite.Geometries.MultiPoint)
                result = new Multipoint(geom.Coordinates.ToEsriCoordinates(), spatialReference);
            return result;
        }
        private static NetTopologySuite.Geometries.MultiPoint ToNTSMultipoint(this Geometry geom) {
            NetTopologySuite.Geometries.MultiPoint result = null;
            if (geom is Multipoint points)
                result = new NetTopologySuite.Geometries.MultiPoint(
                    points.Points.ToNTSCoordinates().Select(c => new NetTopologySuite.Geometries.Point(c.X, c.Y)).ToArray()
                );
            return result;
        }
        private static Polyline ToEsriLine(this GeomGeometry geom, SpatialReference spatialReference) {
            Polyline result = null;
            if (geom.OgcGeometryType == NetTopologySuite.Geometries.OgcGeometryType.LineString ||
                geom.OgcGeometryType == NetTopologySuite.Geometries.OgcGeometryType.MultiLineString) {
                // Each member line becomes one Esri part, so a MultiLineString with three lines
                // gives a Polyline with three parts.
                var list = new List<IEnumerable<MapPoint>>();
                for (var i = 0; i < geom.NumGeometries; i++) {
                    // The points are built without a spatial reference; the reference passed in is
                    // only applied to the Polyline as a whole.
                    var coords = geom.GetGeometryN(i).Coordinates.ToEsriCoordinates();
                    list.Add(coords);
                }
                result = new Polyline(list, spatialReference);
            }
            return result;
        }
        private static NetTopologySuite.Geometries.LineString ToNTSLine(this Geometry geom) {
            NetTopologySuite.Geometries.LineString result = null;
            if (geom is Polyline polyLine && polyLine.Parts.Count == 1)
                result = new NetTopologySuite.Geometries.LineString(polyLine.Parts.FirstOrDefault()?.Points.ToNTSCoordinates().ToArray());
            return result;
        }
        private static NetTopologySuite.Geometries.MultiLineString ToNTSMultiLine(this Geometry geom) {
            NetTopologySuite.Geometries.MultiLineString result = null;
            if (geom is Polyline polyLine && polyLine.Parts.Count > 1) {
                // Every part fills its own slot, so the array length always equals the part count.
                var lines = new NetTopologySuite.Geometries.LineString[polyLine.Parts.Count];
                for (var i = 0; i < polyLine.Parts.Count; i++) {
                    var coords = polyLine.Parts[i].Points?.ToNTSCoordinates().ToArray();
                    lines[i] = new NetTopologySuite.Geometries.LineString(coords);
                }

                if (lines?.Count() > 0)
                    result = new NetTopologySuite.Geometries.MultiLineString(lines.ToArray());
            }
            return result;
        }
        private static byte[] ToWKB(this Polyline polyline) {
            // Only the first part is written; any further parts of the polyline are dropped.
            var points = polyline?.Parts[0]?.Points;
            if (points == null) {
                return null;
            }

            var lineString = new NetTopologySuite.Geometries.LineString(points.ToNTSCoordinates().ToArray());
            return WKBWriter.Write(lineString);
        }
        private static Polygon ToEsriPolygon(this GeomGeometry geom, SpatialReference spatialReference) {
            Polygon result = null;
            if (geom.OgcGeometryType == NetTopologySuite.Geometries.OgcGeometryType.Polygon ||
                geom.OgcGeometryType == NetTopologySuite.Geometries.OgcGeometryType.MultiPolygon) {
                // Every ring, holes included, is added as its own part, so interior rings become
                // separate Esri parts.
                var list = new List<IEnumerable<MapPoint>>();
                for (var i = 0; i < geom.NumGeometries; i++) {
                    var polygon = (NetTopologySuite.Geometries.Polygon)geom.GetGeometryN(i);
                    list.Add(polygon.ExteriorRing.Coordinates.ToEsriCoordinates());
                    foreach (var hole in polygon.InteriorRings)
                        list.Add(hole.Coordinates.ToEsriCoordinates());
                }
                result = new Polygon(list, spatialReference);
            }
            return result;
        }
        private static NetTopologySuite.Geometries.Polygon ToNTSPolygon(this Geometry geom) {
            try {
                NetTopologySuite.Geometries.Polygon result = null;
                if (geom is Polygon polygon && polygon.Parts.Count == 1) {
                    var part = polygon.Parts[0];
                    // A ring needs at least three points before closing; parts with fewer leave
                    // the result null.
                    if (part.Points?.Count() > 2) {
                        var coords = part.Points?.ToNTSCoordinates().ToList();
                        // The first attempt assumes the ring is already closed; if the LinearRing
                        // constructor throws, the first point is appended to close it and the
                        // build is retried.
                        try {
                            result = new NetTopologySuite.Geometries.Polygon(new NetTopologySuite.Geometries.LinearRing(coords.ToArray()));
                        }
                        catch (Exception) {
                            // For example, four points A, B, C, D become A, B, C, D, A.
                            coords.Add(coords.First());
                            result = new NetTopologySuite.Geometries.Polygon(new NetTopologySuite.Geometries.LinearRing(coords.ToArray()));
                        }

                    }
                }
                return result;
            }
            catch (Exception) {
                // A second failure, even after closing the ring, gives null instead of an
                // exception.
                return null;
            }
        }
        private static NetTopologySuite.Geometries.MultiPolygon ToNTSMultiPolygon(this Geometry geom) {
            NetTopologySuite.Geometries.MultiPolygon result = null;
            if (geom is Polygon poly && poly.Parts.Count > 1) {
                // Parts with three or fewer points are skipped and leave a null slot in this
                // array.
                var polys = new NetTopologySuite.Geometries.Polygon[poly.Parts.Count];
                for (var i = 0; i < poly.Parts.Count; i++) {
                    var part = poly.Parts[i];
                    if (part.Points?.Count() > 2) {
                        var coords = part.Points?.ToNTSCoordinates().ToList();
                        try {
                            var shell = new NetTopologySuite.Geometries.LinearRing(coords.ToArray());
                            polys[i] = new NetTopologySuite.Geometries.Polygon(shell);
                        }
                        catch (Exception) {
                            coords.Add(coords.First());
                            var shell = new NetTopologySuite.Geometries.LinearRing(coords.ToArray());
                            polys[i] = new NetTopologySuite.Geometries.Polygon(shell);
                        }
                    }
                }
                if (polys?.Count() > 0)
                    result = new NetTopologySuite.Geometries.MultiPolygon(polys.ToArray());
            }
            return result;
        }
        /// <summary>
        /// Converts from NetTopologySuite coordinates to Esri MapPoint coordinates.
        /// </summary>
        /// <param name="coordinates"></param>
        /// <returns></returns>
        private static IEnumerable<MapPoint> ToEsriCoordinates(this NetTopologySuite.Geometries.Coordinate[] coordinates) {
            // The result is evaluated lazily, so each enumeration creates new MapPoint objects.
            return coordinates.Select(coord => new MapPoint(coord.X, coord.Y));
        }
        /// <summary>
        /// Converts from Esri MapPoint coordinates to NetTopologySuite coordinates.
        /// </summary>
        /// <param name="coordinates"></param>
        /// <returns></returns>
        private static IEnumerable<NetTopologySuite.Geometries.Coordinate> ToNTSCoordinates(this IEnumerable<MapPoint> coordinates) {
            // Only X and Y are copied, so any Z or M values are dropped.
            return coordinates.Select(coord => new NetTopologySuite.Geometries.Coordinate(coord.X, coord.Y));
        }
        #endregion
    }
}
