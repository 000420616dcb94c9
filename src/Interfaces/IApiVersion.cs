/*
 * Declares a GET call whose reply is deserialized into VersionResponse.
 */
using DalvaNex.Client.Models;
using Refit;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiVersion
    {
        [Get("/api/version")]
        Task<VersionResponse> GetInfo();
    }
}
