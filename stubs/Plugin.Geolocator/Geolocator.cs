// Stand-in for Plugin.Geolocator (Xam.Plugin.Geolocator, device GPS; not served): positions come from
// the host's user.
// Host feed: CrossGeolocator.Current.Feed(latitude, longitude) sets the last position and raises
// PositionChanged while listening; GetPositionAsync returns the last fed position (null when none).
// IsGeolocationAvailable/IsGeolocationEnabled are settable (default true).
using System;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    /// <summary>What the device is used for while listening (iOS hint).</summary>
    public enum ActivityType
    {
        Other,
        AutomotiveNavigation,
        Fitness,
        OtherNavigation
    }

    /// <summary>Platform listening options; not acted on here.</summary>
    public class ListenerSettings
    {
        public ActivityType ActivityType { get; set; } = ActivityType.Other;

        public bool AllowBackgroundUpdates { get; set; }

        public bool DeferLocationUpdates { get; set; }

        public double? DeferralDistanceMeters { get; set; }

        public TimeSpan? DeferralTime { get; set; }

        public bool ListenForSignificantChanges { get; set; }

        public bool PauseLocationUpdatesAutomatically { get; set; }
    }

    /// <summary>A WGS84 position.</summary>
    public class Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        /// <summary>Degrees north.</summary>
        public double Latitude { get; set; }

        /// <summary>Degrees east.</summary>
        public double Longitude { get; set; }
    }

    /// <summary>A new position while listening.</summary>
    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position)
        {
            Position = position ?? throw new ArgumentNullException(nameof(position));
        }

        /// <summary>The new position.</summary>
        public Position Position { get; }
    }
}

namespace Plugin.Geolocator
{
    /// <summary>Entry point of the plugin.</summary>
    public static class CrossGeolocator
    {
        /// <summary>The device's geolocator.</summary>
        public static GeolocatorImplementation Current { get; set; } = new GeolocatorImplementation();
    }

    /// <summary>Geolocator whose positions the host feeds.</summary>
    public class GeolocatorImplementation
    {
        private readonly object _lock = new object();
        private Position _last;

        /// <summary>Raised for each fed position while listening.</summary>
        public event EventHandler<PositionEventArgs> PositionChanged;

        /// <summary>Whether the device has location hardware.</summary>
        public bool IsGeolocationAvailable { get; set; } = true;

        /// <summary>Whether location is turned on.</summary>
        public bool IsGeolocationEnabled { get; set; } = true;

        /// <summary>Whether positions are being reported.</summary>
        public bool IsListening { get; private set; }

        /// <summary>Starts reporting positions; false when already listening.</summary>
        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false, ListenerSettings listenerSettings = null)
        {
            if (!IsGeolocationAvailable || !IsGeolocationEnabled)
            {
                throw new InvalidOperationException("Geolocation is not available or not enabled.");
            }
            lock (_lock)
            {
                if (IsListening)
                {
                    return Task.FromResult(false);
                }
                IsListening = true;
            }
            return Task.FromResult(true);
        }

        /// <summary>Stops reporting positions; false when not listening.</summary>
        public Task<bool> StopListeningAsync()
        {
            lock (_lock)
            {
                bool was = IsListening;
                IsListening = false;
                return Task.FromResult(was);
            }
        }

        /// <summary>The last fed position, null when none.</summary>
        public Task<Position> GetPositionAsync() => Task.FromResult(_last);

        /// <summary>Host: the device is now at the given position.</summary>
        public Position Feed(double latitude, double longitude)
        {
            var position = new Position(latitude, longitude);
            bool listening;
            lock (_lock)
            {
                _last = position;
                listening = IsListening;
            }
            if (listening)
            {
                PositionChanged?.Invoke(this, new PositionEventArgs(position));
            }
            return position;
        }
    }
}
