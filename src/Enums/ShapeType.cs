/*
 * Numbers point, polyline and polygon shapes from one to three.
 */
namespace DalvaNex.Client.Enums
{
    public enum ShapeType
    {
        Point = 1,
        Polyline = 2,
        Polygon = 3,
    }
}
