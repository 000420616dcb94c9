namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// Platform service that names the signed-in computer user (UWP only; absent elsewhere).
    /// </summary>
    public interface IUserDetailsService
    {
        string GetUserName();
    }
}
