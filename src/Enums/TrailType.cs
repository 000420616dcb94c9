namespace DalvaNex.Client.Enums
{
    public enum TrailType
    {
        OVERVIEW = 0,
        POINT = 1,
        LINE = 2,
    }
}
