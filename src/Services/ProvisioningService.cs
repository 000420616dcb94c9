/*
 * For a given email, looks up the base URLs of the client API and the auth API, strips any
 * trailing slash and saves each into settings. Success is reported as a bool instead of an
 * exception.
 */
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using System;
using System.Threading.Tasks;

namespace DalvaNex.Client.Services
{
    public class ProvisioningService : IProvisioningService
    {
        private readonly IServiceConnection _serviceConnection;
        private readonly IApiProvision _apiProvision;
        private readonly ISettingsService _settingsService;
        private readonly ILogService _logService;

        public ProvisioningService(IServiceConnection serviceConnection
            , IApiProvision apiProvision
            , ISettingsService settingsService
            , ILogService logService)
        {
            _serviceConnection = serviceConnection;
            _apiProvision = apiProvision;
            _settingsService = settingsService;
            _logService = logService;
        }

        public async Task<bool> GetServiceLocations(string email)
        {
            bool ok = true;
            try
            {
                // The client URL is saved before the auth lookup starts, so if the second lookup
                // throws, settings hold the new client URL with the old auth URL and false is
                // returned.
                var clientServiceLocation = StringHelper.RemoveEndForwardSlash((await _apiProvision.ServiceLocation(email, "dalvanex.api.client", "v1")).Url);
                _settingsService.ClientServiceUrl = clientServiceLocation;

                var authServiceLocation = StringHelper.RemoveEndForwardSlash((await _apiProvision.ServiceLocation(email, "dalvanex.api.auth", "v1")).Url);
                _settingsService.AuthServiceUrl = authServiceLocation;
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
                ok = false;
            }
            // True only when both lookups and both saves completed.
            return ok;
        }
    }
}
