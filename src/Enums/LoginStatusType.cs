/*
 * Two login states; the default zero value means logged out.
 */
namespace DalvaNex.Client.Enums
{
    public enum LoginStatusType
    {
        LoggedOut = 0,
        LoggedIn = 1
    }
}
