/*
 * Supplies device location in several shapes: raw Xamarin.Essentials locations, ArcGIS map points,
 * viewpoints, WKT text and logging views. One-off reads go through Geolocation, with a fake
 * position from system settings taking precedence, and every platform failure is turned into a
 * null result. Continuous tracking uses the CrossGeolocator listener: the constructor hooks its
 * PositionChanged event, StartAsync and StopAsync switch listening on and off, and each update is
 * projected to Web Mercator and raised as LocationChanged. Permission requests share one in-flight
 * task on platforms other than iOS.
 */
namespace DalvaNex.Client.Services
{
    using System;
    using System.Threading.Tasks;
    using Esri.ArcGISRuntime.Geometry;
    using Esri.ArcGISRuntime.Mapping;
    using DalvaNex.Client.Helpers;
    using DalvaNex.Client.Interfaces;
    using DalvaNex.Client.Messages;
    using DalvaNex.Client.Models;
    using Plugin.Geolocator;
    using Plugin.Geolocator.Abstractions;
    using Plugin.Permissions;
    using Plugin.Permissions.Abstractions;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using XamLocation = Xamarin.Essentials.Location;
    using PermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus;

    public class LocationService : ILocationService
    {
        #region Private Fields

        private readonly IStaticDataService _staticDataService;

        private readonly MessagingService _messagingService;

        private readonly TranslatorService _translatorService;

        /// <summary>
        /// Starts as an already completed task holding Unknown, so the first non-iOS call sees
        /// RanToCompletion and launches a real request; while that request runs, later callers
        /// await the same task instead of prompting again.
        /// </summary>
        private Task<PermissionStatus> _requestPermissionTask = Task.FromResult(PermissionStatus.Unknown);

        /// <summary>
        /// Guards the check-and-replace of _requestPermissionTask so two concurrent callers cannot
        /// both start a request.
        /// </summary>
        private object _requestPermissionTaskLock = new object();

        #endregion

        #region Constructors

        public LocationService(IStaticDataService staticDataService, MessagingService messagingService, TranslatorService translatorService)
        {
            _staticDataService = staticDataService;
            _messagingService = messagingService;
            _translatorService = translatorService;

            var config = new ListenerSettings
            {
                ActivityType = ActivityType.AutomotiveNavigation,
                AllowBackgroundUpdates = true,
                DeferLocationUpdates = true,
                DeferralDistanceMeters = 1,
                DeferralTime = TimeSpan.FromMilliseconds(500),
                ListenForSignificantChanges = true,
                PauseLocationUpdatesAutomatically = false
            };

            // The handler is attached once here; updates reach it only while the listener started
            // by StartAsync is running.
            CrossGeolocator.Current.PositionChanged += Current_PositionChanged;
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Raised with points already projected to Web Mercator; the sender is null when the update
        /// comes from TriggerPositionChange.
        /// </summary>
        public event EventHandler<MapPoint> LocationChanged;
        #endregion

        #region Public Methods

        /// <summary>
        /// Every exception yields default, which is null for the reference types used here. A
        /// PermissionException additionally publishes a ShowErrorMessage with these Title and
        /// Message strings and then reaches the final return default.
        /// </summary>
        private async Task<T> SafeLocationExecutorAsync<T>(Func<Task<T>> action)
        {
            try
            {
                return await action();
            }
            catch (FeatureNotSupportedException)
            {
                return default;
            }
            catch (FeatureNotEnabledException)
            {
                return default;
            }
            catch (PermissionException)
            {
                _messagingService.Publish(new ShowErrorMessage
                {
                    Title = "LocationPermissionErrorTitle",
                    Message = "LocationPermissionErrorMessage"
                });
            }
            catch (Exception)
            {
                return default;
            }
            return default;
        }

        public async Task<XamLocation> GetLastKnownLocationAsync()
        {
            return await SafeLocationExecutorAsync(() =>
                Geolocation.GetLastKnownLocationAsync());
        }

        /// <summary>
        /// Returns null unless UseFakeLocation is true and FakeLocation holds exactly two
        /// comma-separated parts; for "12.5,-3.25" the first part becomes Latitude and the second
        /// Longitude, while "12.5" or "1,2,3" yield null.
        /// </summary>
        private async Task<Xamarin.Essentials.Location> TryGetFakeLocation()
        {
            Xamarin.Essentials.Location location = null;

            if (await _staticDataService.GetSystemSettingBool("UseFakeLocation", false))
            {
                string setting = await _staticDataService.GetSystemSetting("FakeLocation", "");
                if (StringHelper.NotEmpty(setting))
                {
                    string[] latLong = setting.Split(',');
                    if (latLong.Length == 2)
                    {
                        location = new Xamarin.Essentials.Location()
                        {
                            Latitude = StringHelper.ToDouble(latLong[0]),
                            Longitude = StringHelper.ToDouble(latLong[1])
                        };
                    }
                }
            }

            return location;
        }
        /// <summary>
        /// A configured fake location wins; only when it is absent is a best-accuracy fix
        /// requested, and that request returns null on any failure.
        /// </summary>
        public async Task<XamLocation> GetCurrentLocationAsync()
        {
            XamLocation result = await TryGetFakeLocation();
            if (result == null)
            {
                result = await SafeLocationExecutorAsync(() =>
                    Geolocation.GetLocationAsync(
                        new GeolocationRequest(GeolocationAccuracy.Best)));
            }
            return result;
        }

        public async Task<MapPoint> GetCurrentLocationAsync(SpatialReference spatialReference)
        {
            XamLocation location = await GetCurrentLocationAsync();
            MapPoint mapPoint = null;
            if (location != null)
            {
                // MapPoint takes X before Y, so longitude goes first, in WGS84 because that is
                // what the device reports.
                mapPoint = new MapPoint(location.Longitude, location.Latitude, SpatialReferences.Wgs84);
                // Projects only when the requested reference differs; if the projection yields
                // null or a non-point geometry, the unprojected WGS84 point is returned.
                if (!spatialReference.Equals(mapPoint.SpatialReference))
                {
                    var convertedPoint = GeometryEngine.Project(mapPoint, spatialReference);
                    if (convertedPoint != null && convertedPoint is MapPoint)
                    {
                        mapPoint = convertedPoint as MapPoint;
                    }
                }
            }
            return mapPoint;
        }

        public async Task<Viewpoint> GetCurrentLocationViewpointAsync(double scale)
        {
            XamLocation location = await GetCurrentLocationAsync();
            Viewpoint viewPoint = null;
            if (location != null)
            {
                // Uses the raw latitude and longitude with no projection, unlike the MapPoint
                // overload.
                viewPoint = new Viewpoint(location.Latitude, location.Longitude, scale);
            }
            return viewPoint;
        }

        /// <summary>
        /// Starts only when geolocation is available, enabled and not already listening, so
        /// repeated calls do not restart the listener; updates are requested at most every 500 ms
        /// and after at least 1 unit of distance.
        /// </summary>
        public async Task StartAsync()
        {
            if (CrossGeolocator.Current.IsGeolocationAvailable && CrossGeolocator.Current.IsGeolocationEnabled && !CrossGeolocator.Current.IsListening)
            {
                await CrossGeolocator.Current.StartListeningAsync(TimeSpan.FromMilliseconds(500), 1, true);
            }
        }

        /// <summary>
        /// Reads one position and feeds it through the same handler as live updates, so subscribers
        /// receive a projected point without waiting for the listener.
        /// </summary>
        public async Task TriggerPositionChange()
        {
            var position = await CrossGeolocator.Current.GetPositionAsync();
            PositionEventArgs args = new PositionEventArgs(position);
            Current_PositionChanged(null, args);
        }

        private void Current_PositionChanged(object sender, PositionEventArgs e)
        {
            // Converts from WGS84 to Web Mercator, the same target GetCurrentLocationInWKTAsync
            // uses.
            MapPoint mapPoint = (MapPoint) GeometryEngine.Project(new MapPoint(e.Position.Longitude, e.Position.Latitude, SpatialReferences.Wgs84), SpatialReferences.WebMercator);
            LocationChanged?.Invoke(sender, mapPoint);
        }

        public async Task StopAsync()
        {
            if (CrossGeolocator.Current.IsGeolocationAvailable && CrossGeolocator.Current.IsGeolocationEnabled && CrossGeolocator.Current.IsListening)
            {
                await CrossGeolocator.Current.StopListeningAsync();
            }
        }

        /// <summary>
        /// On iOS each call replaces the stored task with a fresh request; elsewhere a new request
        /// starts only after the previous one has completed, and all callers await whichever task
        /// is current.
        /// </summary>
        public async Task<PermissionStatus> CheckAndRequestLocationPermission()
        {
            if (Device.RuntimePlatform == Device.iOS)
            {
                _requestPermissionTask = ExecuteCheckAndRequestLocationPermission();
            }
            else
            {
                lock (_requestPermissionTaskLock)
                {
                    if (_requestPermissionTask.Status == TaskStatus.RanToCompletion)
                    {
                        _requestPermissionTask = ExecuteCheckAndRequestLocationPermission();
                    }
                }
            }

            return await _requestPermissionTask;
        }

        /// <summary>
        /// Requests permission only when not already granted, then checks again so the returned
        /// status reflects the user's answer.
        /// </summary>
        public async Task<PermissionStatus> ExecuteCheckAndRequestLocationPermission()
        {
            var status = await CrossPermissions.Current.CheckPermissionStatusAsync<LocationWhenInUsePermission>();
            if (status != PermissionStatus.Granted)
            {
                await CrossPermissions.Current.RequestPermissionAsync<LocationWhenInUsePermission>();
                status = await CrossPermissions.Current.CheckPermissionStatusAsync<LocationWhenInUsePermission>();
            }

            return status;
        }

        /// <summary>
        /// Returns null when no location is available or the Wgs84-to-WebMercator conversion gives
        /// no point; otherwise the WKT of the Web Mercator point.
        /// </summary>
        public async Task<string> GetCurrentLocationInWKTAsync()
        {
            string wkt = null;

            XamLocation location = await GetCurrentLocationAsync();
            if (location != null)
            {
                MapPoint mapPoint = MapHelper.ToMapPoint(location,
                                             SpatialReferences.Wgs84,
                                             SpatialReferences.WebMercator);
                if (mapPoint != null)
                {
                    wkt = GeometryHelper.ToWKT(mapPoint);
                }
            }
            return wkt;
        }

        public async Task<LocationView> GetLoggingLocation()
        {
            LocationView location = null;

            // Only checks the permission and never prompts, so logging cannot trigger a permission
            // dialog; without a grant the result is null.
            var status = await CrossPermissions.Current.CheckPermissionStatusAsync<LocationWhenInUsePermission>();
            if (status == PermissionStatus.Granted)
            {
                Xamarin.Essentials.Location xamLocation = await GetCurrentLocationAsync();
                if (xamLocation != null)
                {
                    location = new LocationView()
                    {
                        Latitude = xamLocation.Latitude,
                        Longitude = xamLocation.Longitude
                    };
                }
            }

            return location;
        }

        #endregion
    }
}
