/*
 * Lists login providers, with Unknown at zero as the default value.
 */
namespace DalvaNex.Client.Enums
{
    public enum AuthProvider
    {
        Unknown = 0,
        Integrated = 1,
        External_Masl = 2
    }
}
