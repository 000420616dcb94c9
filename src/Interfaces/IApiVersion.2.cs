/*
 * Refit GET on /info returning a VersionResponse, sent with a Bearer Authorization header.
 */
using System.Threading.Tasks;
using DalvaNex.Client.Models;
using Refit;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiVersion
    {
        [Get("/info")]
        [Headers("Authorization: Bearer")]
        Task<VersionResponse> GetInfo();
    }
}
