/*
 * Builds the app's service graph in the shared FreshTinyIoC container before any page or service
 * is resolved. Initialize maps each interface to its implementation as a singleton, then builds a
 * Refit client for the provisioning API and registers it as a ready-made instance.
 * InjectCloudDeviceInstallationService lets platform-specific code add its own device installation
 * object to the same container. ServiceContainer.Resolve reads from that container, so Initialize
 * has to run first for the interfaces it registers to come back with their mapped implementations.
 */
using FreshTinyIoC;
using Xamarin.Essentials;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Services;
using Refit;
using System.Net.Http;

using Xamarin.Essentials.Interfaces;
using Xamarin.Essentials.Implementation;

namespace DalvaNex.Client
{
    public static class AppBootstrapper
    {
        public static void Initialize()
        {
            // Initialize, InjectCloudDeviceInstallationService and Resolve all use this same
            // Current container, which is what links registration to lookup.
            var container = FreshTinyIoCContainer.Current;
                      
            // Services
            container.Register<IMessagingService, MessagingService>().AsSingleton();
            container.Register<ISettingsService, SettingsService>().AsSingleton();
            container.Register<ILogService, LogService>().AsSingleton();
            container.Register<ITranslator, TranslatorService>().AsSingleton();
            // Mapping the Xamarin.Essentials connectivity implementation to its interface lets
            // services take IConnectivity as a dependency instead of calling the static API
            // directly.
            container.Register<IConnectivity, ConnectivityImplementation>().AsSingleton();
            container.Register<IDialogService, DialogService>().AsSingleton();
            container.Register<IAlertService, AlertService>().AsSingleton();
            container.Register<IServiceConnection, ServiceConnection>().AsSingleton();
            container.Register<ISqliteService, SqliteService>().AsSingleton();
            container.Register<IJobDataService, JobDataService>().AsSingleton();
            container.Register<IStaticDataService, StaticDataService>().AsSingleton();
            container.Register<IMessageSyncService, MessageSyncService>().AsSingleton();
            container.Register<IMessageDataService, MessageDataService>().AsSingleton();
            container.Register<IGisDataService, GisDataService>().AsSingleton();
            container.Register<IThemeService, ThemeService>().AsSingleton();
            container.Register<ILocationService, LocationService>().AsSingleton();
            container.Register<IImageTransformationService, ImageTransformationService>().AsSingleton();
            container.Register<IDocumentService, DocumentService>().AsSingleton();
            container.Register<ISyncService, SyncService>().AsSingleton();
            container.Register<IDateHelperService, DateHelperService>().AsSingleton();
            container.Register<IFieldHelperService, FieldHelperService>().AsSingleton();
            container.Register<IBusinessRuleHelperService, BusinessRuleHelperService>().AsSingleton();
            container.Register<ISyncTimerService, SyncTimerService>().AsSingleton();
            container.Register<IJobListConfigService, JobListConfigService>().AsSingleton();
            container.Register<IPrisaRaMetadataService, PrisaRaMetadataService>().AsSingleton();
            container.Register<IPrisaRaPageCollectionHelperService, PrisaRaPageCollectionHelperService>().AsSingleton();

            container.Register<IMsalAuthService, MsalAuthService>().AsSingleton();
            container.Register<IApiAuthService, ApiAuthService>().AsSingleton();
            container.Register<IApiClientService, ApiClientService>().AsSingleton();
            container.Register<IApiUserService, ApiUserService>().AsSingleton();
            container.Register<IApiPermissionService, ApiPermissionService>().AsSingleton();
            container.Register<IApiPingService, ApiPingService>().AsSingleton();
            container.Register<IApiPrisaRaMetadataService, ApiPrisaRaMetadataService>().AsSingleton();
            container.Register<IApiVersionService, ApiVersionService>().AsSingleton();

            container.Register<IW3WService, W3WService>().AsSingleton();

            container.Register<IAuthWrapperService, AuthWrapperService>().AsSingleton();
            container.Register<IApiWrapperService, ApiWrapperService>().AsSingleton();

            container.Register<IVersionService, VersionService>().AsSingleton();

            // Public Provisioning with Refit; the address is a setting whose default is the public service
            var provisioningServiceEndpoint = Preferences.Get("ProvisioningServiceUrl", "https://provisioning.example");
            // The Uri constructor throws if the stored preference is not an absolute address, so a
            // bad setting fails here during startup. RestService.For returns a generated
            // IApiProvision implementation whose calls go through this HttpClient and are
            // serialized with Newtonsoft.Json.
            var apiProvisioning = RestService.For<IApiProvision>(new HttpClient { BaseAddress = new System.Uri(provisioningServiceEndpoint) }, new RefitSettings(new NewtonsoftJsonContentSerializer()));
            // The variable's static type is IApiProvision, so this one generated client is
            // registered under that interface and handed out for every IApiProvision request.
            container.Register(apiProvisioning);
            container.Register<IProvisioningService, ProvisioningService>().AsSingleton();

            // Cloud Notifications
            container.Register<INotificationActionService, NotificationActionService>().AsSingleton();
            container.Register<ICloudNotificationRegistrationService, CloudNotificationRegistrationService>().AsSingleton();
        }

        public static void InjectCloudDeviceInstallationService(ICloudDeviceInstallationService deviceInstallationService)
        {
            var container = FreshTinyIoCContainer.Current;
            // Because the parameter is typed as the interface, the generic Register call registers
            // this exact object under ICloudDeviceInstallationService rather than under its
            // concrete type.
            container.Register(deviceInstallationService);
        }
    }

    public static class ServiceContainer
    {
        /// <summary>
        /// The class constraint matches the container's own Resolve, which returns whatever
        /// Initialize or the injection method registered for T.
        /// </summary>
        public static T Resolve<T>() where T : class
        {
            return FreshTinyIoCContainer.Current.Resolve<T>();
        }
    }
}
