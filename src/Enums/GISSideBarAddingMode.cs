/*
 * Lists the sidebar adding modes; None is zero and so the default.
 */
namespace DalvaNex.Client.Enums
{
    public enum GISSideBarAddingMode
    {
        None = 0,
        GPSPoint = 1,
        Point = 2,
        Line = 3,
        Polygon = 4
    }
}
