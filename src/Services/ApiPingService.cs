/*
 * Checks whether the API at clientUrl is reachable by building a new HttpClient with a timeout of
 * pingTimeout milliseconds and calling the Refit ping endpoint. Any exception, including a timeout
 * or an invalid URL, returns false.
 */
using DalvaNex.Client.Interfaces;
using Refit;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace DalvaNex.Client.Services
{
    public class ApiPingService : IApiPingService
    {
        public ApiPingService()
        {

        }

        public async Task<bool> Ping(string clientUrl, int pingTimeout)
        {
            try
            {
                var client = new HttpClient { BaseAddress = new Uri(clientUrl), Timeout = TimeSpan.FromMilliseconds(pingTimeout) };
                var apiPing = RestService.For<IApiPing>(client, new RefitSettings(new NewtonsoftJsonContentSerializer()));

                return await apiPing.Ping();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
