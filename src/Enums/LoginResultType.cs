/*
 * Lists login outcomes; Offline is zero, so an unset result reads as Offline.
 */
namespace DalvaNex.Client.Enums
{
    public enum LoginResultType
    {
        Offline = 0,
        Failure = 1,
        NoCrew = 2,
        Success = 3,
        SSONotConfigured = 4,
        SSOFailure = 5
    }
}
