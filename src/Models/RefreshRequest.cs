/*
 * Request body for refreshing a login token; Newtonsoft.Json writes Username under the name
 * "email" and the nullable token under "refresh_token".
 */
using System;
using Newtonsoft.Json;

namespace DalvaNex.Client.Models
{
    public class RefreshRequest
    {
        [JsonProperty("email")]
        public string Username { get; set; }

        [JsonProperty("refresh_token")]
        public Guid? RefreshToken { get; set; }
    }
}
