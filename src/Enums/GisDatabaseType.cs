/*
 * Numbers map data sources from zero, so Gis is the default.
 */
namespace DalvaNex.Client.Enums
{
    public enum GisDatabaseType
    {
        Gis = 0,
        Aerial = 1,
        OpenStreetMap = 2,
        Image = 3
    }
}
