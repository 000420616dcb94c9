/*
 * Collects map points into a polyline trail and exposes it as geometry, WKT or WKB. Start and
 * Clear both empty the point list, and Start also sets the started flag, though Add accepts points
 * either way. Each Add rebuilds the polyline from every stored point. A one-point trail is widened
 * into a short line when it is read.
 */
using Esri.ArcGISRuntime.Geometry;
using System.Collections.Generic;
using DalvaNex.Client.Helpers;

namespace DalvaNex.Client.Models
{
    public class SnailTrailBuilder
    {
        private List<MapPoint> _points;
        private Polyline _snailTrail;
        private bool _started;

        public bool Started { get { return _started; } }

        /// <summary>
        /// Number of points collected so far.
        /// </summary>
        public int Count => _points.Count;

        public SnailTrailBuilder() 
        {
            _points = new List<MapPoint>();
        }

        public void Add(MapPoint point)
        {
            if (point != null)
            {
                _points.Add(point);
                // Rebuilt from the whole list each time, so the cached line always matches the
                // points and replaces any line made by MakeValid.
                _snailTrail = new Polyline(_points);
            }
        }

        public void Start()
        {
            Clear();
            _started = true;
        }

        public void Clear()
        {
            _snailTrail = null;
            _started = false;
            _points.Clear();
        }

        /// <summary>
        /// Returns null with no points; with one point the line runs between the corners of its
        /// buffer, and the stored point is kept.
        /// </summary>
        public Polyline SnailTrail 
        { 
            get {
                if(_points.Count == 0)
                {
                    return null;
                }
                else if (_points.Count == 1)
                {
                    // Runs on every read while one point is stored, so WKT and WKB, which each
                    // read this property twice, rebuild it twice.
                    MakeValid();
                }
                return _snailTrail;
            } 
        }

        public string WKT
        {
            get
            {
                if (this.SnailTrail != null)
                {
                    return GeometryHelper.ToWKT(this.SnailTrail);
                }
                return null;
            }
        }

        public byte[] WKB
        {
            get
            {
                if (this.SnailTrail != null)
                {
                    return GeometryHelper.ToWKB(this.SnailTrail);
                }
                return null;
            }
        }

        private void MakeValid()
        {
            if(_points.Count == 1)
            {
                // A buffer of distance 1 around point (10, 20) has an extent of about (9, 19) to
                // (11, 21); if the buffer is null, the single-point line from Add is kept.
                Envelope mapPointExtent = Esri.ArcGISRuntime.Geometry.GeometryEngine.Buffer(_points[0], 1)?.Extent;
                if(mapPointExtent != null)
                {
                    MapPoint bottomLeftCorner = new MapPoint(mapPointExtent.XMin, mapPointExtent.YMin, mapPointExtent.SpatialReference);
                    MapPoint upperRightCorner = new MapPoint(mapPointExtent.XMax, mapPointExtent.YMax, mapPointExtent.SpatialReference);
                    // A diagonal from the lower-left to the upper-right corner, giving a line of
                    // nonzero length.
                    _snailTrail = new Polyline(new List<MapPoint>() { bottomLeftCorner, upperRightCorner });
                }

            }
        }
    }
}
