/*
 * Declares a GET that puts email, serviceName and version into the query template, URL-escaping
 * each, and deserializes the reply into ServiceLocation.
 */
using DalvaNex.Client.Models;
using Refit;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiProvision
    {
        [Get("/api/provision/servicelocation?email={email}&serviceName={serviceName}&version={version}")]
        Task<ServiceLocation> ServiceLocation(string email, string serviceName, string version);
    }
}
