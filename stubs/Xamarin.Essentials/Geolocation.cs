// Stand-in for Xamarin.Essentials (the served package is a reference assembly whose device members
// throw off the phone): Location and Geolocation.
// Host feed: Geolocation.Feed(latitude, longitude) (or set Geolocation.LastLocation) with the
// position the user types; both Geolocation calls return it, null while none was fed.
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>A WGS84 position.</summary>
    public class Location
    {
        public Location()
        {
        }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        /// <summary>Degrees north.</summary>
        public double Latitude { get; set; }

        /// <summary>Degrees east.</summary>
        public double Longitude { get; set; }
    }

    /// <summary>How exact a position must be.</summary>
    public enum GeolocationAccuracy
    {
        Default,
        Lowest,
        Low,
        Medium,
        High,
        Best
    }

    /// <summary>A request for the current position.</summary>
    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy)
        {
            DesiredAccuracy = accuracy;
        }

        /// <summary>Wanted accuracy.</summary>
        public GeolocationAccuracy DesiredAccuracy { get; set; }
    }

    /// <summary>The device position, as the host fed it.</summary>
    public static class Geolocation
    {
        /// <summary>Last position fed by the host, null when none.</summary>
        public static Location LastLocation { get; set; }

        /// <summary>Makes the given position the device's current one.</summary>
        public static Location Feed(double latitude, double longitude)
        {
            LastLocation = new Location(latitude, longitude);
            return LastLocation;
        }

        /// <summary>The last known position, null when none.</summary>
        public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult(LastLocation);

        /// <summary>The current position, null when none.</summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request) => Task.FromResult(LastLocation);
    }
}
