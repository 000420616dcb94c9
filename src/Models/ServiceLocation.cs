/*
 * Holds the URL of one service location as a single string.
 */
namespace DalvaNex.Client.Models
{
    public class ServiceLocation
    {
        public string Url { get; set; }
    }
}
