using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Essentials.Interfaces;

namespace DalvaNex.Client.Services
{
    public class ServiceConnection : IServiceConnection
    {
        private readonly IConnectivity _connectivity;
        private readonly ISettingsService _settingsService;
        private readonly IApiPingService _apiPingService;
        private readonly IStaticDataService _staticDataService;

        public ServiceConnection(IConnectivity connectivity, ISettingsService settingsService, IApiPingService apiPingService, IStaticDataService staticDataService)
        {
            _connectivity = connectivity;
            _settingsService = settingsService;
            _apiPingService = apiPingService;
            _staticDataService = staticDataService;
        }

        /// <summary>
        /// None when offline or the ping fails; Partial when the server is reachable off Wi-Fi
        /// under the Wi-Fi-only sync setting; otherwise Full.
        /// </summary>
        public async Task<ServiceConnectionType> GetServiceConnectionType()
        {
            var connectionType = ServiceConnectionType.None;
            if (_connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                // Ping timeout comes from system settings, defaulting to 5000.
                var pingTimeout = await _staticDataService.GetSystemSettingInt("PingTimeout", 5000);
                if (await _apiPingService.Ping(_settingsService.ClientServiceUrl, pingTimeout))
                {
                    // A Wi-Fi profile counts even if other profiles such as cellular are also
                    // active.
                    if (_connectivity.ConnectionProfiles.Contains(ConnectionProfile.WiFi))
                    {
                        connectionType = ServiceConnectionType.Full;
                    }
                    else
                    {
                        connectionType = _settingsService.CanSyncOnlyOnWifi ? ServiceConnectionType.Partial : ServiceConnectionType.Full;
                    }
                }
            }
            return connectionType;
        }

        /// <summary>
        /// True when there is internet access and the client service URL answers a ping. Mobile
        /// data under the Wi-Fi-only rule counts, so the lite sync of a Partial connection can call.
        /// </summary>
        public async Task<bool> HaveServiceConnection()
        {
            //If have an confimed internet connection and can ping server
            var haveServiceConnection = false;
            if (_connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                var pingTimeout = await _staticDataService.GetSystemSettingInt("PingTimeout", 5000);
                haveServiceConnection = await _apiPingService.Ping(_settingsService.ClientServiceUrl, pingTimeout);
            }
            return haveServiceConnection;
        }

        public bool HaveInternetConnection()
        {
            var haveInternetConnection = false;
            if (_connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                // With Wi-Fi-only sync on, mobile data counts as no connection here.
                if (!_settingsService.CanSyncOnlyOnWifi || _connectivity.ConnectionProfiles.Contains(ConnectionProfile.WiFi))
                {
                    haveInternetConnection = true;
                }
            }
            return haveInternetConnection;
        }
    }
}
