/*
 * Drives the login screen through a username step, an optional provisioning step and a credential
 * or external sign-in step. On appearing, a device with known endpoints fetches the authentication
 * scheme straight away. Otherwise only the username field and Next are shown. Next checks the
 * username and looks up service endpoints by that email. It then checks internet, service
 * reachability and the auth API version, and fetches the scheme. The scheme decides whether the
 * username and password fields or only the login button are shown. Login validates the visible
 * fields and the service, and calls the auth API. On success it checks the client version, the
 * user details and crew membership, and syncs permissions. It then registers for notifications,
 * locks the service URLs, clears stored messages and publishes a logged-in message. URI-scheme
 * messages that arrive on this page show an alert and keep the URI in App.ExternalUri.
 */
using System;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using DalvaNex.Client.Models;
using DalvaNex.Client.Pages;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
    public class LoginPageModel : BasePageModel
    {
        public LoginPageModel(
            ILogService logService,
            IMessagingService messagingService,
            ITranslator translator,
            IApiAuthService apiAuthService,
            IApiPermissionService apiPermissionService,
            IDialogService dialogService,
            ISettingsService settingsService,
            IMessageDataService messageDataService,
            IProvisioningService provisioningService,
            IApiVersionService apiVersionService,
            IVersionService versionService,
            IAuthWrapperService authWrapperService,
            IApiWrapperService apiWrapperService,
            IPrisaRaMetadataService prisaRaService,
            IServiceConnection serviceConnection,
            ICloudNotificationRegistrationService cloudNotificationRegistrationService,
            IApiUserService apiUserService, 
            IMsalAuthService msalAuthService) : base(nameof(LoginPageModel), logService, messagingService, translator)
        {
            _apiAuthService = apiAuthService;
            _apiPermissionService = apiPermissionService;
            _apiUserService = apiUserService;
            _dialogService = dialogService;
            _settingsService = settingsService;
            _messageDataService = messageDataService;
            _provisioningService = provisioningService;
            _apiVersionService = apiVersionService;
            _versionService = versionService;
            _prisaRaService = prisaRaService;
            _serviceConnection = serviceConnection;
            _authWrapperService = authWrapperService;
            _cloudNotificationRegistrationService = cloudNotificationRegistrationService;
            _msalAuthService = msalAuthService;
            PageTitle = Translator.Translate("Login");

            // Subscribed here and unsubscribed in ViewIsDisappearing.
            MessagingService.Subscribe<UriSchemeMessage>(this, (sender, message) =>
            {
                ProcessUriSchemeMessage(message);
            });
        }

        /// <summary>
        /// The three label flags below are computed from this value and ShowPassword, so their
        /// change events are raised as well.
        /// </summary>
        public bool ShowUsername
        {
            get => _showUsername;
            set
            {
                if (_showUsername == value)
                {
                    return;
                }

                _showUsername = value;
                RaisePropertyChanged(nameof(ShowSsoLoginLabel));
                RaisePropertyChanged(nameof(ShowDirectLoginLabel));
                RaisePropertyChanged(nameof(ShowEnterEmailLabel));
                RaisePropertyChanged(nameof(ShowUsername));
            }
        }

        /// <summary>
        /// The SSO label shows when the username field is hidden. The direct-login label shows when
        /// both fields are visible. The enter-email label shows in the first step, when only the
        /// username field is visible.
        /// </summary>
        public bool ShowSsoLoginLabel => !ShowUsername; 

        public bool ShowDirectLoginLabel => ShowUsername && ShowPassword;

        public bool ShowEnterEmailLabel => ShowUsername && !ShowPassword;

        public bool ShowPassword
        {
            get => _showPassword;
            set
            {
                if (_showPassword == value)
                {
                    return;
                }

                _showPassword = value;
                RaisePropertyChanged(nameof(ShowDirectLoginLabel));
                RaisePropertyChanged(nameof(ShowEnterEmailLabel));
                RaisePropertyChanged(nameof(ShowPassword));
            }
        }

        public bool ShowNextButton
        {
            get => _showNextButton;
            set
            {
                if (_showNextButton == value)
                {
                    return;
                }

                _showNextButton = value;
                RaisePropertyChanged(nameof(ShowNextButton));
            }
        }

        public bool ShowLoginButton
        {
            get => _showLoginButton;
            set
            {
                if (_showLoginButton == value)
                {
                    return;
                }

                _showLoginButton = value;
                RaisePropertyChanged(nameof(ShowLoginButton));
            }
        }

        public string UsernamePasswordMessage
        {
            get => _usernamePasswordMessage;
            set
            {
                if (string.Equals(_usernamePasswordMessage, value, System.StringComparison.Ordinal))
                {
                    return;
                }

                _usernamePasswordMessage = value;
                RaisePropertyChanged(nameof(UsernamePasswordMessage));
            }
        }

        public string Username
        {
            get => _username;
            set
            {
                if (string.Equals(_username, value, System.StringComparison.Ordinal))
                {
                    return;
                }

                _username = value;
                RaisePropertyChanged(nameof(Username));
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                if (string.Equals(_password, value, System.StringComparison.Ordinal))
                {
                    return;
                }

                _password = value;
                RaisePropertyChanged(nameof(Password));
            }
        }

        /// <summary>
        /// With endpoints already known, the scheme was already fetched when the page appeared, so
        /// Next only moves focus to the password field. Otherwise it runs the provisioning and
        /// validation step.
        /// </summary>
        public Command NextCommand => _nextCommand ?? (_nextCommand = new Command(async () =>
                                                  {
                                                      if (_settingsService.HaveEndpoints)
                                                      {
                                                          ((LoginPage)CurrentPage).FocusPassword();
                                                      }
                                                      else
                                                      {
                                                          await Next();
                                                      }
                                                  }));

        public Command LoginCommand => _loginCommand ?? (_loginCommand = new Command(async () => { await Login(); }));

        /// <summary>
        /// Does nothing while isLoggingIn is set, so a reappearance during a login does not reset
        /// the username or the visible fields. The username is prefilled from settings before the
        /// scheme lookup, because GetAuthenticationScheme picks its prompt and focus from it.
        /// </summary>
        protected override async void ViewIsAppearing(object sender, EventArgs e)
        {
            base.ViewIsAppearing(sender, e);
            if (!isLoggingIn)
            {
                Username = _settingsService.UserName;
                IsBusy = true;
                if (_settingsService.HaveEndpoints)
                {
                    await GetAuthenticationScheme();
                }
                else
                {
                    ShowUsername = true;
                    ShowNextButton = true;
                    ((LoginPage)CurrentPage).FocusUsername();
                }
                IsBusy = false;
            }
        }

        protected override void ViewIsDisappearing(object sender, EventArgs e)
        {
            base.ViewIsDisappearing(sender, e);
            MessagingService.Unsubscribe<UriSchemeMessage>(this);
        }

        /// <summary>
        /// The alert is shown only for the add and edit hosts. The URI is stored for every host.
        /// </summary>
        private async Task ProcessUriSchemeMessage(UriSchemeMessage message)
        {
            var host = message.Uri.Host;

            if (host.SameAs("add"))
            {
                await _dialogService.DisplayAlert("AddJobRequestReceivedTitle", "AddJobRequestOnLoginMessage", "OK");
            }
            else
            if (host.SameAs("edit"))
            {
                await _dialogService.DisplayAlert("EditJobRequestReceivedTitle", "EditJobRequestOnLoginMessage", "OK");
            }

            App.ExternalUri = message.Uri;
        }

        /// <summary>
        /// isLoggingIn is set before validation and cleared in finally, so it covers the whole
        /// attempt, including the failure paths. Any exception goes to ProcessCommonExceptions
        /// instead of propagating.
        /// </summary>
        private async Task Login()
        {
            try
            {
                IsBusy = true;
                isLoggingIn = true;

                if (await ValidateLogin())
                {
                    await ProcessLogin();
                }
            }
            catch (Exception exception)
            {
                ProcessCommonExceptions(exception);
            }
            finally
            {
                isLoggingIn = false;
                IsBusy = false;
            }
        }

        /// <summary>
        /// The username doubles as the email used to look up service endpoints. The service check
        /// runs only once endpoints exist.
        /// </summary>
        private async Task<bool> ValidateNext()
        {
            if (_username.IsEmpty())
            {
                await _dialogService.DisplayAlert("MissingUsername", "PleaseEnterAUsername", "OK");
                return false;
            }
            if (!await GetUpdateEndpoints(_username))
            {
                await _dialogService.DisplayAlert("MissingServiceUrl", "PleaseEnterAServiceUrl", "OK");
                return false;
            }

            return await ValidateService();
        }

        /// <summary>
        /// Checks only the fields currently shown. With the external provider both fields are
        /// hidden, so this goes straight to the service check. IsBusy is cleared before each alert.
        /// </summary>
        private async Task<bool> ValidateLogin()
        {
            if (ShowUsername && _username.IsEmpty())
            {
                IsBusy = false;
                await _dialogService.DisplayAlert("MissingUsername", "PleaseEnterAUsername", "OK");
                return false;
            }

            if ((ShowPassword && _password.IsEmpty()))
            {
                IsBusy = false;
                await _dialogService.DisplayAlert("MissingPassword", "PleaseEnterAPassword", "OK");
                return false;
            }

            return await ValidateService();
        }

        /// <summary>
        /// Internet access is checked before the service, so a device offline gets the no-internet
        /// message. Any version result other than VersionAvailable fails, NoVersions included.
        /// </summary>
        private async Task<bool> ValidateService()
        {
            if (_serviceConnection.HaveInternetConnection())
            {
                if (!await _serviceConnection.HaveServiceConnection())
                {
                    LogService.TrackEvent("Login failure - no service", nameof(ValidateService));
                    await _dialogService.DisplayAlert("LoginErrorTitle", "LoginNoServiceMessage", "OK");
                    return false;
                }
            }
            else
            {
                LogService.TrackEvent("Login failure - no internet", nameof(ValidateService));
                await _dialogService.DisplayAlert("LoginErrorTitle", "LoginNoInternetMessage", "OK");
                return false;
            }

            await _apiVersionService.GetApiAuthVersions();
            var authVersionCheckResult = _versionService.IsVersionAvailable(ApiType.Auth, App.MinAuthApiVersion, App.MaxAuthApiVersion);
            if (authVersionCheckResult != VersionCheckResultType.VersionAvailable)
            {
                await DisplayInvalidVersionMessage(ApiType.Auth, authVersionCheckResult);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Username and Password are passed as they are, even when their fields are hidden. Only
        /// Success lets the rest of the login run.
        /// </summary>
        private async Task ProcessLogin()
        {
            bool loginOk = false;

            var loginResult = await _apiAuthService.Login(Username, Password);
            switch (loginResult)
            {
                case LoginResultType.Offline:
                    LogService.TrackEvent("Login failure - no service", nameof(ProcessLogin));
                    await _dialogService.DisplayAlert("LoginErrorTitle", "OfflineLoginFailureMessage", "OK");
                    break;

                case LoginResultType.Failure:
                    LogService.TrackEvent("Login failure - invalid credentials", nameof(ProcessLogin));
                    await _dialogService.DisplayAlert("LoginErrorTitle", "OnlineLoginFailureMessage", "OK");
                    break;
                case LoginResultType.SSOFailure:
                    LogService.TrackEvent("Login failure - the sso provider failed the login request", nameof(ProcessLogin));
                    await _dialogService.DisplayAlert("LoginErrorTitle", "SsoLoginFailureMessage", "OK");
                    break;
                case LoginResultType.Success:
                    LogService.TrackEvent("Login Success", nameof(ProcessLogin));
                    loginOk = true;
                    break;
            }

            if (loginOk)
            {
                // Client API versions are fetched and checked here. The result is acted on only
                // after the user and crew checks, so those failures are reported first.
                await _apiVersionService.GetApiClientVersions();
                var clientVersionCheckResult = _versionService.IsVersionAvailable(ApiType.Client, App.MinClientApiVersion, App.MaxClientApiVersion);

                // Each failure after a successful auth call sets IsLoggedIn back to false and
                // returns before permissions are synced or the logged-in message is published.
                if (!await _apiUserService.UpdateUserDetails())
                {
                    LogService.TrackEvent("Login failure - user not configured in system", nameof(ProcessLogin));
                    await _dialogService.DisplayAlert("LoginErrorTitle", "OnlineLoginFailureMessage", "OK");
                    _settingsService.IsLoggedIn = false;
                    return;
                }

                if (_settingsService.Crews.Count == 0)
                {
                    LogService.TrackEvent("Login failure - user does not belong to a crew", nameof(ProcessLogin));
                    await _dialogService.DisplayAlert("LoginErrorTitle", "OnlineLoginNoCrewMessage", "OK");
                    _settingsService.IsLoggedIn = false;
                    return;
                }

                if (clientVersionCheckResult != VersionCheckResultType.VersionAvailable)
                {
                    await DisplayInvalidVersionMessage(ApiType.Client, clientVersionCheckResult);
                    _settingsService.IsLoggedIn = false;
                    return;
                }

                // Permissions are synced before device registration and before the logged-in
                // message, so listeners see up-to-date permissions.
                await _apiPermissionService.UpdateUserPermissions();
                await SyncPrisaRaPermissions();
                await _apiPermissionService.UpdateExternalUserId();

                await _cloudNotificationRegistrationService.BeginRegisterDeviceAsync();

                // Stored messages are cleared and LastMessageSyncTime is set to null, so the next
                // message sync has no earlier sync time to start from.
                _settingsService.ServiceUrlsLocked = true;
                await _messageDataService.ClearAllMessages();
                _settingsService.LastMessageSyncTime = null;

                // Published last, once every check and sync step has finished.
                MessagingService.Publish(new ChangeLoginStatusMessage() { LoginStatusType = LoginStatusType.LoggedIn });
            }
        }

        /// <summary>
        /// Shows an alert only when the version is below the minimum or above the maximum.
        /// NoVersions shows nothing, even though callers still treat it as a failure.
        /// </summary>
        private async Task DisplayInvalidVersionMessage(ApiType auth, VersionCheckResultType versionCheckResult)
        {
            var invalidApiTitle = Translator.Translate("InvalidApi");
            var okText = Translator.Translate("OK");
            var invalidApiMessageKey = string.Empty;

            switch (versionCheckResult)
            {
                case VersionCheckResultType.VersionLessThanMinimum:
                    switch (auth)
                    {
                        case ApiType.Auth:
                            invalidApiMessageKey = "AuthApiVersionLessThanMinimumRequired";
                            break;

                        case ApiType.Client:
                            invalidApiMessageKey = "ClientApiVersionLessThanMinimumRequired";
                            break;
                    }
                    break;

                case VersionCheckResultType.VersionGreaterThanMaximum:
                    switch (auth)
                    {
                        case ApiType.Auth:
                            invalidApiMessageKey = "AuthApiVersionGreaterThanMaximumSupported";
                            break;

                        case ApiType.Client:
                            invalidApiMessageKey = "ClientApiVersionGreaterThanMaximumSupported";
                            break;
                    }
                    break;

                case VersionCheckResultType.NoVersions:
                case VersionCheckResultType.VersionAvailable:
                    break;
            }

            if (invalidApiMessageKey.NotEmpty())
            {
                var invalidApiMessage = Translator.Translate(invalidApiMessageKey);
                IsBusy = false;
                await _dialogService.DisplayUntranslatedAlert(invalidApiTitle, invalidApiMessage, okText);
            }
        }

        /// <summary>
        /// Provisioning runs only when endpoints are missing. The result is re-read from settings,
        /// so this returns true only if provisioning actually stored endpoints.
        /// </summary>
        private async Task<bool> GetUpdateEndpoints(string email)
        {
            bool endpointsReady = _settingsService.HaveEndpoints;
            if (!endpointsReady)
            {
                await _provisioningService.GetServiceLocations(email);
                endpointsReady = _settingsService.HaveEndpoints;
            }
            return endpointsReady;
        }

        /// <summary>
        /// If AuthApiVersions contains 2, one call returns asset class, contract type and service
        /// type permissions, and each null section is skipped. Otherwise only asset class
        /// permissions are fetched. Exceptions are logged and swallowed, so a failed sync does not
        /// stop the login.
        /// </summary>
        private async Task SyncPrisaRaPermissions()
        {
            try
            {
                if (_settingsService.AuthApiVersions.Contains(2))
                {
                    var prisaRaUserPermissions = await _apiPermissionService.GetPrisaRaPermissions();
                    if (prisaRaUserPermissions != null)
                    {
                        if (prisaRaUserPermissions.AssetClassPermissions != null)
                        {
                            await _prisaRaService.SaveAssetClassPermissions(prisaRaUserPermissions.AssetClassPermissions);
                        }

                        if (prisaRaUserPermissions.ContractTypePermissions != null)
                        {
                            await _prisaRaService.SaveContractTypePermissions(prisaRaUserPermissions.ContractTypePermissions);
                        }

                        if (prisaRaUserPermissions.ServiceTypePermissions != null)
                        {
                            await _prisaRaService.SaveServiceTypePermissions(prisaRaUserPermissions.ServiceTypePermissions);
                        }
                    }
                }
                else
                {
                    var assetClasses = await _apiPermissionService.GetAssetClassPermissions();
                    if (assetClasses != null)
                    {
                        await _prisaRaService.SaveAssetClassPermissions(assetClasses);
                    }
                }
            }
            catch (Exception exception)
            {
                LogService.LogException(exception);
            }
        }

        /// <summary>
        /// Keeps IsBusy set for the whole step and clears it in finally, even when validation fails
        /// or throws.
        /// </summary>
        private async Task Next()
        {
            try
            {
                IsBusy = true;
                if (await ValidateNext())
                {
                    await GetAuthenticationScheme();
                }
            }
            catch (Exception exception)
            {
                ProcessCommonExceptions(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// A server whose auth API offers version 3 up to App.MaxAuthApiVersion is asked for its
        /// scheme. Any other version result falls back to the Integrated provider. Only
        /// External_Masl hides both credential fields and leaves just the login button.
        /// </summary>
        private async Task GetAuthenticationScheme()
        {
            await _apiVersionService.GetApiAuthVersions();
            var v3VersionCheckResult = _versionService.IsVersionAvailable(ApiType.Auth, 3, App.MaxAuthApiVersion);

            if (v3VersionCheckResult == VersionCheckResultType.VersionAvailable)
            {
                await _apiAuthService.RefreshAuthenticationScheme();
            }
            else
            {
                _settingsService.AuthenticationScheme = new AuthenticationScheme() { AuthProvider = AuthProvider.Integrated };
            }

            if (_settingsService?.AuthenticationScheme?.AuthProvider == AuthProvider.External_Masl)
            {
                ShowUsername = false;
                ShowPassword = false;
                ShowNextButton = false;
                ShowLoginButton = true;
            }
            else
            {
                ShowUsername = true;
                ShowPassword = true;
                ShowNextButton = false;
                ShowLoginButton = true;
                // A prefilled username only needs a password, so both the prompt and the focused
                // field depend on whether Username is empty.
                UsernamePasswordMessage = Username.IsEmpty() ? Translator.Translate("EnterUsernamePassword") : Translator.Translate("EnterPassword");
                if (Username.IsEmpty())
                {
                    ((LoginPage)CurrentPage).FocusUsername();
                }
                else
                {
                    ((LoginPage)CurrentPage).FocusPassword();
                }
            }
        }

        private Command _nextCommand;

        private Command _loginCommand;

        private readonly IApiAuthService _apiAuthService;

        private readonly IApiPermissionService _apiPermissionService;

        private readonly IApiUserService _apiUserService;

        private readonly IDialogService _dialogService;

        private readonly ISettingsService _settingsService;

        private readonly IMessageDataService _messageDataService;

        private readonly IProvisioningService _provisioningService;

        private readonly IApiVersionService _apiVersionService;

        private readonly IVersionService _versionService;

        private readonly IPrisaRaMetadataService _prisaRaService;

        private readonly IServiceConnection _serviceConnection;

        private readonly ICloudNotificationRegistrationService _cloudNotificationRegistrationService;

        private readonly IAuthWrapperService _authWrapperService;

        private readonly IMsalAuthService _msalAuthService;

        private bool _showUsername;

        private bool _showPassword;

        private bool _showNextButton;

        private bool _showLoginButton;

        private string _usernamePasswordMessage;

        /// <summary>
        /// Read by ViewIsAppearing and set only for the duration of Login.
        /// </summary>
        private bool isLoggingIn;

        private string _username;

        private string _password;
    }
}
