using System;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using Xamarin.Essentials;

namespace DalvaNex.Client.Services
{
    public class CloudNotificationRegistrationService : ICloudNotificationRegistrationService
    {
        //The notification hub associates a device installation with a device push token. The logic of refreshing
        //device installations may happen before the device push token is known to
        //the app, and in this case, we need a way to track if the token has changed, so we can update the hub with this new token.
        private const string CachedDeviceTokenKey = "cached_device_token";

        private ICloudDeviceInstallationService _deviceInstallationService;
        private IVersionService _versionService;
        private IApiClientService _apiClientService;
        private ILogService _logService;
        private IDialogService _dialogService;

        public CloudNotificationRegistrationService(ICloudDeviceInstallationService deviceInstallationService, IVersionService versionService, IApiClientService apiClientService, ILogService logService, IDialogService dialogService)
        {
            _deviceInstallationService = deviceInstallationService;
            _versionService = versionService;
            _apiClientService = apiClientService;
            _logService = logService;
            _dialogService = dialogService;
        }

        /// <summary>
        /// Registration needs both platform support and a server whose client API is version 4 or
        /// later, up to App.MaxClientApiVersion. If either check fails, every public method here
        /// does nothing.
        /// </summary>
        private bool IsCloudDeviceRegistrationSupported()
        {
            bool isSupportedDeviceType = _deviceInstallationService.NotificationsSupported;
            bool isApiCompatible = _versionService.IsVersionAvailable(ApiType.Client, 4, App.MaxClientApiVersion) == VersionCheckResultType.VersionAvailable;

            return isSupportedDeviceType && isApiCompatible;
        }

        /// <summary>
        /// Only starts the permission and token request. Installing with the hub happens later in
        /// RegisterDeviceAsync. Failures are logged and shown to the user, never rethrown.
        /// </summary>
        public async Task BeginRegisterDeviceAsync()
        {
            try
            {
                if (IsCloudDeviceRegistrationSupported())
                {
                    await _deviceInstallationService.BeginRequestTokenPermissions();
                }
            }
            catch (Exception ex)
            {
                _logService.TrackEvent($"Cloud device permission/token obtain failure: {ex.Message}", $"{nameof(BeginRegisterDeviceAsync)}");
                await _dialogService.DisplayAlert("CloudDeviceRegistrationFailureTitle", "CloudDeviceRegistrationFailureMessage", "OK");
            }
        }

        public async Task RegisterDeviceAsync()
        {
            try
            {
                if (!IsCloudDeviceRegistrationSupported())
                {
                    return;
                }

                // The null-conditional returns a null task when there is no installation service,
                // and awaiting that throws. The catch below then reports it as a registration
                // failure.
                Models.CloudDeviceModel deviceInstallation = await _deviceInstallationService?.GetDeviceInstallation();

                // Associate device installation with device push token
                if (await _apiClientService.CloudNotificationInstallDevice(deviceInstallation))
                {
                    // The token is cached only after the hub accepts the installation. This makes
                    // the cache mean "this token is registered", which both deregistration and
                    // refresh depend on.
                    await SecureStorage.SetAsync(CachedDeviceTokenKey, deviceInstallation.PushChannel).ConfigureAwait(false);
                    return;
                }

                // The hub call returned false without throwing, so this path alerts the user the
                // same way the exception path does.
                _logService.TrackEvent($"Cloud device registration failure", $"{nameof(RegisterDeviceAsync)}");
                await _dialogService.DisplayAlert("CloudDeviceRegistrationFailureTitle", "CloudDeviceRegistrationFailureMessage", "OK");
            }
            catch (Exception ex)
            {
                _logService.TrackEvent($"Cloud device registration failure: {ex.Message}", $"{nameof(RegisterDeviceAsync)}");
                await _dialogService.DisplayAlert("CloudDeviceRegistrationFailureTitle", "CloudDeviceRegistrationFailureMessage", "OK");
            }
        }

        /// <summary>
        /// Blocks the caller until deregistration finishes. Running it through Task.Run keeps the
        /// awaited continuations off the calling thread, and any failure surfaces from Wait as an
        /// AggregateException.
        /// </summary>
        public void DeregisterDevice()
        {
            Task.Run(async () =>
            {
                await DeregisterDeviceAsync();
            }).Wait();
        }

        /// <summary>
        /// Unlike the other methods, exceptions here are not caught and reach the caller.
        /// </summary>
        public async Task DeregisterDeviceAsync()
        {
            if (IsCloudDeviceRegistrationSupported())
            {
                //Only unregister the device if there is one device installation to unregister associated with the current device
                if ((await SecureStorage.GetAsync(CachedDeviceTokenKey).ConfigureAwait(false)) == null)
                {
                    return;
                }

                //Delete the device installation from the notification hub
                string deviceId = _deviceInstallationService?.GetDeviceId();
                // An empty or whitespace ID is treated the same as a missing one, and the cached
                // token is left in place so a later call can try again.
                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    throw new Exception("Unable to resolve an ID for the device.");
                }

                // From here on the cache is already cleared, so a failed uninstall call is not
                // retried by later calls.
                SecureStorage.Remove(CachedDeviceTokenKey); //Remove regardless of exceptions afterwards, so we don't keep retrying.

                await _apiClientService.CloudNotificationUninstallDevice(deviceId);
            }
        }

        /// <summary>
        /// Re-registers only when a token was cached and a different, non-blank current token is
        /// known. With no cached token, nothing has been installed, so nothing is updated.
        /// </summary>
        public async Task RefreshRegistrationAsync()
        {
            try
            {
                if (IsCloudDeviceRegistrationSupported())
                {
                    string cachedToken = await SecureStorage.GetAsync(CachedDeviceTokenKey).ConfigureAwait(false);

                    //If there is a cached device token, the device installation has been updated with the cached token. If it 
                    // differs from the current token, we need to update the device installation (which only happens when a device installation already exists)
                    if (!string.IsNullOrWhiteSpace(cachedToken)
                        && !string.IsNullOrWhiteSpace(_deviceInstallationService.Token)
                        && cachedToken != _deviceInstallationService.Token)
                    {
                        await RegisterDeviceAsync();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Refresh failures are only logged. RegisterDeviceAsync shows its own alerts.
                _logService.TrackEvent($"Cloud device registration refresh failure: {ex.Message}", nameof(RefreshRegistrationAsync));
            }
        }
    }
}
