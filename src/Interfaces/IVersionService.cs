using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// Checks the API versions the server offers against the ranges the app supports.
    /// </summary>
    public interface IVersionService
    {
        VersionCheckResultType IsVersionAvailable(ApiType apiType, int minVersion, int maxVersion);
        string VersionBaseUrl(ApiType apiType, int minVersion, int maxVersion, string baseUrl);
    }
}
