/*
 * Platform-neutral accessors for app and device identification, each one a method returning a
 * plain string rather than a property.
 */
namespace DalvaNex.Client.Interfaces
{
    public interface IDeviceInfo
    {
        string GetAppPackageIdentifier();
        string GetAppVersion();
        string GetDeviceName();
        string GetHockeyAppId();
        string GetIdiom();
        string GetManufacturer();
        string GetModel();
        string GetOsVersion();
        string GetPlatform();
        string GetBuild();
    }
}
