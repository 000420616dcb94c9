/*
 * Lists the overlay layers a map can show: asset geometries, jobs, defects, depots, routes and
 * trails.
 */
namespace DalvaNex.Client.Helpers
{
    public enum MapOverlays
    {
        PointAssets,
        LineAssets,
        PolygonAssets,
        JobEdit,
        Jobs,
        Defects,
        Depots,
        Routes,
        LinkedAssets,
        SnailTrails,
        TrackingSnailTrails,
    }
}
