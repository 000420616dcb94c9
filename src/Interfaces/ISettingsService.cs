/*
 * Declares the app settings store: service endpoints, sync timestamps per data set, user and crew
 * identity, job list filters, map display choices, API versions, license keys and login state.
 * Most members are get/set properties; HaveEndpoints, TokenExpirySeconds, ArcGisSDKLicenseKey and
 * BingMapKey are read-only and BaseUrl is write-only. ClearCachedSettings and ClearAllSettings are
 * the two reset calls.
 */
using DalvaNex.Client.Models;
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Interfaces
{
    public interface ISettingsService
    {
        bool HaveEndpoints { get; }
        /// <summary>
        /// BaseUrl can be set but not read, while ClientServiceUrl and AuthServiceUrl are each
        /// readable and settable.
        /// </summary>
        string BaseUrl { set; }
        string ClientServiceUrl { get; set; }
        string AuthServiceUrl { get; set; }
        bool ServiceUrlsLocked { get; set; }
        int SyncCheckSeconds { get; set; }
        /// <summary>
        /// Sync times are nullable DateTime values, so readers must handle null.
        /// </summary>
        DateTime? LastJobSyncTime { get; set; }
        DateTime? LastTreeNodeSyncTime { get; set; }
        /// <summary>
        /// Several data sets pair a SyncTime with a ToTime, both nullable.
        /// </summary>
        DateTime? LastTreeNodeToTime { get; set; }
        DateTime? LastDefectInspectionHistorySyncTime { get; set; }
        DateTime? LastDefectInspectionHistoryToTime { get; set; }
        DateTime? LastConditionInspectionHistorySyncTime { get; set; }
        DateTime? LastConditionInspectionHistoryToTime { get; set; }
        DateTime? LastInspectionNoDefectHistorySyncTime { get; set; }
        DateTime? LastInspectionNoDefectHistoryToTime { get; set; }
        DateTime? LastAssetClassPermissionsSyncTime { get; set; }
        DateTime? LastAssetAttributeSyncTime { get; set; }
        DateTime? LastAssetAttributeToTime { get; set; }
        DateTime? LastAssetExtraFieldSyncTime { get; set; }
        DateTime? LastAssetExtraFieldToTime { get; set; }
        /// <summary>
        /// Kept as a string beside the DateTime job sync time; the GIS sync time has the same
        /// pairing.
        /// </summary>
        string LastJobSyncTimeServer { get; set; }
        DateTime? LastStaticSyncTime { get; set; }
        DateTime? LastGisSyncTime { get; set; }
        string LastGisSyncTimeServer { get; set; }
        DateTime? LastMessageSyncTime { get; set; }
        bool IsDarkTheme { get; set; }
        bool IsStatusIndicator { get; set; }
        /// <summary>
        /// Crew ids as ints, while FilteredCrews below holds strings.
        /// </summary>
        List<int> Crews { get; set; }
        int UserId { get; set; }
        string UserFullName { get; set; }
        List<string> FilteredJobTypes { get; set; }
        List<string> FilteredPriorities { get; set; }
        List<string> FilteredJobStatuses { get; set; }
        List<string> FilteredCrews { get; set; }
        string SelectedCategory { get; set; }
        string SelectedStartOn { get; set; }
        string LanguageCode { get; set; }
        string SearchText { get; set; }
        bool IsChildJobs { get; set; }
        int? ParentJobMasterId { get; set; }
        string ParentTitle { get; set; }
        LoginSuccess LoginPayload { get; set; }
        bool IsLoggedIn { get; set; }
        /// <summary>
        /// Read-only, and a long rather than an int.
        /// </summary>
        long TokenExpirySeconds { get; }
        int StaticDataVersionNumber { get; set; }
        /// <summary>
        /// A separate static data version number kept beside StaticDataVersionNumber.
        /// </summary>
        int PrisaRaStaticDataVersionNumber { get; set; }
        bool CanManageAllJobTypes { get; set; }
        void ClearCachedSettings();
        string ArcGisSDKLicenseKey { get; }
        string BingMapKey { get; }
        bool IsAerialLayerToggled { get; set; }
        bool ShouldRememberExtentReturningFromJob { get; set; }
        bool ShouldShowAssetsOnJobListMap { get; set; }
        List<int> SelectedMapGroups { get; set; }
        List<int> SelectedAssetClasses { get; set; }
		string UserName { get; set; }
		string ExternalUserId { get; set; }
		/// <summary>
		/// API versions are int lists, one for the auth service and one for the client service.
		/// </summary>
		List<int> AuthApiVersions { get; set; }
		List<int> ClientApiVersions { get; set; }
        bool CanSyncOnlyOnWifi { get; set; }
        bool CanSavePhotosToGallery { get; set; }
        AuthenticationScheme AuthenticationScheme { get; set; }

        void ClearAllSettings();
    }
}
