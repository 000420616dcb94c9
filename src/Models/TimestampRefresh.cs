/*
 * Holds one last-updated timestamp, kept as a string rather than a DateTime.
 */
namespace DalvaNex.Client.Models
{
    public class TimestampRefresh
    {
        public string LastUpdated { get; set; }
    }
}
