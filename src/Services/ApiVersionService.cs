/*
 * Fetches the lists of API versions supported by the auth and client services and stores them as
 * integers in settings. Each fetch logs the failures it catches and carries on with a null
 * response. ProcessVersionStrings turns that null response into the fallback list [1], so settings
 * are still written after a handled failure.
 */
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using System.Threading.Tasks;
using System.Collections.Generic;
using DalvaNex.Client.Models;
using DalvaNex.Client.Exceptions;
using Refit;
using System;

namespace DalvaNex.Client.Services
{
    public class ApiVersionService : IApiVersionService
    {
        private readonly IApiWrapperService _apiWrapperService;
        private readonly IAuthWrapperService _authWrapperService;
        private readonly ISettingsService _settingsService;
        private readonly ILogService _logService;

        public ApiVersionService(IApiWrapperService apiWrapperService, IAuthWrapperService authWrapperService, ISettingsService settingsService, ILogService logService)
        {
            _apiWrapperService = apiWrapperService;
            _authWrapperService = authWrapperService;
            _settingsService = settingsService;
            _logService = logService;
        }

        public async Task GetApiAuthVersions()
        {
            VersionResponse response = null;

            try
            {
                response = await _authWrapperService.ApiAuthVersion.GetInfo();
            }
            catch (System.Exception ex)
            {
                _logService.LogException(ex);
            }
            List<int> versions = ProcessVersionStrings(response);
            _settingsService.AuthApiVersions = versions;
        }

        public async Task GetApiClientVersions()
        {
            VersionResponse response = null;

            try
            {
                response = await _apiWrapperService.ApiClientVersion.GetInfo();
            }
            catch (NoNetworkConnectionException ex)
            {
                _logService.LogException(ex);
            }
            catch (ApiException ex)
            {
                _logService.LogException(ex);
            }

            List<int> versions = ProcessVersionStrings(response);
            _settingsService.ClientApiVersions = versions;
        }

        private List<int> ProcessVersionStrings(VersionResponse response)
        {
            List<int> versions = new List<int>();

            if (response?.ApiVersions != null && response.ApiVersions.Count > 0)
            {
                foreach (var version in response.ApiVersions)
                {
                    // Every 'v' is removed regardless of case before parsing, so 'v2' and 'V3'
                    // give 2 and 3. Text that fails to parse leaves verNum at 0 and is skipped by
                    // the check below, as are zero and negative values.
                    int.TryParse(version.Replace("v", "", System.StringComparison.CurrentCultureIgnoreCase), out int verNum);
                    if (verNum > 0)
                    {
                        versions.Add(verNum);
                    }
                }
            }
            if (versions.Count == 0)
            {
                // An empty result, whether from a null response, an empty list or no parseable
                // entries, is replaced by [1], so the stored list is never empty.
                versions.Add(1); //Force to early version
            }
            return versions;
        }

    }
}
