/*
 * Numbers five map symbol kinds from one, with no zero member.
 */
namespace DalvaNex.Client.Enums
{
    public enum MapSymbolType
    {
        Point = 1,
        Line = 2,
        Polygon = 3,
        Text = 4,
        ImagePoint = 5,
    }
}
