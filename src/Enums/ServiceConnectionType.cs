/*
 * Rates service connection level; None is three, so zero matches no member.
 */
namespace DalvaNex.Client.Enums
{
    public enum ServiceConnectionType
    {
        Full = 1,
        Partial = 2,
        None = 3
    }
}
