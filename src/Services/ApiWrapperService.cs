/*
 * Holds lazily created Refit clients for the version, permission, client and metadata endpoints.
 * Each client gets its own HttpClient wrapped in an AuthenticatedHttpClientHandler built from the
 * service connection and auth service. Each base address comes from IVersionService, using the
 * service URL in settings and, for the versioned clients, the app's minimum and maximum API
 * versions. Those settings therefore need to be in place before a client is first used.
 * ClearSessions nulls every client, and the next property access rebuilds it from whatever
 * settings are current at that moment.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using Refit;
using System;
using System.Net.Http;

namespace DalvaNex.Client.Services
{
    public class ApiWrapperService : IApiWrapperService
    {
        private readonly IServiceConnection _serviceConnection;
        private readonly IApiAuthService _apiAuthService;
        private readonly ISettingsService _settingsService;
        private readonly IVersionService _versionService;

        public ApiWrapperService(IServiceConnection serviceConnection, IApiAuthService apiAuthService, ISettingsService settingsService, IVersionService versionService)
        {
            _serviceConnection = serviceConnection;
            _apiAuthService = apiAuthService;
            _settingsService = settingsService;
            _versionService = versionService;
        }

        /// <summary>
        /// Cached version client; null means it is built on the next ApiClientVersion access.
        /// </summary>
        IApiVersion _apiClientVersion;

        private void RebuildApiClientVersion()
        {
            // Unlike the other clients, this passes ApiType.None and zero for both version bounds,
            // together with the client service URL.
            string versionBaseUrl = _versionService.VersionBaseUrl(ApiType.None, 0, 0, _settingsService.ClientServiceUrl);

            // If building the Uri or the Refit client throws, the field stays null, so the next
            // access tries again.
            _apiClientVersion = RestService.For<IApiVersion>(
                new HttpClient(new AuthenticatedHttpClientHandler(_serviceConnection, _apiAuthService)) { BaseAddress = new Uri(versionBaseUrl) }, new RefitSettings(new NewtonsoftJsonContentSerializer())
            );
        }

        public IApiVersion ApiClientVersion
        {
            get
            {
                // Clients are built on first use, after the service URLs and versions are in
                // settings, and then reused until ClearSessions drops them.
                if (_apiClientVersion == null)
                {
                    RebuildApiClientVersion();
                }
                return _apiClientVersion;
            }
        }

        IApiPermission _apiPermission;

        private void RebuildApiPermission()
        {
            // The permission client targets the auth service URL with the auth API version range.
            // ApiClient and ApiPrisaRaMetadata both use the client service URL and the client
            // version range instead.
            string versionBaseUrl = _versionService.VersionBaseUrl(ApiType.Auth, App.MinAuthApiVersion, App.MaxAuthApiVersion, _settingsService.AuthServiceUrl);
            _apiPermission = RestService.For<IApiPermission>(
                new HttpClient(new AuthenticatedHttpClientHandler(_serviceConnection, _apiAuthService)) { BaseAddress = new Uri(versionBaseUrl) }, new RefitSettings(new NewtonsoftJsonContentSerializer())
            );
        }

        public IApiPermission ApiPermission
        {
            get
            {
                if (_apiPermission == null)
                {
                    RebuildApiPermission();
                }
                return _apiPermission;
            }
        }

        IApiClient _apiClient;

        private void RebuildApiClient()
        {
            // The base URL is resolved at build time only, so a change to ClientServiceUrl takes
            // effect after ClearSessions.
            string versionBaseUrl = _versionService.VersionBaseUrl(ApiType.Client, App.MinClientApiVersion, App.MaxClientApiVersion, _settingsService.ClientServiceUrl);
            _apiClient = RestService.For<IApiClient>(
                new HttpClient(new AuthenticatedHttpClientHandler(_serviceConnection, _apiAuthService)) { BaseAddress = new Uri(versionBaseUrl) }, new RefitSettings(new NewtonsoftJsonContentSerializer())
            );
        }

        public IApiClient ApiClient
        {
            get
            {
                if (_apiClient == null)
                {
                    RebuildApiClient();
                }
                return _apiClient;
            }
        }

        IApiPrisaRaMetadata _apiPrisaRaMetadata;

        private void RebuildApiPrisaRaMetadata()
        {
            string versionBaseUrl = _versionService.VersionBaseUrl(ApiType.Client, App.MinClientApiVersion, App.MaxClientApiVersion, _settingsService.ClientServiceUrl);
            // Built from the same inputs as ApiClient, but as a separate client with its own
            // HttpClient and handler.
            _apiPrisaRaMetadata = RestService.For<IApiPrisaRaMetadata>(
                new HttpClient(new AuthenticatedHttpClientHandler(_serviceConnection, _apiAuthService)) { BaseAddress = new Uri(versionBaseUrl) }, new RefitSettings(new NewtonsoftJsonContentSerializer())
            );
        }

        public IApiPrisaRaMetadata ApiPrisaRaMetadata
        {
            get
            {
                if (_apiPrisaRaMetadata == null)
                {
                    RebuildApiPrisaRaMetadata();
                }
                return _apiPrisaRaMetadata;
            }
        }

        /// <summary>
        /// Drops every client, so the next use builds a new HttpClient and handler and nothing held
        /// by the previous ones is reused after the user or crews change.
        /// </summary>
        public void ClearSessions()
        {
            // Only the cached references are cleared; a caller that already holds a returned
            // client keeps using that instance.
            _apiClientVersion = null;
            _apiPermission = null;
            _apiClient = null;
            _apiPrisaRaMetadata = null;
        }

    }
}
