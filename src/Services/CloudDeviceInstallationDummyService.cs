/*
 * Implements the device installation contract for platforms without push notifications: it reports
 * no support, requests no permissions, and throws NotImplementedException from its token, device
 * ID and installation members.
 */
using System;
using System.Threading.Tasks;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Services
{
    public class CloudDeviceInstallationDummyService : ICloudDeviceInstallationService
    {
        public string Token { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        /// <summary>
        /// False makes IsCloudDeviceRegistrationSupported fail, so every registration service entry
        /// point returns before reaching the throwing members.
        /// </summary>
        public bool NotificationsSupported => false;

        public async Task BeginRequestTokenPermissions()
        {

        }

        public string GetDeviceId()
        {
            throw new NotImplementedException();
        }

        public Task<Models.CloudDeviceModel> GetDeviceInstallation()
        {
            throw new NotImplementedException();
        }
    }
}
