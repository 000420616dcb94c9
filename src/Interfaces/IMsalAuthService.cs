/*
 * Declares rebuilding the MSAL client application, logging in with a LoginResultType outcome, and
 * getting an access token.
 */
using DalvaNex.Client.Enums;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IMsalAuthService
    {
        void RebuildClientApplication();
        Task<LoginResultType> Login();
        Task<string> GetMsalAccessToken();
    }
}
