// Stand-in for the Esri ArcGIS Runtime map engine (not served here): geometry operations.
// Buffer, within, extents, distance and nearest coordinate go through NetTopologySuite;
// WGS84 <-> Web Mercator is the spherical Mercator formula; geodesic distance is Vincenty's
// inverse formula on the WGS84 ellipsoid.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Operation.Distance;
using Nts = NetTopologySuite.Geometries;

namespace Esri.ArcGISRuntime.Geometry
{
    /// <summary>A unit of length.</summary>
    public sealed class LinearUnit
    {
        internal LinearUnit(double metersPerUnit)
        {
            MetersPerUnit = metersPerUnit;
        }

        internal double MetersPerUnit { get; }
    }

    /// <summary>Known units of length.</summary>
    public static class LinearUnits
    {
        /// <summary>Metres.</summary>
        public static LinearUnit Meters { get; } = new LinearUnit(1);
    }

    /// <summary>A unit of angle.</summary>
    public sealed class AngularUnit
    {
        internal AngularUnit()
        {
        }
    }

    /// <summary>Known units of angle.</summary>
    public static class AngularUnits
    {
        /// <summary>Degrees.</summary>
        public static AngularUnit Degrees { get; } = new AngularUnit();
    }

    /// <summary>Kind of curve for geodetic measures.</summary>
    public enum GeodeticCurveType
    {
        /// <summary>
        /// This stub defines only Geodesic, while ArcGIS Runtime also offers other geodetic curve
        /// types such as Loxodrome and GreatElliptic.
        /// </summary>
        Geodesic
    }

    /// <summary>Result of NearestCoordinate.</summary>
    public sealed class ProximityResult
    {
        internal ProximityResult(MapPoint coordinate, double distance)
        {
            Coordinate = coordinate;
            Distance = distance;
        }

        /// <summary>Nearest point on the geometry.</summary>
        public MapPoint Coordinate { get; }
        /// <summary>Planar distance to it.</summary>
        public double Distance { get; }
    }

    /// <summary>Result of DistanceGeodetic.</summary>
    public sealed class GeodeticDistanceResult
    {
        internal GeodeticDistanceResult(double distance)
        {
            Distance = distance;
        }

        /// <summary>Distance in the requested unit.</summary>
        public double Distance { get; }
    }

    /// <summary>Geometry operations.</summary>
    public static class GeometryEngine
    {
        private const double R = 6378137.0;
        private const double MaxLat = 85.0511287798066;

        /// <summary>Projects between WGS84 and Web Mercator; same or missing reference returns the input.</summary>
        public static Geometry Project(Geometry geometry, SpatialReference outputSpatialReference)
        {
            if (geometry == null || outputSpatialReference == null)
            {
                throw new ArgumentNullException(geometry == null ? nameof(geometry) : nameof(outputSpatialReference));
            }
            var from = geometry.SpatialReference;
            if (from == null || from == outputSpatialReference)
            {
                return geometry;
            }
            // Only WGS84 (4326) and Web Mercator (3857) are converted in this stub, and any other
            // pair throws NotSupportedException, whereas ArcGIS Runtime projects between many
            // spatial references.
            if (from.Wkid == 4326 && outputSpatialReference.Wkid == 3857)
            {
                return geometry.Transform(ToWebMercator, outputSpatialReference);
            }
            if (from.Wkid == 3857 && outputSpatialReference.Wkid == 4326)
            {
                return geometry.Transform(ToWgs84, outputSpatialReference);
            }
            throw new NotSupportedException($"Projection {from.Wkid} -> {outputSpatialReference.Wkid} is not supported");
        }

        /// <summary>Polygon of all points within distance (units of the geometry).</summary>
        public static Polygon Buffer(Geometry geometry, double distance) =>
            ToPolygon(geometry.NtsGeom.Buffer(distance), geometry.SpatialReference);

        /// <summary>True when geometry1 lies within geometry2.</summary>
        public static bool Within(Geometry geometry1, Geometry geometry2) =>
            geometry1.NtsGeom.Within(Same(geometry2, geometry1.SpatialReference).NtsGeom);

        /// <summary>Envelope around all the geometries, in the first one's reference.</summary>
        public static Envelope CombineExtents(IEnumerable<Geometry> geometries)
        {
            var list = geometries.ToList();
            var sr = list.FirstOrDefault()?.SpatialReference;
            var env = new Nts.Envelope();
            foreach (var g in list.Where(g => !g.IsEmpty))
            {
                var e = Same(g, sr).Extent;
                env.ExpandToInclude(new Nts.Envelope(e.XMin, e.XMax, e.YMin, e.YMax));
            }
            return env.IsNull
                ? new Envelope(double.NaN, double.NaN, double.NaN, double.NaN, sr)
                : new Envelope(env.MinX, env.MinY, env.MaxX, env.MaxY, sr);
        }

        /// <summary>Planar distance between two geometries.</summary>
        public static double Distance(Geometry geometry1, Geometry geometry2) =>
            geometry1.NtsGeom.Distance(Same(geometry2, geometry1.SpatialReference).NtsGeom);

        /// <summary>Point of the geometry nearest to the given point.</summary>
        public static ProximityResult NearestCoordinate(Geometry geometry, MapPoint inputPoint)
        {
            if (geometry == null || geometry.IsEmpty || inputPoint == null || inputPoint.IsEmpty)
            {
                return null;
            }
            var p = (MapPoint)Same(inputPoint, geometry.SpatialReference);
            var c = DistanceOp.NearestPoints(geometry.NtsGeom, p.NtsGeom)[0];
            var nearest = new MapPoint(c.X, c.Y, geometry.SpatialReference);
            return new ProximityResult(nearest, Math.Sqrt(Math.Pow(c.X - p.X, 2) + Math.Pow(c.Y - p.Y, 2)));
        }

        /// <summary>Geodesic distance on the WGS84 ellipsoid (points projected to WGS84 first).</summary>
        public static GeodeticDistanceResult DistanceGeodetic(MapPoint point1, MapPoint point2, LinearUnit distanceUnit, AngularUnit azimuthUnit, GeodeticCurveType curveType)
        {
            // No azimuths are computed here, so azimuthUnit is ignored and the result holds only a
            // distance, unlike ArcGIS Runtime, whose geodetic distance result also carries both
            // azimuths in the requested angular unit.
            var a = (MapPoint)Same(point1, SpatialReferences.Wgs84);
            var b = (MapPoint)Same(point2, SpatialReferences.Wgs84);
            return new GeodeticDistanceResult(Vincenty(a.Y, a.X, b.Y, b.X) / (distanceUnit?.MetersPerUnit ?? 1));
        }

        private static Geometry Same(Geometry g, SpatialReference sr) =>
            sr == null || g.SpatialReference == null ? g : Project(g, sr);

        private static (double X, double Y) ToWebMercator(double lon, double lat)
        {
            lat = Math.Max(-MaxLat, Math.Min(MaxLat, lat));
            return (R * lon * Math.PI / 180, R * Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360)));
        }

        private static (double X, double Y) ToWgs84(double x, double y) =>
            (x / R * 180 / Math.PI, (2 * Math.Atan(Math.Exp(y / R)) - Math.PI / 2) * 180 / Math.PI);

        private static Polygon ToPolygon(Nts.Geometry g, SpatialReference sr)
        {
            var rings = new List<IEnumerable<MapPoint>>();
            for (int i = 0; i < g.NumGeometries; i++)
            {
                if (g.GetGeometryN(i) is Nts.Polygon p && !p.IsEmpty)
                {
                    foreach (var ring in new[] { p.ExteriorRing }.Concat(p.InteriorRings))
                    {
                        rings.Add(ring.Coordinates.Select(c => new MapPoint(c.X, c.Y, sr)).ToList());
                    }
                }
            }
            return new Polygon(rings, sr);
        }

        // Vincenty's inverse formula (metres); falls back to the haversine on non-convergence.
        private static double Vincenty(double lat1, double lon1, double lat2, double lon2)
        {
            const double a = 6378137.0, f = 1 / 298.257223563, b = a * (1 - f);
            double rad = Math.PI / 180, L = (lon2 - lon1) * rad;
            double u1 = Math.Atan((1 - f) * Math.Tan(lat1 * rad)), u2 = Math.Atan((1 - f) * Math.Tan(lat2 * rad));
            double sinU1 = Math.Sin(u1), cosU1 = Math.Cos(u1), sinU2 = Math.Sin(u2), cosU2 = Math.Cos(u2);
            double lambda = L;
            for (int i = 0; i < 200; i++)
            {
                double sinL = Math.Sin(lambda), cosL = Math.Cos(lambda);
                double sinS = Math.Sqrt(Math.Pow(cosU2 * sinL, 2) + Math.Pow(cosU1 * sinU2 - sinU1 * cosU2 * cosL, 2));
                if (sinS == 0)
                {
                    return 0;
                }
                double cosS = sinU1 * sinU2 + cosU1 * cosU2 * cosL, sigma = Math.Atan2(sinS, cosS);
                double sinAlpha = cosU1 * cosU2 * sinL / sinS, cos2Alpha = 1 - sinAlpha * sinAlpha;
                double cos2Sm = cos2Alpha == 0 ? 0 : cosS - 2 * sinU1 * sinU2 / cos2Alpha;
                double C = f / 16 * cos2Alpha * (4 + f * (4 - 3 * cos2Alpha));
                double prev = lambda;
                lambda = L + (1 - C) * f * sinAlpha * (sigma + C * sinS * (cos2Sm + C * cosS * (-1 + 2 * cos2Sm * cos2Sm)));
                if (Math.Abs(lambda - prev) < 1e-12)
                {
                    double uSq = cos2Alpha * (a * a - b * b) / (b * b);
                    double A = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
                    double B = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));
                    double dSigma = B * sinS * (cos2Sm + B / 4 * (cosS * (-1 + 2 * cos2Sm * cos2Sm)
                        - B / 6 * cos2Sm * (-3 + 4 * sinS * sinS) * (-3 + 4 * cos2Sm * cos2Sm)));
                    return b * A * (sigma - dSigma);
                }
            }
            double dLat = (lat2 - lat1) * rad, h = Math.Pow(Math.Sin(dLat / 2), 2)
                + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Pow(Math.Sin(L / 2), 2);
            return 2 * 6371008.8 * Math.Asin(Math.Sqrt(h));
        }
    }
}
