/*
 * Keeps the device's local stores in step with the server. One entry point merges overlapping sync
 * requests, checks login, connectivity and user id, and then runs either a lite pass (job status
 * changes, location, messages) or a full pass. The full pass refreshes static form data and
 * settings first, because the feature flags, intervals and page sizes read later come from those
 * settings. It then optionally syncs metadata, GIS, inspection history, asset and tree node data,
 * and finishes by uploading and downloading jobs. The paged steps keep a server "to" timestamp and
 * a local last-run time in the settings service, and advance both only after their last page is
 * saved. The GIS, history and job steps log their own exceptions; an exception from the static
 * data or asset detail step reaches the full pass's handler and skips every later step.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using DalvaNex.Client.Models;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalvaNex.Client.Services
{
	/// <summary>
	/// Holds no sync state of its own apart from the shared run task; every timestamp and version
	/// number it relies on is read from and written to the settings and data services.
	/// </summary>
	public class SyncService : ISyncService
	{
		private readonly ISettingsService _settingsService;
		private readonly IApiClientService _apiClientService;
		private readonly IJobDataService _jobDataService;
		private readonly IStaticDataService _staticDataService;
		private readonly IMessageSyncService _messageSyncService;
		private readonly ITranslator _translator;
		private readonly IMessagingService _messagingService;
		private readonly IApiPrisaRaMetadataService _apiPrisaRaService;
		private readonly IPrisaRaMetadataService _prisaRaService;
		private readonly IGisDataService _gisDataService;
		private readonly IServiceConnection _serviceConnection;
		private readonly IJobListConfigService _jobListConfigService;
		private readonly ILogService _logService;
		private readonly IApiUserService _apiUserService;
		private readonly IFieldHelperService _fieldHelperService;
		private readonly IApiPermissionService _apiPermissionService;
		private readonly IVersionService _versionService;
		private readonly ILocationService _locationService;
		/// <summary>
		/// Starts as an already completed task, so the first Synchronise call starts a run;
		/// afterwards it holds the most recent run, which later callers await while it is still
		/// going.
		/// </summary>
		private Task _syncTask = Task.CompletedTask;
		/// <summary>
		/// Guards only the check-and-replace of _syncTask; the await happens outside the lock
		/// because C# does not allow await inside a lock block.
		/// </summary>
		private object _syncTaskLock = new object();

		public SyncService(
			ISettingsService settingsService,
			IApiClientService apiClientService,
			IJobDataService jobDataService,
			IStaticDataService staticDataService,
			IMessageSyncService messageSyncService,
			ITranslator translator,
			IMessagingService messagingService,
			IApiPrisaRaMetadataService apiPrisaraMetadataService,
			IGisDataService gisDataService,
			IServiceConnection serviceConnection,
			IJobListConfigService jobListConfigService,
			ILogService logService,
			IPrisaRaMetadataService prisaRaService,
			IApiPermissionService apiPermissionService,
			IVersionService versionService,
			ILocationService locationService,
			IApiUserService apiUserService,
			IFieldHelperService fieldHelperService
			)
		{
			_settingsService = settingsService;
			_apiClientService = apiClientService;
			_jobDataService = jobDataService;
			_staticDataService = staticDataService;
			_messageSyncService = messageSyncService;
			_translator = translator;
			_messagingService = messagingService;
			_apiPrisaRaService = apiPrisaraMetadataService;
			_gisDataService = gisDataService;
			_serviceConnection = serviceConnection;
			_jobListConfigService = jobListConfigService;
			_logService = logService;
			_prisaRaService = prisaRaService;
			_apiPermissionService = apiPermissionService;
			_versionService = versionService;
			_locationService = locationService;
			_apiUserService = apiUserService;
			_fieldHelperService = fieldHelperService;
		}

		#region Synchronise
		/// <summary>
		/// Callers that arrive while a sync is running await the same task instead of starting
		/// another, so their overrideSyncSecs value is not used. A new run starts only once the
		/// stored task has completed, whether or not it failed.
		/// </summary>
		public async Task Synchronise(bool overrideSyncSecs)
		{
			lock (_syncTaskLock)
			{
				if (_syncTask.IsCompleted)
				{
					_syncTask = ExecuteSynchronise(overrideSyncSecs);
				}
			}

			// Every caller that arrived during the same run awaits this one task, so they all
			// resume when it finishes and all see any exception it ends with.
			await _syncTask;
		}

		private async Task ExecuteSynchronise(bool overrideSyncSecs)
		{
			// The checks run in this order and each returns early: not logged in, a run already
			// flagged by App.IsSyncing, no connection, then a missing user id that a user-details
			// refresh cannot fill in.
			if (!_settingsService.IsLoggedIn)
			{
				Analytics.TrackEvent("Stop Sync - Not logged in");
				return;
			}

			if (App.IsSyncing)
			{
				Analytics.TrackEvent("Stop Sync - Already Syncing - Should never happen");
				return;
			}

			// The connection type decides the path: None stops here, Partial leads to the lite
			// pass, and any other value allows a full pass unless the user is editing.
			ServiceConnectionType connectionType = await _serviceConnection.GetServiceConnectionType();
			if (connectionType == ServiceConnectionType.None)
			{
				Analytics.TrackEvent("Stop Sync - Offline");
				return;
			}

			// A user id of 0 is taken as not yet known, so the user details are fetched once
			// before syncing; if that fetch reports failure the run ends.
			if (_settingsService.UserId == 0)
			{
				if (!await _apiUserService.UpdateUserDetails())
				{
					Analytics.TrackEvent("Stop Sync - No User Id");
					return;
				}
			}

			// While App.IsEditing is set only the lite pass runs, so the full pass, which saves
			// server jobs and static data over local rows, does not start during an edit.
			if (App.IsEditing || connectionType == ServiceConnectionType.Partial)
			{
				Analytics.TrackEvent("LiteSync");
				await PerformLiteSync();
				return;
			}
			else
			{
				Analytics.TrackEvent("FullSync");
				await PerformFullSync(overrideSyncSecs);
			}
		}

		/// <summary>
		/// App.IsSyncing is raised for the whole pass and lowered in finally, even after an
		/// exception, so the guard in ExecuteSynchronise cannot stay set after a failed pass.
		/// </summary>
		private async Task PerformFullSync(bool overrideSyncSecs)
		{
			try
			{
				App.IsSyncing = true;
				DebugHelper.StartWatch();
				// Static data goes first because the flags and intervals read below come from the
				// settings it saves, so a settings change from the server takes effect in the same
				// pass.
				await SyncStaticData();
				DebugHelper.StopWatch("Sync Static Data");
				// Update jobList Config before syncing jobs, so the columns are correct.
				await _jobListConfigService.UpdateJobListConfig();
				// Each flag defaults to false, so a missing setting turns that area off;
				// inspection history also needs PrisaRa mode on, as the nesting below shows.
				bool prisaRaModeIsEnabled = await _staticDataService.GetSystemSettingBool("PrisaRaModeIsEnabled", false);
				bool inspectionSyncIsEnabled = await _staticDataService.GetSystemSettingBool("AssetInspectionSyncIsEnabled", false);
				bool attributeSyncIsEnabled = await _staticDataService.GetSystemSettingBool("AssetAttributeSyncIsEnabled", false);
				bool gisSyncIsEnabled = await _staticDataService.GetSystemSettingBool("GisSyncIsEnabled", false);
				if (prisaRaModeIsEnabled)
				{
					DebugHelper.StartWatch();
					await SyncPrisaRaMetadata();
					DebugHelper.StopWatch("Sync PrisaRa MetaData");
					if (inspectionSyncIsEnabled)
					{
						DebugHelper.StartWatch();
						await SyncDefectInspectionHistory();
						DebugHelper.StopWatch("SyncDefectInspectionHistory");
						DebugHelper.StartWatch();
						await SyncConditionInspectionHistory();
						DebugHelper.StopWatch("SyncConditionInspectionHistory");
						DebugHelper.StartWatch();
						await SyncInspectionNoDefectHistory();
						DebugHelper.StopWatch("SyncInspectionNoDefects");
					}
				}
				// Asset details are uploaded only after the GIS package has been refreshed, and
				// only when PrisaRa mode is also on.
				if (gisSyncIsEnabled)
				{
					DebugHelper.StartWatch();
					await SyncGisData();
					DebugHelper.StopWatch("SyncGisData");
					if (prisaRaModeIsEnabled)
					{
						DebugHelper.StartWatch();
						await SyncAssetDetails();
						DebugHelper.StopWatch("SyncAssetDetails");
					}
				}
				if (attributeSyncIsEnabled)
				{
					DebugHelper.StartWatch();
					await SyncAssetAttributeData();
					DebugHelper.StopWatch("SyncAssetAttributeData");
					if (prisaRaModeIsEnabled)
					{
						DebugHelper.StartWatch();
						await SyncAssetExtraFieldData();
						DebugHelper.StopWatch("SyncAssetExtraFieldData");
					}
				}
				// A full tree node sync runs only when client API version 4 is available;
				// DownloadJobs makes the opposite check and, without version 4, fetches only the
				// tree nodes the downloaded jobs refer to.
				if (_versionService.IsVersionAvailable(ApiType.Client, 4, App.MaxClientApiVersion) == VersionCheckResultType.VersionAvailable)
				{
					DebugHelper.StartWatch();
					await SyncTreeNodeData();
					DebugHelper.StopWatch("Sync TreeNode Data");
				}
				DebugHelper.StartWatch();
				// Jobs come last, after every lookup, tree node and settings refresh.
				// overrideSyncSecs is passed on as forceSync, which skips the job interval check
				// and the job list UI messages.
				await SyncJobs(overrideSyncSecs);
				DebugHelper.StopWatch("Sync Job Data");
			}
			catch (Exception ex)
			{
				// Reaching here means a step without its own handler threw, such as static data or
				// asset details, and every step after it in this pass was skipped.
				_logService.LogException(ex);
			}
			finally
			{
				App.IsSyncing = false;
			}
		}
		#endregion

		#region SyncGisData

		/// <summary>
		/// Refreshes the offline map packages: list new exports, download them into temp_gis, merge
		/// deltas, swap files into place, and only then record the sync times.
		/// </summary>
		private async Task SyncGisData()
		{
			try
			{
				// A GisSyncSeconds of 0 (the default) or less turns GIS sync off; otherwise the
				// step runs at most once per that many seconds since LastGisSyncTime.
				int gisSyncSeconds = await _staticDataService.GetSystemSettingInt("GisSyncSeconds", 0);
				if (gisSyncSeconds > 0 && DateHelper.HaveSecondsElapsed(_settingsService.LastGisSyncTime, gisSyncSeconds))
				{
					_messagingService.Publish(new ChangeSyncBusyMessage { BusyMessage = _translator.Translate("SynchronizingGISData") });
					// get the gis export files
					GisExportInfoResponse gisExportsResponse = await _apiPrisaRaService.GetGisExports(_settingsService.LastGisSyncTimeServer);
					// A null response or an empty export list leaves both stored times unchanged,
					// so the next run asks the server again from the same timestamp.
					if (gisExportsResponse?.GisExportInfoList?.Count() > 0)
					{
						// download the gis export files
						if (await DownloadGisExportFiles(gisExportsResponse))
						{
							// merge all Delta files as one
							// it might prevent all delta files to be merged individually
							if (gisExportsResponse.GisExportInfoList.Where(x => x?.ExportTypeId == (int)GisExportType.Delta).Count() > 0)
							{
								// A merge failure returns before the replace step and before the
								// times move, so the same exports are requested again.
								if (!await MergeGisDeltasToFull()) { return; }
							}

							// Replacement runs whether or not there were deltas, so a list holding
							// only full or tile exports still has them swapped in.
							await ReplaceGisFilesByTempFiles();

							// update our version of the gis export data
							_settingsService.LastGisSyncTimeServer = gisExportsResponse.Timestamp;
							// The local clock time gates the interval check, while the server
							// timestamp stored above is what the next GetGisExports call receives.
							// Neither moves if a download fails; the partial files then stay in
							// temp_gis and are resumed next run.
							_settingsService.LastGisSyncTime = DateTime.Now;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Logged and swallowed, so a GIS failure does not stop the metadata, attribute or
				// job steps that follow in the full pass.
				_logService.LogException(ex);
			}
		}

		/// <summary>
		/// Uploads every locally changed asset and snail trail. An asset the server accepts is
		/// marked clean and has its symbol and label recomputed before it is stored; one that fails
		/// stays dirty and is sent again next pass. There is no handler here, so an exception ends
		/// the whole full pass.
		/// </summary>
		private async Task SyncAssetDetails()
		{
			List<AssetMapObject> dirtyAssets = await _gisDataService.GetDirtyAssets();
			foreach (AssetMapObject asset in dirtyAssets)
			{
				// The stored WKB is read as Web Mercator and sent as WKT; if no geometry can be
				// built from it, the asset is still uploaded with an empty geometry string.
				var geometry = GeometryHelper.GeometryFromWkb(asset.Wkb, Esri.ArcGISRuntime.Geometry.SpatialReferences.WebMercator);
				string stringGeometry = string.Empty;
				if (geometry != null)
				{
					stringGeometry = geometry.ToWKT();
				}

				AssetDetail assetDetail = new AssetDetail
				{
					AssetClassId = asset.AssetClassId,
					AssetId = asset.AssetId,
					AssetGeometry = stringGeometry
				};

				if (await _apiPrisaRaService.UploadAssetDetail(assetDetail))
				{
					asset.IsDirty = false;
					// Recalculate asset symbol
					int symbol = await _prisaRaService.CalculateMapStyleIdForAsset(asset.AssetClassId, asset.AssetId);
					// A result of 0 or less keeps the asset's previous symbol instead of clearing
					// it.
					if (symbol > 0)
					{
						asset.Symbol = symbol;
					}
					AssetClass assetClass = await _gisDataService.GetAssetClass(asset.AssetClassId);
					// The label is rebuilt from the attribute that the asset class names in
					// LabelAttributeKey.
					string label = await _prisaRaService.GetAssetLabel(asset.AssetClassId, asset.AssetId, assetClass.LabelAttributeKey);
					asset.Label = label;
					await _gisDataService.UpdateAsset(asset);
				}
			}
			// Snail trails follow the same rule: only those the server accepts are marked clean
			// and saved.
			foreach (var snailTrail in await _gisDataService.GetDirtySnailTrails())
			{
				if (await _apiPrisaRaService.UploadSnailTrail(snailTrail))
				{
					snailTrail.IsDirty = false;
					await _gisDataService.UpdateSnailTrail(snailTrail);
				}
			}
		}

		/// <summary>
		/// Downloads each listed export into AppData/temp_gis, resuming partial files. It returns
		/// false at the first export whose header request fails or has no Content-Length, so later
		/// exports are not fetched in that run, while files already written stay for the next
		/// attempt.
		/// </summary>
		private async Task<bool> DownloadGisExportFiles(GisExportInfoResponse gisExportsResponse)
		{
			if (gisExportsResponse?.GisExportInfoList == null) { return false; }

			foreach (var geItem in gisExportsResponse.GisExportInfoList)
			{
				if (geItem != null)
				{
					// This first request is used only for its headers: the export's size and
					// suggested file name.
					var getGisResponse = await _apiPrisaRaService.GetGisExport(geItem.GisExportId);
					if (getGisResponse == null) { return false; }
					if (!getGisResponse.Headers.ContentLength.HasValue) { return false; }

					// Only the last path segment of the server's name is used. Empty, "." and ".."
					// fall back to the export type and id, e.g. Delta_42 for a Delta export with
					// id 42.
					var filename = System.IO.Path.GetFileName(getGisResponse.Headers?.ContentDisposition?.FileName ?? string.Empty);
					if (string.IsNullOrEmpty(filename) || filename == "." || filename == "..")
					{
						var exportType = ((GisExportType)geItem.ExportTypeId).ToString();
						filename = $"{exportType}_{geItem.GisExportId}";
					}

					var filesize = getGisResponse.Headers.ContentLength.Value;

					// The merge and replace steps pick files in this folder by name prefix (Delta,
					// Full, aerial, osm), so the file name decides how each export is used.
					var tempFolder = System.IO.Path.Combine(FileSystem.AppDataDirectory, "temp_gis");
					if (!System.IO.Directory.Exists(tempFolder))
					{
						System.IO.Directory.CreateDirectory(tempFolder);
					}

					// final download destination
					var filePath = System.IO.Path.Combine(tempFolder, filename);

					// Start download position is based on existing file
					long byteFrom = 0;
					// Worked cases for a 1000-byte export: an existing 1000-byte file counts as
					// done and is skipped, a 400-byte file resumes from byte 400, and a 1200-byte
					// file restarts from byte 0.
					if (System.IO.File.Exists(filePath))
					{
						var fi = new System.IO.FileInfo(filePath);
						// current file length is the same size as the full exported file size
						// then it was downloaded successfully, so just skip it
						if (fi.Length == filesize) { continue; }
						// continue this export from where it left
						if (fi.Length < filesize) { byteFrom = fi.Length; }
						// existing file is larger than the file being downloaded
						if (fi.Length > filesize) { byteFrom = 0; }
					}

					// get the rest of the file
					getGisResponse = await _apiPrisaRaService.GetGisExport(geItem.GisExportId, byteFrom, filesize);

					// The second request asks for the bytes from byteFrom up to the export size; a
					// null result ends the whole download with false.
					if (getGisResponse != null)
					{
						using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write))
						{
							// Seeking to byteFrom and then cutting the file to that length appends
							// the new bytes after the kept part and drops any stale tail; for
							// byteFrom 0 the old content is emptied first.
							fs.Seek(byteFrom, System.IO.SeekOrigin.Begin);
							fs.SetLength(byteFrom);
							// Copy/stream the output to the file it is being written to.
							await getGisResponse.CopyToAsync(fs);
						}
					}
					else
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Applies every Delta-prefixed file in temp_gis to the GIS data through the data service,
		/// one file after another in ascending path order.
		/// </summary>
		private async Task<bool> MergeGisDeltasToFull()
		{
			var tempPath = System.IO.Path.Combine(FileSystem.AppDataDirectory, "temp_gis");

			IOrderedEnumerable<string> files = System.IO.Directory.GetFiles(tempPath, "Delta*", System.IO.SearchOption.TopDirectoryOnly).OrderBy(x => x);

			foreach (var file in files)
			{
				await _gisDataService.MergeDeltaPackage(file, $"Delta");
			}

			return true;
		}

		private async Task ReplaceGisFilesByTempFiles()
		{
			try
			{
				var tempPath = System.IO.Path.Combine(FileSystem.AppDataDirectory, "temp_gis");
				// Only the Full file that sorts last by name is used. With no Full file,
				// FirstOrDefault gives null, File.Exists(null) is false, and the current package
				// is left alone.
				var tempFullPackagePath = System.IO.Directory
					.GetFiles(tempPath, "Full*", System.IO.SearchOption.TopDirectoryOnly)
					.OrderByDescending(x => x)
					.FirstOrDefault();

				if (System.IO.File.Exists(tempFullPackagePath))
				{
					var fullPackagePath = System.IO.Path.Combine(FileSystem.AppDataDirectory, "Gis.gpkg");
					if (System.IO.File.Exists(fullPackagePath))
					{
						// Temporarily close DB before replacing it with the new one
						await _gisDataService.CloseConnection(GisDatabaseType.Gis);
						// The old package is deleted before the move because File.Move does not
						// overwrite an existing target file.
						System.IO.File.Delete(fullPackagePath);
					}

					System.IO.File.Move(tempFullPackagePath, fullPackagePath);
				}

				// The aerial and OpenStreetMap tile packages follow the same pattern, each closing
				// its own connection before its file is replaced.
				var tempAerialPackagePath = System.IO.Directory
					.GetFiles(tempPath, "aerial*", System.IO.SearchOption.TopDirectoryOnly)
					.OrderByDescending(x => x)
					.FirstOrDefault();

				if (System.IO.File.Exists(tempAerialPackagePath))
				{
					var fullPackagePath = System.IO.Path.Combine(FileSystem.AppDataDirectory, "aerial.mbtiles");
					if (System.IO.File.Exists(fullPackagePath))
					{
						// Temporarily close DB before replacing it with the new one
						await _gisDataService.CloseConnection(GisDatabaseType.Aerial);
						System.IO.File.Delete(fullPackagePath);
					}

					System.IO.File.Move(tempAerialPackagePath, fullPackagePath);
				}

				var tempOsmPackagePath = System.IO.Directory
					.GetFiles(tempPath, "osm*", System.IO.SearchOption.TopDirectoryOnly)
					.OrderByDescending(x => x)
					.FirstOrDefault();

				if (System.IO.File.Exists(tempOsmPackagePath))
				{
					var fullPackagePath = System.IO.Path.Combine(FileSystem.AppDataDirectory, "osm.mbtiles");
					if (System.IO.File.Exists(fullPackagePath))
					{
						// Temporarily close DB before replacing it with the new one
						await _gisDataService.CloseConnection(GisDatabaseType.OpenStreetMap);
						System.IO.File.Delete(fullPackagePath);
					}

					System.IO.File.Move(tempOsmPackagePath, fullPackagePath);
				}

				// Everything left in temp_gis is deleted, including merged deltas and older
				// packages that were not chosen, so a later download with the same name starts
				// from byte 0.
				var allFiles = System.IO.Directory.GetFiles(tempPath);
				foreach (var file in allFiles)
				{
					if (System.IO.File.Exists(file))
					{
						System.IO.File.Delete(file);
					}
				}
			}
			catch (Exception)
			{
				throw;
			}
		}
		#endregion SyncGisData

		#region SyncPrisaRaMetadata
		/// <summary>
		/// Failures here are logged and leave PrisaRaStaticDataVersionNumber unchanged, so the full
		/// pass moves on to the later steps.
		/// </summary>
		private async Task SyncPrisaRaMetadata()
		{
			try
			{
				// The server gets the last stored PrisaRa version and returns the entries that
				// changed. An empty or null list means there is nothing to do.
				List<VersionNumber> remoteVersions = await _apiPrisaRaService.GetVersionNumbers(_settingsService.PrisaRaStaticDataVersionNumber);
				if (remoteVersions?.Count > 0)
				{
					_messagingService.Publish(new ChangeSyncBusyMessage { BusyMessage = _translator.Translate("SynchronizingPrisaRaData") });
					List<VersionNumber> localVersions = await _prisaRaService.GetVersionNumbers();
					// The stored version number advances only if every step in
					// ProcessPrisaRaVersions succeeded. Otherwise the whole set is fetched
					// again next run.
					if (await ProcessPrisaRaVersions(remoteVersions, localVersions))
					{
						UpdatePrisaRaStaticDataVersionNumber(remoteVersions);
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception from a Process step without its own handler ends up here; the
				// version number is then not advanced, so the whole set is fetched again next run.
				_logService.LogError("Synchronizing Prisara Metadata Failed");
				_logService.LogException(ex);
			}
		}

		/// <summary>
		/// Does work only when the remote list has an entry of type 1; without one, nothing is
		/// downloaded and true is returned, and the caller then finds no type 1 number to store.
		/// </summary>
		private async Task<bool> ProcessPrisaRaVersions(List<VersionNumber> remoteVersions, List<VersionNumber> localVersions)
		{
			// Asset Class Versions
			VersionNumber remoteVersion = remoteVersions.FirstOrDefault(v => v.VersionNumberTypeId == 1);
			// With succeeded &= await X(), the call on the right always runs, so every step runs
			// even after an earlier one failed, and a single false makes the result false.
			// Example: settings true, defect types false, the rest true gives false.
			bool succeeded = true;
			if (remoteVersion != null)
			{
				succeeded &= await ProcessPrisaRaSettings();

				if (await _staticDataService.GetSystemSettingBool("AssetInspectionSyncIsEnabled", false))
				{
					succeeded &= await ProcessPrisaRaDefectTypes();
					succeeded &= await ProcessPrisaRaConditionInspectionTypes();
					succeeded &= await ProcessPrisaRaConditionInspectionFactors();
				}
				if (await _staticDataService.GetSystemSettingBool("AssetAttributeSyncIsEnabled", false))
				{
					succeeded &= await ProcessPrisaRaAssetAttributeFields();
					succeeded &= await ProcessPrisaRaAssetExtraFields();
					succeeded &= await ProcessPrisaRaAssetClassGroupReferences();
					succeeded &= await ProcessPrisaRaAssetClassComponents();
					succeeded &= await ProcessPrisaRaAssetClassUtilityPointDepths();
				}

				succeeded &= await ProcessPrisaRaContractActivityItems();

				// A null version makes the styling step do a full download when PrisaRa mode is
				// on, which is the only mode that reaches this code.
				succeeded &= await ProcessStylingMetadata(null);
			}

			return succeeded;
		}

		/// <summary>
		/// The Process... methods treat a null server response as failure. The methods up to the
		/// attribute fields also turn exceptions into false. The ones after them let exceptions
		/// reach SyncPrisaRaMetadata's catch, which skips all remaining steps.
		/// </summary>
		private async Task<bool> ProcessPrisaRaDefectTypes()
		{
			try
			{
				List<DefectTypeView> defectTypes = await _apiPrisaRaService.GetDefectTypes();
				if (defectTypes != null)
				{
					return await _prisaRaService.SaveDefectTypes(defectTypes);
				}

				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private async Task<bool> ProcessPrisaRaConditionInspectionTypes()
		{
			try
			{
				List<ConditionInspectionTypeView> conditionInspectionTypes = await _apiPrisaRaService.GetConditionInspectionTypes();
				if (conditionInspectionTypes != null)
				{
					return await _prisaRaService.SaveConditionInspectionTypes(conditionInspectionTypes);
				}

				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private async Task<bool> ProcessPrisaRaConditionInspectionFactors()
		{
			try
			{
				List<ConditionInspectionFactorView> conditionInspectionFactors = await _apiPrisaRaService.GetConditionInspectionFactors();
				if (conditionInspectionFactors != null)
				{
					return await _prisaRaService.SaveConditionInspectionFactors(conditionInspectionFactors);
				}

				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}
		private async Task<bool> ProcessPrisaRaAssetAttributeFields()
		{
			try
			{
				List<AssetAttributeFieldView> assetAttributeFieldViews = await _apiPrisaRaService.GetAssetAttributeFields();
				if (assetAttributeFieldViews != null)
				{
					return await _prisaRaService.SaveAssetAttributeFields(assetAttributeFieldViews);
				}

				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private async Task<bool> ProcessPrisaRaAssetExtraFields()
		{
			List<AssetExtraFieldView> assetExtraFieldViews = await _apiPrisaRaService.GetAssetExtraFields();
			if (assetExtraFieldViews != null)
			{
				return await _prisaRaService.SaveAssetExtraFields(assetExtraFieldViews);
			}

			return false;
		}

		private async Task<bool> ProcessPrisaRaAssetClassGroupReferences()
		{
			List<AssetClassGroupReferenceView> assetClassGroupReferences = await _apiPrisaRaService.GetAssetClassGroupReferences();
			if (assetClassGroupReferences != null)
			{
				return await _prisaRaService.SaveAssetClassGroupReferences(assetClassGroupReferences);
			}

			return false;
		}

		private async Task<bool> ProcessPrisaRaAssetClassComponents()
		{
			List<AssetClassComponentView> assetClassComponentViews = await _apiPrisaRaService.GetAssetClassComponents();
			if (assetClassComponentViews != null)
			{
				return await _prisaRaService.SaveAssetClassComponents(assetClassComponentViews);
			}

			return false;
		}

		private async Task<bool> ProcessPrisaRaAssetClassUtilityPointDepths()
		{
			List<AssetClassUtilityPointDepthView> assetClassUtilityPointDepths = await _apiPrisaRaService.GetAssetClassUtilityPointDepths();
			if (assetClassUtilityPointDepths != null)
			{
				return await _prisaRaService.SaveAssetClassUtilityPointDepths(assetClassUtilityPointDepths);
			}

			return false;
		}


		/// <summary>
		/// This downloads asset class configuration data from the server and saves it to local storage on the device.
		/// This data is to include the list of activities expected for an asset class, for each potential condition rating that the asset can have.
		/// </summary>
		/// <returns></returns>
		public async Task<bool> ProcessPrisaRaContractActivityItems()
		{
			List<ContractActivityItemView> contractActivityItems = await _apiPrisaRaService.GetContractActivityItems();
			if (contractActivityItems != null)
			{
				return await _prisaRaService.SaveContractActivityItems(contractActivityItems);
			}

			return false;
		}

		/// <summary>
		/// Stores the CurrentNumber of the first type 1 entry; a list without one leaves the stored
		/// number as it was.
		/// </summary>
		private void UpdatePrisaRaStaticDataVersionNumber(List<VersionNumber> versionNumbers)
		{
			foreach (VersionNumber versionNumber in versionNumbers)
			{
				if (versionNumber.VersionNumberTypeId == 1)
				{
					_settingsService.PrisaRaStaticDataVersionNumber = versionNumber.CurrentNumber;
					break;
				}
			}
		}
		#endregion

		#region DefectInspectionHistory
		private async Task SyncDefectInspectionHistory()
		{
			try
			{
				// The interval defaults to 60 seconds; if it has not passed since the last
				// finished run, the step returns before making any request.
				int sequenceFetchInterval = await _staticDataService.GetSystemSettingInt("DefectInspectionHistorySyncSeconds", 60);
				if (!DateHelper.HaveSecondsElapsed(_settingsService.LastDefectInspectionHistorySyncTime, sequenceFetchInterval)) { return; }
				_messagingService.Publish(new ChangeSyncBusyMessage { BusyMessage = _translator.Translate("SynchronizingDefectInspectionHistory") });
				// from is the server's To value from the last finished run; null means no run has
				// finished on this device yet.
				DateTime? from = _settingsService.LastDefectInspectionHistoryToTime;
				bool assumeTableIsEmpty = false;
				// Data stored in the client is only checked the very first sync (for null timestamp)
				if (from == null)
				{
					assumeTableIsEmpty = await _prisaRaService.DefectInspectionHistoryIsEmpty();
				}
				else
				{
					// Later runs start overlapSeconds before the saved To. Example: a saved To of
					// 10:00:00 with the default 3600 seconds asks for changes since 09:00:00, so
					// records near the old boundary are requested again.
					int overlapSeconds = await _staticDataService.GetSystemSettingInt("DefectInspectionHistoryOverlapSeconds", 60 * 60);
					from = from.Value.AddSeconds(-overlapSeconds);
				}
				// Paging: skip grows by pageSize and the loop stops at the first page shorter than
				// pageSize. With pageSize 1000 and 2430 rows the requests use skip 0, 1000 and
				// 2000; with exactly 2000 rows a third request returns an empty page and ends the
				// loop.
				int skip = 0;
				int pageSize = await _staticDataService.GetSystemSettingInt("DefectInspectionHistoryPageSize", 1000);
				DateTime? to;
				List<DefectInspectionInfoView> pageDefectInspections;
				do
				{
					DefectInspectionHistoryView response = await _apiPrisaRaService.GetDefectInspectionHistory(from, skip, pageSize);
					// A failed page leaves both stored times unchanged, so the next run repeats
					// the same range, including the pages already saved in this run.
					if (response == null) { return; }
					pageDefectInspections = response.DefectInspectionHistory;
					to = response.To;
					// assumeTableIsEmpty can only be true on a first run over an empty local
					// table, and it is passed unchanged to every page.
					await _prisaRaService.SaveDefectInspectionHistory(pageDefectInspections, assumeTableIsEmpty);
					skip += pageSize;
				} while (pageDefectInspections.Count == pageSize);
				// The To of the last page becomes the next run's start and the local time becomes
				// the interval mark; media is fetched only once the history is fully paged.
				_settingsService.LastDefectInspectionHistoryToTime = to;
				_settingsService.LastDefectInspectionHistorySyncTime = DateTime.Now;
				await SyncDefectInspectionHistoryMedia();
			}
			catch (Exception ex)
			{
				_logService.LogError("Synchronizing Defect Inspection History Failed");
				_logService.LogException(ex);
			}
		}

		private async Task SyncDefectInspectionHistoryMedia()
		{
			// Each works request number the local store lists as awaiting media is requested on
			// its own; a null response is skipped and nothing is saved for that number.
			var worksRequestNumbers = await _prisaRaService.DefectInspectionWorksRequstNumbersAwaitingMedia();
			foreach (var worksRequestNumber in worksRequestNumbers)
			{
				var mediaResponse = await _apiPrisaRaService.GetDefectInspectionHistoryMedia(worksRequestNumber);

				if (mediaResponse != null)
				{
					await _prisaRaService.SaveDefectInspectionHistoryMedia(mediaResponse, worksRequestNumber);
				}
			}
		}
		#endregion DefectInspectionHistory

		#region ConditionInspectionHistory
		private async Task SyncConditionInspectionHistory()
		{
			try
			{
				// Works like SyncDefectInspectionHistory, with its own interval, overlap and page
				// size settings and its own stored times.
				int sequenceFetchInterval = await _staticDataService.GetSystemSettingInt("ConditionInspectionHistorySyncSeconds", 60);
				if (!DateHelper.HaveSecondsElapsed(_settingsService.LastConditionInspectionHistorySyncTime, sequenceFetchInterval)) { return; }
				_messagingService.Publish(new ChangeSyncBusyMessage { BusyMessage = _translator.Translate("SynchronizingConditionInspectionHistory") });
				DateTime? from = _settingsService.LastConditionInspectionHistoryToTime;
				bool assumeTableIsEmpty = false;
				// Data stored in the client is only checked the very first sync (for null timestamp)
				if (from == null)
				{
					assumeTableIsEmpty = await _prisaRaService.ConditionInspectionHistoryIsEmpty();
				}
				else
				{
					int overlapSeconds = await _staticDataService.GetSystemSettingInt("ConditionInspectionHistoryOverlapSeconds", 60 * 60);
					from = from.Value.AddSeconds(-overlapSeconds);
				}
				int skip = 0;
				int pageSize = await _staticDataService.GetSystemSettingInt("ConditionInspectionHistoryPageSize", 1000);
				DateTime? to;
				List<ConditionInspectionInfoView> pageConditionInspections;
				do
				{
					ConditionInspectionHistoryView response = await _apiPrisaRaService.GetConditionInspectionHistory(from, skip, pageSize);
					if (response == null) { return; }
					pageConditionInspections = response.ConditionInspectionHistory;
					to = response.To;
					await _prisaRaService.SaveConditionInspectionHistory(pageConditionInspections, assumeTableIsEmpty);
					skip += pageSize;
				} while (pageConditionInspections.Count == pageSize);
				_settingsService.LastConditionInspectionHistoryToTime = to;
				_settingsService.LastConditionInspectionHistorySyncTime = DateTime.Now;
				await SyncConditionInspectionHistoryMedia();
			}
			catch (Exception ex)
			{
				_logService.LogError("Synchronizing Condition Inspection History Failed");
				_logService.LogException(ex);
			}
		}

		private async Task SyncConditionInspectionHistoryMedia()
		{
			// Requests media for each inspection data id the store lists as awaiting it; null
			// responses are skipped.
			List<int> inpsectionDataIds = await _prisaRaService.ConditionInspectionDataIdsAwaitingMedia();
			foreach (int inspectionDataId in inpsectionDataIds)
			{
				List<MediaView> mediaResponse = await _apiPrisaRaService.GetConditionInspectionHistoryMedia(inspectionDataId);

				if (mediaResponse != null)
				{
					await _prisaRaService.SaveConditionInspectionHistoryMedia(mediaResponse, inspectionDataId);
				}
			}
		}
		#endregion

		#region InspectionNoDefectHistory
		private async Task SyncInspectionNoDefectHistory()
		{
			try
			{
				// Uses the same interval, overlap and paging scheme as the defect history step,
				// with its own settings and stored times.
				int sequenceFetchInterval = await _staticDataService.GetSystemSettingInt("InspectionNoDefectHistorySyncSeconds", 60);
				if (!DateHelper.HaveSecondsElapsed(_settingsService.LastInspectionNoDefectHistorySyncTime, sequenceFetchInterval)) { return; }
				_messagingService.Publish(new ChangeSyncBusyMessage { BusyMessage = _translator.Translate("SynchronizingInspectionNoDefectHistory") });
				DateTime? from = _settingsService.LastInspectionNoDefectHistoryToTime;
				bool assumeTableIsEmpty = false;
				// Data stored in the client is only checked the very first sync (for null timestamp)
				if (from == null)
				{
					assumeTableIsEmpty = await _prisaRaService.InspectionNoDefectHistoryIsEmpty();
				}
				else
				{
					int overlapSeconds = await _staticDataService.GetSystemSettingInt("InspectionNoDefectHistoryOverlapSeconds", 60 * 60);
					from = from.Value.AddSeconds(-overlapSeconds);
				}
				int skip = 0;
				int pageSize = await _staticDataService.GetSystemSettingInt("InspectionNoDefectHistoryPageSize", 1000);
				DateTime? to;
				List<InspectionNoDefectInfoView> pageInspectionNoDefectInfoViews;
				do
				{
					InspectionNoDefectHistoryView response = await _apiPrisaRaService.GetInspectionNoDefectHistory(from, skip, pageSize);
					if (response == null) { return; }
					pageInspectionNoDefectInfoViews = response.InspectionNoDefectHistory;
					to = response.To;
					await _prisaRaService.SaveInspectionNoDefectHistory(pageInspectionNoDefectInfoViews, assumeTableIsEmpty);
					skip += pageSize;
				} while (pageInspectionNoDefectInfoViews.Count == pageSize);
				_settingsService.LastInspectionNoDefectHistoryToTime = to;
				_settingsService.LastInspectionNoDefectHistorySyncTime = DateTime.Now;
				await SyncConditionInspectionHistoryMedia();
			}
			catch (Exception ex)
			{
				_logService.LogError("Synchronizing Inspection No Defect History Failed");
				_logService.LogException(ex);
			}
		}
		#endregion InspectionNoDefectHistory

		#region SyncAssetAttributeData
		private async Task SyncAssetAttributeData()
		{
			try
			{
				// Asset attributes use no overlap: the saved To is passed to the server as it is.
				int sequenceFetchInterval = await _staticDataService.GetSystemSettingInt("AssetAttributeSyncSeconds", 60);
				if (!DateHelper.HaveSecondsElapsed(_settingsService.LastAssetAttributeSyncTime, sequenceFetchInterval)) { return; }
				_messagingService.Publish(new ChangeSyncBusyMessage { BusyMessage = _translator.Translate("SynchronizingAssetAttributes") });
				DateTime? from = _settingsService.LastAssetAttributeToTime;
				// from is read before the upload. Local edits go to the server before the download
				// starts, so dirty rows are sent before this run's server rows are stored locally.
				await UploadChangedAssetAttributeData();
				bool assumeTableIsEmpty = false;
				// Data stored in the client is only checked the very first sync (for null timestamp)
				if (from == null)
				{
					assumeTableIsEmpty = await _prisaRaService.AssetAttributesIsEmpty();
				}
				int skip = 0;
				// If AssetAttributePageSize is missing, the download pages by 15000 rows, while
				// the upload step pages by 1000.
				int pageSize = await _staticDataService.GetSystemSettingInt("AssetAttributePageSize", 15000);
				DateTime? to;
				List<AssetAttributeDataView> pageAssets;
				do
				{
					AssetAttributeDataResponseView response = await _apiPrisaRaService.GetAssetAttributes(from, skip, pageSize);
					// A null page returns without storing the To value, so the next run asks from
					// the same point.
					if (response == null) { return; }
					pageAssets = response.AssetAttributeData;
					to = response.To;
					await _prisaRaService.SaveAssetAttributes(pageAssets, assumeTableIsEmpty);
					skip += pageSize;
				} while (pageAssets.Count == pageSize);
				_settingsService.LastAssetAttributeToTime = to;
				_settingsService.LastAssetAttributeSyncTime = DateTime.Now;
			}
			catch (Exception ex)
			{
				_logService.LogError("Synchronizing Asset Attributes Failed");
				_logService.LogException(ex);
			}
		}

		/// <summary>
		/// Sends locally changed attribute rows page by page and marks them clean afterwards. When
		/// the client API versions include 3, the rows the server sends back are the ones cleaned;
		/// otherwise a page's ids are cleaned only if the whole page upload reported success.
		/// </summary>
		private async Task UploadChangedAssetAttributeData()
		{
			int pageSize = await _staticDataService.GetSystemSettingInt("AssetAttributePageSize", 1000);
			int skip = 0;
			List<List<int>> uploadedIds = new List<List<int>>();
			List<List<AssetAttributeDataView>> successfulUploads = new List<List<AssetAttributeDataView>>();
			bool supportsSuccessfulReturn = _settingsService.ClientApiVersions.Contains(3);
			List<AssetAttributeDataView> pageAssets;
			// skip advances only after a non-empty page, and the loop ends once a page is shorter
			// than pageSize; an empty first page ends it at once.
			do
			{
				(List<AssetAttributeDataView> changedAssets, List<int> ids) result = await _prisaRaService.GetDirtyAssetAttributes(skip, pageSize);
				pageAssets = result.changedAssets;
				List<int> ids = result.ids;
				if (pageAssets.Any())
				{
					if (supportsSuccessfulReturn)
					{
						var sentBack = await _apiPrisaRaService.UploadAssetAttributes_WithSuccess(pageAssets);
						if (sentBack != null)
						{
							successfulUploads.Add(sentBack);
						}
					}
					else
					{
						if (await _apiPrisaRaService.UploadAssetAttributes(pageAssets))
						{
							uploadedIds.Add(ids);
						}
					}
					skip += pageSize;
				}
			} while (pageAssets.Count == pageSize);
			// Cleaning waits until every page has been read, so the set of dirty rows that skip
			// walks over does not change during paging. Each clean has its own try, so one failed
			// batch is logged and stays dirty without stopping the others.
			foreach (var idList in uploadedIds)
			{
				try
				{
					await _prisaRaService.CleanAssetAttributes(idList);
				}
				catch (Exception ex)
				{
					_logService.LogException(ex);
				}
			}
			foreach (var returnedAssets in successfulUploads)
			{
				try
				{
					await _prisaRaService.CleanAssetAttributes(returnedAssets);
				}
				catch (Exception ex)
				{
					_logService.LogException(ex);
				}
			}
		}
		#endregion SyncAssetAttributeData

		#region SyncAssetExtraFieldData
		/// <summary>
		/// Same scheme as SyncAssetAttributeData: local changes are uploaded first, there is no
		/// overlap, and the To value is stored only after the last page.
		/// </summary>
		private async Task SyncAssetExtraFieldData()
		{
			try
			{
				int sequenceFetchInterval = await _staticDataService.GetSystemSettingInt("AssetExtraFieldSyncSeconds", 60);
				if (!DateHelper.HaveSecondsElapsed(_settingsService.LastAssetExtraFieldSyncTime, sequenceFetchInterval)) { return; }
				_messagingService.Publish(new ChangeSyncBusyMessage { BusyMessage = _translator.Translate("SynchronizingAssetExtraFields") });
				DateTime? from = _settingsService.LastAssetExtraFieldToTime;
				await UploadChangedAssetExtraFieldsData();
				bool assumeTableIsEmpty = false;
				// Data stored in the client is only checked the very first sync (for null timestamp)
				if (from == null)
				{
					assumeTableIsEmpty = await _prisaRaService.AssetExtraFieldDataIsEmpty();
				}
				int skip = 0;
				int pageSize = await _staticDataService.GetSystemSettingInt("AssetExtraFieldPageSize", 1000);
				DateTime? to;
				List<AssetExtraFieldDataView> pageAssets;
				do
				{
					AssetExtraFieldDataResponseView response = await _apiPrisaRaService.GetAssetExtraFields(from, skip, pageSize);
					if (response == null) { return; }
					pageAssets = response.AssetExtraFieldsData;
					to = response.To;
					await _prisaRaService.SaveAssetExtraFields(pageAssets, assumeTableIsEmpty);
					skip += pageSize;
				} while (pageAssets.Count == pageSize);
				_settingsService.LastAssetExtraFieldToTime = to;
				_settingsService.LastAssetExtraFieldSyncTime = DateTime.Now;
			}
			catch (Exception ex)
			{
				_logService.LogError("Synchronizing Asset Attribute Extra Fields Failed");
				_logService.LogException(ex);
			}
		}

		/// <summary>
		/// Mirrors UploadChangedAssetAttributeData for extra field rows, with the same version 3
		/// switch and the same cleaning after paging.
		/// </summary>
		private async Task UploadChangedAssetExtraFieldsData()
		{
			int pageSize = await _staticDataService.GetSystemSettingInt("AssetExtraFieldPageSize", 1000);
			int skip = 0;
			List<List<int>> uploadedIds = new List<List<int>>();
			List<List<AssetExtraFieldDataView>> successfulUploads = new List<List<AssetExtraFieldDataView>>();
			bool supportsSuccessfulReturn = _settingsService.ClientApiVersions.Contains(3);
			List<AssetExtraFieldDataView> pageAssets;
			do
			{
				(List<AssetExtraFieldDataView> changedAssets, List<int> ids) result = await _prisaRaService.GetDirtyAssetExtraFields(skip, pageSize);
				pageAssets = result.changedAssets;
				List<int> ids = result.ids;

				if (pageAssets.Any())
				{
					if (supportsSuccessfulReturn)
					{
						var sentBack = await _apiPrisaRaService.UploadAssetExtraFields_WithSuccess(pageAssets);
						if (sentBack != null)
						{
							successfulUploads.Add(sentBack);
						}
					}
					else
					{
						if (await _apiPrisaRaService.UploadAssetExtraFields(pageAssets))
						{
							uploadedIds.Add(ids);
						}
					}
					skip += pageSize;
				}
			} while (pageAssets.Count == pageSize);
			foreach (var idList in uploadedIds)
			{
				try
				{
					await _prisaRaService.CleanAssetExtraFields(idList);
				}
				catch (Exception ex)
				{
					_logService.LogException(ex);
				}
			}
			foreach (var returnedAssets in successfulUploads)
			{
				try
				{
					await _prisaRaService.CleanAssetExtraFields(returnedAssets);
				}
				catch (Exception ex)
				{
					_logService.LogException(ex);
				}
			}
		}
		#endregion SyncAssetExtraFieldData

		#region SyncStaticData
		/// <summary>
		/// Compares the server's version list with the local entries and downloads each changed
		/// static data type. It has no try, so any exception here ends the whole full pass.
		/// </summary>
		private async Task SyncStaticData()
		{
			// The server receives the stored static data number and returns version entries; a
			// null or empty list means nothing is processed, but LastStaticSyncTime still moves.
			var remoteVersions = await _apiClientService.GetVersionNumbers(_settingsService.StaticDataVersionNumber);
			if (remoteVersions?.Count > 0)
			{
				_messagingService.Publish(new ChangeSyncBusyMessage { BusyMessage = _translator.Translate("SynchronizingFormData") });
				var localVersions = await _staticDataService.GetVersionNumbers();
				// Settings are processed in a first pass and every other type in a second, so
				// settings such as StaticDataLookupPageSize are stored before the steps that read
				// them.
				await ProcessVersions(remoteVersions, localVersions, justSettings: true);
				await ProcessVersions(remoteVersions, localVersions, justSettings: false);
				// The stored static data number advances only if an internet connection is present
				// at this point; otherwise the same list is requested again next run.
				if (_serviceConnection.HaveInternetConnection())
				{
					UpdateStaticDataVersionNumber(remoteVersions);
				}
			}
			_settingsService.LastStaticSyncTime = DateTime.Now;
		}

		/// <summary>
		/// For each remote entry, CheckVersionNumber returns the local entry to update or null to
		/// skip it; entries are handled one after another in list order.
		/// </summary>
		private async Task ProcessVersions(List<VersionNumber> remoteVersions, List<VersionNumber> localVersions, bool justSettings)
		{
			foreach (VersionNumber remoteVersion in remoteVersions)
			{
				VersionNumber localVersion = CheckVersionNumber(remoteVersion, localVersions, justSettings);
				if (localVersion != null)
				{
					await ProcessStaticDataChange(localVersion);
				}
			}
		}

		/// <summary>
		/// Keeps the CurrentNumber of the first StaticData entry; a list without one leaves the
		/// stored number as it was.
		/// </summary>
		private void UpdateStaticDataVersionNumber(List<VersionNumber> versionNumbers)
		{
			foreach (VersionNumber versionNumber in versionNumbers)
			{
				if (versionNumber.VersionNumberTypeId == (int)VersionNumberType.StaticData)
				{
					_settingsService.StaticDataVersionNumber = versionNumber.CurrentNumber;
					break;
				}
			}
		}

		/// <summary>
		/// Types not named in the switch, such as StaticData and TreeNodeData, are ignored. Each
		/// handler starts from the local entry's LastUpdated and saves the entry with the server's
		/// new timestamp.
		/// </summary>
		private async Task ProcessStaticDataChange(VersionNumber versionNumber)
		{
			switch ((VersionNumberType)versionNumber.VersionNumberTypeId)
			{
				case VersionNumberType.JobTypeData:     // Job type edit in web portal, or new job type created
					await ProcessJobTypeData(versionNumber);
					break;

				case VersionNumberType.CrewData:        // Crew edit
					await ProcessCrewData(versionNumber);
					break;

				case VersionNumberType.SettingData:     // Change resulting in edit to system settings, user settings or system captions being edited
					await ProcessSettingData(versionNumber);
					break;

				case VersionNumberType.ConfigData:      // change to jobList config
					await ProcessConfigData(versionNumber);
					break;

				case VersionNumberType.LookupData:      // change lookup data - download this before pagecollections
					await ProcessLookupData(versionNumber);
					break;

				case VersionNumberType.JobStatusTypeTreeData:   // A job response type was modified in the web portal
					await ProcessJobStatusTypeTreeData(versionNumber);
					break;

				case VersionNumberType.JobPriorityTypeData:     // job priority data changed
					await ProcessJobPriorityTypeData(versionNumber);
					break;

				case VersionNumberType.MapStyleData:            // prisara map style rule data changed
					await ProcessStylingMetadata(versionNumber);
					break;
			}
		}

		/// <summary>
		/// The pattern the type handlers share: keep the old LastUpdated, fetch changes since it
		/// (everything when it is null), store them, and on an incremental run also delete what the
		/// server reports gone since that same old time. The version entry is saved last, so a
		/// failure before it leaves the old stamp and the same changes are fetched again.
		/// </summary>
		private async Task ProcessJobPriorityTypeData(VersionNumber versionNumber)
		{
			DateTime? lastUpdated = versionNumber.LastUpdated;
			var jobPriorityTypesResponse = await _apiClientService.GetJobPriorityTypes(lastUpdated);
			if (jobPriorityTypesResponse != null)
			{
				versionNumber.LastUpdated = jobPriorityTypesResponse.Timestamp;
				await _staticDataService.SaveJobPriorityTypes(jobPriorityTypesResponse);
				if (lastUpdated != null)
				{
					var goneJobPriorityTypes = await _apiClientService.GetGoneJobPriorityTypes(lastUpdated);
					await _staticDataService.DeleteGoneJobPriorityTypes(goneJobPriorityTypes);
				}
				await _staticDataService.SaveVersionNumber(versionNumber);
			}
		}

		/// <summary>
		/// Downloads lookup types and then their lookups. If an HttpRequestException stops the
		/// lookup download, the version entry is not saved, so the next run starts again from the
		/// old LastUpdated; the lookup types already stored are kept.
		/// </summary>
		private async Task ProcessLookupData(VersionNumber versionNumber)
		{
			DateTime? lastUpdated = versionNumber.LastUpdated;
			// One page size serves every lookup request, 1000 when the setting is missing.
			int take = await _staticDataService.GetSystemSettingInt("StaticDataLookupPageSize", 1000);

			var lookupTypesResponse = await _apiClientService.GetLookupTypes(lastUpdated);
			if (lookupTypesResponse != null)
			{
				if (lookupTypesResponse.LookupTypes != null)
				{
					await _staticDataService.SaveLookupTypes(lookupTypesResponse.LookupTypes);

					try
					{
						// Client API version 5 allows one batched request series for all types,
						// plus the gone-lookup check; otherwise there is one request series per
						// type and no gone-lookup check.
						if (_versionService.IsVersionAvailable(ApiType.Client, 5, App.MaxClientApiVersion) == VersionCheckResultType.VersionAvailable)
						{
							await DownloadLookupsBatched(lookupTypesResponse.LookupTypes, lastUpdated, take);
							if (lastUpdated != null)
							{
								// on updates, not initial downloads, we also want to check if there are
								// any lookups we previously downloaded that are no longer in the web portal's list of lookups
								await DownloadGoneLookupsBatched(lookupTypesResponse.LookupTypes, lastUpdated, take);
							}
						}
						else
						{
							await DownloadLookupsSequentially(lookupTypesResponse.LookupTypes, lastUpdated, take);
						}
					}
					catch (HttpRequestException ex)
					{
						_logService.LogException(ex);
						return;
					}
				}

				// Gone lookup types are handled even when the response had no type list.
				if (lastUpdated != null)
				{
					// on updates, not initial downloads, we also want to check if there are
					// any lookup types that we might have previously downloaded that are no longer in the web portal's database of LookupTypes
					List<int> goneLookupTypes = await _apiClientService.GetGoneLookupTypes(lastUpdated);
					await _staticDataService.DeleteGoneLookupTypes(goneLookupTypes);
				}

				// The stamp comes from the lookup types response, which was received before any
				// lookups were paged.
				versionNumber.LastUpdated = lookupTypesResponse.Timestamp;
				await _staticDataService.SaveVersionNumber(versionNumber);
			}
		}

		/// <summary>
		/// Pages through the lookups of each type. A short page ends that type; a missing page
		/// throws. Each lookup is stamped with its type id, because the per-type response does not
		/// carry it.
		/// </summary>
		private async Task DownloadLookupsSequentially(List<LookupTypeView> lookupTypes, DateTime? lastUpdated, int take)
		{
			// calling the server with one id at a time was necessary to support Android 5, as it was crippled by the default for CancellationToken.MaxSizeLimit of 8192 
			foreach (LookupTypeView lookupType in lookupTypes)
			{
				// Example with take 1000 and a type holding 2500 lookups: requests go out at skip
				// 0, 1000 and 2000, and the last one returns 500 rows, which ends this type.
				int skip = 0;
				bool gotAll = false;
				do
				{
					LookupsResponse response = await _apiClientService.GetLookups(lookupType.LookupTypeId, lastUpdated, skip, take);
					if (response == null)
					{
						throw new HttpRequestException("Lookups page request failed");
					}
					if (response?.Lookups != null)
					{
						response.Lookups.ForEach(delegate (LookupView lookup)
						{
							lookup.LookupTypeId = lookupType.LookupTypeId;
						});
						await _staticDataService.SaveLookups(response.Lookups);
					}
					skip += take;
					if (response?.Lookups == null || response.Lookups.Count < take)
					{
						gotAll = true;
					}
				} while (!gotAll);
			}
		}

		/// <summary>
		/// One request series covers all the type ids. Lookups are saved as returned, so each one
		/// must already carry its type id. A missing page throws.
		/// </summary>
		private async Task DownloadLookupsBatched(List<LookupTypeView> lookupTypes, DateTime? lastUpdated, int take)
		{
			// can use batches only if we are using at least Android 5 as we need the setting this line enables: System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;            
			List<int> lookupTypeIds = lookupTypes.Select(l => l.LookupTypeId).ToList();
			LookupsRequestView lookupsRequestView = new LookupsRequestView { LookupTypeIds = lookupTypeIds };
			int skip = 0;
			bool gotAll = false;
			do
			{
				LookupsResponse response = await _apiClientService.GetLookups(lookupsRequestView, lastUpdated, skip, take);
				if (response == null)
				{
					throw new HttpRequestException("Lookups page request failed");
				}
				if (response != null && response.Lookups != null)
				{
					await _staticDataService.SaveLookups(response.Lookups);
				}
				skip += take;
				if (response?.Lookups == null || response.Lookups.Count < take)
				{
					gotAll = true;
				}
			} while (!gotAll);
		}

		/// <summary>
		/// Pages through the ids of lookups the server reports gone since lastUpdated and deletes
		/// each page locally; a null or short page ends the loop after its delete call.
		/// </summary>
		private async Task DownloadGoneLookupsBatched(List<LookupTypeView> lookupTypes, DateTime? lastUpdated, int take)
		{
			// can use batches only if we are using at least Android 5 as we need the setting this line enables: System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
			List<int> lookupTypeIds = lookupTypes.Select(l => l.LookupTypeId).ToList();
			LookupsRequestView lookupsRequestView = new LookupsRequestView { LookupTypeIds = lookupTypeIds };
			int skip = 0;
			bool gotAll = false;
			do
			{
				List<int> lookupIds = await _apiClientService.GetGoneLookups(lookupsRequestView, lastUpdated, skip, take);
				await _staticDataService.DeleteGoneLookups(lookupIds);
				skip += take;
				if (lookupIds == null || lookupIds.Count < take)
				{
					gotAll = true;
				}
			} while (!gotAll);
		}

		/// <summary>
		/// Follows the same pattern as ProcessJobPriorityTypeData, for job status type trees.
		/// </summary>
		private async Task ProcessJobStatusTypeTreeData(VersionNumber versionNumber)
		{
			DateTime? lastUpdated = versionNumber.LastUpdated;
			var jobStatusTypeTreesResponse = await _apiClientService.GetJobStatusTypeTrees(lastUpdated);
			if (jobStatusTypeTreesResponse != null)
			{
				versionNumber.LastUpdated = jobStatusTypeTreesResponse.Timestamp;
				await _staticDataService.SaveJobStatusTypeTrees(jobStatusTypeTreesResponse);
				if (lastUpdated != null)
				{
					var goneStatusTypeTrees = await _apiClientService.GetGoneJobStatusTypeTrees(lastUpdated);
					await _staticDataService.DeleteGoneJobStatusTypeTrees(goneStatusTypeTrees);
				}
				await _staticDataService.SaveVersionNumber(versionNumber);
			}
		}

		/// <summary>
		/// Follows the same pattern for job list config types; ClearJobListConfig is called once
		/// the new types are stored, and PerformFullSync calls UpdateJobListConfig right after the
		/// static data step.
		/// </summary>
		private async Task ProcessConfigData(VersionNumber versionNumber)
		{
			DateTime? lastUpdated = versionNumber.LastUpdated;
			var jobListConfigTypesResponse = await _apiClientService.GetJobListConfigTypes(lastUpdated);
			if (jobListConfigTypesResponse != null)
			{
				versionNumber.LastUpdated = jobListConfigTypesResponse.Timestamp;
				await _staticDataService.SaveJobListConfigTypes(jobListConfigTypesResponse);
				if (lastUpdated != null)
				{
					var goneJobListConfigTypes = await _apiClientService.GetGoneJobListConfigTypes(lastUpdated);
					await _staticDataService.DeleteGoneJobListConfigTypes(goneJobListConfigTypes);
				}
				await _staticDataService.SaveVersionNumber(versionNumber);
				_jobListConfigService.ClearJobListConfig();
			}
		}

		/// <summary>
		/// User details and permissions are refreshed on every crew version change, before the crew
		/// download and whether or not it succeeds.
		/// </summary>
		private async Task ProcessCrewData(VersionNumber versionNumber)
		{
			// Now that user fields are supported on user's User profile page in the web portal, if we push, they should be included
			await _apiUserService.UpdateUserDetails();
			// If a crew changes, it might have impact on the permissions for that user, so re-download their permissions
			await _apiPermissionService.UpdateUserPermissions();

			DateTime? lastUpdated = versionNumber.LastUpdated;
			var crewResponse = await _apiClientService.GetCrews(lastUpdated);
			if (crewResponse != null)
			{
				versionNumber.LastUpdated = crewResponse.Timestamp;
				await _staticDataService.SaveCrews(crewResponse);
				if (lastUpdated != null)
				{
					var goneCrews = await _apiClientService.GetGoneCrews(lastUpdated);
					await _staticDataService.DeleteGoneCrews(goneCrews);
				}
				await _staticDataService.SaveVersionNumber(versionNumber);
			}
		}

		/// <summary>
		/// Settings have no gone step: the response is stored and the version entry saved.
		/// </summary>
		private async Task ProcessSettingData(VersionNumber versionNumber)
		{
			DateTime? lastUpdated = versionNumber.LastUpdated;
			var settingsResponse = await _apiClientService.GetSettings(lastUpdated);
			if (settingsResponse != null)
			{
				versionNumber.LastUpdated = settingsResponse.Timestamp;
				await _staticDataService.SaveSettings(settingsResponse);
				await _staticDataService.SaveVersionNumber(versionNumber);
			}
		}

		/// <summary>
		/// Stores job type snapshots and fetches only those page collections the job types use that
		/// GetMissingPageCollectionIds reports. On incremental runs it deletes gone job types, then
		/// deletes orphan page collections before saving the version entry.
		/// </summary>
		private async Task ProcessJobTypeData(VersionNumber versionNumber)
		{
			DateTime? lastUpdated = versionNumber.LastUpdated;
			var response = await _apiClientService.GetJobTypes(lastUpdated);
			if (response != null)
			{
				versionNumber.LastUpdated = response.Timestamp;
				// Now that Job reponse stood has been separated from job types - on the web end,
				// we need to save the new responses, and then download the new data
				// separately for job responses, job types and page collections.

				// Save job type features in snapshot tables
				await _staticDataService.SaveJobTypeSnapshots(response);

				// Save page collections without pages
				List<int> pageCollectionIds = await GetPageCollectionIds(response);
				if (pageCollectionIds?.Count > 0)
				{
					List<PageCollectionView> pageCollections = await _apiClientService.GetPageCollections(pageCollectionIds);
					await _staticDataService.SavePageCollections(pageCollections);
				}

				if (lastUpdated != null)
				{
					// when lastUpdated tells us that this is not the first time we have done this data,
					// then in addition to downloading new and changed data, we also need to check for "gone" job types. 
					GoneJobTypesResponse goneJobTypesResponse = await _apiClientService.GetGoneJobTypes(lastUpdated);
					await _staticDataService.DeleteGoneJobTypes(goneJobTypesResponse?.JobTypeIds);
				}

				await _staticDataService.DeleteOrphanPageCollections();
				await _staticDataService.SaveVersionNumber(versionNumber);
			}
		}

		/// <summary>
		/// Collects the distinct page collection ids over all job types, e.g. [3, 5] and [5, 7]
		/// give [3, 5, 7], and returns whatever GetMissingPageCollectionIds returns for that list.
		/// </summary>
		private async Task<List<int>> GetPageCollectionIds(JobTypesResponse response)
		{
			List<int> pageCollectionIds = new List<int>();
			foreach (var jobType in response.JobTypes)
			{
				foreach (int pageCollectionId in jobType.PageCollectionSnapshotIds)
				{
					if (!pageCollectionIds.Contains(pageCollectionId))
					{
						pageCollectionIds.Add(pageCollectionId);
					}
				}
			}
			return await _staticDataService.GetMissingPageCollectionIds(pageCollectionIds);
		}

		/// <summary>
		/// Returns null for the StaticData entry and for entries outside the current pass.
		/// Otherwise it returns the local entry of the same type whose number is lower than the
		/// remote one; when none is found, it makes a new entry with no LastUpdated, which the
		/// handlers treat as a first download.
		/// </summary>
		private VersionNumber CheckVersionNumber(VersionNumber versionNumber, List<VersionNumber> localVersions, bool justSettings)
		{
			if (versionNumber.VersionNumberTypeId == (int)VersionNumberType.StaticData) { return null; }   // Skip this version

			// Example: with justSettings true, a SettingData entry gives true == true and goes on,
			// while a CrewData entry gives false != true and is skipped.
			if ((versionNumber.VersionNumberTypeId == (int)VersionNumberType.SettingData) != justSettings) { return null; }   // Just settings and not settings

			VersionNumber localVersion = null;
			foreach (VersionNumber localVersionNumber in localVersions)
			{
				if (localVersionNumber.VersionNumberTypeId == versionNumber.VersionNumberTypeId)
				{
					if (versionNumber.CurrentNumber > localVersionNumber.CurrentNumber)
					{
						localVersion = localVersionNumber;
						break;
					}
				}
			}
			if (localVersion == null)
			{
				localVersion = new VersionNumber { VersionNumberTypeId = versionNumber.VersionNumberTypeId, AutoSync = versionNumber.AutoSync };
			}
			return localVersion;
		}
		#endregion SyncStaticData

		#region SyncJobs

		/// <summary>
		/// Runs at most once per JobSyncSeconds (60 by default) unless forced. Dirty jobs go up
		/// before server jobs come down; then closed and removed jobs are deleted and status
		/// histories, messages, location and routes are processed.
		/// </summary>
		private async Task SyncJobs(bool forceSync)
		{
			try
			{
				int sequenceFetchInterval = await _staticDataService.GetSystemSettingInt("JobSyncSeconds", 60);
				if (!forceSync && !DateHelper.HaveSecondsElapsed(_settingsService.LastJobSyncTime, sequenceFetchInterval))
				{
					DebugHelper.StopWatch("Not ready for next job sync yet");
					return;
				}
				_messagingService.Publish(new ChangeSyncBusyMessage { BusyMessage = _translator.Translate("SynchronizingJobs") });
				// The server works from the timestamp it returned on the last finished job sync
				// and replies with the jobs to download and the jobs to remove.
				JobSyncView syncList = await _apiClientService.GetSyncList(_settingsService.LastJobSyncTimeServer);
				if (syncList != null)
				{
					// The new server timestamp is held back and stored only at the end, so an
					// exception part way through leaves the old one and the next run asks again
					// from there.
					string lastJobSyncTime = syncList.Timestamp;
					List<int> dirtyJobs = await _jobDataService.GetDirtyJobs(syncList.RemoveJobs);
					int batchSize = await _staticDataService.GetSystemSettingInt("JobSyncBatchSize", 10);
					// The upload uses the server timestamp just received, which is set on each
					// uploaded job through UpdateLastUpdated.
					await UploadJobs(dirtyJobs, batchSize, syncList.Timestamp);
					await DownloadJobs(syncList.DownloadJobs, batchSize, forceSync);
					await _jobDataService.DeleteClosedJobs();
					await DeleteRemovedJobs(syncList.RemoveJobs, forceSync);
					await ProcessJobStatusHistories();
					if (await _messageSyncService.SyncMessages())
					{
						_messagingService.Publish(new ReadReceiptMessage());
					}
					await ProcessLocationLogging();
					await ProcessRouteSummary();
					_settingsService.LastJobSyncTimeServer = lastJobSyncTime;
				}
			}
			catch (Exception ex)
			{
				_logService.LogException(ex);
				_messagingService.Publish(new ShowErrorMessage { Title = "SynchronizationErrorTitle", Message = "SynchronizationErrorMessage" });
			}
			// LastJobSyncTime moves even after an error or a null sync list, so a failed sync
			// waits a full interval before the next unforced try.
			_settingsService.LastJobSyncTime = DateTime.Now;
		}

		/// <summary>
		/// Removed jobs are deleted locally; the job list is told about them only on unforced
		/// syncs.
		/// </summary>
		private async Task DeleteRemovedJobs(List<int> removeList, bool forceSync)
		{
			if (removeList.Count > 0)
			{
				await _jobDataService.DeleteRemovedJobs(removeList);
				if (!forceSync)
				{
					_messagingService.Publish(new RemoveJobListMessage { RemoveList = removeList });
				}
			}
		}

		/// <summary>
		/// Route summaries are fetched for the crew ids stored in the settings, and only when
		/// EnableRouting is on.
		/// </summary>
		private async Task ProcessRouteSummary()
		{
			var isRoutingEnabled = await _staticDataService.GetSystemSettingBool("EnableRouting", false);

			if (isRoutingEnabled)
			{
				List<int> crewIds = _settingsService.Crews;
				RoutesResponse routes = await _apiClientService.GetRouteSummary(crewIds);
				await _jobDataService.SaveRouteSummaries(routes);
			}
		}

		/// <summary>
		/// The location read and the upload both run inside the main-thread delegate, and the
		/// awaited task ends only when that delegate's task ends.
		/// </summary>
		private async Task ProcessLocationLogging()
		{
			LocationView location = null;
			await Device.InvokeOnMainThreadAsync(async () =>
			{
				location = await _locationService.GetLoggingLocation();
				if (location != null)
				{
					await _apiClientService.LogUserLocation(location);
				}
			});
		}

		/// <summary>
		/// Sends all stored status changes in one call and deletes them locally only when the
		/// server accepts the whole list, so rejected ones are sent again on the next full or lite
		/// pass.
		/// </summary>
		private async Task ProcessJobStatusHistories()
		{
			var histories = await _jobDataService.GetJobStatusHistories();

			if (histories.Count > 0)
			{
				List<JobStatusHistoryView> statusHistoryViews = new List<JobStatusHistoryView>();

				foreach (JobStatusHistory jobStatusHistory in histories)
				{
					statusHistoryViews.Add(new JobStatusHistoryView(jobStatusHistory));
				}

				if (await _apiClientService.ChangeJobStatus(statusHistoryViews))
				{
					await _jobDataService.DeleteJobStatusHistories(histories);
				}
			}
		}

		/// <summary>
		/// Used while editing or on a partial connection: only status changes, location and
		/// messages are handled, and no stored sync time changes.
		/// </summary>
		private async Task PerformLiteSync()
		{
			try
			{
				// We only do very fast things here
				await ProcessJobStatusHistories();
				await ProcessLocationLogging();
				await _messageSyncService.SyncMessages();
			}
			catch (Exception ex)
			{
				_logService.LogException(ex);
			}
		}

		/// <summary>
		/// Splits the ids into batches of batchSize. Example with 23 ids and batchSize 10: the
		/// eleventh id pushes count to 11, so the first 10 are uploaded, the list is cleared and
		/// that id starts the next batch; batches of 10, 10 and 3 go up.
		/// </summary>
		private async Task UploadJobs(List<int> jobs, int batchSize, string lastSyncTime)
		{
			if (jobs?.Count > 0)
			{
				int count = 0;
				var uploadList = new List<int>();
				foreach (var id in jobs)
				{
					count++;
					if (count > batchSize)
					{
						await UploadJobs(uploadList, lastSyncTime);
						uploadList.Clear();
						// count is set to 1, not 0, because the id that overflowed the batch is
						// added to the fresh list right below.
						count = 1;
					}
					uploadList.Add(id);
				}
				if (uploadList.Count > 0)
				{
					await UploadJobs(uploadList, lastSyncTime);
				}
			}
		}

		/// <summary>
		/// Uploads one batch and applies the server's reply to each local job, matched through
		/// ClientJobId.
		/// </summary>
		private async Task UploadJobs(List<int> uploadList, string lastSyncTime)
		{
			string idString = uploadList.ToCommaString();
			var jobs = await _jobDataService.GetJobs(idString);
			var response = await _apiClientService.UploadJobs(jobs);
			if (response?.Jobs != null)
			{
				foreach (JobUpdatedClientView uploadJob in response.Jobs)
				{
					foreach (JobMasterView job in jobs)
					{
						if (job.Id == uploadJob.ClientJobId.ToInt())
						{
							// All binary data must go up before the job's stamp is set on the
							// server; if either step fails, the job is saved locally still dirty
							// and is uploaded again next sync.
							bool success = await UploadJobBinaryData(uploadJob.JobMasterId, job.Id);
							if (success)
							{
								success &= await _apiClientService.UpdateLastUpdated(uploadJob.JobMasterId, lastSyncTime);
							}
							ProcessSaveUploadedJob(job, uploadJob, !success);
							UpdateJobStatusHistory(job.Id, uploadJob.JobMasterId);
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// After we branch, we need to change the history so it is applied to the new JobMasterId, not the old JobId.
		/// The new JobId services was shared between the branched jobs, but the new JobMasterId identifies each job uniquely.
		/// </summary>
		/// <param name="jobId"></param>
		/// <param name="jobMasterId"></param>
		private void UpdateJobStatusHistory(int jobId, int jobMasterId)
		{
			_jobDataService.UpdateJobStatusHistory(jobId, jobMasterId);
		}

		/// <summary>
		/// Copies the server's JobMasterId and job number onto the local job, then writes back the
		/// returned values. Fields match on PageFieldId, and grid cells on PageFieldId, column and
		/// row; only the first match changes, and values with no match are ignored. Job data is
		/// deserialized and serialized again only when there are values to apply.
		/// </summary>
		private void ProcessSaveUploadedJob(JobMasterView job, JobUpdatedClientView uploadJob, bool isDirty)
		{
			job.JobMasterId = uploadJob.JobMasterId;
			job.JobNumber = uploadJob.JobNumber;
			if (uploadJob.FieldDetails.Count > 0 || uploadJob.GridDetails.Count > 0)
			{
				job.DeserializeJobData();
				foreach (var fd in uploadJob.FieldDetails)
				{
					foreach(var fieldDetail in job.FieldDetails)
					{
						if(fieldDetail.PageFieldId ==fd.PageFieldId)
						{
							fieldDetail.FieldValue = fd.FieldValue;
							break;
						}
					}
					// System fields also go to the field helper, whether or not a matching field
					// was found above.
					if (fd.IsSystemField)
					{
						_fieldHelperService.SetSystemField(ref job, fd);
					}
				}
				foreach (var fd in uploadJob.GridDetails)
				{
					foreach (var gridDetail in job.GridDetails)
					{
						if (gridDetail.PageFieldId == fd.PageFieldId && gridDetail.GridColumnId == fd.GridColumnId && gridDetail.RowNumber == fd.RowNumber)
						{
							gridDetail.FieldValue = fd.FieldValue;
							break;
						}
					}
				}
				job.SerializeJobData();
			}

			_jobDataService.SaveInternalJob(job, isDirty);
		}

		/// <summary>
		/// Every field binary that has bytes is attempted even after a failure, since &amp;= always
		/// runs the call; grid binaries are tried only if all field binaries succeeded. Entries
		/// with null bytes are skipped and do not affect the result.
		/// </summary>
		private async Task<bool> UploadJobBinaryData(int jobMasterId, int jobId)
		{
			bool success = true;
			var fieldBinaryData = await _jobDataService.GetFieldBinaries(jobId);
			foreach (JobFieldBinaryData data in fieldBinaryData)
			{
				if (data.FieldValueBytes != null)
				{
					success &= await _apiClientService.UploadFieldBinary(jobMasterId, data);
				}
			}
			if (success)
			{
				var gridBinaryData = await _jobDataService.GetGridBinaries(jobId);
				foreach (JobGridBinaryData data in gridBinaryData)
				{
					if (data.FieldValueBytes != null)
					{
						success &= await _apiClientService.UploadGridBinary(jobMasterId, data);
					}
				}
			}
			return success;
		}

		/// <summary>
		/// Fetches the listed jobs in comma-separated batches of batchSize, e.g. 12 ids with
		/// batchSize 5 give requests for 5, 5 and 2 jobs, and gathers every tree external id the
		/// jobs mention.
		/// </summary>
		private async Task<bool> DownloadJobs(List<int> jobs, int batchSize, bool forceSync)
		{
			bool success = true;
			if (jobs != null)
			{
				DebugHelper.StopWatch($"Jobs to download - {jobs.Count}");
				HashSet<string> treeExternalIds = new HashSet<string>();
				int count = 0;
				string downloadList = string.Empty;
				foreach (int id in jobs)
				{
					count++;
					if (count > batchSize)
					{
						if (!await RequestSaveJobs(treeExternalIds, downloadList, forceSync))
						{
							success = false;
						}
						downloadList = string.Empty;
						count = 1;
					}
					if (StringHelper.NotEmpty(downloadList))
					{
						downloadList += ",";
					}
					downloadList += id.ToString();
				}
				if (StringHelper.NotEmpty(downloadList))
				{
					if (!await RequestSaveJobs(treeExternalIds, downloadList, forceSync))
					{
						success = false;
					}
				}

				// Without client API version 4 there is no full tree node sync in PerformFullSync,
				// so only the nodes these jobs use, plus root nodes, are fetched here.
				VersionCheckResultType treesAreOk = _versionService.IsVersionAvailable(ApiType.Client, 4, App.MaxClientApiVersion);
				if (success && (treesAreOk != VersionCheckResultType.VersionAvailable))
				{
					success = await SyncTreeNodesByExternalId(treeExternalIds);
				}
			}
			return success;
		}

		/// <summary>
		/// Saves each returned job, which gives its local id, then its binary data, and adds its
		/// tree external ids to the shared set. A null response saves nothing.
		/// </summary>
		private async Task<bool> RequestSaveJobs(HashSet<string> treeExternalIds, string jobIdString, bool forceSync)
		{
			var response = await _apiClientService.GetJobData(jobIdString);
			if (response != null)
			{
				foreach (JobMasterView serverJob in response.Jobs)
				{
					int jobId = await _jobDataService.SaveExternalJob(serverJob);
					await GetSaveJobBinaryData(jobId, serverJob);
					if (treeExternalIds != null)
					{
						serverJob.TreeExternalIds.ForEach(delegate (string externalId)
						{
							if (!treeExternalIds.Contains(externalId))
							{
								treeExternalIds.Add(externalId);
							}
						});
					}
					if (!forceSync)
					{
						// The server job is given its local id before it is sent to the job list,
						// which is told only on unforced syncs.
						serverJob.Id = jobId;
						_messagingService.Publish(new RefreshJobListMessage { Job = serverJob });
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Downloads and saves, per page field, each field binary that has a server id. All grid
		/// binary rows for the job are deleted first and then rebuilt from the server list,
		/// skipping entries without an id, row or column.
		/// </summary>
		private async Task<bool> GetSaveJobBinaryData(int jobId, JobMasterView job)
		{
			if (job.FieldBinaryDetails?.Count > 0)
			{
				foreach (JobFieldBinaryDetailView detail in job.FieldBinaryDetails)
				{
					if (detail.FieldBinaryDataId != null)
					{
						byte[] data = await _apiClientService.GetFieldBinaryData((int)detail.FieldBinaryDataId);
						await _jobDataService.SaveExternalFieldBinaryData(jobId, detail.PageFieldId, data);
					}
				}
			}

			await _jobDataService.DeleteGridBinaryData(jobId);

			if (job.GridBinaryDetails?.Count > 0)
			{
				foreach (JobGridBinaryDetailView detail in job.GridBinaryDetails)
				{
					if (detail.GridBinaryDataId != null)
					{
						if (detail.RowNumber != null)
						{
							if (detail.GridColumnId != null)
							{
								byte[] data = await _apiClientService.GetGridBinaryData((int)detail.GridBinaryDataId);
								await _jobDataService.SaveExternalGridBinaryData(jobId, detail.PageFieldId, (int)detail.RowNumber, (int)detail.GridColumnId, data);
							}
						}
					}
				}
			}
			return true;
		}
		#endregion SyncJobs

		#region SyncTreeNodeData
		/// <summary>
		/// Pages through tree nodes changed since LastTreeNodeToTime, with the same short-page rule
		/// as the history steps; the stored times move only after the last page.
		/// </summary>
		private async Task SyncTreeNodeData()
		{
			try
			{
				int sequenceFetchInterval = await _staticDataService.GetSystemSettingInt("TreeNodeSyncSeconds", 60);
				if (!DateHelper.HaveSecondsElapsed(_settingsService.LastTreeNodeSyncTime, sequenceFetchInterval)) { return; }
				_messagingService.Publish(new ChangeSyncBusyMessage { BusyMessage = _translator.Translate("SynchronizingTreeNodeData") });
				DateTime? from = _settingsService.LastTreeNodeToTime;
				// Data stored in the client is only checked the very first sync (for null timestamp)
				bool onlyActive = from == null ? false : false;
				int skip = 0;
				int pageSize = await _staticDataService.GetSystemSettingInt("TreeNodeSyncBatchSize", 10000);
				DateTime? to;
				List<TreeNodeView> treeNodes;
				List<TreeNodeView> activeTreeNodes;
				List<int> removedTreeNodeIds;
				List<TreeNodeAttributeView> treeNodeAttributes;
				do
				{
					TreeNodesResponse response = await _apiClientService.GetTreeNodes(from, skip, pageSize, onlyActive);
					if (response == null) { return; }
					treeNodes = response.TreeNodes;
					activeTreeNodes = treeNodes.Where(treeNode => (!treeNode.Removed)).Select(treeNode => treeNode).ToList();
					List<int> changedTreeNodeIds = treeNodes.Select(treeNode => treeNode.TreeNodeId).ToList();
					removedTreeNodeIds = treeNodes.Where(treeNode => (treeNode.Removed)).Select(treeNode => treeNode.TreeNodeId).ToList();
					// Each attribute gets its node's TreeNodeId and ExternalId, because attributes
					// are saved in a separate call from the nodes.
					treeNodeAttributes = activeTreeNodes.SelectMany(treeNode =>
					{
						List<TreeNodeAttributeView> attributes = treeNode.TreeNodeAttributes;
						attributes.ForEach(
							delegate (TreeNodeAttributeView attribute)
							{
								attribute.TreeNodeId = treeNode.TreeNodeId;
								attribute.ExternalId = treeNode.ExternalId;
							});
						return attributes;
					}).ToList();
					to = response.Timestamp;
					// Attributes of every returned node, removed or not, are deleted before
					// saving, so an active node's earlier attributes are cleared before its new
					// ones are stored.
					await _staticDataService.DeleteTreeNodeAttributes(changedTreeNodeIds);
					await _staticDataService.DeleteGoneTreeNodes(removedTreeNodeIds);
					await _staticDataService.SaveTreeNodes(activeTreeNodes, inJobSync: false);
					await _staticDataService.SaveTreeNodeAttributes(treeNodeAttributes);
					skip += pageSize;
				} while (treeNodes.Count == pageSize);
				_settingsService.LastTreeNodeToTime = to;
				_settingsService.LastTreeNodeSyncTime = DateTime.Now;
			}
			catch (Exception ex)
			{
				_logService.LogError("Synchronizing TreeNode Data Failed");
				_logService.LogException(ex);
			}
		}

		/// <summary>
		/// Fetches the tree nodes that downloaded jobs refer to, plus all root nodes. Ids that are
		/// root ids are checked for changes and gone nodes since the stored TreeNodeData
		/// LastUpdated; other ids are checked without a date. Any failed local save returns false
		/// before the version entry is saved.
		/// </summary>
		private async Task<bool> SyncTreeNodesByExternalId(HashSet<string> externalIds)
		{
			if (externalIds == null || externalIds.Count == 0) { return true; }
			// We need to include the root nodes, which are not on the jobs but are needed for new job reports.
			HashSet<string> rootExternalIds = await _staticDataService.GetRootTreeNodeExternalIds();
			foreach (string rootExternalId in rootExternalIds)
			{
				if (!externalIds.Contains(rootExternalId))
				{
					externalIds.Add(rootExternalId);
				}
			}
			List<string> newIds = new List<string>();
			List<string> existingIds = new List<string>();
			foreach (string externalId in externalIds)
			{
				if (rootExternalIds.Contains(externalId))
				{
					existingIds.Add(externalId);
				}
				else
				{
					newIds.Add(externalId);
				}
			}
			// TreeNodeSyncBatchSize defaults to 100 here; the id lists below are sent in batches
			// of this size.
			int take = await _staticDataService.GetSystemSettingInt("TreeNodeSyncBatchSize", 100);
			int batchSize = take;
			var versionNumber = await _staticDataService.GetVersionNumber(VersionNumberType.TreeNodeData);
			DateTime? lastSync = null;
			ChangedTreeNodesResponse changedTreeNodesResponse;
			TreeNodesResponse treeNodesResponse;
			// Check for existence of items only on the server
			if (newIds.Count > 0)
			{
				string newExternalIdsStr = newIds.ToCommaString();
				changedTreeNodesResponse = await _apiClientService.GetChangedTreeNodes(newExternalIdsStr);
				if (changedTreeNodesResponse != null)
				{
					// lastSync takes the timestamp of each successful changed-node response, so
					// when both lists are checked, the second response's value is the one kept.
					lastSync = changedTreeNodesResponse.Timestamp;
					int cnt = changedTreeNodesResponse.TreeNodeIds.Count;
					if (cnt > 0)
					{
						int batchCnt = 0;
						string newBatchList = string.Empty;
						int last = cnt - 1;
						// Builds comma-separated batches and sends one when it reaches batchSize
						// or at the last id; with batchSize 100 and 250 ids that gives requests of
						// 100, 100 and 50. The comma is added only when the list is not empty, so
						// each new batch starts without one.
						for (int n = 0; n < cnt; n++)
						{
							int id = changedTreeNodesResponse.TreeNodeIds[n];
							newBatchList += $"{id}";
							batchCnt++;
							if (batchCnt >= batchSize || n == last)
							{
								// download and save
								treeNodesResponse = await _apiClientService.GetTreeNodes(newBatchList);
								if (treeNodesResponse != null)
								{
									if (treeNodesResponse.TreeNodes.Count > 0)
									{
										if (!await _staticDataService.SaveTreeNodes(treeNodesResponse.TreeNodes, inJobSync: false))
										{
											return false;
										}
										foreach (TreeNodeView treeNode in treeNodesResponse.TreeNodes)
										{
											if (!await _staticDataService.SaveTreeNodeAttributes(treeNode.TreeNodeId, treeNode.ExternalId, treeNode.TreeNodeAttributes))
											{
												return false;
											}
										}
									}
								}
								newBatchList = string.Empty;
								batchCnt = 0;
							}
							if (StringHelper.NotEmpty(newBatchList))
							{
								newBatchList += ",";
							}
						}
					}
				}
			}

			if (existingIds.Count > 0)
			{
				string existingIdsStr = existingIds.ToCommaString();
				// Root nodes are checked only for changes since the last stored tree node sync.
				changedTreeNodesResponse = await _apiClientService.GetChangedTreeNodes(existingIdsStr, versionNumber?.LastUpdated);
				if (changedTreeNodesResponse != null)
				{
					lastSync = changedTreeNodesResponse.Timestamp;
					int cnt = changedTreeNodesResponse.TreeNodeIds.Count;
					if (cnt > 0)
					{
						int batchCnt = 0;
						string batchList = string.Empty;
						int last = cnt - 1;
						for (int n = 0; n < cnt; n++)
						{
							int id = changedTreeNodesResponse.TreeNodeIds[n];
							batchList += $"{id}";
							batchCnt++;
							if (batchCnt >= batchSize || n == last)
							{
								// download and save
								treeNodesResponse = await _apiClientService.GetTreeNodes(batchList);
								if (treeNodesResponse != null)
								{
									if (treeNodesResponse.TreeNodes.Count > 0)
									{
										if (!await _staticDataService.SaveTreeNodes(treeNodesResponse.TreeNodes, inJobSync: false))
										{
											return false;
										}
										foreach (TreeNodeView treeNode in treeNodesResponse.TreeNodes)
										{
											// An existing node's attributes are deleted by
											// external id before its new set is saved, so the
											// saved set replaces the old one.
											if (!await _staticDataService.DeleteTreeNodeAttributes(treeNode.ExternalId))
											{
												return false;
											}
											if (!await _staticDataService.SaveTreeNodeAttributes(treeNode.TreeNodeId, treeNode.ExternalId, treeNode.TreeNodeAttributes))
											{
												return false;
											}
										}
									}
								}
								batchList = string.Empty;
								batchCnt = 0;
							}
							if (StringHelper.NotEmpty(batchList))
							{
								batchList += ",";
							}
						}
					}
				}

				// Delete items on client that do not exist anymore on server
				var goneIds = await _apiClientService.GetGoneTreeNodes(existingIdsStr, versionNumber?.LastUpdated);
				// Gone nodes have their attributes removed first and then the nodes themselves.
				if (goneIds != null && goneIds.Count > 0)
				{
					foreach (var goneId in goneIds)
					{
						if (!await _staticDataService.DeleteTreeNodeAttributes(goneId))
						{
							return false;
						}
					}

					if (!await _staticDataService.DeleteGoneTreeNodes(goneIds))
					{
						return false;
					}
				}
			}

			// The first run creates the TreeNodeData entry; LastUpdated is then set to lastSync,
			// which stays null if no changed-node response came back.
			if (versionNumber == null)
			{
				versionNumber = new VersionNumber { VersionNumberTypeId = (int)VersionNumberType.TreeNodeData };
			}
			versionNumber.LastUpdated = lastSync;
			if (!await _staticDataService.SaveVersionNumber(versionNumber))
			{
				return false;
			}

			return true;
		}
		#endregion SyncTreeNodeData

		#region SyncStylingMetadata

		/// <summary>
		/// In PrisaRa mode the style tables are downloaded in full and no version entry is
		/// saved. Otherwise the download is incremental, and type 12 is stamped with the client's
		/// UTC clock.
		/// </summary>
		private async Task<bool> ProcessStylingMetadata(VersionNumber versionNumber)
		{
			bool prisaRaModeIsEnabled = await _staticDataService.GetSystemSettingBool("PrisaRaModeIsEnabled", false);
			bool succeeded = true;

			if (prisaRaModeIsEnabled)
			{
				// The style table is treated as static data and fully re-downloaded each time.
				succeeded &= await ProcessMapStyles(null);
				succeeded &= await ProcessMapStyleAssetClasses(null);
				succeeded &= await ProcessStyleStaticRules(null);
			}
			else
			{
				succeeded &= await ProcessMapStyles(versionNumber?.LastUpdated);
				succeeded &= await ProcessMapStyleAssetClasses(versionNumber?.LastUpdated);
				succeeded &= await ProcessStyleStaticRules(versionNumber?.LastUpdated);
				// In the incremental case a failed step returns before the version entry is
				// touched, so the next run repeats from the old LastUpdated.
				if (!succeeded)
				{
					return false;
				}
				if (versionNumber == null)
				{
					versionNumber = new VersionNumber { VersionNumberTypeId = (int)VersionNumberType.MapStyleData };
				}
				versionNumber.LastUpdated = DateTime.UtcNow;
				if (!await _staticDataService.SaveVersionNumber(versionNumber))
				{
					return false;
				}
			}
			return succeeded;
		}

		private async Task<bool> ProcessMapStyles(DateTime? from)
		{
			try
			{
				// All rows after from are requested in one call, with take set to int.MaxValue
				// instead of paging.
				MapStylesResponseView response = await _apiPrisaRaService.GetMapStyles(from, 0, int.MaxValue);
				if (response != null)
				{
					bool assumeTableIsEmpty = false;
					// Data stored in the client is only checked the very first sync (for null timestamp)
					if (from == null)
					{
						assumeTableIsEmpty = await _prisaRaService.MapStylesIsEmpty();
					}
					bool result = await _prisaRaService.SaveMapStyles(response.MapStyleData, assumeTableIsEmpty);
					// A map refresh is published only when style rows actually arrived; the save
					// result is returned either way.
					if (response.MapStyleData != null && response.MapStyleData.Count > 0)
					{
						_messagingService?.Publish(new RefreshMapMessage());
					}
					return result;
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Works like ProcessMapStyles for the style asset class table, but publishes no map
		/// refresh.
		/// </summary>
		private async Task<bool> ProcessMapStyleAssetClasses(DateTime? from)
		{
			try
			{
				MapStyleAssetClassResponseView response = await _apiPrisaRaService.GetMapStyleAssetClasses(from, 0, int.MaxValue);
				if (response != null)
				{
					bool assumeTableIsEmpty = false;
					// Data stored in the client is only checked the very first sync (for null timestamp)
					if (from == null)
					{
						assumeTableIsEmpty = await _prisaRaService.MapStylesIsEmpty();
					}
					bool result = await _prisaRaService.SaveStyleAssetClasses(response.MapStyleAssetClassData, assumeTableIsEmpty);
					return result;
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private async Task<bool> ProcessStyleStaticRules(DateTime? from)
		{
			try
			{
				MapStyleStaticRuleResponseView response = await _apiPrisaRaService.GetStyleStaticRules(from);
				if (response != null)
				{
					// The static rules are always saved with assumeTableIsEmpty set to false.
					return await _prisaRaService.SaveStaticStyleRules(response.MapStyleStaticRuleData, false);
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		#endregion SyncStylingMetadata

		#region SyncPrisaRaSettings
		/// <summary>
		/// Returns false for a null response or any exception, so a settings failure only marks the
		/// PrisaRa version run as failed and the later steps still run.
		/// </summary>
		private async Task<bool> ProcessPrisaRaSettings()
		{
			try
			{
				var response = await _apiPrisaRaService.GetPrisaRaSettings();
				if (response != null)
				{
					return await _prisaRaService.SavePrisaRaSettings(response);
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}
		#endregion
	}
}
