// Stand-in for Plugin.Permissions (device permissions; not served): a plain device on which every
// permission is granted.
// Host feed: set CrossPermissions.Current.Status (e.g. Denied) to refuse; a request then still
// returns Status, so a refusal stays until the host changes it.
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    /// <summary>State of a permission.</summary>
    public enum PermissionStatus
    {
        Denied,
        Disabled,
        Granted,
        Restricted,
        Unknown
    }
}

namespace Plugin.Permissions
{
    /// <summary>Base of the permission kinds.</summary>
    public abstract class BasePermission
    {
    }

    /// <summary>Location while the app is in use.</summary>
    public class LocationWhenInUsePermission : BasePermission
    {
    }

    /// <summary>Entry point of the plugin.</summary>
    public static class CrossPermissions
    {
        /// <summary>The device's permissions.</summary>
        public static PermissionsImplementation Current { get; set; } = new PermissionsImplementation();
    }

    /// <summary>Permission checks and requests answered with one status.</summary>
    public class PermissionsImplementation
    {
        /// <summary>Status every permission has (default Granted).</summary>
        public PermissionStatus Status { get; set; } = PermissionStatus.Granted;

        /// <summary>Current status of the permission.</summary>
        public Task<PermissionStatus> CheckPermissionStatusAsync<T>() where T : BasePermission, new() => Task.FromResult(Status);

        /// <summary>Asks the user; the answer is the host's Status.</summary>
        public Task<PermissionStatus> RequestPermissionAsync<T>() where T : BasePermission, new() => Task.FromResult(Status);
    }
}
