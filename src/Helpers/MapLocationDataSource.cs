/*
 * Feeds an ArcGIS location data source either from the device location service or, when the
 * UseFakeLocation system setting is true, from a 2-second timer that replays FakeRoute points or a
 * fixed FakeLocation. The constructor resolves services from the container and settles the mode
 * asynchronously on the main thread. Both sources then pass MapPoints through DoUpdateLocation,
 * which derives speed from the previous fix and calls UpdateLocation. Start and stop use
 * _useFakeLocation to choose between the timer and the service, and each start clears the last fix
 * so the next one counts as first.
 */
using Esri.ArcGISRuntime.Geometry;
using Plugin.Permissions.Abstractions;
using System;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Location;
using Xamarin.Forms;
using Location = Xamarin.Essentials.Location;
using DalvaNex.Client.Interfaces;
using System.Timers;
using ELocation = Esri.ArcGISRuntime.Location.Location;

namespace DalvaNex.Client.Helpers
{
    public class MapLocationDataSource : LocationDataSource
    {
        private readonly ILocationService _locationService;
        private readonly IStaticDataService _staticDataService;
        private readonly ILogService _logService;
        private Timer _timer;
        private int _timerInterval = 2000;
        private FakeRoute _fakeRoute;
        private MapPoint _fakeLocation;
        private bool _useFakeLocation;
        /// <summary>
        /// Holds the previous fix; with _lastLocationTime it gives the speed of the next fix, and
        /// null means the next fix is the first.
        /// </summary>
        private MapPoint _lastLocation;
        private DateTime _lastLocationTime;

        public MapLocationDataSource() : base()
        {
            var tinyIoCInterface = FreshTinyIoC.FreshTinyIoCContainer.Current;
            _locationService = tinyIoCInterface.Resolve<ILocationService>();
            _staticDataService = tinyIoCInterface.Resolve<IStaticDataService>();
            _logService = tinyIoCInterface.Resolve<ILogService>();

            // The settings are read inside this callback, so the mode is not known when the
            // constructor returns. A start before the callback finishes sees _useFakeLocation as
            // false and starts the device service.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                _useFakeLocation = await _staticDataService.GetSystemSettingBool("UseFakeLocation", false);
                if (_useFakeLocation)
                {
                    _fakeRoute = await TryGetFakeRoute();
                    _fakeLocation = await TryGetFakeLocation();
                    // Fake mode with no usable route or point falls back to device events.
                    // _useFakeLocation is cleared, so DoStartAsync takes the device path.
                    if (_fakeRoute == null && _fakeLocation == null)
                    {
                        _useFakeLocation = false;
                        _locationService.LocationChanged += _locationService_LocationChanged;
                    }
                    else
                    {
                        InitialTimer();
                    }
                }
                else
                {
                    _locationService.LocationChanged += _locationService_LocationChanged;
                }
            });
        }

        /// <summary>
        /// Removes the handler added in either device branch of the constructor.
        /// </summary>
        ~MapLocationDataSource()
        {
            _locationService.LocationChanged -= _locationService_LocationChanged;
        }

        /// <summary>
        /// Elapsed is raised every 2000 ms on thread-pool threads. The timer exists only in fake
        /// mode and is started by DoStartAsync.
        /// </summary>
        private void InitialTimer()
        {
            _timer = new Timer();
            _timer.Interval = _timerInterval;
            _timer.AutoReset = true;
            _timer.Elapsed += _timer_Elapsed;
        }

        private async Task<MapPoint> TryGetFakeLocation()
        {
            MapPoint location = null;
            if (_useFakeLocation)
            {
                string fakeLocation = await _staticDataService.GetSystemSetting("FakeLocation", "");
                if (StringHelper.NotEmpty(fakeLocation)) 
                {
                    // Expects "latitude,longitude"; for example, "10.5,20.25" becomes X 20.25, Y
                    // 10.5 in WGS 84 before projection to Web Mercator. Any other number of
                    // comma-separated parts gives null.
                    var locationArray = fakeLocation.Split(',');
                    if (locationArray.Length == 2)
                    {
                        MapPoint wgs84Point = new MapPoint(locationArray[1].ToDouble(), locationArray[0].ToDouble(), SpatialReferences.Wgs84);
                        if (wgs84Point != null)
                        {
                            location = GeometryEngine.Project(wgs84Point, SpatialReferences.WebMercator) as MapPoint;
                        }
                    }
                }
            }
            return location;
        }

        private async Task<FakeRoute> TryGetFakeRoute()
        {
            FakeRoute fakeRoute = null;
            if (_useFakeLocation)
            {
                // The setting holds WKT in WGS 84. Only a projected Polyline is kept, and
                // FakeRoute uses it only if it has a single part.
                string route = await _staticDataService.GetSystemSetting("FakeRoute", "");
                if (StringHelper.NotEmpty(route))
                {
                    Geometry geometry = GeometryHelper.GeometryFromWkt(route, SpatialReferences.Wgs84);
                    if (geometry != null)
                    {
                        Geometry projectedGeometry = GeometryEngine.Project(geometry, SpatialReferences.WebMercator);
                        if (projectedGeometry != null)
                        {
                            if (projectedGeometry is Polyline polyline)
                            {
                                fakeRoute = new FakeRoute(polyline);
                            }
                        }
                    }
                }
            }
            return fakeRoute;
        }

        private void _locationService_LocationChanged(object sender, MapPoint point)
        {
            DoUpdateLocation(point);
        }

        /// <summary>
        /// Route points come first; with no route, or an empty one, the fixed point is sent. After
        /// the first tick the fixed point equals the last fix, so DoUpdateLocation emits it only
        /// once per start.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var point = _fakeRoute?.GetPoint();
            if (point == null)
            {
                point = _fakeLocation;
            }
            DoUpdateLocation(point);
        }

        /// <summary>
        /// Null points are ignored, and a point equal to the previous fix produces no update.
        /// </summary>
        private void DoUpdateLocation(MapPoint point)
        {
            if (point == null)
            {
                return;
            }

            if (_lastLocation == null)
            {
                _lastLocationTime = DateTime.UtcNow;
                _lastLocation = point;                
                
                //Initial speed must NOT be NaN
                //Somehow it will get NaN on Android after stop and restart GPS
                //If it get NaN, it will cause HomeBuddy finds its 1st geoelement on the map
                //Not sure why, but maybe, NaN speed will generate a thin and long envelop as search distance.
                ELocation location = new ELocation(point, double.NaN, 0, 0, false);
                UpdateLocation(location);
            }
            else
            {
                if (!_lastLocation.Equals(point))
                {
                    GeodeticDistanceResult distanceResult = GeometryEngine.DistanceGeodetic(_lastLocation, point, LinearUnits.Meters, AngularUnits.Degrees, GeodeticCurveType.Geodesic);
                    // Uses the time elapsed since the previous fix. For example, 20 m over 2000 ms
                    // is 20 / 2000 * 1000 = 10 m/s.
                    var now = DateTime.UtcNow;
                    var speed = distanceResult.Distance / (now - _lastLocationTime).TotalMilliseconds * 1000;
                    _lastLocationTime = now;

                    _lastLocation = point;
                    // The speed goes in as the third argument; both fields are already updated, so
                    // the next fix measures from this one.
                    ELocation location = new ELocation(point, double.NaN, speed, 0, false);
                    UpdateLocation(location);
                }
            }
        }

        /// <summary>
        /// Returns null until the first fix after each start, and again after a stop.
        /// </summary>
        public MapPoint GetLastKnownPoint()
        {
            return _lastLocation;
        }

        /// <summary>
        /// The IsStarted guard makes a repeated start do nothing.
        /// </summary>
        protected override async Task OnStartAsync()
        {
            if (!IsStarted)
            {
                await DoStartAsync();
            }
        }

        private async Task DoStartAsync()
        {
            try
            {
                _lastLocation = null;
                if (_useFakeLocation)
                {
                    //Fake polyline takes priority
                    _timer.Start();
                }
                else
                {
                    // Without granted permission nothing starts and no exception is raised;
                    // exceptions from either path are logged and swallowed.
                    if (await _locationService.CheckAndRequestLocationPermission() == PermissionStatus.Granted)
                    {
                        await _locationService.StartAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                _logService.LogException(ex, "DoStartAsync");
            }
        }

        public async Task<bool> HaveLocationPermissions()
        {
            return await _locationService.CheckAndRequestLocationPermission() == PermissionStatus.Granted;
        }

        /// <summary>
        /// Stops only if started, then calls DoStartAsync directly, bypassing the IsStarted guard
        /// in OnStartAsync.
        /// </summary>
        public async Task RestartAsync()
        {
            if (IsStarted)
            {
                await DoStopAsync();
            }

            await DoStartAsync();
        }

        protected override Task OnStopAsync()
        {
            if (IsStarted)
            {
                return DoStopAsync();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Uses the same choice of source as DoStartAsync. Clearing _lastLocation makes the first
        /// fix after a restart report speed 0.
        /// </summary>
        private async Task DoStopAsync()
        {
            try
            {
                if (_useFakeLocation)
                {
                    _timer.Stop();
                }
                else
                {
                    await _locationService.StopAsync();
                }
                _lastLocation = null;
            }
            catch (Exception ex)
            {
                _logService.LogException(ex, "DoStopAsync");
            }
        }
    }
}
