/*
 * Holds an authentication token and an optional tenant identifier for API calls.
 */
namespace DalvaNex.Client.Models
{
    public class ApiAuthRequest
    {
        public string Token { get; set; }
        public int? TenantId { get; set; }
        // Constructor
        public ApiAuthRequest()
        {
        }
    }
}
