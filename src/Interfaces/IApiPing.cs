/*
 * Declares a GET call whose response body is deserialized as a boolean.
 */
using Refit;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiPing
    {
        [Get("/api/ping")]
        Task<bool> Ping();
    }
}
