/*
 * Lists GIS export kinds from one; no member sits at zero.
 */
namespace DalvaNex.Client.Enums
{
    public enum GisExportType
    {
        Full = 1,
        Delta = 2,
        osm = 3,
        aerial = 4
    }
}
