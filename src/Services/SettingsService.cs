/*
 * Persists the app's user and sync settings in Xamarin.Essentials Preferences and keeps a lazily
 * filled in-memory copy of most of them in private fields. A getter fills its field from storage
 * on first read, and a setter updates the field and, in most cases, writes storage at once.
 * Several values use a sentinel for "not loaded" or "unset": a null field, DateTime.MinValue for
 * times, AuthProvider.Unknown, or a user id of 0. Job filters, category, start-on and search text
 * are stored under keys that gain a "Child" prefix while ParentJobMasterId is non-zero, so
 * child-job lists keep a separate set. Logging out resets those filters, a new login payload drops
 * the cached token expiry read from the JWT, and ClearAllSettings empties both the caches and
 * storage.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace DalvaNex.Client.Services
{
    /// <summary>
    /// Backing fields are caches and not the source of truth. A nullable field left null means
    /// "read Preferences on the next get", so setting a field back to null forces a reload rather
    /// than storing an empty value.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        /// <summary>
        /// Null until first read. After that it holds the stored value, or 60 when no value is
        /// stored.
        /// </summary>
        private int? _syncCheckSeconds;
        /// <summary>
        /// Server-side job sync stamp, kept as text with any trailing 'Z' stripped. An empty value
        /// here counts as not loaded, just as null does.
        /// </summary>
        private string _lastJobSyncTimeServer;
        /// <summary>
        /// The DateTime? fields from here on share one pattern. Null means not loaded or unset, and
        /// a stored DateTime.MinValue is turned back into null on read.
        /// </summary>
        private DateTime? _lastJobSyncTime;
        private DateTime? _lastTreeNodeSyncTime;
        private DateTime? _lastTreeNodeToTime;
        private DateTime? _lastDefectInspectionHistoryToTime;
        private DateTime? _lastDefectInspectionHistorySyncTime;
        private DateTime? _lastConditionInspectionHistoryToTime;
        private DateTime? _lastConditionInspectionHistorySyncTime;
        private DateTime? _lastAssetClassPermissionsSyncTime;
        private DateTime? _lastAssetAttributeSyncTime;
        private DateTime? _lastAssetAttributeToTime;
        private DateTime? _lastAssetExtraFieldSyncTime;
        private DateTime? _lastAssetExtraFieldToTime;
        private DateTime? _lastStaticSyncTime;
        private string _lastGisSyncTimeServer;
        private DateTime? _lastGisSyncTime;
        private DateTime? _lastMessageSyncTime;
        /// <summary>
        /// Logged-in flag. Writing false through the property also resets the per-user list
        /// filters.
        /// </summary>
        private bool? _isLoggedIn;
        /// <summary>
        /// The filter fields hold JSON text exactly as stored, not lists. Each get deserializes the
        /// text into a new list.
        /// </summary>
        private string _filteredJobTypes;
        private string _filteredJobStatuses;
        private string _filteredPriorities;
        private string _filteredCrews;
        private string _selectedCategory;
        private string _selectedStartOn;
        private string _languageCode;
        private string _searchText;
        private bool? _isChildJobs;
        /// <summary>
        /// Parent job id for the child-job list. A value of 0 selects the top-level filter keys in
        /// GetFilterPreferenceName.
        /// </summary>
        private int? _parentJobMasterId;
        private string _parentTitle;
        /// <summary>
        /// JSON text of the last LoginSuccess. An empty string means none is stored.
        /// </summary>
        private string _loginPayload;
        private bool? _isDarkTheme;
        private bool? _isStatusIndicator;
        /// <summary>
        /// AuthProvider.Unknown doubles as the "not loaded" marker, because this enum field cannot
        /// be null.
        /// </summary>
        private AuthProvider _authProvider;
        private bool? _canSyncOnlyOnWifi;
        private bool? _canSavePhotosToGallery;
        private string _clientServiceUrl;
        private string _authServiceUrl;
        /// <summary>
        /// Crew ids, parsed once from a comma-separated stored string.
        /// </summary>
        private List<int> _crews;
        /// <summary>
        /// A value of 0 means not loaded, so a real user id of 0 causes storage to be read on every
        /// get.
        /// </summary>
        private int _userId;
        private string _externalUserId;
        /// <summary>
        /// Derived from the access token's "exp" claim and never written to Preferences. It is
        /// reset by ClearCachedSettings and ClearAllSettings.
        /// </summary>
        private long? _tokenExpirySeconds;
        private int? _staticDataVersionNumber;
        private int? _prisaRaStaticDataVersionNumber;
        private bool? _canManageAllJobTypes;
        private bool? _isAerialLayerToggled;
        private string _selectedMapGroups;
        private string _selectedAssetClasses;
        private bool? _shouldRememberExtentReturningFromJob;
        private bool? _shouldShowAssetsOnJobListMap;
        /// <summary>
        /// Only mirrors the last value read or written. The getter reads storage on every call, so
        /// this field is never used as a cache.
        /// </summary>
        private bool _serviceUrlsLocked;
        private string _authApiVersions;
        private string _clientApiVersions;
        private DateTime? _lastInspectionNoDefectHistorySyncTime;
        private DateTime? _lastInspectionNoDefectHistoryToTime;
        /// <summary>
        /// Deserialized scheme object. Null means not loaded, or nothing is stored.
        /// </summary>
        private AuthenticationScheme _authenticationScheme;


        #region Setting Methods

        /// <summary>
        /// Returns every cache field listed here to its "not loaded" state and then wipes storage,
        /// so the next read of any property falls back to its default. Fields are cleared before
        /// storage so that no getter can return a stale cached value afterwards. _serviceUrlsLocked
        /// is not reset, but its getter always reads storage, so it reports false once storage is
        /// empty. UserFullName and UserName have no cache and read the emptied store directly.
        /// </summary>
        public void ClearAllSettings()
        {
            _isLoggedIn = null;
            _syncCheckSeconds = null;

            _lastJobSyncTime = null;
            // Empty rather than null, which works because the getter reloads when the helper
            // reports the field empty.
            _lastJobSyncTimeServer = string.Empty;

            _lastStaticSyncTime = null;

            _lastTreeNodeSyncTime = null;
            _lastTreeNodeToTime = null;
            _lastDefectInspectionHistorySyncTime = null;
            _lastDefectInspectionHistoryToTime = null;
            _lastConditionInspectionHistorySyncTime = null;
            _lastConditionInspectionHistoryToTime = null;
            _lastInspectionNoDefectHistorySyncTime = null;
            _lastInspectionNoDefectHistoryToTime = null;
            _lastAssetClassPermissionsSyncTime = null;
            _lastAssetAttributeSyncTime = null;
            _lastAssetAttributeToTime = null;
            _lastAssetExtraFieldSyncTime = null;
            _lastAssetExtraFieldToTime = null;
            // This string cache is set to null rather than empty. Its getter also reloads on an
            // empty value, so both lead to a fresh read.
            _lastGisSyncTimeServer = null;
            _lastGisSyncTime = null;
            _lastMessageSyncTime = null;

            _filteredJobStatuses = null;
            _filteredJobTypes = null;
            _filteredPriorities = null;
            _filteredCrews = null;

            _selectedCategory = null;
            _selectedStartOn = null;
            _languageCode = null;
            _searchText = null;

            _isChildJobs = null;
            _parentJobMasterId = null;
            _parentTitle = null;

            _loginPayload = null;
            // Unknown is this property's "not loaded" marker, so the next get reads storage again.
            _authProvider = AuthProvider.Unknown;
            // Null makes the next AuthenticationScheme get read storage and deserialize again.
            _authenticationScheme = null;
            _clientServiceUrl = null;
            _authServiceUrl = null;
            _crews = null;
            _externalUserId = null;
            _canManageAllJobTypes = null;
            _canSyncOnlyOnWifi = null;
            _canSavePhotosToGallery = null;

            _isDarkTheme = null;
            _isStatusIndicator = null;
            // Zero is UserId's "not loaded" marker, so the next get parses the stored string
            // again.
            _userId = 0;

            // Dropping the cached expiry makes TokenExpirySeconds decode the token again on its
            // next read.
            _tokenExpirySeconds = null;

            _staticDataVersionNumber = null;
            _isAerialLayerToggled = null;
            _selectedMapGroups = null;
            _selectedAssetClasses = null;
            _shouldRememberExtentReturningFromJob = null;
            _shouldShowAssetsOnJobListMap = null;

            _authApiVersions = null;
            _clientApiVersions = null;

            _prisaRaStaticDataVersionNumber = null;
            
            // Clears every stored key.
            Preferences.Clear();
        }

        /// <summary>
        /// Runs through the public setters, not the fields, so each reset value is also written to
        /// storage. The order matters. ParentJobMasterId has to be 0 before any filter setter runs,
        /// because each setter asks GetFilterPreferenceName for its key at the moment it writes.
        /// </summary>
        private void ClearLoggedOutUserSettings()
        {
            // The list goes back from the user's child jobs to the top level first.
            IsChildJobs = false;
            // The setter turns null into 0 and stores 0, so GetFilterPreferenceName yields keys
            // with no prefix from here on.
            ParentJobMasterId = null;
            ParentTitle = string.Empty;

            // One shared empty list is serialized to "[]" by each setter. Each later get therefore
            // deserializes a new empty list, so the shared instance is never handed out.
            var emptyList = new List<string>();
            FilteredJobStatuses = emptyList;
            FilteredJobTypes = emptyList;
            FilteredPriorities = emptyList;
            // These setters use GetFilterPreferenceName, so the top-level filter set is reset.
            FilteredCrews = emptyList;

            // "0" matches the getter's default, so a reset category reads the same as one never
            // set. SelectedStartOn is reset the same way.
            SelectedCategory = "0";
            SelectedStartOn = "0";
            // SearchText builds the same prefix inline, so it is also reset under the top-level
            // key.
            SearchText = string.Empty;
        }

        /// <summary>
        /// Builds a storage key from a property name, with a "Child" prefix while a parent job is
        /// set. For example, ParentJobMasterId 42 with "FilteredJobTypes" gives
        /// "ChildFilteredJobTypes", and a ParentJobMasterId of null or 0 gives "FilteredJobTypes"
        /// unchanged. Reading ParentJobMasterId may itself load it from storage.
        /// </summary>
        private string GetFilterPreferenceName(string settingPropertyName)
        {
            return ((ParentJobMasterId ?? 0) == 0 ? "" : "Child") + settingPropertyName;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Seconds value that is cached after the first read. The getter supplies 60 when nothing
        /// is stored, and the setter always writes storage.
        /// </summary>
        public int SyncCheckSeconds
        {
            get
            {
                if (_syncCheckSeconds == null)
                {
                    // use 60 seconds as default
                    _syncCheckSeconds = Preferences.Get("SyncCheckSeconds", 60);
                }
                // default 60
                return _syncCheckSeconds.Value;
            }
            set
            {
                _syncCheckSeconds = value;
                Preferences.Set("SyncCheckSeconds", _syncCheckSeconds.Value);
            }
        }

        /// <summary>
        /// Server-supplied sync stamp, kept as a plain string and never parsed here.
        /// </summary>
        public string LastJobSyncTimeServer
        {
            get
            {
                // The getter reloads while the cache is empty. So after ClearAllSettings, or when
                // nothing is stored, each get reads storage again and returns an empty string.
                if (StringHelper.IsEmpty(_lastJobSyncTimeServer))
                {
                    _lastJobSyncTimeServer = Preferences.Get("LastJobSyncTimeServer", string.Empty);
                }
                return _lastJobSyncTimeServer;
            }
            set
            {
                // A null value is ignored completely: neither the cache nor storage changes.
                if (value != null)
                {
                    // TrimEnd removes every trailing 'Z', not just one. For example, "12:30:00Z"
                    // is stored as "12:30:00".
                    _lastJobSyncTimeServer = value.TrimEnd('Z');
                    Preferences.Set("LastJobSyncTimeServer", _lastJobSyncTimeServer);
                }
            }
        }

        /// <summary>
        /// The local time of the last job sync, or null when none is recorded. This property sets
        /// the pattern that the other DateTime? settings below repeat with their own keys.
        /// </summary>
        public DateTime? LastJobSyncTime
        {
            get
            {
                if (_lastJobSyncTime == null)
                {
                    // DateTime.MinValue is the default passed to Preferences.Get, so a missing key
                    // comes back as MinValue here.
                    _lastJobSyncTime = Preferences.Get("LastJobSyncTime", DateTime.MinValue);
                }
                // Turns the MinValue sentinel into null. A missing key therefore reads as null
                // every time, and the next get tries storage again.
                if (_lastJobSyncTime == null || _lastJobSyncTime == DateTime.MinValue)
                    _lastJobSyncTime = null;

                return _lastJobSyncTime;
            }
            set
            {
                // Setting null clears only the cache. The next get reloads the previously stored
                // time. For example, after storing a time T and then setting null, the following
                // get returns T again.
                _lastJobSyncTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if(_lastJobSyncTime != null)
                {
                    Preferences.Set("LastJobSyncTime", _lastJobSyncTime.Value);
                }
            }
        }
        
        /// <summary>
        /// Tree-node sync stamp, stored under "LastTreeNodeSyncTime". A stored DateTime.MinValue is
        /// turned into null on read.
        /// </summary>
        public DateTime? LastTreeNodeSyncTime
        {
            get
            {
                if (_lastTreeNodeSyncTime == null)
                {
                    _lastTreeNodeSyncTime = Preferences.Get("LastTreeNodeSyncTime", DateTime.MinValue);
                }
                if (_lastTreeNodeSyncTime == null || _lastTreeNodeSyncTime == DateTime.MinValue)
                    _lastTreeNodeSyncTime = null;

                return _lastTreeNodeSyncTime;
            }
            set
            {
                // As with the other time settings, null leaves the stored value in place, so it
                // comes back on the next get.
                _lastTreeNodeSyncTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if (_lastTreeNodeSyncTime != null)
                {
                    Preferences.Set("LastTreeNodeSyncTime", _lastTreeNodeSyncTime.Value);
                }
            }
        }


        /// <summary>
        /// Paired "to" time for tree-node sync, stored under its own key. Its get and set follow
        /// the same MinValue and null rules as LastJobSyncTime.
        /// </summary>
        public DateTime? LastTreeNodeToTime
        {
            get
            {
                if (_lastTreeNodeToTime == null)
                {
                    _lastTreeNodeToTime = Preferences.Get("LastTreeNodeToTime", DateTime.MinValue);
                }
                if (_lastTreeNodeToTime == null || _lastTreeNodeToTime == DateTime.MinValue)
                    _lastTreeNodeToTime = null;

                return _lastTreeNodeToTime;
            }
            set
            {
                _lastTreeNodeToTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if (_lastTreeNodeToTime != null)
                {
                    Preferences.Set("LastTreeNodeToTime", _lastTreeNodeToTime.Value);
                }
            }
        }



        /// <summary>
        /// Defect inspection history "to" time. It follows the same load-once, MinValue-to-null
        /// pattern.
        /// </summary>
        public DateTime? LastDefectInspectionHistoryToTime
        {
            get
            {
                if (_lastDefectInspectionHistoryToTime == null)
                {
                    _lastDefectInspectionHistoryToTime = Preferences.Get("LastDefectInspectionHistoryToTime", DateTime.MinValue);
                }
                if (_lastDefectInspectionHistoryToTime == null || _lastDefectInspectionHistoryToTime == DateTime.MinValue)
                    _lastDefectInspectionHistoryToTime = null;

                return _lastDefectInspectionHistoryToTime;
            }
            set
            {
                _lastDefectInspectionHistoryToTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if (_lastDefectInspectionHistoryToTime != null)
                {
                    Preferences.Set("LastDefectInspectionHistoryToTime", _lastDefectInspectionHistoryToTime.Value);
                }
            }
        }

        /// <summary>
        /// Defect inspection history sync time, stored under "LastDefectInspectionHistorySyncTime".
        /// Setting null has no lasting effect on storage.
        /// </summary>
        public DateTime? LastDefectInspectionHistorySyncTime
        {
            get
            {
                if (_lastDefectInspectionHistorySyncTime == null)
                {
                    _lastDefectInspectionHistorySyncTime = Preferences.Get("LastDefectInspectionHistorySyncTime", DateTime.MinValue);
                }
                if (_lastDefectInspectionHistorySyncTime == null || _lastDefectInspectionHistorySyncTime == DateTime.MinValue)
                    _lastDefectInspectionHistorySyncTime = null;

                return _lastDefectInspectionHistorySyncTime;
            }
            set
            {
                _lastDefectInspectionHistorySyncTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if (_lastDefectInspectionHistorySyncTime != null)
                {
                    Preferences.Set("LastDefectInspectionHistorySyncTime", _lastDefectInspectionHistorySyncTime.Value);
                }
            }
        }

        /// <summary>
        /// Condition inspection history "to" time, with the same caching and null handling as the
        /// other time settings.
        /// </summary>
        public DateTime? LastConditionInspectionHistoryToTime
        {
            get
            {
                if (_lastConditionInspectionHistoryToTime == null)
                {
                    _lastConditionInspectionHistoryToTime = Preferences.Get("LastConditionInspectionHistoryToTime", DateTime.MinValue);
                }
                if (_lastConditionInspectionHistoryToTime == null || _lastConditionInspectionHistoryToTime == DateTime.MinValue)
                    _lastConditionInspectionHistoryToTime = null;

                return _lastConditionInspectionHistoryToTime;
            }
            set
            {
                _lastConditionInspectionHistoryToTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if (_lastConditionInspectionHistoryToTime != null)
                {
                    Preferences.Set("LastConditionInspectionHistoryToTime", _lastConditionInspectionHistoryToTime.Value);
                }
            }
        }

        /// <summary>
        /// Condition inspection history sync time. A missing key reads as null and is looked up
        /// again on each get.
        /// </summary>
        public DateTime? LastConditionInspectionHistorySyncTime
        {
            get
            {
                if (_lastConditionInspectionHistorySyncTime == null)
                {
                    _lastConditionInspectionHistorySyncTime = Preferences.Get("LastConditionInspectionHistorySyncTime", DateTime.MinValue);
                }
                if (_lastConditionInspectionHistorySyncTime == null || _lastConditionInspectionHistorySyncTime == DateTime.MinValue)
                    _lastConditionInspectionHistorySyncTime = null;

                return _lastConditionInspectionHistorySyncTime;
            }
            set
            {
                _lastConditionInspectionHistorySyncTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if (_lastConditionInspectionHistorySyncTime != null)
                {
                    Preferences.Set("LastConditionInspectionHistorySyncTime", _lastConditionInspectionHistorySyncTime.Value);
                }
            }
        }

        /// <summary>
        /// Asset class permissions sync time, under its own key and with the shared DateTime?
        /// pattern.
        /// </summary>
        public DateTime? LastAssetClassPermissionsSyncTime
        {
            get
            {
                if (_lastAssetClassPermissionsSyncTime == null)
                {
                    _lastAssetClassPermissionsSyncTime = Preferences.Get("LastAssetClassPermissionsSyncTime", DateTime.MinValue);
                }
                if (_lastAssetClassPermissionsSyncTime == null || _lastAssetClassPermissionsSyncTime == DateTime.MinValue)
                    _lastAssetClassPermissionsSyncTime = null;

                return _lastAssetClassPermissionsSyncTime;
            }
            set
            {
                _lastAssetClassPermissionsSyncTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if (_lastAssetClassPermissionsSyncTime != null)
                {
                    Preferences.Set("LastAssetClassPermissionsSyncTime", _lastAssetClassPermissionsSyncTime.Value);
                }
            }
        }

        /// <summary>
        /// Asset attribute sync time. Like its "to" counterpart below, it keeps a stored value when
        /// null is assigned.
        /// </summary>
        public DateTime? LastAssetAttributeSyncTime
        {
            get
            {
                if (_lastAssetAttributeSyncTime == null)
                {
                    _lastAssetAttributeSyncTime = Preferences.Get("LastAssetAttributeSyncTime", DateTime.MinValue);
                }
                if (_lastAssetAttributeSyncTime == null || _lastAssetAttributeSyncTime == DateTime.MinValue)
                    _lastAssetAttributeSyncTime = null;

                return _lastAssetAttributeSyncTime;
            }
            set
            {
                _lastAssetAttributeSyncTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if (_lastAssetAttributeSyncTime != null)
                {
                    Preferences.Set("LastAssetAttributeSyncTime", _lastAssetAttributeSyncTime.Value);
                }
            }
        }

        /// <summary>
        /// Asset attribute "to" time, with the same MinValue-as-null rule on read.
        /// </summary>
        public DateTime? LastAssetAttributeToTime
        {
            get
            {
                if (_lastAssetAttributeToTime == null)
                {
                    _lastAssetAttributeToTime = Preferences.Get("LastAssetAttributeToTime", DateTime.MinValue);
                }
                if (_lastAssetAttributeToTime == null || _lastAssetAttributeToTime == DateTime.MinValue)
                    _lastAssetAttributeToTime = null;

                return _lastAssetAttributeToTime;
            }
            set
            {
                _lastAssetAttributeToTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if (_lastAssetAttributeToTime != null)
                {
                    Preferences.Set("LastAssetAttributeToTime", _lastAssetAttributeToTime.Value);
                }
            }
        }

        /// <summary>
        /// Asset extra field sync time, cached after the first non-MinValue read.
        /// </summary>
        public DateTime? LastAssetExtraFieldSyncTime
        {
            get
            {
                if (_lastAssetExtraFieldSyncTime == null)
                {
                    _lastAssetExtraFieldSyncTime = Preferences.Get("LastAssetExtraFieldSyncTime", DateTime.MinValue);
                }
                if (_lastAssetExtraFieldSyncTime == null || _lastAssetExtraFieldSyncTime == DateTime.MinValue)
                    _lastAssetExtraFieldSyncTime = null;

                return _lastAssetExtraFieldSyncTime;
            }
            set
            {
                _lastAssetExtraFieldSyncTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if (_lastAssetExtraFieldSyncTime != null)
                {
                    Preferences.Set("LastAssetExtraFieldSyncTime", _lastAssetExtraFieldSyncTime.Value);
                }
            }
        }

        /// <summary>
        /// Asset extra field "to" time, following the shared DateTime? pattern.
        /// </summary>
        public DateTime? LastAssetExtraFieldToTime
        {
            get
            {
                if (_lastAssetExtraFieldToTime == null)
                {
                    _lastAssetExtraFieldToTime = Preferences.Get("LastAssetExtraFieldToTime", DateTime.MinValue);
                }
                if (_lastAssetExtraFieldToTime == null || _lastAssetExtraFieldToTime == DateTime.MinValue)
                    _lastAssetExtraFieldToTime = null;

                return _lastAssetExtraFieldToTime;
            }
            set
            {
                _lastAssetExtraFieldToTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if (_lastAssetExtraFieldToTime != null)
                {
                    Preferences.Set("LastAssetExtraFieldToTime", _lastAssetExtraFieldToTime.Value);
                }
            }
        }

        /// <summary>
        /// Static data sync time. ClearAllSettings is the only path shown that removes it from
        /// storage.
        /// </summary>
        public DateTime? LastStaticSyncTime
        {
            get
            {
                if (_lastStaticSyncTime == null)
                {
                    _lastStaticSyncTime = Preferences.Get("LastStaticSyncTime", DateTime.MinValue);
                }
                if (_lastStaticSyncTime == null || _lastStaticSyncTime == DateTime.MinValue)
                    _lastStaticSyncTime = null;

                return _lastStaticSyncTime;
            }
            set
            {
                _lastStaticSyncTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if (_lastStaticSyncTime != null)
                {
                    Preferences.Set("LastStaticSyncTime", _lastStaticSyncTime.Value);
                }
            }
        }

        /// <summary>
        /// GIS counterpart of LastJobSyncTimeServer: null is ignored, trailing 'Z' characters are
        /// stripped, and an empty cache triggers a reload.
        /// </summary>
        public string LastGisSyncTimeServer
        {
            get
            {
                if (StringHelper.IsEmpty(_lastGisSyncTimeServer))
                {
                    _lastGisSyncTimeServer = Preferences.Get("LastGisSyncTimeServer", string.Empty);
                }
                return _lastGisSyncTimeServer;
            }
            set
            {
                if (value != null)
                {
                    _lastGisSyncTimeServer = value.TrimEnd('Z');
                    Preferences.Set("LastGisSyncTimeServer", _lastGisSyncTimeServer);
                }
            }
        }

        /// <summary>
        /// GIS sync time, with the same MinValue-as-null handling as the other time settings.
        /// </summary>
        public DateTime? LastGisSyncTime
        {
            get
            {
                if (_lastGisSyncTime == null)
                {
                    _lastGisSyncTime = Preferences.Get("LastGisSyncTime", DateTime.MinValue);
                }

                if (_lastGisSyncTime == null || _lastGisSyncTime == DateTime.MinValue)
                    _lastGisSyncTime = null;

                return _lastGisSyncTime;
            }
            set
            {
                _lastGisSyncTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if (_lastGisSyncTime != null)
                {
                    Preferences.Set("LastGisSyncTime", _lastGisSyncTime.Value);
                }
            }
        }

        /// <summary>
        /// Message sync time. It reads like the other time settings, but it is the only one shown
        /// whose setter can also reset storage.
        /// </summary>
        public DateTime? LastMessageSyncTime
        {
            get
            {
                if (_lastMessageSyncTime == null)
                {
                    _lastMessageSyncTime = Preferences.Get("LastMessageSyncTime", DateTime.MinValue);
                }
                if (_lastMessageSyncTime == null || _lastMessageSyncTime == DateTime.MinValue)
                    _lastMessageSyncTime = null;

                return _lastMessageSyncTime;
            }
            set
            {
                _lastMessageSyncTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it saves DateTime.MinValue (unlike other datetime settings.)
                if (_lastMessageSyncTime != null)
                {
                    Preferences.Set("LastMessageSyncTime", _lastMessageSyncTime.Value);
                }
                else
                {
                    // Storing MinValue means the next get maps it to null. Setting null therefore
                    // clears this setting for good, unlike the other times.
                    Preferences.Set("LastMessageSyncTime", DateTime.MinValue);
                }
            }
        }

        /// <summary>
        /// Cached flag with a default of false. The setter always writes storage before it runs any
        /// logout reset.
        /// </summary>
        public bool IsLoggedIn
        {
            get
            {
                if (_isLoggedIn == null)
                {
                    _isLoggedIn = Preferences.Get("IsLoggedIn", false);
                }
                return _isLoggedIn.Value;
            }
            set
            {
                _isLoggedIn = value;
                Preferences.Set("IsLoggedIn", _isLoggedIn.Value);
                
                // clear user specific settings when logged out
                if (_isLoggedIn == false)
                {
                    // Runs each time false is assigned, even when the user was already logged out,
                    // and rewrites the filter keys each time.
                    ClearLoggedOutUserSettings();
                }
            }
        }

        /// <summary>
        /// Job-type filter, stored as a JSON array of strings under a key that depends on
        /// ParentJobMasterId. Each get returns a newly deserialized list, so changes to the
        /// returned list are not saved until it is assigned back.
        /// </summary>
        public List<string> FilteredJobTypes
        {
            get
            {
                if (_filteredJobTypes == null)
                {
                    // The key is chosen when the cache is first filled. Later reads use the cached
                    // text without checking the key again.
                    _filteredJobTypes = Preferences.Get(GetFilterPreferenceName(nameof(FilteredJobTypes)), string.Empty);
                }
                var result = new List<string>();
                if (StringHelper.NotEmpty(_filteredJobTypes))
                {
                    result = JsonConvert.DeserializeObject<List<string>>(_filteredJobTypes);
                }
                return result;
            }
            set
            {
                // Note: do NOT set to empty string - this will crash
                // on next read when attempting to deserialize
                if (value == null)
                {
                    // Null clears only the cache, so the next get reads whatever is still stored
                    // under the current key.
                    _filteredJobTypes = null;
                }
                else
                {
                    // For example, a list holding "2" and "5" is stored as ["2","5"], and an empty
                    // list is stored as [].
                    _filteredJobTypes = JsonConvert.SerializeObject(value);
                    Preferences.Set(GetFilterPreferenceName(nameof(FilteredJobTypes)), _filteredJobTypes);
                }
            }
        }

        /// <summary>
        /// Job-status filter, stored as JSON under a key from GetFilterPreferenceName. Null clears
        /// only the cache, and each get returns a new list.
        /// </summary>
        public List<string> FilteredJobStatuses
        {
            get
            {
                if (_filteredJobStatuses == null)
                {
                    _filteredJobStatuses = Preferences.Get(GetFilterPreferenceName(nameof(FilteredJobStatuses)), string.Empty);
                }
                var result = new List<string>();
                if (StringHelper.NotEmpty(_filteredJobStatuses))
                {
                    result = JsonConvert.DeserializeObject<List<string>>(_filteredJobStatuses);
                }
                return result;
            }
            set
            {
                // Note: do NOT set to empty string - this will crash
                // on next read when attempting to deserialize
                if (value == null)
                {
                    _filteredJobStatuses = null;
                }
                else
                {
                    _filteredJobStatuses = JsonConvert.SerializeObject(value);
                    Preferences.Set(GetFilterPreferenceName(nameof(FilteredJobStatuses)), _filteredJobStatuses);
                }
            }
        }

        /// <summary>
        /// Priority filter, with the same JSON storage, key prefix and null handling as
        /// FilteredJobTypes.
        /// </summary>
        public List<string> FilteredPriorities
        {
            get
            {
                if (_filteredPriorities == null)
                {
                    _filteredPriorities = Preferences.Get(GetFilterPreferenceName(nameof(FilteredPriorities)), string.Empty);
                }
                var result = new List<string>();
                if (StringHelper.NotEmpty(_filteredPriorities))
                {
                    result = JsonConvert.DeserializeObject<List<string>>(_filteredPriorities);
                }
                return result;
            }
            set
            {
                // Note: do NOT set to empty string - this will crash
                // on next read when attempting to deserialize
                if (value == null)
                {
                    _filteredPriorities = null;
                }
                else
                {
                    _filteredPriorities = JsonConvert.SerializeObject(value);
                    Preferences.Set(GetFilterPreferenceName(nameof(FilteredPriorities)), _filteredPriorities);
                }
            }
        }

        /// <summary>
        /// Crew filter, kept as JSON strings. This is separate from the numeric Crews property
        /// further down.
        /// </summary>
        public List<string> FilteredCrews
        {
            get
            {
                if (_filteredCrews == null)
                {
                    _filteredCrews = Preferences.Get(GetFilterPreferenceName(nameof(FilteredCrews)), string.Empty);
                }
                var result = new List<string>();
                if (StringHelper.NotEmpty(_filteredCrews))
                {
                    result = JsonConvert.DeserializeObject<List<string>>(_filteredCrews);
                }
                return result;
            }
            set
            {
                // Note: do NOT set to empty string - this will crash
                // on next read when attempting to deserialize
                if (value == null)
                {
                    _filteredCrews = null;
                }
                else
                {
                    _filteredCrews = JsonConvert.SerializeObject(value);
                    Preferences.Set(GetFilterPreferenceName(nameof(FilteredCrews)), _filteredCrews);
                }
            }
        }

        /// <summary>
        /// Category choice as text, defaulting to "0", under a key that gains the "Child" prefix
        /// for child-job lists.
        /// </summary>
        public string SelectedCategory
        {
            get
            {
                if (_selectedCategory == null)
                {
                    _selectedCategory = Preferences.Get(GetFilterPreferenceName(nameof(SelectedCategory)), "0");
                }
                return _selectedCategory;
            }
            set
            {
                _selectedCategory = value;
                // Null clears the cache without writing, so the next get reloads the stored value
                // or "0".
                if (_selectedCategory != null)
                {
                    Preferences.Set(GetFilterPreferenceName(nameof(SelectedCategory)), _selectedCategory);
                }
            }
        }

        /// <summary>
        /// Start-on choice as text, with the same default of "0", key prefix and null handling as
        /// SelectedCategory.
        /// </summary>
        public string SelectedStartOn
        {
            get
            {
                if (_selectedStartOn == null)
                {
                    _selectedStartOn = Preferences.Get(GetFilterPreferenceName(nameof(SelectedStartOn)), "0");
                }
                return _selectedStartOn;
            }
            set
            {
                _selectedStartOn = value;
                if (_selectedStartOn != null)
                {
                    Preferences.Set(GetFilterPreferenceName(nameof(SelectedStartOn)), _selectedStartOn);
                }
            }
        }

        /// <summary>
        /// Language code, defaulting to "en" when nothing is stored. The setter writes whatever it
        /// is given.
        /// </summary>
        public string LanguageCode
        {
            get
            {
                if (_languageCode == null)
                {
                    _languageCode = Preferences.Get("LanguageCode", "en");
                }
                return _languageCode;
            }
            set
            {
                _languageCode = value;
                Preferences.Set("LanguageCode", _languageCode);
            }
        }

        /// <summary>
        /// Search text under "SearchText" or "ChildSearchText". The prefix rule is written out here
        /// instead of going through GetFilterPreferenceName, so the two must be changed together.
        /// </summary>
        public string SearchText
        {
            get
            {
                if (_searchText == null)
                {
                    _searchText = Preferences.Get(((ParentJobMasterId ?? 0) == 0 ? "" : "Child") + "SearchText", "");
                }
                return _searchText;
            }
            set
            {
                _searchText = value;
                // Null clears only the cache, and the next get reloads the stored text or "".
                if (_searchText != null)
                {
                    Preferences.Set(((ParentJobMasterId ?? 0) == 0 ? "" : "Child") + "SearchText", _searchText);
                }
            }
        }

        /// <summary>
        /// Flag for whether the job list is showing child jobs, defaulting to false.
        /// </summary>
        public bool IsChildJobs
        {
            get
            {
                if (_isChildJobs == null)
                {
                    _isChildJobs = Preferences.Get("IsChildJobs", false);
                }
                return _isChildJobs.Value;
            }
            set
            {
                _isChildJobs = value;
                Preferences.Set("IsChildJobs", _isChildJobs.Value);
            }
        }

        /// <summary>
        /// Parent job id, declared nullable. After the first get it is never null, because a
        /// missing key reads as 0.
        /// </summary>
        public int? ParentJobMasterId
        {
            get
            {
                if (_parentJobMasterId == null)
                {
                    _parentJobMasterId = Preferences.Get("ParentJobMasterId", 0);
                }
                return _parentJobMasterId;
            }
            set
            {
                // A null assignment is stored as 0, which GetFilterPreferenceName treats the same
                // as no parent.
                _parentJobMasterId = value ?? 0;
                Preferences.Set("ParentJobMasterId", _parentJobMasterId.Value);
            }
        }

        /// <summary>
        /// Parent job title, defaulting to "", that is written to storage on every set.
        /// </summary>
        public string ParentTitle
        {
            get
            {
                if (_parentTitle == null)
                {
                    _parentTitle = Preferences.Get("ParentTitle", "");
                }
                return _parentTitle;
            }
            set
            {
                _parentTitle = value;
                Preferences.Set("ParentTitle", _parentTitle);
            }
        }

        /// <summary>
        /// Login result, stored as JSON. When nothing is stored, a get returns a new, empty
        /// LoginSuccess instead of null.
        /// </summary>
        public LoginSuccess LoginPayload
        {
            get
            {
                // The getter keeps retrying storage while the cached text is empty, so a missing
                // payload is looked up on every get.
                if (StringHelper.IsEmpty(_loginPayload))
                {
                    _loginPayload = Preferences.Get("LoginPayload", string.Empty);
                }
                var result = new LoginSuccess();
                if (StringHelper.NotEmpty(_loginPayload))
                {
                    // The text is deserialized on every get, so each caller gets its own object.
                    // Editing that object does not change what is stored.
                    result = JsonConvert.DeserializeObject<LoginSuccess>(_loginPayload);
                }
                return result;
            }
            set
            {
                // Note: do NOT set to empty string - this will crash
                // on next read when attempting to deserialize
                _loginPayload = string.Empty;
                if (value != null)
                {
                    _loginPayload = JsonConvert.SerializeObject(value);
                }
                // Storage is always written, including the empty string for a null payload.
                Preferences.Set("LoginPayload", _loginPayload);

                // LoginPayload has changed (logging in or out), so clear any cached properties
                ClearCachedSettings();
            }
        }

        /// <summary>
        /// Theme flag. Reads fall back to true when nothing is stored.
        /// </summary>
        public bool IsDarkTheme
        {
            get
            {
                if (_isDarkTheme == null)
                {
                    // default true (Dark Mode)
                    _isDarkTheme = Preferences.Get("IsDarkTheme", true);
                }
                return _isDarkTheme.Value;
            }
            set
            {
                _isDarkTheme = value;
                Preferences.Set("IsDarkTheme", _isDarkTheme.Value);
            }
        }

        /// <summary>
        /// Status indicator flag, also falling back to true when nothing is stored.
        /// </summary>
        public bool IsStatusIndicator
        {
            get
            {
                if (_isStatusIndicator == null)
                {
                    // default true (use status indicator)
                    _isStatusIndicator = Preferences.Get("IsStatusIndicator", true);
                }
                return _isStatusIndicator.Value;
            }
            set
            {
                _isStatusIndicator = value;
                Preferences.Set("IsStatusIndicator", _isStatusIndicator.Value);
            }
        }

        public AuthProvider AuthProvider
        {
            get
            {
                // AuthProvider.Unknown also means "not loaded", so while the stored value is Unknown,
                // storage is read on every get.
                if (_authProvider == AuthProvider.Unknown)
                {
                    // The enum is stored as its int value and cast back here, and a missing key
                    // yields Unknown.
                    _authProvider = (AuthProvider)Preferences.Get("AuthProvider", (int)AuthProvider.Unknown);
                }
                return _authProvider;
            }
            set
            {
                _authProvider = value;
                // Writes the raw int of whatever value is assigned, including Unknown.
                Preferences.Set("AuthProvider", (int)value);
            }
        }

        /// <summary>
        /// Wi-Fi-only sync flag, defaulting to false and written to storage on every set.
        /// </summary>
        public bool CanSyncOnlyOnWifi
        {
            get
            {
                if (_canSyncOnlyOnWifi == null)
                {
                    _canSyncOnlyOnWifi = Preferences.Get("CanSyncOnlyOnWifi", false);
                }
                return _canSyncOnlyOnWifi.Value;
            }
            set
            {
                _canSyncOnlyOnWifi = value;
                Preferences.Set("CanSyncOnlyOnWifi", _canSyncOnlyOnWifi.Value);
            }
        }

        /// <summary>
        /// Gallery-save flag, defaulting to false and cached after the first read.
        /// </summary>
        public bool CanSavePhotosToGallery
        {
            get
            {
                if (_canSavePhotosToGallery == null)
                {
                    _canSavePhotosToGallery = Preferences.Get("CanSavePhotosToGallery", false);
                }
                return _canSavePhotosToGallery.Value;
            }
            set
            {
                _canSavePhotosToGallery = value;
                Preferences.Set("CanSavePhotosToGallery", _canSavePhotosToGallery.Value);
            }
        }

        /// <summary>
        /// True only when both service URLs are non-empty, as judged by the helper. Reading them
        /// here may load them from storage.
        /// </summary>
        public bool HaveEndpoints
        {
            get
            {
                return StringHelper.NotEmpty(ClientServiceUrl) && StringHelper.NotEmpty(AuthServiceUrl);
            }
        }

        /// <summary>
        /// Write-only. A non-empty base URL produces both service URLs by joining it with fixed API
        /// paths, and both are stored by their own setters. An empty value changes nothing.
        /// </summary>
        public string BaseUrl
        {
            set
            {
                if (StringHelper.NotEmpty(value))
                {
                    ClientServiceUrl = StringHelper.Join(value, "dalvaNex.api.client/api/v1");
                    AuthServiceUrl = StringHelper.Join(value, "dalvaNex.api.auth/api/v1");
                }
            }
        }

        /// <summary>
        /// Client service URL. The getter reads storage while the cache is empty, so a missing URL
        /// is retried on every get.
        /// </summary>
        public string ClientServiceUrl
        {
            get
            {
                if (StringHelper.IsEmpty(_clientServiceUrl))
                {
                    _clientServiceUrl = Preferences.Get("ClientServiceUrl", string.Empty);
                }
                return _clientServiceUrl;
            }
            set
            {
                _clientServiceUrl = value;
                Preferences.Set("ClientServiceUrl", _clientServiceUrl);
            }
        }

        /// <summary>
        /// Auth service URL, with the same empty-means-reload caching as ClientServiceUrl.
        /// </summary>
        public string AuthServiceUrl
        {
            get
            {
                if (StringHelper.IsEmpty(_authServiceUrl))
                {
                    _authServiceUrl = Preferences.Get("AuthServiceUrl", string.Empty);
                }
                return _authServiceUrl;
            }
            set
            {
                _authServiceUrl = value;
                Preferences.Set("AuthServiceUrl", _authServiceUrl);
            }
        }

        /// <summary>
        /// Numeric crew ids, stored as a comma-separated string. The list is cached, so the same
        /// instance is returned on every get.
        /// </summary>
        public List<int> Crews
        {
            get
            {
                if (_crews == null)
                {
                    var crewsString = Preferences.Get("Crews", string.Empty);
                    // For example, "3,7" becomes [3, 7] and "" becomes an empty list. A part that
                    // is not an integer makes Convert.ToInt32 throw.
                    _crews = !string.IsNullOrEmpty(crewsString)
                            ? crewsString.Split(',').Select(crewIdString => Convert.ToInt32(crewIdString)).ToList()
                            : new List<int>();
                }

                return _crews;
            }
            set
            {
                _crews = value;
                // For example, [3, 7] is stored as "3,7", and an empty list is stored as "".
                Preferences.Set("Crews", string.Join(",", _crews));
            }
        }

        /// <summary>
        /// User id, stored as a decimal string and cached as an int.
        /// </summary>
        public int UserId
        {
            get
            {
                if (_userId == 0)
                {
                    var userIdString = Preferences.Get("UserId", string.Empty);
                    // A missing or empty stored string gives 0, which leaves the cache in its "not
                    // loaded" state.
                    _userId = !string.IsNullOrEmpty(userIdString) ? Convert.ToInt32(userIdString) : 0;
                }

                return _userId;
            }

            set
            {
                _userId = value;
                // The int is turned into text before it is stored, so the stored form matches what
                // the getter parses.
                var userId = _userId.ToString();
                Preferences.Set("UserId", userId);
            }
        }

        /// <summary>
        /// Full name, with no cache: each get and set goes straight to storage.
        /// </summary>
        public string UserFullName
        {
            get
            {
                return Preferences.Get("UserFullName", string.Empty);
            }

            set
            {
                Preferences.Set("UserFullName", value);
            }
        }

        /// <summary>
        /// User name, also read from and written to storage directly on every access.
        /// </summary>
        public string UserName
        {
            get
            {
                return Preferences.Get("UserName", string.Empty);
            }

            set
            {
                Preferences.Set("UserName", value);
            }
        }

        /// <summary>
        /// External user id. A value the helper reports as empty is read from storage again on the
        /// next get.
        /// </summary>
        public string ExternalUserId
        {
            get
            {
                if (StringHelper.IsEmpty(_externalUserId))
                {
                    _externalUserId = Preferences.Get("ExternalUserId", string.Empty);
                }
                return _externalUserId;
            }

            set
            {
                _externalUserId = value;
                Preferences.Set("ExternalUserId", _externalUserId);
            }
        }

        /// <summary>
        /// Read-only expiry taken from the access token's "exp" claim, which in a JWT is a count of
        /// seconds since the Unix epoch. It is decoded once and then cached.
        /// </summary>
        public long TokenExpirySeconds
        {
            get
            {
                if (_tokenExpirySeconds == null)
                {
                    // GetClaim returns an empty string when there is no token or no such claim.
                    // The value is passed to the helper conversion as it is.
                    var epochTime = GetClaim("exp");
                    _tokenExpirySeconds = StringHelper.ToLong(epochTime);
                }

                return _tokenExpirySeconds.Value;
            }
        }

        /// <summary>
        /// Static data version number, defaulting to 0 when nothing is stored.
        /// </summary>
        public int StaticDataVersionNumber
        {
            get
            {
                if (_staticDataVersionNumber == null)
                {
                    _staticDataVersionNumber = Preferences.Get("StaticDataVersionNumber", 0);
                }

                return _staticDataVersionNumber.Value;
            }
            set
            {
                _staticDataVersionNumber = value;
                Preferences.Set("StaticDataVersionNumber", _staticDataVersionNumber.Value);
            }
        }

        /// <summary>
        /// Version number for a second static data set, also defaulting to 0 and cached after the
        /// first read.
        /// </summary>
        public int PrisaRaStaticDataVersionNumber
        {
            get
            {
                if (_prisaRaStaticDataVersionNumber == null)
                {
                    _prisaRaStaticDataVersionNumber = Preferences.Get("PrisaRaStaticDataVersionNumber", 0);
                }

                return _prisaRaStaticDataVersionNumber.Value;
            }
            set
            {
                _prisaRaStaticDataVersionNumber = value;
                Preferences.Set("PrisaRaStaticDataVersionNumber", _prisaRaStaticDataVersionNumber.Value);
            }
        }
        
        /// <summary>
        /// Permission flag, defaulting to false until a value is stored.
        /// </summary>
        public bool CanManageAllJobTypes
        {
            get
            {
                if (_canManageAllJobTypes == null)
                {
                    _canManageAllJobTypes = Preferences.Get("CanManageAllJobTypes", false);
                }
                return _canManageAllJobTypes.Value;
            }
            set
            {
                _canManageAllJobTypes = value;
                Preferences.Set("CanManageAllJobTypes", _canManageAllJobTypes.Value);
            }
        }

        #endregion

        // token has changed, so clear any cached properties
        public void ClearCachedSettings()
        {
            // Only the token-derived expiry is cleared. Every other cache keeps its value.
            _tokenExpirySeconds = null;
        }

        /// <summary>
        /// Decodes the stored access token and returns the value of the first claim whose type
        /// matches, or an empty string when the token can't be read or has no such claim. No
        /// signature or lifetime check is made. Each reference to LoginPayload deserializes the
        /// stored JSON again.
        /// </summary>
        private string GetClaim(string claimType)
        {
            string claimValue = string.Empty;
            if (LoginPayload != null)
            {
                var handler = new JwtSecurityTokenHandler();
                // CanReadToken checks that the text is in JWT form before ReadJwtToken parses it,
                // so a malformed token leads to an empty result here and is not passed on to
                // ReadJwtToken.
                if (handler.CanReadToken(LoginPayload.AccessToken))
                {
                    var jwtToken = handler.ReadJwtToken(LoginPayload.AccessToken);
                    foreach (Claim claim in jwtToken.Claims)
                    {
                        // Only the first matching claim is used. Any later claims of the same type
                        // are skipped.
                        if (StringHelper.SameAs(claim.Type, claimType))
                        {
                            claimValue = claim.Value;
                            break;
                        }
                    }
                }
            }
            return claimValue;
        }

        #region Fixed Values

        /// <summary>
        /// Returned as a constant, never read from or written to Preferences, so ClearAllSettings
        /// does not affect it.
        /// </summary>
        public string ArcGisSDKLicenseKey
        {
            get
            {
                return "YOUR_ARCGIS_RUNTIME_LICENSE_KEY";
            }
        }

        /// <summary>
        /// Also a constant value, kept out of Preferences.
        /// </summary>
        public string BingMapKey
        {
            get
            {
                return "YOUR_BING_MAPS_KEY";
            }
        }

        #endregion Fixed Values

        #region Map Charting History

        /// <summary>
        /// Aerial layer flag, defaulting to false when nothing is stored.
        /// </summary>
        public bool IsAerialLayerToggled
        {
            get
            {
                if (_isAerialLayerToggled == null)
                {
                    _isAerialLayerToggled = Preferences.Get("IsAerialLayerToggled", false);
                }
                return _isAerialLayerToggled.Value;
            }
            set
            {
                _isAerialLayerToggled = value;
                Preferences.Set("IsAerialLayerToggled", _isAerialLayerToggled.Value);
            }
        }

        /// <summary>
        /// Chosen map group ids, stored as a JSON array of ints, for example [1,4]. Each get
        /// deserializes a new list.
        /// </summary>
        public List<int> SelectedMapGroups

        {
            get
            {
                if (_selectedMapGroups == null)
                {
                    _selectedMapGroups = Preferences.Get("SelectedMapGroups", string.Empty);
                }
                var result = new List<int>();
                if (StringHelper.NotEmpty(_selectedMapGroups))
                {
                    result = JsonConvert.DeserializeObject<List<int>>(_selectedMapGroups);
                }
                return result;
            }
            set
            {
                // Note: do NOT set to empty string - this will crash
                // on next read when attempting to deserialize
                _selectedMapGroups = string.Empty;
                // Null is stored as an empty string, which the getter turns into an empty list.
                // Unlike the filter setters, null here does clear storage.
                if (value != null)
                {
                    _selectedMapGroups = JsonConvert.SerializeObject(value);
                }
                Preferences.Set("SelectedMapGroups", _selectedMapGroups);
            }
        }
        
        /// <summary>
        /// Chosen asset class ids, using the same JSON int storage and null-to-empty handling as
        /// SelectedMapGroups.
        /// </summary>
        public List<int> SelectedAssetClasses

        {
            get
            {
                if (_selectedAssetClasses == null)
                {
                    _selectedAssetClasses = Preferences.Get("SelectedAssetClasses", string.Empty);
                }
                var result = new List<int>();
                if (StringHelper.NotEmpty(_selectedAssetClasses))
                {
                    result = JsonConvert.DeserializeObject<List<int>>(_selectedAssetClasses);
                }
                return result;
            }
            set
            {
                // Note: do NOT set to empty string - this will crash
                // on next read when attempting to deserialize
                _selectedAssetClasses = string.Empty;
                if (value != null)
                {
                    _selectedAssetClasses = JsonConvert.SerializeObject(value);
                }
                Preferences.Set("SelectedAssetClasses", _selectedAssetClasses);
            }
        }

        /// <summary>
        /// Flag defaulting to true when nothing is stored, and cached after the first read.
        /// </summary>
        public bool ShouldRememberExtentReturningFromJob
        {
            get
            {
                if (_shouldRememberExtentReturningFromJob == null)
                {
                    // default true (Remember Extent)
                    _shouldRememberExtentReturningFromJob = Preferences.Get("ShouldRememberExtentReturningFromJob", true);
                }
                return _shouldRememberExtentReturningFromJob.Value;
            }
            set
            {
                _shouldRememberExtentReturningFromJob = value;
                Preferences.Set("ShouldRememberExtentReturningFromJob", _shouldRememberExtentReturningFromJob.Value);
            }
        }

        #endregion

        #region Job List Map History

        /// <summary>
        /// Flag controlling assets on the job list map, defaulting to true.
        /// </summary>
        public bool ShouldShowAssetsOnJobListMap
        {
            get
            {
                if (_shouldShowAssetsOnJobListMap == null)
                {
                    // default true
                    _shouldShowAssetsOnJobListMap = Preferences.Get("ShouldShowAssetsOnJobListMap", true);
                }
                return _shouldShowAssetsOnJobListMap.Value;
            }
            set
            {
                _shouldShowAssetsOnJobListMap = value;
                Preferences.Set("ShouldShowAssetsOnJobListMap", _shouldShowAssetsOnJobListMap.Value);
            }
        }

        #endregion

        #region Server (Situational / System) History

        /// <summary>
        /// Lock flag whose key is taken from the property's name, "ServiceUrlsLocked".
        /// </summary>
        public bool ServiceUrlsLocked {
            get
            {
                // Read from storage on every get, so a change made straight in storage, or by
                // ClearAllSettings, shows up at once.
                _serviceUrlsLocked = Preferences.Get(nameof(ServiceUrlsLocked), false);
                return _serviceUrlsLocked;
            }
            set
            {
                _serviceUrlsLocked = value;
                Preferences.Set(nameof(ServiceUrlsLocked), _serviceUrlsLocked);
            }
        }

        /// <summary>
        /// Auth API versions, stored as a JSON int array. A null assignment is stored as an empty
        /// string, which reads back as an empty list.
        /// </summary>
        public List<int> AuthApiVersions
        {
            get
            {
                if (_authApiVersions == null)
                {
                    _authApiVersions = Preferences.Get("AuthApiVersions", string.Empty);
                }
                var result = new List<int>();
                if (StringHelper.NotEmpty(_authApiVersions))
                {
                    result = JsonConvert.DeserializeObject<List<int>>(_authApiVersions);
                }
                return result;
            }
            set
            {
                // Note: do NOT set to empty string - this will crash
                // on next read when attempting to deserialize
                _authApiVersions = string.Empty;
                if (value != null)
                {
                    _authApiVersions = JsonConvert.SerializeObject(value);
                }
                Preferences.Set("AuthApiVersions", _authApiVersions);
            }
        }

        /// <summary>
        /// Client API versions, with the same JSON handling as AuthApiVersions.
        /// </summary>
        public List<int> ClientApiVersions
        {
            get
            {
                if (_clientApiVersions == null)
                {
                    _clientApiVersions = Preferences.Get("ClientApiVersions", string.Empty);
                }
                var result = new List<int>();
                if (StringHelper.NotEmpty(_clientApiVersions))
                {
                    result = JsonConvert.DeserializeObject<List<int>>(_clientApiVersions);
                }
                return result;
            }
            set
            {
                // Note: do NOT set to empty string - this will crash
                // on next read when attempting to deserialize
                _clientApiVersions = string.Empty;
                if (value != null)
                {
                    _clientApiVersions = JsonConvert.SerializeObject(value);
                }
                Preferences.Set("ClientApiVersions", _clientApiVersions);
            }
        }
        #endregion Server (Situational / System) History

        /// <summary>
        /// Sync time for history with no defects. It follows the shared DateTime? pattern, and
        /// setting null does not remove the stored value.
        /// </summary>
        public DateTime? LastInspectionNoDefectHistorySyncTime
        {
            get
            {
                if (_lastInspectionNoDefectHistorySyncTime == null)
                {
                    _lastInspectionNoDefectHistorySyncTime = Preferences.Get("LastInspectionNoDefectHistorySyncTime", DateTime.MinValue);
                }
                if (_lastInspectionNoDefectHistorySyncTime == null || _lastInspectionNoDefectHistorySyncTime == DateTime.MinValue)
                    _lastInspectionNoDefectHistorySyncTime = null;

                return _lastInspectionNoDefectHistorySyncTime;
            }
            set
            {
                _lastInspectionNoDefectHistorySyncTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if (_lastInspectionNoDefectHistorySyncTime != null)
                {
                    Preferences.Set("LastInspectionNoDefectHistorySyncTime", _lastInspectionNoDefectHistorySyncTime.Value);
                }
            }
        }


        /// <summary>
        /// Matching "to" time for the same history, with the same caching and MinValue-as-null
        /// rules.
        /// </summary>
        public DateTime? LastInspectionNoDefectHistoryToTime
        {
            get
            {
                if (_lastInspectionNoDefectHistoryToTime == null)
                {
                    _lastInspectionNoDefectHistoryToTime = Preferences.Get("LastInspectionNoDefectHistoryToTime", DateTime.MinValue);
                }
                if (_lastInspectionNoDefectHistoryToTime == null || _lastInspectionNoDefectHistoryToTime == DateTime.MinValue)
                    _lastInspectionNoDefectHistoryToTime = null;

                return _lastInspectionNoDefectHistoryToTime;
            }
            set
            {
                _lastInspectionNoDefectHistoryToTime = value;
                // Save in the preference only if it is not null. Otherwise, resetting it has no effect.
                if (_lastInspectionNoDefectHistoryToTime != null)
                {
                    Preferences.Set("LastInspectionNoDefectHistoryToTime", _lastInspectionNoDefectHistoryToTime.Value);
                }
            }
        }

        /// <summary>
        /// Authentication scheme, stored as JSON. Null means no scheme, and the getter tries
        /// storage again on every get until a non-null scheme is found.
        /// </summary>
        public AuthenticationScheme AuthenticationScheme
        {
            get
            {
                if (_authenticationScheme == null)
                {
                    var authenticationScheme = Preferences.Get("AuthenticationScheme", string.Empty);
                    // A missing or empty key leaves the cache null, so the next get reads storage
                    // again.
                    if (string.IsNullOrEmpty(authenticationScheme))
                    {
                        _authenticationScheme = null;
                    }
                    else
                    {
                        // Newtonsoft.Json turns the text "null" into null, so a scheme stored as
                        // null also reads back as null.
                        _authenticationScheme = JsonConvert.DeserializeObject<AuthenticationScheme>(authenticationScheme);
                    }
                }

                return _authenticationScheme;
            }

            set
            {
                _authenticationScheme = value;
                // Serializing null gives the text "null", which is stored. The getter maps it back
                // to null.
                var authenticationScheme = JsonConvert.SerializeObject(_authenticationScheme);
                Preferences.Set("AuthenticationScheme", authenticationScheme);
            }
        }
    }
}
