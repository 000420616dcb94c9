/*
 * Declares device location access in several forms: a Xamarin.Essentials Location, WKT text, an
 * ArcGIS Viewpoint at a given scale, or a MapPoint in a chosen spatial reference. StartAsync and
 * StopAsync are paired with the LocationChanged event, which carries a MapPoint. Permission checks
 * and a logging location are also exposed.
 */
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using DalvaNex.Client.Models;
using Plugin.Permissions.Abstractions;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace DalvaNex.Client.Interfaces
{
    public interface ILocationService
    {
        Task<Location> GetCurrentLocationAsync();
        Task<string> GetCurrentLocationInWKTAsync();
        Task<Viewpoint> GetCurrentLocationViewpointAsync(double scale);
        /// <summary>
        /// Shares its name with the parameterless overload; passing a SpatialReference selects this
        /// MapPoint form.
        /// </summary>
        Task<MapPoint> GetCurrentLocationAsync(SpatialReference spatialReference);
        Task StartAsync();
        Task StopAsync();
        Task TriggerPositionChange();
        event EventHandler<MapPoint> LocationChanged;
        /// <summary>
        /// Fully qualified to pick the Plugin.Permissions.Abstractions PermissionStatus type.
        /// </summary>
        Task<Plugin.Permissions.Abstractions.PermissionStatus> CheckAndRequestLocationPermission();
        Task<LocationView> GetLoggingLocation();
    }
}
