// Stand-in for the Esri ArcGIS Runtime map engine (not served here): geometry types with value
// equality, backed by NetTopologySuite for the maths (see GeometryEngine.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Nts = NetTopologySuite.Geometries;

namespace Esri.ArcGISRuntime.Geometry
{
    /// <summary>Kind of a geometry.</summary>
    public enum GeometryType
    {
        Unknown = -1,
        Point,
        Envelope,
        Polyline,
        Polygon,
        Multipoint
    }

    /// <summary>A coordinate system, equal by WKID.</summary>
    public sealed class SpatialReference : IEquatable<SpatialReference>
    {
        /// <summary>Creates a reference from its well-known id.</summary>
        public SpatialReference(int wkid)
        {
            Wkid = wkid;
        }

        /// <summary>Well-known id (4326, 3857).</summary>
        public int Wkid { get; }

        /// <summary>Same WKID.</summary>
        public bool IsEqual(SpatialReference other) => Equals(other);

        /// <inheritdoc/>
        public bool Equals(SpatialReference other) => other is not null && other.Wkid == Wkid;

        /// <inheritdoc/>
        public override bool Equals(object obj) => Equals(obj as SpatialReference);

        /// <inheritdoc/>
        public override int GetHashCode() => Wkid;

        /// <summary>Equal by WKID (null equals null).</summary>
        public static bool operator ==(SpatialReference a, SpatialReference b) => a is null ? b is null : a.Equals(b);

        /// <summary>Not equal by WKID.</summary>
        public static bool operator !=(SpatialReference a, SpatialReference b) => !(a == b);
    }

    /// <summary>The references the app uses.</summary>
    public static class SpatialReferences
    {
        /// <summary>WGS84 longitude/latitude (4326).</summary>
        public static SpatialReference Wgs84 { get; } = new SpatialReference(4326);
        /// <summary>Spherical Web Mercator (3857).</summary>
        public static SpatialReference WebMercator { get; } = new SpatialReference(3857);
    }

    /// <summary>Base of all geometries: immutable, equal by value.</summary>
    public abstract class Geometry
    {
        private Nts.Geometry _nts;

        /// <summary>Sets the reference.</summary>
        protected Geometry(SpatialReference spatialReference)
        {
            SpatialReference = spatialReference;
        }

        /// <summary>Coordinate system (may be null).</summary>
        public SpatialReference SpatialReference { get; }

        /// <summary>Kind of geometry.</summary>
        public abstract GeometryType GeometryType { get; }

        /// <summary>True when it has no coordinates.</summary>
        public abstract bool IsEmpty { get; }

        /// <summary>Bounding envelope.</summary>
        public virtual Envelope Extent
        {
            get
            {
                var p = AllPoints().ToList();
                if (p.Count == 0)
                {
                    return new Envelope(double.NaN, double.NaN, double.NaN, double.NaN, SpatialReference);
                }
                return new Envelope(p.Min(x => x.X), p.Min(x => x.Y), p.Max(x => x.X), p.Max(x => x.Y), SpatialReference);
            }
        }

        /// <summary>The NetTopologySuite twin, built once.</summary>
        internal Nts.Geometry NtsGeom => _nts ??= ToNts();

        internal abstract IEnumerable<MapPoint> AllPoints();

        internal abstract Nts.Geometry ToNts();

        internal abstract Geometry Transform(Func<double, double, (double X, double Y)> f, SpatialReference sr);

        internal abstract bool SameShape(Geometry other);

        /// <inheritdoc/>
        public override bool Equals(object obj) =>
            obj is Geometry g && g.GetType() == GetType() && g.SpatialReference == SpatialReference && SameShape(g);

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            var e = Extent;
            return HashCode.Combine(GeometryType, e.XMin, e.YMin, e.XMax, e.YMax);
        }
    }

    /// <summary>A point.</summary>
    public sealed class MapPoint : Geometry
    {
        /// <summary>Point without a reference.</summary>
        public MapPoint(double x, double y) : this(x, y, null)
        {
        }

        /// <summary>Point in a reference.</summary>
        public MapPoint(double x, double y, SpatialReference spatialReference) : base(spatialReference)
        {
            X = x;
            Y = y;
        }

        /// <summary>X (longitude in WGS84).</summary>
        public double X { get; }
        /// <summary>Y (latitude in WGS84).</summary>
        public double Y { get; }

        /// <inheritdoc/>
        public override GeometryType GeometryType => GeometryType.Point;
        /// <inheritdoc/>
        public override bool IsEmpty => double.IsNaN(X) || double.IsNaN(Y);
        /// <inheritdoc/>
        public override Envelope Extent => new Envelope(X, Y, X, Y, SpatialReference);

        internal override IEnumerable<MapPoint> AllPoints() => IsEmpty ? Enumerable.Empty<MapPoint>() : new[] { this };
        internal override Nts.Geometry ToNts() => IsEmpty ? Nts.Point.Empty : new Nts.Point(X, Y);
        internal override bool SameShape(Geometry other) => other is MapPoint p && X.Equals(p.X) && Y.Equals(p.Y);
        internal override Geometry Transform(Func<double, double, (double X, double Y)> f, SpatialReference sr)
        {
            var (x, y) = f(X, Y);
            return new MapPoint(x, y, sr);
        }

        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(X, Y);
    }

    /// <summary>A set of points.</summary>
    public sealed class Multipoint : Geometry
    {
        /// <summary>Creates the set; points take the given reference.</summary>
        public Multipoint(IEnumerable<MapPoint> points, SpatialReference spatialReference = null)
            : base(spatialReference ?? points.FirstOrDefault()?.SpatialReference)
        {
            Points = points.Select(p => new MapPoint(p.X, p.Y, SpatialReference)).ToList();
        }

        /// <summary>The points.</summary>
        public IReadOnlyList<MapPoint> Points { get; }

        /// <inheritdoc/>
        public override GeometryType GeometryType => GeometryType.Multipoint;
        /// <inheritdoc/>
        public override bool IsEmpty => Points.Count == 0;

        internal override IEnumerable<MapPoint> AllPoints() => Points;
        internal override Nts.Geometry ToNts() => new Nts.MultiPoint(Points.Select(p => new Nts.Point(p.X, p.Y)).ToArray());
        internal override bool SameShape(Geometry other) => other is Multipoint m && Points.SequenceEqual(m.Points);
        internal override Geometry Transform(Func<double, double, (double X, double Y)> f, SpatialReference sr) =>
            new Multipoint(Points.Select(p => (MapPoint)p.Transform(f, sr)), sr);
    }

    /// <summary>One part (path or ring) of a polyline or polygon.</summary>
    public sealed class ReadOnlyPart
    {
        internal ReadOnlyPart(IReadOnlyList<MapPoint> points)
        {
            Points = points;
        }

        /// <summary>The vertices.</summary>
        public IReadOnlyList<MapPoint> Points { get; }
    }

    /// <summary>Base of polylines and polygons.</summary>
    public abstract class Multipart : Geometry
    {
        /// <summary>Copies the parts; points take the geometry's reference.</summary>
        protected Multipart(IEnumerable<IEnumerable<MapPoint>> parts, SpatialReference spatialReference)
            : base(spatialReference ?? parts.SelectMany(p => p).FirstOrDefault()?.SpatialReference)
        {
            Parts = parts.Select(p => new ReadOnlyPart(p.Select(x => new MapPoint(x.X, x.Y, SpatialReference)).ToList())).ToList();
        }

        /// <summary>The parts.</summary>
        public IReadOnlyList<ReadOnlyPart> Parts { get; }

        /// <inheritdoc/>
        public override bool IsEmpty => Parts.All(p => p.Points.Count == 0);

        internal override IEnumerable<MapPoint> AllPoints() => Parts.SelectMany(p => p.Points);

        internal override bool SameShape(Geometry other) =>
            other is Multipart m && m.Parts.Count == Parts.Count && Parts.Zip(m.Parts, (a, b) => a.Points.SequenceEqual(b.Points)).All(x => x);

        internal IEnumerable<IEnumerable<MapPoint>> MapParts(Func<double, double, (double X, double Y)> f, SpatialReference sr) =>
            Parts.Select(p => p.Points.Select(x => (MapPoint)x.Transform(f, sr)).ToList());

        internal static Nts.Coordinate[] Coords(ReadOnlyPart part) => part.Points.Select(p => new Nts.Coordinate(p.X, p.Y)).ToArray();
    }

    /// <summary>A line of one or more paths.</summary>
    public sealed class Polyline : Multipart
    {
        /// <summary>A single path; the reference comes from the points.</summary>
        public Polyline(IEnumerable<MapPoint> points) : this(new[] { points }, null)
        {
        }

        /// <summary>Several paths in a reference.</summary>
        public Polyline(IEnumerable<IEnumerable<MapPoint>> parts, SpatialReference spatialReference = null) : base(parts, spatialReference)
        {
        }

        /// <inheritdoc/>
        public override GeometryType GeometryType => GeometryType.Polyline;

        internal override Nts.Geometry ToNts()
        {
            var lines = Parts.Where(p => p.Points.Count > 0).Select(p =>
            {
                var c = Coords(p);
                return new Nts.LineString(c.Length == 1 ? new[] { c[0], c[0].Copy() } : c);
            }).ToArray();
            return lines.Length == 1 ? lines[0] : new Nts.MultiLineString(lines);
        }

        internal override Geometry Transform(Func<double, double, (double X, double Y)> f, SpatialReference sr) => new Polyline(MapParts(f, sr), sr);
    }

    /// <summary>An area of rings; a ring inside an earlier ring is a hole.</summary>
    public sealed class Polygon : Multipart
    {
        /// <summary>Rings in a reference.</summary>
        public Polygon(IEnumerable<IEnumerable<MapPoint>> parts, SpatialReference spatialReference = null) : base(parts, spatialReference)
        {
        }

        /// <inheritdoc/>
        public override GeometryType GeometryType => GeometryType.Polygon;

        internal override Nts.Geometry ToNts()
        {
            var shells = new List<(Nts.LinearRing Shell, List<Nts.LinearRing> Holes)>();
            foreach (var part in Parts)
            {
                var c = Coords(part).ToList();
                if (c.Count > 0 && !c[0].Equals2D(c[c.Count - 1]))
                {
                    c.Add(c[0].Copy());
                }
                if (c.Count < 4)
                {
                    continue;
                }
                var ring = new Nts.LinearRing(c.ToArray());
                // A ring becomes a hole here only by lying inside an earlier shell, and ring
                // direction is never read, whereas ArcGIS Runtime takes clockwise rings as outer
                // and counterclockwise rings as holes.
                var owner = shells.FirstOrDefault(s => new Nts.Polygon(s.Shell).Contains(ring));
                if (owner.Shell != null)
                {
                    owner.Holes.Add(ring);
                }
                else
                {
                    shells.Add((ring, new List<Nts.LinearRing>()));
                }
            }
            var polys = shells.Select(s => new Nts.Polygon(s.Shell, s.Holes.ToArray())).ToArray();
            return polys.Length == 1 ? polys[0] : new Nts.MultiPolygon(polys);
        }

        internal override Geometry Transform(Func<double, double, (double X, double Y)> f, SpatialReference sr) => new Polygon(MapParts(f, sr), sr);
    }

    /// <summary>An axis-aligned rectangle.</summary>
    public sealed class Envelope : Geometry
    {
        /// <summary>Rectangle of a width and height around a centre.</summary>
        public Envelope(MapPoint center, double width, double height)
            : this(center.X - width / 2, center.Y - height / 2, center.X + width / 2, center.Y + height / 2, center.SpatialReference)
        {
        }

        /// <summary>Rectangle from its corners (sorted).</summary>
        public Envelope(double x1, double y1, double x2, double y2, SpatialReference spatialReference) : base(spatialReference)
        {
            XMin = Math.Min(x1, x2);
            XMax = Math.Max(x1, x2);
            YMin = Math.Min(y1, y2);
            YMax = Math.Max(y1, y2);
            if (double.IsNaN(x1) || double.IsNaN(y1) || double.IsNaN(x2) || double.IsNaN(y2))
            {
                XMin = XMax = YMin = YMax = double.NaN;
            }
        }

        /// <summary>Left.</summary>
        public double XMin { get; }
        /// <summary>Right.</summary>
        public double XMax { get; }
        /// <summary>Bottom.</summary>
        public double YMin { get; }
        /// <summary>Top.</summary>
        public double YMax { get; }
        /// <summary>XMax - XMin.</summary>
        public double Width => XMax - XMin;
        /// <summary>YMax - YMin.</summary>
        public double Height => YMax - YMin;

        /// <summary>The centre point.</summary>
        public MapPoint GetCenter() => new MapPoint((XMin + XMax) / 2, (YMin + YMax) / 2, SpatialReference);

        /// <inheritdoc/>
        public override GeometryType GeometryType => GeometryType.Envelope;
        /// <inheritdoc/>
        public override bool IsEmpty => double.IsNaN(XMin);
        /// <inheritdoc/>
        public override Envelope Extent => this;

        internal override IEnumerable<MapPoint> AllPoints() => IsEmpty
            ? Enumerable.Empty<MapPoint>()
            : new[] { new MapPoint(XMin, YMin, SpatialReference), new MapPoint(XMax, YMax, SpatialReference) };
        internal override Nts.Geometry ToNts() => IsEmpty
            ? Nts.Polygon.Empty
            : Nts.GeometryFactory.Default.ToGeometry(new Nts.Envelope(XMin, XMax, YMin, YMax));
        internal override bool SameShape(Geometry other) =>
            other is Envelope e && XMin.Equals(e.XMin) && YMin.Equals(e.YMin) && XMax.Equals(e.XMax) && YMax.Equals(e.YMax);
        internal override Geometry Transform(Func<double, double, (double X, double Y)> f, SpatialReference sr)
        {
            var (x1, y1) = f(XMin, YMin);
            var (x2, y2) = f(XMax, YMax);
            return new Envelope(x1, y1, x2, y2, sr);
        }
    }
}
