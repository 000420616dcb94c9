/*
 * Names four asset tabs numbered one to four; zero has no member.
 */
namespace DalvaNex.Client.Enums
{
    public enum AssetTabType
    {
        Home = 1,
        Attributes = 2,
        Ratings = 3,
        ExtraFields = 4,
    }
}
