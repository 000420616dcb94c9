// Stand-in for Xamarin.Essentials (the served package is a reference assembly whose device members
// throw off the phone): Location with its distance maths, and Geolocation.
// Host feed: Geolocation.Feed(latitude, longitude) (or set Geolocation.LastLocation) with the
// position the user types; both Geolocation calls return it, null while none was fed.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>Unit of a distance.</summary>
    public enum DistanceUnits
    {
        Kilometers,
        Miles
    }

    /// <summary>A WGS84 position.</summary>
    public class Location
    {
        private const double EarthRadiusKm = 6371.0;
        private const double KmPerMile = 1.609344;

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

        /// <summary>Great-circle (haversine) distance between two positions.</summary>
        public static double CalculateDistance(Location locationStart, Location locationEnd, DistanceUnits units) =>
            CalculateDistance(locationStart.Latitude, locationStart.Longitude, locationEnd.Latitude, locationEnd.Longitude, units);

        /// <summary>Great-circle (haversine) distance between two latitude/longitude pairs.</summary>
        public static double CalculateDistance(double latitudeStart, double longitudeStart, double latitudeEnd, double longitudeEnd, DistanceUnits units)
        {
            double dLat = ToRadians(latitudeEnd - latitudeStart);
            double dLon = ToRadians(longitudeEnd - longitudeStart);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(ToRadians(latitudeStart)) * Math.Cos(ToRadians(latitudeEnd)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            double km = EarthRadiusKm * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return units == DistanceUnits.Miles ? km / KmPerMile : km;
        }

        private static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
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
