/*
 * Registers, refreshes and deregisters this device for cloud notifications; DeregisterDevice is
 * the only synchronous member, beside its async twin.
 */
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface ICloudNotificationRegistrationService
    {
        Task BeginRegisterDeviceAsync();
        Task RegisterDeviceAsync();
        void DeregisterDevice();
        Task DeregisterDeviceAsync();
        Task RefreshRegistrationAsync();
    }
}
