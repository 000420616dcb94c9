/*
 * Answers questions about which API versions are available, using integer lists kept in settings
 * for the Auth and Client API types. HaveVersion checks whether any version meets a requirement.
 * IsVersionAvailable classifies the list against a min–max range. VersionBaseUrl rewrites a base
 * URL to end in the highest version within that range.
 */
using System;
using System.Collections.Generic;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Services
{
    public class VersionService : IVersionService
    {
        private readonly ISettingsService _settingsService;

        public VersionService(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        #region HaveVersion

        /// <summary>
        /// Returns true as soon as any listed version is at or above the requirement. An empty list
        /// gives false.
        /// </summary>
        public bool HaveVersion(ApiType apiType, int versionRequired)
        {
            var haveVersion = false;
            var apiVersions = GetApiVersions(apiType);

            foreach (var version in apiVersions)
            {
                if (version >= versionRequired)
                {
                    haveVersion = true;

                    break;
                }
            }

            return haveVersion;
        }

        #endregion

        #region IsVersionAvailable

        public VersionCheckResultType IsVersionAvailable(ApiType apiType, int minVersion, int maxVersion)
        {
            // NoVersions is returned only for an empty list. Otherwise the result comes from the
            // last version checked, unless one falls in range and ends the loop. For [1, 5] with
            // range 2–4, version 1 sets VersionLessThanMinimum and then 5 overwrites it with
            // VersionGreaterThanMaximum.
            var versionCheckResult = VersionCheckResultType.NoVersions;
            var apiVersions = GetApiVersions(apiType);

            foreach (var version in apiVersions)
            {
                if (version < minVersion)
                {
                    versionCheckResult = VersionCheckResultType.VersionLessThanMinimum;
                }
                else if(version > maxVersion)
                {
                    versionCheckResult = VersionCheckResultType.VersionGreaterThanMaximum;
                }
                else
                {
                    versionCheckResult = VersionCheckResultType.VersionAvailable;

                    break;
                }
            }

            return versionCheckResult;
        }

        #endregion

        #region VersionBaseUrl

        public string VersionBaseUrl(ApiType apiType, int minVersion, int maxVersion, string baseUrl)
        {
            var newBaseUrl = baseUrl;

            var indexOfVersion = newBaseUrl.IndexOf("api/v", StringComparison.InvariantCultureIgnoreCase);
            if (indexOfVersion > 0)
            {
                newBaseUrl = baseUrl.Substring(0, indexOfVersion) + "api";
            }

            // Content URLs keep only the stripped "api" form and never get a version appended.
            if (apiType != ApiType.Content)
            {
                var versions = GetApiVersions(apiType);

                if(versions.Count > 0)
                {
                    // Finds the highest listed version within min–max. Versions [1, 3, 5] with
                    // range 2–4 give 3, producing ".../api/v3". Starting at 0 means versions of
                    // zero or below never qualify, and when none qualify the URL stays
                    // unversioned.
                    var maxApiVersion = 0;
                    foreach(var apiVersion in versions)
                    {
                        if(apiVersion >= minVersion && apiVersion <= maxVersion && apiVersion > maxApiVersion)
                        {
                            maxApiVersion = apiVersion;
                        }
                    }

                    if(maxApiVersion > 0)
                    {
                        newBaseUrl = $"{newBaseUrl}/v{maxApiVersion}";
                    }
                }
            }

            return newBaseUrl;
        }

        #endregion

        #region GetApiVersions

        /// <summary>
        /// Only Auth and Client map to settings lists. Any other type gets the empty list, which
        /// HaveVersion treats as false and IsVersionAvailable as NoVersions.
        /// </summary>
        private List<int> GetApiVersions(ApiType apiType)
        {
            var apiVersions = new List<int>();

            switch (apiType)
            {
                case ApiType.Auth:
                    apiVersions = _settingsService.AuthApiVersions;
                    break;
                case ApiType.Client:
                    apiVersions = _settingsService.ClientApiVersions;
                    break;
            }

            return apiVersions;
        }

        #endregion
    }
}
