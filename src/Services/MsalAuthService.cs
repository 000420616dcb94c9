/*
 * Wraps an MSAL public client application for sign-in through an external identity provider
 * described by the settings' authentication scheme. The client is built in the constructor and
 * again on each RebuildClientApplication call, but only when the scheme's provider is
 * External_Masl. While the client is null, Login returns SSONotConfigured, GetMsalAccessToken
 * returns null and Logout does nothing. Login clears cached accounts, runs interactive sign-in and
 * stores the token as the login payload. GetMsalAccessToken tries the token cache silently first
 * and falls back to the interactive prompt.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace DalvaNex.Client.Services
{
    public class MsalAuthService : IMsalAuthService
    {
        /// <summary>
        /// Null until RebuildClientApplication sees an External_Masl scheme; a later rebuild with
        /// another provider leaves the previously built client in place.
        /// </summary>
        private IPublicClientApplication _publicClientApplication;

        private readonly ISettingsService _settingsService;
        private readonly IServiceConnection _serviceConnection;
        private readonly ILogService _logService;
        private readonly IAuthWrapperService _authWrapperService;

        public MsalAuthService(ISettingsService settingsService, IServiceConnection serviceConnection, ILogService logService, IAuthWrapperService authWrapperService)
        {
            _settingsService = settingsService;
            _serviceConnection = serviceConnection;
            _logService = logService;
            _authWrapperService = authWrapperService;

            // Uses whatever scheme the settings hold at construction; if none is set yet, the
            // client stays null until RebuildClientApplication is called again.
            RebuildClientApplication();
        }

        //call this with caution, if a call is mid-process with the accesstoken it will be screwed up
        public void RebuildClientApplication()
        {
            //if the authscheme is there AND is Microsoft auth...
            var scheme = _settingsService.AuthenticationScheme;
            if (scheme != null && scheme.AuthProvider == AuthProvider.External_Masl)
            {
                //Build a MSAL public client application
                PublicClientApplicationBuilder builder = PublicClientApplicationBuilder
                    .Create(scheme.ClientId)
                    .WithParentActivityOrWindow(() => App.ParentWindow);
                // Tenant and authority are applied only when non-empty, so MSAL's defaults stay in
                // effect otherwise.
                if (!string.IsNullOrEmpty(scheme.TenantId))
                {
                    builder.WithTenantId(scheme.TenantId);
                }
                // The redirect URI and iOS keychain group are fixed for every scheme; only the
                // client id, tenant and authority come from settings.
                builder.WithRedirectUri("unitymobile://auth")
                    .WithIosKeychainSecurityGroup("com.evdaria.mobile");

                if (!string.IsNullOrEmpty(scheme.Authority))
                {
                    // The true argument asks MSAL to validate the authority.
                    builder.WithAuthority(scheme.Authority, true);
                }
                _publicClientApplication = builder.Build(); //will throw MsalClientException if the values are incorrect
            }
        }

        public async Task<LoginResultType> Login()
        {
            //Only logging in if we were already logged in would occur when going from embedded SSO to MSAL
            await Logout();

            if (_publicClientApplication == null)
            {
                return LoginResultType.SSONotConfigured;
            }

            // GetTokenInteractive returns null when not configured and an empty string after any
            // logged exception, so IsNullOrEmpty treats both as failure.
            string token = await GetTokenInteractive();
            if (string.IsNullOrEmpty(token))
            {
                return LoginResultType.SSOFailure;
            }

            var clientLoginSuccess = new LoginSuccess
            {
                AccessToken = token
            };
            // Only the access token goes into the payload; other LoginSuccess members keep their
            // defaults.
            _settingsService.LoginPayload = clientLoginSuccess;

            return LoginResultType.Success;
        }

        public async Task<string> GetMsalAccessToken()
        {
            var authScheme = _settingsService.AuthenticationScheme;

            // The scheme is checked as well as the client, so a client left from an earlier
            // External_Masl scheme is not used once the settings name another provider.
            if (_publicClientApplication != null && authScheme != null && authScheme.AuthProvider == AuthProvider.External_Masl)
            {
                IEnumerable<IAccount> accounts = await _publicClientApplication.GetAccountsAsync().ConfigureAwait(false);

                try
                {
                    // Only the first cached account is used; with none, null is passed, which MSAL
                    // answers with a UI-required error, sending control to the interactive branch.
                    var account = accounts.FirstOrDefault();

                    // Null Scopes become an empty list instead of passing null to MSAL.
                    AuthenticationResult result = await _publicClientApplication.AcquireTokenSilent(authScheme.Scopes ?? new List<string>(), account).ExecuteAsync().ConfigureAwait(false);

                    return result.AccessToken;
                }
                catch (MsalUiRequiredException) // Unable to acquire token silently as interaction is required
                {
                    //Only ok to prompt the user for credentials if we're not in a timer or we'll be locked out due to failed attempts
                    if (!App.IsEditing)
                    {
                        return await GetTokenInteractive();
                    }
                }
                catch (Exception ex)
                {
                    _logService.LogException(ex);
                }
            }
            // Reached when not configured, after any other exception is logged, or when
            // interaction was required while App.IsEditing was true.
            return null;
        }

        private async Task<string> GetTokenInteractive()
        {
            var authScheme = _settingsService.AuthenticationScheme;

            if (_publicClientApplication != null && authScheme != null && authScheme.AuthProvider == AuthProvider.External_Masl)
            {
                var token = string.Empty;
                try
                {
                    var builder = _publicClientApplication.AcquireTokenInteractive(authScheme.Scopes ?? new List<string>());
                    // Outside UWP the system browser is used instead of an embedded web view, with
                    // the iOS privacy prompt hidden; UWP keeps MSAL's default.
                    if (Device.RuntimePlatform != "UWP")
                    {
                        var options = new SystemWebViewOptions { iOSHidePrivacyPrompt = true };
                        builder.WithSystemWebViewOptions(options);
                        builder.WithUseEmbeddedWebView(false);
                    }

                    AuthenticationResult authenticationResult = await builder.ExecuteAsync().ConfigureAwait(false);
                    // A null result leaves the token null instead of throwing.
                    token = authenticationResult?.AccessToken;
                }
                catch (Exception ex)
                {
                    _logService.LogException(ex);
                }
                // An empty string here means an exception was logged, unlike the null returned
                // when not configured.
                return token;
            }
            return null;
        }

        public async Task Logout()
        {
            if (_publicClientApplication == null)
            {
                return;
            }
            IEnumerable<IAccount> accounts = await _publicClientApplication.GetAccountsAsync().ConfigureAwait(false);
            // Accounts are removed one at a time, and the list is fetched again after each removal
            // until the cache reports none.
            while (accounts.Any())
            {
                await _publicClientApplication.RemoveAsync(accounts.FirstOrDefault()).ConfigureAwait(false);
                accounts = await _publicClientApplication.GetAccountsAsync().ConfigureAwait(false);
            }
        }
    }

}
