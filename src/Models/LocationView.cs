/*
 * A latitude and longitude pair, each nullable.
 */
namespace DalvaNex.Client.Models
{
    public class LocationView
    {
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
    }
}
