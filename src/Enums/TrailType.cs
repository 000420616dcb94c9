namespace DalvaNex.Client.Enums
{
    public enum TrailType
    {
        /// <summary>
        /// OVERVIEW and POLYGON share 0, so ToString on 0 may yield either name.
        /// </summary>
        OVERVIEW = 0,
        POINT = 1,
        LINE = 2,
        // The overview trail is drawn as a polygon: MapBase names it POLYGON, rules may use either name.
        POLYGON = OVERVIEW,
    }
}
