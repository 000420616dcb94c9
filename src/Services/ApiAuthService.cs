/*
 * Signs the user in through whichever provider the stored authentication scheme names, integrated
 * or MSAL, and hands out access tokens afterward. Login dispatches on the provider and sets the
 * logged-in flag on success. GetToken then returns the cached integrated token while it has more
 * than a minute left, refreshes it through the API otherwise, or asks the MSAL service. The
 * scheme, the login flag, the login payload and the token expiry are all read from and written to
 * the settings service rather than kept here. Login returns Failure until a scheme has been
 * stored, which RefreshAuthenticationScheme does.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using DalvaNex.Client.Models;
using Microsoft.AppCenter.Analytics;
using Xamarin.Forms;

namespace DalvaNex.Client.Services
{
    public class ApiAuthService : IApiAuthService
    {
        private readonly ISettingsService _settingsService;
        private readonly IServiceConnection _serviceConnection;
        private readonly ILogService _logService;
        private readonly IAuthWrapperService _authWrapperService;
        private readonly IMsalAuthService _msalAuthService;
        private readonly IMessagingService _messagingService;
        private readonly IDialogService _dialogService;

        public ApiAuthService(ISettingsService settingsService, IServiceConnection serviceConnection, ILogService logService,
            IAuthWrapperService authWrapperService, IMsalAuthService msalAuthService, IMessagingService messagingService,
            IDialogService dialogService)
        {
            _settingsService = settingsService;
            _serviceConnection = serviceConnection;
            _logService = logService;
            _authWrapperService = authWrapperService;
            _msalAuthService = msalAuthService;
            _messagingService = messagingService;
            _dialogService = dialogService;
        }

        public async Task<LoginResultType> Login(string username, string password)
        {
            LoginResultType returnValue;

            // The null-conditional sends a missing scheme to the default branch, so no login is
            // attempted and Failure is returned.
            switch (_settingsService.AuthenticationScheme?.AuthProvider)
            {
                case AuthProvider.Integrated:
                    returnValue = await LoginIntegrated(username, password);
                    break;
                case AuthProvider.External_Masl:
                    returnValue = await LoginMsal();
                    break;
                default:
                    returnValue = LoginResultType.Failure;
                    break;
            }

            // Only Success touches the flag; Failure and Offline leave IsLoggedIn as it was, so an
            // earlier logged-in state is not cleared here.
            if (returnValue == LoginResultType.Success)
            {
                _settingsService.IsLoggedIn = true;
            }

            return returnValue;
        }

        private async Task<LoginResultType> LoginMsal()
        {
            var loginResult = await _msalAuthService.Login();
            return loginResult;
        }

        private async Task<LoginResultType> LoginIntegrated(string username, string password)
        {
            var eventProperties = new Dictionary<string, string>
            {
                {"username", username}
            };
            Analytics.TrackEvent("Login", eventProperties);
            LoginResultType returnValue;
            // Offline is kept apart from Failure: without a connection no request is sent, and the
            // caller can tell the two apart.
            var hasServiceConnection = await _serviceConnection.HaveServiceConnection();
            if (hasServiceConnection)
            {
                try
                {
                    var request = new AuthRequest
                    {
                        Email = username,
                        Password = password
                    };

                    // Any exception from this call, including a rejected login, is logged and
                    // turned into Failure. The stored payload later supplies the access and
                    // refresh tokens for GetIntegratedAccessToken.
                    var loginSuccess = await _authWrapperService.ApiAuth.Login(request);
                    //The password is not needed after login, so it is not kept.
                    loginSuccess.Password = null;
                    _settingsService.LoginPayload = loginSuccess;

                    returnValue = LoginResultType.Success;
                }
                catch (Exception ex)
                {
                    _logService.LogException(ex);
                    returnValue = LoginResultType.Failure;
                }
            }
            else
            {
                returnValue = LoginResultType.Offline;
            }

            return returnValue;
        }

        public async Task<string> GetToken()
        {
            var returnValue = string.Empty;

            // When not logged in, an empty string is returned before any token lookup, so no
            // session-expired alert is shown.
            if (!_settingsService.IsLoggedIn)
                return returnValue;

            if (_settingsService.AuthenticationScheme.AuthProvider == AuthProvider.External_Masl)
            {
                //MSAL
                returnValue = await _msalAuthService.GetMsalAccessToken();
            }
            else
            {
                //Integrated
                returnValue = await GetIntegratedAccessToken();
            }

            // An empty token while logged in means the session could not be kept, so the flag is
            // cleared and the user is told.
            if (string.IsNullOrEmpty(returnValue))
            {
                _settingsService.IsLoggedIn = false;

                // Both branches marshal to the main thread because they show a dialog, and each
                // publishes the logged-out message only after the alert is dismissed. The editing
                // branch uses a different popup text and leaves ShowLoginPage unset.
                if (App.IsEditing)
                {
                    //User was editing something and looses what they were work one we need to give a strong warning first
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await _dialogService.DisplayAlert("SessionExpiredLabel", "SessionExpiredPopup", "OK");
                        _messagingService.Publish(new ChangeLoginStatusMessage
                        {
                            LoginStatusType = LoginStatusType.LoggedOut,
                            SessionExpired = true
                        });
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await _dialogService.DisplayAlert("SessionExpiredLabel", "SessionLogoutPopup", "OK");
                        _messagingService.Publish(new ChangeLoginStatusMessage
                        {
                            LoginStatusType = LoginStatusType.LoggedOut,
                            SessionExpired = true,
                            ShowLoginPage = true
                        });
                    });
                }
            }

            return returnValue;
        }

        private async Task<string> GetIntegratedAccessToken()
        {
            var returnValue = string.Empty;
            // With no stored payload the result stays empty, which GetToken treats as an expired
            // session.
            var loginPayload = _settingsService.LoginPayload;

            if (loginPayload != null)
            {
                // The expiry is a Unix time compared against the current UTC time plus one minute,
                // so a token is reused only if it outlives that margin. For example, an expiry of
                // 12:00:30 checked at 11:59:45 fails, because 12:00:30 is not after 12:00:45, and
                // a refresh is made.
                var expiredSeconds = DateHelper.FromUnixTime(_settingsService.TokenExpirySeconds);
                var minutes = DateTime.UtcNow;
                var minutesOneMinuteFromNow = minutes.AddMinutes(1);
                if (expiredSeconds > minutesOneMinuteFromNow)
                {
                    //We have a valid token. All is good
                    returnValue = loginPayload.AccessToken;
                }
                else
                {
                    //Token has expired. We need to call service and refresh it
                    returnValue = await RefreshAccessToken(loginPayload.RefreshToken, loginPayload.Username, loginPayload.Password);
                }
            }

            return returnValue;
        }

        private async Task<string> RefreshAccessToken(Guid refreshToken, string username, string password)
        {
            var result = string.Empty;

            try
            {
                // Without a connection, or on any exception, the result stays empty and the stored
                // payload is left unchanged, which makes GetToken end the session.
                var hasServiceConnection = await _serviceConnection.HaveServiceConnection();
                if (hasServiceConnection)
                {
                    // Only the username and refresh token are sent; the password argument is not
                    // part of the request.
                    var request = new RefreshRequest
                    {
                        Username = username,
                        RefreshToken = refreshToken
                    };

                    var loginSuccess = await _authWrapperService.ApiAuth.Refresh(request);
                    //The password is not needed after login, so it is not kept.
                    loginSuccess.Password = null;
                    // Replacing the payload means the next token check uses the new access and
                    // refresh tokens.
                    _settingsService.LoginPayload = loginSuccess;
                    // The flag is set again here, although GetToken only reaches a refresh while
                    // it is already true.
                    _settingsService.IsLoggedIn = true;

                    result = loginSuccess.AccessToken;
                }
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return result;
        }

        public async Task RefreshAuthenticationScheme()
        {
            try
            {
                // Being offline or getting an error leaves the previously stored scheme in place;
                // errors are logged, not rethrown.
                var hasServiceConnection = await _serviceConnection.HaveServiceConnection();
                if (hasServiceConnection)
                {
                    var authScheme = await _authWrapperService.ApiAuth.GetAuthenticationScheme();
                    _settingsService.AuthenticationScheme = authScheme;
                    // The MSAL client is rebuilt only after a new scheme has been fetched and
                    // stored, never when the fetch was skipped or failed.
                    _msalAuthService.RebuildClientApplication();
                }
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }
        }
    }
}
