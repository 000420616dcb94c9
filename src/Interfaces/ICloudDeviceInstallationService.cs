/*
 * Supplies the device id, a settable token and whether notifications are supported. It also builds
 * the CloudDeviceModel used to install the device for cloud notifications.
 */
using System.Threading.Tasks;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Interfaces
{
    public interface ICloudDeviceInstallationService
    {
        string Token { get; set; }
        bool NotificationsSupported { get; }
        Task BeginRequestTokenPermissions();
        string GetDeviceId();
        Task<CloudDeviceModel> GetDeviceInstallation();
    }
}
