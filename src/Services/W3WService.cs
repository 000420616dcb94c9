/*
 * Converts a coordinate pair to a what3words address by calling the convert-to-3wa endpoint and
 * deserialising the JSON reply into What3Words. The service base URL comes from the W3WServiceUrl
 * preference, falling back to the public what3words API. Any failure returns an empty What3Words
 * instead of throwing.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using DalvaNex.Client.Models;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Services
{
    public class W3WService : IW3WService
    {
        public async Task<What3Words> RefreshWhat3WordsDataAsync(double longitude, double latitude)
        {
            var locData = new What3Words();

            try
            {
                var _client = new HttpClient();
                // Buffered responses are capped at 256000 bytes. Larger replies throw, and the
                // catch turns that into the empty result.
                _client.MaxResponseContentBufferSize = 256000;

                // Latitude fills {0} and longitude {1}, the reverse of the parameter order.
                // InvariantCulture keeps decimal points, so 51.5 never becomes "51,5", and %2C is
                // the encoded comma between the two values.
                var uri = new Uri(String.Format(CultureInfo.InvariantCulture, "{2}/v3/convert-to-3wa?coordinates={0}%2C{1}&key=YOUR_W3W_API_KEY", latitude, longitude, Xamarin.Essentials.Preferences.Get("W3WServiceUrl", "https://api.what3words.com")));
                var response = await _client.GetAsync(uri);
                // A non-success status skips deserialising, so the caller gets the empty object
                // created above.
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsStringAsync();
                    locData = JsonConvert.DeserializeObject<What3Words>(data);
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return locData;
        }
    }
}
