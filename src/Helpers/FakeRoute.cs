/*
 * Hands out the vertices of a single-part polyline one per call, refilling from the polyline when
 * exhausted so the sequence repeats.
 */
using Esri.ArcGISRuntime.Geometry;
using System.Collections.Generic;

namespace DalvaNex.Client.Helpers
{
    public class FakeRoute
    {
        private readonly Polyline _fakePolyline;
        private Stack<MapPoint> _fakeRoute = new Stack<MapPoint>();
        public FakeRoute(Polyline polyline)
        {
            _fakePolyline = polyline;        
        }

        /// <summary>
        /// Because this is a stack, GetPoint pops the last vertex first and walks the route from
        /// end to start. A null or multi-part polyline leaves the stack empty.
        /// </summary>
        public void Rebuild()
        {
            _fakeRoute.Clear();
            if (_fakePolyline != null)
            {
                if (_fakePolyline.Parts.Count == 1)
                {
                    foreach (var point in _fakePolyline.Parts[0].Points)
                    {
                        _fakeRoute.Push(point);
                    }
                }
            }
        }

        public MapPoint GetPoint()
        {
            if (_fakeRoute.Count == 0)
            {
                Rebuild();
            }

            if (_fakeRoute.Count == 0)
            {
                return null;
            }

            return _fakeRoute.Pop();
        }
    }
}
