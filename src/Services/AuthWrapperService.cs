/*
 * Lazily builds and caches two Refit REST clients for the auth service: one for the auth API and
 * one for its version endpoint. Each client's base address comes from the version service, which
 * is given the configured auth service URL. The first read of a property creates its client, and
 * later reads return that same instance.
 */
using System;
using System.Net.Http;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using Refit;

namespace DalvaNex.Client.Services
{
    public class AuthWrapperService : IAuthWrapperService
    {
        private readonly ISettingsService _settingsService;
        private readonly IVersionService _versionService;
        /// <summary>
        /// Null until the first read of ApiAuth fills it.
        /// </summary>
        private IApiAuth _apiAuth;
        private IApiVersion _apiAuthVersion;

        public AuthWrapperService(ISettingsService settingsService, IVersionService versionService)
        {
            this._settingsService = settingsService;
            this._versionService = versionService;
        }

        public IApiAuth ApiAuth
        {
            get
            {
                if (_apiAuth == null)
                {
                    // Passes the auth API type with the app's minimum and maximum auth versions.
                    var baseAddress = _versionService.VersionBaseUrl(ApiType.Auth, App.MinAuthApiVersion, App.MaxAuthApiVersion, this._settingsService.AuthServiceUrl);

                    // If the base address cannot be parsed, new Uri throws before assignment, so
                    // the field stays null and the next read tries again.
                    _apiAuth = RestService.For<IApiAuth>
                    (
                        new HttpClient { BaseAddress = new Uri(baseAddress) }, new RefitSettings(new NewtonsoftJsonContentSerializer())
                    );
                }
                return _apiAuth;
            }
        }

        public IApiVersion ApiAuthVersion
        {
            get
            {
                if (_apiAuthVersion == null)
                {
                    // Unlike ApiAuth, this asks for the base URL with ApiType.None and zero
                    // version bounds.
                    var baseAddress = _versionService.VersionBaseUrl(ApiType.None, 0, 0, this._settingsService.AuthServiceUrl);

                    _apiAuthVersion = RestService.For<IApiVersion>
                    (
                        new HttpClient { BaseAddress = new Uri(baseAddress) }, new RefitSettings(new NewtonsoftJsonContentSerializer())
                    );
                }
                return _apiAuthVersion;
            }
        }
    }
}
