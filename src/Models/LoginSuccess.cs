/*
 * Login result read from JSON, with snake_case names mapped by JsonProperty; setting expires_in
 * also derives a local expiry time.
 */
using System;
using Newtonsoft.Json;

namespace DalvaNex.Client.Models
{
    public class LoginSuccess
    {
        int _expiresIn;

        [JsonProperty(PropertyName = "email")]
        public string Username { get; set; }

        [JsonProperty(PropertyName = "full_name")]
        public string FullName { get; set; }

        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken { get; set; }

        [JsonProperty(PropertyName = "expires_in")]
        public int ExpiresIn
        {
            get => _expiresIn;
            // Each assignment stamps ExpiresAt as local now plus the given seconds; for example,
            // 3600 set at 10:00 gives 11:00. Because ExpiresAt has its own setter, whichever of
            // the two is assigned last wins.
            set
            {
                _expiresIn = value;
                ExpiresAt = DateTime.Now.AddSeconds(_expiresIn);
            }
        }

        [JsonProperty(PropertyName = "refresh_token")]
        public Guid RefreshToken { get; set; }

        /// <summary>
        /// Password and ExpiresAt carry no JsonProperty name, so Json.NET uses their property
        /// names.
        /// </summary>
        public string Password { get; set; }

        public DateTime ExpiresAt { get; set; }
    }
}
