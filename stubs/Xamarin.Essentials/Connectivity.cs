// Stand-in for Xamarin.Essentials and Xamarin.Essentials.Interfaces (not served): the network state
// seen through IConnectivity / ConnectivityImplementation.
// Host feed: ConnectivityImplementation.Set(access, profiles...) switches the state of every
// instance and raises ConnectivityChanged. Default: NetworkAccess.Internet over WiFi.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials.Interfaces;

namespace Xamarin.Essentials
{
    /// <summary>How far the network reaches.</summary>
    public enum NetworkAccess
    {
        Unknown,
        None,
        Local,
        ConstrainedInternet,
        Internet
    }

    /// <summary>Kind of a network connection.</summary>
    public enum ConnectionProfile
    {
        Unknown,
        Bluetooth,
        Cellular,
        Ethernet,
        WiFi
    }

    /// <summary>The network state after a change.</summary>
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> connectionProfiles)
        {
            NetworkAccess = access;
            ConnectionProfiles = connectionProfiles;
        }

        /// <summary>Network reach now.</summary>
        public NetworkAccess NetworkAccess { get; }

        /// <summary>Active connections now.</summary>
        public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
    }
}

namespace Xamarin.Essentials.Interfaces
{
    /// <summary>Network state of the device.</summary>
    public interface IConnectivity
    {
        /// <summary>Network reach.</summary>
        NetworkAccess NetworkAccess { get; }

        /// <summary>Active connections.</summary>
        IEnumerable<ConnectionProfile> ConnectionProfiles { get; }

        /// <summary>Raised when reach or connections change.</summary>
        event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    }
}

namespace Xamarin.Essentials.Implementation
{
    /// <summary>Network state that the host switches; every instance shares it.</summary>
    public class ConnectivityImplementation : IConnectivity
    {
        private static readonly object _lock = new object();
        private static NetworkAccess _access = NetworkAccess.Internet;
        private static ConnectionProfile[] _profiles = { ConnectionProfile.WiFi };
        private static event EventHandler<ConnectivityChangedEventArgs> _changed;

        public NetworkAccess NetworkAccess => _access;

        public IEnumerable<ConnectionProfile> ConnectionProfiles => _profiles;

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
        {
            add
            {
                lock (_lock)
                {
                    _changed += value;
                }
            }
            remove
            {
                lock (_lock)
                {
                    _changed -= value;
                }
            }
        }

        /// <summary>Host: sets the network state and raises ConnectivityChanged when it differs.</summary>
        public static void Set(NetworkAccess access, params ConnectionProfile[] profiles)
        {
            EventHandler<ConnectivityChangedEventArgs> handler;
            lock (_lock)
            {
                profiles = (ConnectionProfile[])profiles.Clone();
                if (access == _access && profiles.SequenceEqual(_profiles))
                {
                    return;
                }
                _access = access;
                _profiles = profiles;
                handler = _changed;
            }
            handler?.Invoke(null, new ConnectivityChangedEventArgs(access, profiles));
        }
    }
}
