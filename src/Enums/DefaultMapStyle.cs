/*
 * Numbers fourteen default map styles from one to fourteen, grouped by geometry.
 */
namespace DalvaNex.Client.Enums
{
    public enum DefaultMapStyle
    {
        DefaultPointStyle = 1,
        DefaultLineStyle = 2,
        DefaultPolygonStyle = 3,
        DefaultJob = 4,
        DefaultRoute = 5,
        /// <summary>
        /// Values six to eight, nine to eleven and twelve to fourteen each repeat the point,
        /// linestring, polygon order.
        /// </summary>
        DefaultLinkedPointAsset = 6,
        DefaultLinkedLinestringAsset = 7,
        DefaultLinkedPolygonAsset = 8,
        DefaultDefectnoInspectionPointAsset = 9,
        DefaultDefectnoInspectionLinestringAsset = 10,
        DefaultDefectnoInspectionPolygonAsset = 11,
        DefaultNewPointAsset = 12,
        DefaultNewLinestringAsset = 13,
        DefaultNewPolygonAsset = 14,
    }
}
