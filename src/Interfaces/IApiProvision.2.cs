/*
 * Refit GET that looks up a ServiceLocation; email, serviceName and version go as query
 * parameters, with no Authorization header.
 */
using System.Threading.Tasks;
using DalvaNex.Client.Models;
using Refit;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiProvision
    {
        [Get("/api/v1/servicelocation")]
        Task<ServiceLocation> ServiceLocation(string email, string serviceName, string version);
    }
}
