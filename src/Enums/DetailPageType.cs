/*
 * Names detail pages, with None at zero as the default.
 */
namespace DalvaNex.Client.Enums
{
    public enum DetailPageType
    {
        None = 0,
        Login = 1,
        About = 2,
        Settings = 3,
        JobList = 4,
        Logout = 5
    }
}
