/*
 * Pings a caller-given client URL, with the caller choosing the timeout.
 */
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiPingService
    {
        Task<bool> Ping(string clientUrl, int pingTimeout);
    }
}
