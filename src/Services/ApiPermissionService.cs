/*
 * Refreshes the current user's permission data from the permission API and stores it in settings
 * and static data storage. UpdateUserPermissions sends the configured crews, finds the entry whose
 * UserId matches the settings UserId, sets CanManageAllJobTypes from it, and then saves the whole
 * crew-user list. The other methods fetch the external user id, asset class permissions and
 * PrisaRa permissions. Failures are logged, and the method returns null or leaves the settings
 * unchanged.
 */
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalvaNex.Client.Services
{
    public class ApiPermissionService : IApiPermissionService
    {
        private readonly ISettingsService _settingsService;
        private readonly ILogService _logService;
        private readonly IApiWrapperService _apiWrapperService;
        private readonly IStaticDataService _staticDataService;

        public ApiPermissionService(
            ISettingsService settingsService,
            ILogService logService,
            IApiWrapperService apiWrapperService,
            IStaticDataService staticDataService)
        {
            _settingsService = settingsService;
            _logService = logService;
            _apiWrapperService = apiWrapperService;
            _staticDataService = staticDataService;
        }

        public async Task<bool> UpdateUserPermissions()
        {
            // Stays true when the response is null or empty and when an exception is caught; only
            // SaveUserPermissions' result can make it false.
            bool retval = true;

            try
            {
                string crews = CommaListHelper.ToCommaString(_settingsService.Crews);

                var response = await _apiWrapperService.ApiPermission.CrewUsers(crews);

                // The null-conditional comparison is false for a null response, so a null list and
                // an empty list both skip every update.
                if (response?.Count > 0)
                {
                    var permission = response.FirstOrDefault(p => p.UserId == _settingsService.UserId);

                    if (permission != null && permission.SystemPermissions != null)
                    {
                        // A grant needs both the exact permission name and AccessTypeId 1; the
                        // same permission with any other access type id sets the flag to false.
                        if (permission.SystemPermissions.Any(y => y.SystemPermission == "CanManageAllJobTypes" && y.AccessTypeId == 1))
                        {
                            _settingsService.CanManageAllJobTypes = true;
                        } 
                        else
                        {
                            _settingsService.CanManageAllJobTypes = false;
                        }
                    }
                    else
                    {
                        // The flag is also cleared when no entry matches the current user or the
                        // entry has no permission list.
                        _settingsService.CanManageAllJobTypes = false;
                    }

                    // All returned users are saved, not only the current user's entry.
                    retval = await _staticDataService.SaveUserPermissions(response);
                }
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return retval;
        }

        public async Task UpdateExternalUserId()
        {
            try
            {
                var response = await _apiWrapperService.ApiPermission.User();
                // A null ExternalId is stored as an empty string. A null response throws, is
                // logged, and leaves the setting unchanged.
                _settingsService.ExternalUserId = response.ExternalId ?? string.Empty;
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }
        }

        public async Task<List<AssetClassPermissionView>> GetAssetClassPermissions()
        {
            try
            {
                // Returns the list as received; on any exception the method returns null.
                var response = await _apiWrapperService.ApiPermission.AssetClassPermissions();

                return response;
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return null;
        }

        public async Task<PrisaRaUserPermissionView> GetPrisaRaPermissions()
        {
            try
            {
                var response = await _apiWrapperService.ApiPermission.PrisaRaPermissions();

                return response;
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
            }

            return null;
        }
    }
}
