/*
 * Fetches version details for the auth and client APIs; neither call returns a value.
 */
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiVersionService
    {
        Task GetApiAuthVersions();
        Task GetApiClientVersions();
    }
}
