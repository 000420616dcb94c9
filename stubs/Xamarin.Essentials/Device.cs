// Stand-in for Xamarin.Essentials (the served package is a reference assembly whose device members
// throw off the phone): MainThread, DeviceInfo, AppInfo, DeviceDisplay, Launcher, Vibration and the
// exceptions the app catches.
// Host feed: DeviceInfo.Platform/Name and DeviceDisplay.MainDisplayInfo are settable; Launcher.Opened
// tells the host each uri the app opens (LastUri keeps the last); Vibration.Count counts vibrations.
// MainThread hands on to Xamarin.Forms' Device, so the host's Device.PlatformServices must be set.
using System;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    /// <summary>Runs code on the UI thread through Xamarin.Forms' Device.</summary>
    public static class MainThread
    {
        /// <summary>Whether the caller is on the UI thread.</summary>
        public static bool IsMainThread => !Device.IsInvokeRequired;

        /// <summary>Runs the action now on the UI thread, else queues it there.</summary>
        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
            {
                action();
            }
            else
            {
                Device.BeginInvokeOnMainThread(action);
            }
        }

        /// <summary>Runs the action on the UI thread and completes when it has run.</summary>
        public static Task InvokeOnMainThreadAsync(Action action)
        {
            if (IsMainThread)
            {
                action();
                return Task.CompletedTask;
            }
            return Device.InvokeOnMainThreadAsync(action);
        }

        /// <summary>Runs the task function on the UI thread and completes with its task.</summary>
        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask)
        {
            return IsMainThread ? funcTask() : Device.InvokeOnMainThreadAsync(funcTask);
        }
    }

    /// <summary>Operating system of the device.</summary>
    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        private readonly string _name;

        private DevicePlatform(string name)
        {
            _name = name;
        }

        /// <summary>Android.</summary>
        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        /// <summary>iOS.</summary>
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");

        /// <summary>Windows (UWP).</summary>
        public static DevicePlatform UWP { get; } = new DevicePlatform("UWP");

        public bool Equals(DevicePlatform other) => string.Equals(_name, other._name, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is DevicePlatform p && Equals(p);

        public override int GetHashCode() => _name?.GetHashCode() ?? 0;

        public override string ToString() => _name ?? string.Empty;

        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);

        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    /// <summary>Facts about the device; the host may set them.</summary>
    public static class DeviceInfo
    {
        /// <summary>Operating system (default Android).</summary>
        public static DevicePlatform Platform { get; set; } = DevicePlatform.Android;

        /// <summary>Name the user gave the device (default the machine name).</summary>
        public static string Name { get; set; } = Environment.MachineName;
    }

    /// <summary>Facts about the app.</summary>
    public static class AppInfo
    {
        /// <summary>Version of the entry assembly, e.g. "1.0.0.0".</summary>
        public static string VersionString => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0.0";
    }

    /// <summary>Size of a screen in pixels and its density.</summary>
    public readonly struct DisplayInfo
    {
        /// <summary>A screen of width × height pixels at the given density.</summary>
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        /// <summary>Width in pixels.</summary>
        public double Width { get; }

        /// <summary>Height in pixels.</summary>
        public double Height { get; }

        /// <summary>Pixels per device-independent unit.</summary>
        public double Density { get; }
    }

    /// <summary>The device's screen; the host may set it.</summary>
    public static class DeviceDisplay
    {
        /// <summary>Main screen (default 1080 × 2400 pixels at density 3).</summary>
        public static DisplayInfo MainDisplayInfo { get; set; } = new DisplayInfo(1080, 2400, 3);
    }

    /// <summary>Opens a uri in another app; here the host is told and shows it.</summary>
    public static class Launcher
    {
        /// <summary>Raised with each uri the app opens.</summary>
        public static event EventHandler<string> Opened;

        /// <summary>Last uri opened, null when none.</summary>
        public static string LastUri { get; private set; }

        /// <summary>Records the uri and tells the host.</summary>
        public static Task OpenAsync(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                throw new ArgumentNullException(nameof(uri));
            }
            LastUri = uri;
            Opened?.Invoke(null, uri);
            return Task.CompletedTask;
        }
    }

    /// <summary>Vibrates the device; here it is counted.</summary>
    public static class Vibration
    {
        /// <summary>How often Vibrate was called.</summary>
        public static int Count { get; private set; }

        /// <summary>Vibrates once.</summary>
        public static void Vibrate() => Count++;
    }

    /// <summary>The device lacks the feature.</summary>
    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message = null) : base(message)
        {
        }
    }

    /// <summary>The feature is turned off on the device.</summary>
    public class FeatureNotEnabledException : InvalidOperationException
    {
        public FeatureNotEnabledException(string message = null) : base(message)
        {
        }
    }

    /// <summary>The user refused a needed permission.</summary>
    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message = null) : base(message)
        {
        }
    }
}
