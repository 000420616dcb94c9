/*
 * Reads and writes the app's locally stored reference data (job types, page collections, statuses
 * and status trees, priorities, crews, lookups, tree nodes and their attributes, settings and
 * version numbers) in a SQLite database. Every query first obtains the connection from the SQLite
 * service and runs through its AttemptAndRetry wrapper. Getters wrap stored rows in view or
 * ListPickerItem objects for pickers, and Save methods upsert incoming server views keyed on each
 * table's own id. DeleteGone methods remove the ids they are given. Two fields cache the
 * closed-status id list and the settings list; the save methods that refresh that data reset them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using DalvaNex.Client.Helpers;

using SQLite;

using Xamarin.Forms;

namespace DalvaNex.Client.Services
{
    public class StaticDataService : IStaticDataService
    {
        private const int MaxInserts = 100;

		private readonly ILogService _logService;
		private readonly ISettingsService _settingsService;
		private readonly ISqliteService _sqliteService;
		private readonly ITranslator _translator;

		/// <summary>
		/// Comma-separated ids of status types with CanDownload = 0, built on first use by
		/// GetClosedJobStatuses; an empty string means "not built yet", and SaveJobStatusTypeTrees
		/// clears it so the next call rebuilds it.
		/// </summary>
		private string _closedJobStatusTypes = string.Empty;
		/// <summary>
		/// Cached Setting rows used by the GetSystemSetting family; null means "load on next use",
		/// and SaveSettings sets it back to null before writing new settings.
		/// </summary>
		private List<SystemSetting> _systemSettings;

		public StaticDataService(
			ITranslator translator,
			ILogService logService,
			ISqliteService sqliteService,
			ISettingsService settingsService)
        {
			_translator = translator;
			_logService = logService;
			_sqliteService = sqliteService;
			_settingsService = settingsService;
        }

		#region Job Type Methods

		/// <summary>
		/// Returns every stored job type as a view, with no filtering or ORDER BY, so the order is
		/// whatever SQLite returns.
		/// </summary>
		public async Task<List<JobTypeView>> GetJobTypes()
		{
			var views = new List<JobTypeView>();

			var connection = await _sqliteService.GetDatabaseConnection();
			var sql = "SELECT * FROM JobType";
			var jobTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobType>(sql); });
			foreach (var jobType in jobTypes)
			{
				var view = new JobTypeView(jobType);
				views.Add(view);
			}

			return views;
		}

		/// <summary>
		/// Unlike GetJobType and GetJobTypeByName, a missing job type yields a blank JobTypeView
		/// rather than null, so callers cannot use null to detect absence here.
		/// </summary>
		public async Task<JobTypeView> GetJobTypePages(int jobTypeId)
		{
			var jobTypeView = new JobTypeView();

			var connection = await _sqliteService.GetDatabaseConnection();
			var sql = $"SELECT * FROM JobType WHERE JobTypeId = {jobTypeId}";
			var jobTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobType>(sql); });
			if (jobTypes.Count > 0)
			{
				var jobType = jobTypes[0];
				jobTypeView = new JobTypeView(jobType);
				// The job type's PageCollectionSnapshotIds string drives both which collections
				// are loaded and their order.
				var pageCollections = await GetPageCollections(connection, jobType.PageCollectionSnapshotIds);
				jobTypeView.PageCollections = pageCollections;
			}

			return jobTypeView;
		}

		/// <summary>
		/// Loads the page collections named by a comma-separated id string and returns them in the
		/// order of that string, not the order SQLite returns them.
		/// </summary>
		private async Task<List<PageCollectionView>> GetPageCollections(
			SQLiteAsyncConnection connection,
			string pageCollectionSnapshotIds)
		{
			var viewList = new List<PageCollectionView>();

			// The id string is placed straight into the IN clause, so it must already be a comma
			// list of integers as stored on the job type.
			var sql = "SELECT * FROM PageCollection " +
				$"WHERE PageCollectionSnapshotId IN ({pageCollectionSnapshotIds})";
			var pageCollections = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<PageCollection>(sql); });

			// Reorders by walking the ids: for "7,3" with rows returned as 3 then 7, the result is
			// 7 then 3. An id with no row is skipped, an id listed twice yields two views, and
			// when several rows share one id only the first found is used because of the break.
			var intArray = pageCollectionSnapshotIds.ToIntList();
			foreach (var intValue in intArray)
			{
				foreach (var pageCollection in pageCollections)
				{
					if (pageCollection.PageCollectionSnapshotId == intValue)
					{
						var view = new PageCollectionView(pageCollection);
						viewList.Add(view);
						break;
					}
				}
			}

			return viewList;
		}

		/// <summary>
		/// Builds picker items for the job types a user may reach at the given access level,
		/// optionally keeping only those carrying a parameter with a given type and value. Key is
		/// the JobTypeId as text, which GetJobTypeIsValid compares against.
		/// </summary>
		public async Task<List<ListPickerItem>> GetJobTypes(
			int userId,
			AccessType accessType,
			int parameterTypeId = 0,
			string parameterValue = "")
		{
			var items = new List<ListPickerItem>();
			var connection = await _sqliteService.GetDatabaseConnection();

			// Users who can manage all job types see every row; otherwise the permission join
			// below restricts the list to types the user has a permission row for.
			var canManageAll = _settingsService.CanManageAllJobTypes;

			var sql = "SELECT * FROM JobType j ";
			if (!canManageAll)
			{
				sql += "JOIN UserJobTypePermission p ON p.JobTypeId = j.JobTypeId ";
				// A permission row passes when its AccessTypeId is no greater than the requested
				// AccessType's integer value, so a lower stored number satisfies a higher request.
				sql += $"WHERE p.UserId = {userId} AND p.AccessTypeId <= {(int)accessType} ";
			}

			sql += "ORDER BY Name";

			var jobTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobType>(sql); });
			foreach (var jobType in jobTypes)
			{
				var addIt = true;
				// The parameter filter only runs for a positive parameterTypeId. With
				// parameterTypeId set to CanAddJob and parameterValue "Y", a job type is kept only
				// if one of its view's parameters has that TypeId and a value that SameAs matches
				// "Y"; a type with no parameters is dropped.
				if (parameterTypeId > 0)
				{
					addIt = false;
					var view = new JobTypeView(jobType);
					foreach (var parameter in view.Parameters)
					{
						if (parameter.TypeId == parameterTypeId
							&& parameter.Value.SameAs(parameterValue)
						   )
						{
							addIt = true;
							break;
						}
					}
				}

				if (addIt)
				{
					var item = new ListPickerItem
					{
						Key = jobType.JobTypeId.ToString(),
						Description1 = jobType.Name,
						Description2 = jobType.Description,
						IconCode = jobType.IconCode.IsEmpty() ? "Tools" : jobType.IconCode
					};

					items.Add(item);
				}
			}

			return items;
		}

		/// <summary>
		/// Matches on the exact Name bound as a query parameter and returns null when none exists;
		/// with several matches only the first row returned is used, and page collections are
		/// loaded only when includePages is set.
		/// </summary>
		public async Task<JobTypeView> GetJobTypeByName(string jobTypeName, bool includePages = false)
		{
			JobTypeView jobType = null;

			var connection = await _sqliteService.GetDatabaseConnection();
			var sql = "SELECT * FROM JobType " +
				"WHERE Name=?";
			var jobTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobType>(sql, jobTypeName); });
			if (jobTypes.Count > 0)
			{
				jobType = new JobTypeView(jobTypes[0]);

				if (includePages)
				{
					var pageCollections = await GetPageCollections(connection, jobTypes[0].PageCollectionSnapshotIds);
					jobType.PageCollections = pageCollections;
				}
			}

			return jobType;
		}

		/// <summary>
		/// Removes page collection rows whose snapshot id is not listed by any stored job type,
		/// returning false if anything threw; it should run after the job types themselves are
		/// current, since it trusts their id lists.
		/// </summary>
		public async Task<bool> DeleteOrphanPageCollections()
		{
			var retval = true;

			//	This should prevent orphans and those that aren't linked to a job type
			var connection = await _sqliteService.GetDatabaseConnection();
			try
			{
				//	Get the known snapshot ids
				var sql = "SELECT * FROM JobType";
				var jobTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobType>(sql); });
				var knownIds = new List<int>();
				// Builds the union of every job type's snapshot ids: types listing "1,2" and "2,5"
				// give known ids 1, 2 and 5, and every other page collection is deleted.
				foreach (var jobType in jobTypes)
				{
					var snapshotIds = jobType.PageCollectionSnapshotIds;
					if (snapshotIds.NotEmpty())
					{
						var intList = snapshotIds.ToIntList();
						foreach (var intValue in intList)
						{
							if (!knownIds.Contains(intValue))
							{
								knownIds.Add(intValue);
							}
						}
					}
				}

				//	Delete any page collections whose ids aren't known
				if (knownIds.Count > 0)
				{
					// When no job type lists any id, knownIds is empty and nothing is deleted at
					// all, so page collections are kept rather than all removed.
					var idString = knownIds.ToCommaString();
					var deleteSql = $"DELETE FROM PageCollection WHERE PageCollectionSnapshotId NOT IN ({idString})";
					// The DELETE is issued through QueryAsync with a throwaway IdResult type, the
					// pattern used for every delete statement in this class.
					await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<IdResult>(deleteSql); });
				}
			}
			catch (Exception ex)
			{
				// Any failure while reading or deleting is logged and reported as false instead of
				// propagating.
				_logService.LogException(ex);
				retval = false;
			}

			return retval;
		}

		#endregion

		#region Job Selection Methods

		/// <summary>
		/// Returns the priorities defined for one job type, or the global ones when that type has
		/// none, each ordered by SortOrder.
		/// </summary>
		public async Task<List<ListPickerItem>> GetPriorities(int jobTypeId)
		{
			var items = new List<ListPickerItem>();

			//	Get the specific priorities
			var sql = "SELECT * FROM JobPriorityType " +
				$"WHERE JobTypeId = {jobTypeId} " +
				"ORDER BY SortOrder";
			var connection = await _sqliteService.GetDatabaseConnection();
			var priorityTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobPriorityType>(sql); });

			//	If there are none, get the global priorities
			if (priorityTypes.Count == 0)
			{
				// Global priorities are rows with a NULL JobTypeId; they are used only when the
				// job type has no priorities of its own, never mixed with them.
				sql = "SELECT * FROM JobPriorityType " +
					"WHERE JobTypeId IS NULL " +
					"ORDER BY SortOrder";
				priorityTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobPriorityType>(sql); });
			}

			//	If there are some build the items
			if (priorityTypes.Count > 0)
			{
				foreach (var priorityType in priorityTypes)
				{
					var item = new ListPickerItem
					{
						Id = priorityType.JobPriorityTypeId,
						Key = priorityType.PriorityKey,
						Description1 = priorityType.PriorityValue
					};

					items.Add(item);
				}
			}

			return items;
		}

		/// <summary>
		/// Returns the statuses that are valid for every job in the collection at once: each job
		/// type's status tree yields a set of status ids, and only ids present in all sets are
		/// offered, sorted by description. A null or empty collection returns an empty list without
		/// touching the database.
		/// </summary>
		public async Task<List<ListPickerItem>> GetIntersectionStatusesForJobs(
			ObservableCollection<JobMasterView> jobs)
		{
			var retval = new List<ListPickerItem>();

			if (jobs != null && jobs.Count > 0)
			{
				//	Get a list of unique job type ids
				var jobTypeIds = jobs
					.Select(j => j.JobTypeId)
					.Distinct()
					.ToList();

				//	Get the job types
				var connection = await _sqliteService.GetDatabaseConnection();
				// Job type ids are distinct, so the IN list names each type once however many jobs
				// share it.
				var commaString = jobTypeIds.ToCommaString();
				var jobTypeSql = $"SELECT * FROM JobType WHERE JobTypeId IN ({commaString})";
				var jobTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobType>(jobTypeSql); });

				//	Get the status tree ids
				var treeIds = new List<int>();
				// Set when any selected job type has no status tree of its own; such types use the
				// tree flagged IsDefault, which is then fetched alongside the explicit trees.
				var hasDefaultClassifier = false;

				foreach (var jobType in jobTypes)
				{
					if (jobType.JobStatusTypeTreeId != null)
					{
						var treeId = (int)jobType.JobStatusTypeTreeId;
						if (!treeIds.Contains(treeId))
						{
							treeIds.Add(treeId);
						}
					}
					else
					{
						hasDefaultClassifier = true;
					}
				}

				//	Get the status tree records
				var treeSql = $"SELECT * FROM JobStatusTypeTree WHERE JobStatusTypeTreeId IN ({treeIds.ToCommaString()})";
				// Adding the default tree through OR keeps it in the same query, so it takes part
				// in the intersection exactly like the explicitly referenced trees.
				if (hasDefaultClassifier)
				{
					treeSql += " OR IsDefault = 1";
				}
				var trees = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobStatusTypeTree>(treeSql); });

				//	Distill the status tree to the status lookup codes it represents
				var jobStatusCodeLists = new List<List<int>>();
				// Each tree row returned contributes one id list. With tree A allowing statuses 1,
				// 2, 3 and the default tree allowing 2, 3, 4, the intersection is 2 and 3; a tree
				// shared by several job types is returned once and counts once.
				foreach (var tree in trees)
				{
					var view = new JobStatusTypeTreeView(tree);
					var jobStatusTypes = view.GetJobStatusTypeIds();
					jobStatusCodeLists.Add(jobStatusTypes);
				}

				//	Get a list of the intesected status codes
				var intersection = IntersectAll(jobStatusCodeLists);

				//	Get the job status types
				if (intersection.Count > 0)
				{
					// When the intersection is empty, for example because two trees share no
					// status, no status query runs and the result is an empty list.
					var commaCodes = intersection.ToCommaString();
					var statusSql = $"SELECT * FROM JobStatusType WHERE JobStatusTypeId IN ({commaCodes})";
					statusSql += " ORDER BY Description";
					var jobStatusTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobStatusType>(statusSql); });
					foreach (var status in jobStatusTypes)
					{
						var item = new ListPickerItem
						{
							Id = status.JobStatusTypeId,
							Key = status.JobStatusTypeId.ToString(),
							Description1 = status.Description
						};
						retval.Add(item);
					}
				}
			}

			return retval;
		}

		/// <summary>
		/// A job type is valid for a user when it appears in the write-access picker with its
		/// CanAddJob parameter equal to "Y". The id is compared as a string against the item Key.
		/// </summary>
		public async Task<bool> GetJobTypeIsValid(string jobTypeId, int userId)
		{
			// Reuses the filtered picker query, so the check honours both the user's permissions
			// and the CanAddJob parameter exactly as the picker does.
			var jobTypes = await GetJobTypes(userId, AccessType.Write, (int)JobTypeParameterTypes.CanAddJob, "Y");
			return jobTypes.Any(jobType => jobType.Key.SameAs(jobTypeId));
		}

		/// <summary>
		/// Intersects any number of sequences by seeding a HashSet from the first and calling
		/// IntersectWith with each later one: [1,2,3], [2,3,4] and [3,5] give [3]. Duplicates
		/// within a list collapse, and the order of the result follows the HashSet, not the inputs.
		/// </summary>
		private List<T> IntersectAll<T>(IEnumerable<IEnumerable<T>> lists)
		{
			HashSet<T> hashSet = null;
			foreach (var list in lists)
			{
				if (hashSet == null)
				{
					hashSet = new HashSet<T>(list);
				}
				else
				{
					hashSet.IntersectWith(list);
				}
			}

			// With no input lists the set is never created, so the result is an empty list rather
			// than everything.
			return hashSet != null ? hashSet.ToList() : new List<T>();
		}

		/// <summary>
		/// Gets the list of available job statuses for user selection
		/// </summary>
		public async Task<List<ListPickerItem>> GetJobStatuses()
		{
			var items = new List<ListPickerItem>();

            //  Filtering out unallocated
			var sql = "SELECT * FROM JobStatusType WHERE IsClosed = 0 AND IsUnallocatedDefault = 0 ORDER BY Description";
			// Only open statuses that are not the unallocated default are offered, sorted by
			// description; each item's Key is the status id as text.
			var connection = await _sqliteService.GetDatabaseConnection();
            var statuses = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobStatusType>(sql); });
            if (statuses.Count > 0)
            {
                foreach (var status in statuses)
                {
                    var item = new ListPickerItem
                    {
                        Id = status.JobStatusTypeId,
						Key = status.JobStatusTypeId.ToString(),
						Description1 = status.Description
					};
                    items.Add(item);
                }
            }

			return items;
		}

		/// <summary>
		/// Gets the list of available job priorities for user selection
		/// </summary>
		public async Task<List<ListPickerItem>> GetPriorities()
		{
			var items = new List<ListPickerItem>();

			// Only global priorities (NULL JobTypeId) are returned here, with no per-job-type
			// variant and no fallback.
			var sql = "SELECT * FROM JobPriorityType WHERE JobTypeId IS NULL ORDER BY SortOrder";
			var connection = await _sqliteService.GetDatabaseConnection();
			var priorities = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobPriorityType>(sql); });
            if (priorities.Count > 0)
            {
                foreach (var priority in priorities)
                {
                    var item = new ListPickerItem
                    {
                        Id = priority.JobPriorityTypeId,
						Key = priority.PriorityKey,
						Description1 = priority.PriorityValue
					};
                    items.Add(item);
                }
            }

			return items;
		}

		/// <summary>
		/// Gets the list of available job rules for user selection
		/// </summary>
		public List<ListPickerItem> GetJobRules()
		{
			// A fixed list of six rules with keys "1" to "6"; unlike the lists below, the
			// descriptions are not passed through the translator.
			var items = new List<ListPickerItem>
			{
				new ListPickerItem("1", "Job Rule 1", "Flash"),
				new ListPickerItem("2", "Job Rule 2", "Flash"),
				new ListPickerItem("3", "Job Rule 3", "Flash"),
				new ListPickerItem("4", "Job Rule 4", "Flash"),
				new ListPickerItem("5", "Job Rule 5", "Flash"),
				new ListPickerItem("6", "Job Rule 6", "Flash")
			};

			return items;
		}

		public List<ListPickerItem> GetStartOnRange()
		{
			// Keys "0" to "4" identify the date ranges, with "0" meaning all dates; the
			// descriptions come from the translator so they follow the app language.
			var items = new List<ListPickerItem>
			{
				new ListPickerItem("0", _translator.Translate("AllDates"), ""),
				new ListPickerItem("1", _translator.Translate("Today"), ""),
				new ListPickerItem("2", _translator.Translate("Tomorrow"), ""),
				new ListPickerItem("3", _translator.Translate("ThisWeek"), ""),
				new ListPickerItem("4", _translator.Translate("ThisMonth"), "")
			};

			return items;
		}

		public List<ListPickerItem> GetCategories()
		{
			// Key "0" means all jobs, "1" new jobs and "2" favourites; descriptions are
			// translated.
			var items = new List<ListPickerItem>
			{
				new ListPickerItem("0", _translator.Translate("AllJobs"), ""),
				new ListPickerItem("1", _translator.Translate("NewJobs"), ""),
				new ListPickerItem("2", _translator.Translate("FavouriteJobs"), "")
			};

			return items;
		}

		/// <summary>
		/// Turns the crews named by the given ids into picker items keyed by CrewId as text, in the
		/// CrewName order GetCrews returns.
		/// </summary>
		public async Task<List<ListPickerItem>> GetCrewList(List<int> userCrews)
		{
			var crewViews = await GetCrews(userCrews);
			var items = new List<ListPickerItem>();

			foreach (var crewView in crewViews)
			{
				items.Add(new ListPickerItem(
					crewView.CrewId.ToString(),
					crewView.CrewName,
					""));
			}

			return items;
		}

        public async Task<JobListConfigView> GetJobListConfiguration()
        {
            JobListConfigView config = null;

            // Tablets and desktops share the tablet configuration; every other device idiom,
            // phones included, uses the row with IsTablet = 0.
            var isTablet = (Xamarin.Forms.Device.Idiom == TargetIdiom.Tablet
                            || Xamarin.Forms.Device.Idiom == TargetIdiom.Desktop)
                ? "1" : "0";

            // Only the first matching configuration row is used, and null is returned when none is
            // stored for this device class.
            var sql = "SELECT * FROM JobListConfig " +
			          $"WHERE IsTablet={isTablet}";
            var connection = await _sqliteService.GetDatabaseConnection();
            var configs = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobListConfig>(sql); });
            if (configs.Count > 0)
            {
                config = new JobListConfigView(configs[0]);
            }

            return config;
        }

		/// <summary>
		/// Returns the searchable field names from the device's job list configuration that also
		/// match a writable property on JobMaster, so each returned name can be used against a job
		/// master record.
		/// </summary>
		public async Task<List<string>> GetSearchableJobListFields()
		{
			var fields = new List<string>();

			var config = await GetJobListConfiguration();
			var jobMaster = new JobMaster();
			var properties = jobMaster.GetType().GetProperties();

			foreach (var searchField in config.JobListConfigFields)
			{
				if (searchField.IsSearchable)
				{
					foreach (var property in properties)
					{
						// A field counts only if SameAs matches it to a writable JobMaster
						// property; FieldDetails and AssetDetails are excluded even when they
						// match. The name added is the configuration's spelling, added once per
						// configured field.
						if (property.CanWrite
							&& property.Name.SameAs(searchField.FieldName)
							&& !property.Name.SameAs("FieldDetails")
							&& !property.Name.SameAs("AssetDetails")
						   )
						{
							fields.Add(searchField.FieldName);
							break;
						}
					}
				}
			}

			return fields;
		}

        /// <summary>
        /// Returns the job type without its page collections, or null when the id is not stored.
        /// </summary>
        public async Task<JobTypeView> GetJobType(int jobTypeId)
        {
            JobTypeView type = null;

			var connection = await _sqliteService.GetDatabaseConnection();
            var sql = $"SELECT * FROM JobType WHERE JobTypeId = {jobTypeId}";
            var jobTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobType>(sql); });
            if (jobTypes.Count > 0)
            {
                type = new JobTypeView(jobTypes[0]);
            }

            return type;
        }

        public async Task<JobStatusTypeView> GetJobStatusTypeByCode(string jobStatusCode)
        {
            JobStatusTypeView view = null;

			// The code is bound as a parameter; null is returned when no status has it, and only
			// the first row is used if several do.
			var sql = "SELECT * FROM JobStatusType WHERE JobStatusCode = ?";
			var connection = await _sqliteService.GetDatabaseConnection();
			var statusTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobStatusType>(sql, jobStatusCode); });
			if (statusTypes.Count > 0)
            {
                view = new JobStatusTypeView(statusTypes[0]);
            }

            return view;
        }

        public async Task<JobStatusTypeView> GetJobStatusTypeById(int jobStatusTypeId)
        {
            JobStatusTypeView view = null;

			// Looks a status up by its numeric id and returns null when it is not stored.
			var sql = $"SELECT * FROM JobStatusType WHERE JobStatusTypeId = {jobStatusTypeId}";
			var connection = await _sqliteService.GetDatabaseConnection();
			var statusTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobStatusType>(sql); });
			if (statusTypes.Count > 0)
            {
                view = new JobStatusTypeView(statusTypes[0]);
            }

            return view;
        }

        /// <summary>
        /// Returns every stored status tree as a view, without loading the status types each one
        /// refers to.
        /// </summary>
        public async Task<List<JobStatusTypeTreeView>> GetAllJobStatusTypeTrees()
        {
			var sql = "SELECT * FROM JobStatusTypeTree";
			var connection = await _sqliteService.GetDatabaseConnection();
			var trees = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobStatusTypeTree>(sql); });
			return trees.Select(tree => new JobStatusTypeTreeView(tree)).ToList();
        }

        /// <summary>
        /// Fetches one status tree with its status type views filled in. A null id selects the tree
        /// flagged IsDefault, which is how job types without their own tree are handled elsewhere
        /// in this class.
        /// </summary>
        public async Task<JobStatusTypeTreeView> GetJobStatusTypeTree(int? jobStatusTypeTreeId)
        {
            JobStatusTypeTreeView tree = null;

            var sql = string.Empty;
            if (jobStatusTypeTreeId != null)
            {
                sql += $"SELECT * FROM JobStatusTypeTree WHERE JobStatusTypeTreeId = {jobStatusTypeTreeId.Value}";
            }
            else
            {
                //  Default status type tree
                sql += "SELECT * FROM JobStatusTypeTree WHERE IsDefault = 1";
            }

			var connection = await _sqliteService.GetDatabaseConnection();
			var trees = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobStatusTypeTree>(sql); });
			if (trees.Count > 0)
            {
                tree = new JobStatusTypeTreeView(trees[0]);
            }

            if (tree != null)
            {
                // The tree view supplies its status ids and the matching status rows are attached;
                // ids with no stored status are simply absent from JobStatusTypes.
                tree.JobStatusTypes = await GetJobStatusTypes(tree.GetJobStatusTypeIds().ToCommaString());
            }

			return tree;
		}

		/// <summary>
		/// Loads status types for a comma list of ids that is placed directly in the IN clause, so
		/// it must hold integers only.
		/// </summary>
		private async Task<List<JobStatusTypeView>> GetJobStatusTypes(string jobStatusTypeIds)
		{
			var views = new List<JobStatusTypeView>();

			var sql = "SELECT * FROM JobStatusType WHERE " +
					  $"JobStatusTypeId IN ({jobStatusTypeIds})";
			var connection = await _sqliteService.GetDatabaseConnection();
			var jobStatusTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobStatusType>(sql); });
			foreach (var jobStatusType in jobStatusTypes)
			{
				var view = new JobStatusTypeView(jobStatusType);
				views.Add(view);
			}

			return views;
		}
        #endregion

		#region Lookup Methods

		/// <summary>
		/// Returns the lookups of the lookup type with the given description as picker items.
		/// </summary>
		public async Task<List<ListPickerItem>> GetLookupItems(string lookupType)
		{
			var sql = "";
			sql += "SELECT * FROM Lookup l ";
			sql += "JOIN LookupType t ON t.LookupTypeId = l.LookupTypeId ";
			sql += "WHERE t.Description = ? ";
			// Lookup types flagged IsSortedLookup are ordered alphabetically by value; all others
			// use each lookup's SortOrder.
			sql += "ORDER BY CASE t.IsSortedLookup WHEN 1 THEN l.LookupValue ELSE l.SortOrder END ";
			return await GetListPickerItems(sql, lookupType);
		}

		/// <summary>
		/// Returns the lookup type with the given description, or null when none matches; with
		/// duplicates the first row wins.
		/// </summary>
		public async Task<LookupTypeView> GetLookupType(string lookupDesc)
		{
			LookupTypeView lookupTypeView = null;

			var connection = await _sqliteService.GetDatabaseConnection();
			var sql = "SELECT * FROM LookupType WHERE Description = ?";
			var lookupTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<LookupType>(sql, lookupDesc); });
			if (lookupTypes != null && lookupTypes.Count > 0)
			{
				var lookupType = lookupTypes.FirstOrDefault();
				if (lookupType != null)
				{
					//	We want the non-Core implementation for use inside the app
					lookupTypeView = new LookupTypeView(lookupType);
				}
			}
			return lookupTypeView;
		}

		/// <summary>
		/// Translates a lookup key into its value within one lookup type; an unknown type or key
		/// yields an empty string rather than null.
		/// </summary>
		public async Task<string> GetLookupValue(string lookupDesc, string lookupKey)
		{
			var retval = string.Empty;

			var sql = "";
			sql += "SELECT * FROM Lookup l ";
			sql += "JOIN LookupType t ON t.LookupTypeId = l.LookupTypeId ";
			sql += "WHERE t.Description = ? AND l.LookupKey = ?";
			var connection = await _sqliteService.GetDatabaseConnection();
			var lookups = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<Lookup>(sql, lookupDesc, lookupKey); });
			if (lookups != null && lookups.Count > 0)
			{
				var lookup = lookups.FirstOrDefault();
				retval = lookup.LookupValue;
			}

			return retval;
		}

		/// <summary>
		/// The reverse of GetLookupValue: finds the key for a value within one lookup type,
		/// returning an empty string when nothing matches.
		/// </summary>
		public async Task<string> GetLookupKey(string lookupDesc, string lookupValue)
		{
			var retval = string.Empty;

			var sql = "";
			sql += "SELECT * FROM Lookup l ";
			sql += "JOIN LookupType t ON t.LookupTypeId = l.LookupTypeId ";
			sql += "WHERE t.Description = ? AND l.LookupValue = ?";
			var connection = await _sqliteService.GetDatabaseConnection();
			var lookups = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<Lookup>(sql, lookupDesc, lookupValue); });
			if (lookups != null && lookups.Count > 0)
			{
				var lookup = lookups.FirstOrDefault();
				retval = lookup.LookupKey;
			}

			return retval;
		}

		/// <summary>
		/// Keeps only lookups whose FilterCode equals filterCode; COLLATE NOCASE makes that
		/// comparison ignore case.
		/// </summary>
		public async Task<List<ListPickerItem>> GetFilteredLookupItems(string lookupType, string filterCode)
		{
			var sql = "";
			sql += "SELECT * FROM Lookup l ";
			sql += "JOIN LookupType t ON t.LookupTypeId = l.LookupTypeId ";
			sql += "WHERE t.Description = ? AND l.FilterCode = ? COLLATE NOCASE ";
			sql += "ORDER BY CASE t.IsSortedLookup WHEN 1 THEN l.LookupValue ELSE l.SortOrder END ";
			return await GetListPickerItems(sql, lookupType, filterCode);
		}

		/// <summary>
		/// Filters on a set of filter codes; a null or empty list returns an empty list without
		/// querying, rather than all lookups.
		/// </summary>
		public async Task<List<ListPickerItem>> GetFilteredLookupItems(string lookupType, List<string> filterCodes)
		{
			var items = new List<ListPickerItem>();

			if (filterCodes?.Count > 0)
			{
				//	We only want the upper case values
				var commaString = filterCodes.ToQuotedCommaString();

				var sql = "";
				sql += "SELECT * FROM Lookup l ";
				sql += "JOIN LookupType t ON t.LookupTypeId = l.LookupTypeId ";
				// The quoted codes are written into the SQL text, while only the lookup type
				// description is bound as a parameter.
				sql += $"WHERE t.Description = ? AND l.FilterCode IN ({commaString}) COLLATE NOCASE ";
				sql += "ORDER BY CASE t.IsSortedLookup WHEN 1 THEN l.LookupValue ELSE l.SortOrder END ";
				items = await GetListPickerItems(sql, lookupType);
			}

			return items;
		}

		/// <summary>
		/// Shared by the lookup list methods: runs the given SQL with its bound arguments and maps
		/// each Lookup row to a picker item with the key, value and sort order, keeping the SQL's
		/// ordering.
		/// </summary>
		private async Task<List<ListPickerItem>> GetListPickerItems(string sql, params object[] args)
		{
			var items = new List<ListPickerItem>();

			var connection = await _sqliteService.GetDatabaseConnection();
			var lookups = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<Lookup>(sql, args); });
			if (lookups.Count > 0)
			{
				foreach (var lookup in lookups)
				{
					var item = new ListPickerItem
					{
						Key = lookup.LookupKey,
						Description1 = lookup.LookupValue,
						SortOrder = lookup.SortOrder
					};
					items.Add(item);
				}
			}

			return items;
		}

		/// <summary>
		/// Returns lookups whose FilterCode starts with the given text, ignoring case, as
		/// LookupView objects mapped directly from the query rather than as picker items.
		/// </summary>
		public async Task<List<LookupView>> GetFilteredLookupsByStartWithFilterCode(string lookupType, string filterCode)
		{
			var connection = await _sqliteService.GetDatabaseConnection();

			var sql = "";
			sql += "SELECT * FROM Lookup l ";
			sql += "JOIN LookupType t ON t.LookupTypeId = l.LookupTypeId ";
			sql += "WHERE t.Description = ? AND l.FilterCode LIKE ? COLLATE NOCASE ";
			sql += "ORDER BY CASE t.IsSortedLookup WHEN 1 THEN l.LookupValue ELSE l.SortOrder END ";
			// The "%" is appended here, so callers pass the bare prefix; any % or _ inside
			// filterCode also acts as a LIKE wildcard.
			var lookups = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<LookupView>(sql, lookupType, filterCode + "%"); });

			return lookups;
		}

		#endregion

		#region Static Data Methods

		/// <summary>
		/// Rows flagged IsPrisaRa are never read here.
		/// </summary>
		public async Task<List<VersionNumber>> GetVersionNumbers()
		{
			var connection = await _sqliteService.GetDatabaseConnection();
			var sql = "SELECT * FROM VersionNumber WHERE IsPrisaRa=0";
			return await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<VersionNumber>(sql); });
		}

		public async Task<VersionNumber> GetVersionNumber(VersionNumberType type)
		{
			VersionNumber versionNumber = null;

			var connection = await _sqliteService.GetDatabaseConnection();
			// LIMIT 1 takes at most one row per version type; null is returned when that type has
			// no non-PrisaRa row.
			var sql = $"SELECT * FROM VersionNumber WHERE VersionNumberTypeId={(int)type} AND IsPrisaRa=0 LIMIT 1";
			var results = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<VersionNumber>(sql); });
			if (results.Count > 0)
			{
				versionNumber = results[0];
			}

			return versionNumber;
		}

		/// <summary>
		/// Refuses PrisaRa version numbers and logs an error, so those rows are never written
		/// here. Other rows are matched on VersionNumberTypeId, giving one row per type.
		/// </summary>
		public async Task<bool> SaveVersionNumber(VersionNumber versionNumber)
		{
			if (versionNumber.IsPrisaRa)
			{
				_logService.LogError("Static Data was asked to save an PrisaRa version, declining");
				return false;
			}

			var connection = await _sqliteService.GetDatabaseConnection();
			// The assertion query identifies the existing row by version type, which UpsertRecord
			// receives together with the record.
			var assertionSql = $"SELECT Id FROM VersionNumber WHERE VersionNumberTypeId={versionNumber.VersionNumberTypeId}";

			return await _sqliteService.UpsertRecord(connection, assertionSql, versionNumber);
		}

		/// <summary>
		/// Returns the ids from requiredIds that have no stored page collection. A null or empty
		/// input returns null, while "none missing" and a failed query both return an empty list,
		/// so callers must treat null and empty differently.
		/// </summary>
		public async Task<List<int>> GetMissingPageCollectionIds(List<int> requiredIds)
		{
			if (requiredIds == null || requiredIds.Count == 0)
			{
				return null;
			}

			var commaString = requiredIds.ToCommaString();
			var querySql = "SELECT PageCollectionSnapshotId FROM PageCollection " +
						   $"WHERE PageCollectionSnapshotId IN ({commaString})";

			var missingIds = new List<int>();

			try
			{
				//	First, check whether any are missing at all, simplest way to make this efficient
				//	There's no reason the count should ever be more than expected, other than we're
				//	relying on the core well-formedness
				var connection = await _sqliteService.GetDatabaseConnection();
				var jobTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryScalarsAsync<int>(querySql); });
				// Equal counts are taken to mean nothing is missing, which holds only while each
				// snapshot id is stored at most once. For required [1,2,3] with rows 1 and 3
				// stored, the counts are 2 and 3, and the loop reports 2 as missing.
				if (jobTypes.Count != requiredIds.Count)
				{
					foreach (var required in requiredIds)
					{
						if (!jobTypes.Contains(required))
						{
							missingIds.Add(required);
						}
					}
				}
			}
			catch (Exception ex)
			{
				_logService.LogException(ex);
			}

			return missingIds;
		}

		/// <summary>
		/// Upserts each job type in the response keyed on JobTypeId; a failed row does not stop the
		/// loop but makes the result false. A null response writes nothing and returns true.
		/// </summary>
		public async Task<bool> SaveJobTypeSnapshots(JobTypesResponse response)
		{
			var retval = true;

			if (response != null)
			{
				var connection = await _sqliteService.GetDatabaseConnection();

				foreach (var view in response.JobTypes)
				{
					var jobType = new JobType(view);
					var assertionSql = $"SELECT Id FROM JobType WHERE JobTypeId={jobType.JobTypeId}";

					if (!await _sqliteService.UpsertRecord(connection, assertionSql, jobType))
					{
						retval = false;
					}
				}
			}

			return retval;
		}

		/// <summary>
		/// Upserts page collections keyed on PageCollectionSnapshotId, continuing past failures and
		/// returning false if any row failed; null or empty input is a successful no-op.
		/// </summary>
		public async Task<bool> SavePageCollections(List<PageCollectionView> pageCollections)
		{
			var retval = true;

			if (pageCollections != null && pageCollections.Count > 0)
			{
				var connection = await _sqliteService.GetDatabaseConnection();

				foreach (var view in pageCollections)
				{
					var pageCollection = new PageCollection(view);
					var assertionSql = $"SELECT Id FROM PageCollection WHERE PageCollectionSnapshotId={pageCollection.PageCollectionSnapshotId}";

					if (!await _sqliteService.UpsertRecord(connection, assertionSql, pageCollection))
					{
						retval = false;
					}
				}
			}

			return retval;
		}

		/// <summary>
		/// Replaces the whole permission table with the given users' job type permissions. A null
		/// or empty list leaves existing permissions untouched rather than clearing them.
		/// </summary>
		public async Task<bool> SaveUserPermissions(List<UserPermissionView> permissions)
		{
			var retval = true;

			if (permissions != null && permissions.Count > 0)
			{
				var connection = await _sqliteService.GetDatabaseConnection();

				try
				{
					//	We're going to simply delete all permissions and replace them
					var deleteSql = "DELETE FROM UserJobTypePermission";
					// Every user's permissions are wiped first, not only the users in the list, so
					// the list must describe all users the device should keep.
					await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<IdResult>(deleteSql); });

					foreach (var userPermissions in permissions)
					{
						var userId = userPermissions.UserId;

						foreach (var jobTypePermission in userPermissions.JobTypePermissions)
						{
							var permission = new UserJobTypePermission(userId, jobTypePermission);

							await _sqliteService.AttemptAndRetry(() => { return connection.InsertAsync(permission); });
						}
					}
				}
				catch (Exception ex)
				{
					_logService.LogException(ex);
					retval = false;
				}
			}

			return retval;
		}

		/// <summary>
		/// Deletes the job types whose ids are given; null or empty input deletes nothing and
		/// returns true, and a failure is logged and returns false.
		/// </summary>
		public async Task<bool> DeleteGoneJobTypes(List<int> jobTypeIds)
		{
			var retval = true;

			//	It's not unlikely that the list will have been emptied completely. This removes
			//	all job types that have been archived by the web admin
			if (jobTypeIds != null && jobTypeIds.Count > 0)
			{
				var connection = await _sqliteService.GetDatabaseConnection();

				try
				{
					var commaString = jobTypeIds.ToCommaString();
					var deleteSql = $"DELETE FROM JobType WHERE JobTypeId IN ({commaString})";
					await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<IdResult>(deleteSql); });
				}
				catch (Exception ex)
				{
					_logService.LogException(ex);
					retval = false;
				}
			}

			return retval;
		}

		/// <summary>
		/// Upserts each crew in the response keyed on CrewId, returning false if any row failed to
		/// save.
		/// </summary>
		public async Task<bool> SaveCrews(CrewsResponse response)
		{
			var retval = true;

			if (response != null)
			{
				var connection = await _sqliteService.GetDatabaseConnection();

				foreach (var view in response.Crews)
				{
					var crew = new Crew(view);
					var assertionSql = $"SELECT Id FROM Crew WHERE CrewId={crew.CrewId}";

					if (!await _sqliteService.UpsertRecord(connection, assertionSql, crew))
					{
						retval = false;
					}
				}
			}

			return retval;
		}

		/// <summary>
		/// Returns crews that may be assigned to the given job type, ordered by name; a null job
		/// type id gives an empty list.
		/// </summary>
		public async Task<List<ListPickerItem>> GetCrewListForJobType(int? jobTypeId)
		{
			var items = new List<ListPickerItem>();

            if (jobTypeId != null)
            {
                //  We can't just use the access level because access is 'GE' for tenants without crew access settings, but
                //  when we load these from local storage we need to specifically treat job types where nothing is specified
                //  as Read Only instead
				var sql = "SELECT * FROM Crew ORDER BY CrewName";
				var connection = await _sqliteService.GetDatabaseConnection();
				var jobTypeCrews = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<Crew>(sql); });

                foreach (var values in jobTypeCrews)
                {
                    var view = new CrewView(values);

                    var addIt = false;

                    // A crew with no permission list is always offered. A crew with a list is
                    // offered only when it has an entry for this job type with Write access; a
                    // matching entry with any other access, or no entry at all, excludes it.
                    if (view.JobTypePermissions != null)
                    {
                        foreach (var value in view.JobTypePermissions)
                        {
                            if (value.JobTypeId == jobTypeId.Value)
                            {
                                if (value.AccessTypeId != (int) AccessType.Write)
                                {
                                    break;
                                }

                                addIt = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        addIt = true;
                    }

                    if (addIt)
                    {
                        items.Add(new ListPickerItem(
                            view.CrewId.ToString(),
                            view.CrewName,
                            ""));
                    }
                }
            }

			return items;
		}

		/// <summary>
		/// Loads the crews whose ids are given, ordered by CrewName; ids with no stored crew are
		/// skipped.
		/// </summary>
		public async Task<List<CrewView>> GetCrews(List<int> userCrews)
		{
			var crews = new List<CrewView>();

			var idString = userCrews.ToCommaString();
			var sql = "SELECT * FROM Crew WHERE " +
					$"CrewId IN ({idString}) ORDER BY CrewName";
			var connection = await _sqliteService.GetDatabaseConnection();
			var cs = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<Crew>(sql); });
			foreach (var crew in cs)
			{
				var view = new CrewView(crew);
				crews.Add(view);
			}

			return crews;
		}

		public async Task<bool> DeleteGoneCrews(List<int> crewIds)
		{
			var retval = true;

			//	It's not unlikely that the list will have been emptied completely. This removes
			//	all Crews that have been archived by the web admin
			if (crewIds != null && crewIds.Count > 0)
			{
				var connection = await _sqliteService.GetDatabaseConnection();

				try
				{
					var commaString = crewIds.ToCommaString();
					var deleteSql = $"DELETE FROM Crew WHERE CrewId IN ({commaString})";
					await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<IdResult>(deleteSql); });
				}
				catch (Exception ex)
				{
					_logService.LogException(ex);
					retval = false;
				}
			}

			return retval;
		}

		/// <summary>
		/// Upserts each setting keyed on SettingId, returning false if any row failed.
		/// </summary>
		public async Task<bool> SaveSettings(SettingsResponse response)
		{
			var retval = true;

			if (response != null)
			{
				// Dropping the cache before writing makes the next GetSystemSetting call reload
				// from the table; it is dropped even when some rows then fail to save.
				_systemSettings = null;

				var connection = await _sqliteService.GetDatabaseConnection();

				foreach (var view in response.Settings)
				{
					var setting = new Setting(view);
					var assertionSql = $"SELECT Id FROM Setting WHERE SettingId={setting.SettingId}";

					if (!await _sqliteService.UpsertRecord(connection, assertionSql, setting))
					{
						retval = false;
					}
				}
			}

			return retval;
		}

		/// <summary>
		/// Upserts job list configurations keyed on JobListConfigId, continuing past failures and
		/// returning false if any row failed.
		/// </summary>
		public async Task<bool> SaveJobListConfigTypes(JobListConfigsResponse response)
		{
			var retval = true;

			if (response != null)
			{
				var connection = await _sqliteService.GetDatabaseConnection();

				foreach (var view in response.JobListConfigs)
				{
					var jobListConfig = new JobListConfig(view);
					var assertionSql = $"SELECT Id FROM JobListConfig WHERE JobListConfigId={jobListConfig.JobListConfigId}";

					if (!await _sqliteService.UpsertRecord(connection, assertionSql, jobListConfig))
					{
						retval = false;
					}
				}
			}

			return retval;
		}

		public async Task<bool> DeleteGoneJobListConfigTypes(List<int> jobListConfigTypeIds)
		{
			var retval = true;

			//	It's not unlikely that the list will have been emptied completely. This removes
			//	all job list configs
			if (jobListConfigTypeIds != null && jobListConfigTypeIds.Count > 0)
			{
				var connection = await _sqliteService.GetDatabaseConnection();

				try
				{
					var commaString = jobListConfigTypeIds.ToCommaString();
					var deleteSql = $"DELETE FROM JobListConfig WHERE JobListConfigId IN ({commaString})";
					await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<IdResult>(deleteSql); });
				}
				catch (Exception ex)
				{
					_logService.LogException(ex);
					retval = false;
				}
			}

			return retval;
		}

		/// <summary>
		/// Merges the lookup types into the LookupType table through the SQLite service, matching
		/// rows on the LookupTypeId column; null input returns true without touching the table.
		/// </summary>
		public async Task<bool> SaveLookupTypes(List<LookupTypeView> lookupTypes)
		{
			var retval = true;

			if (lookupTypes != null)
			{
			    var connection = await _sqliteService.GetDatabaseConnection();
			    retval &= await _sqliteService.MergeRecords(
			        connection, lookupTypes, typeof(LookupType), "LookupTypeId");
			}

			return retval;
		}

		public async Task<bool> DeleteGoneLookupTypes(List<int> lookupTypeIds)
		{
			var retval = true;

			//	It's not unlikely that the list will have been emptied completely. This removes
			//	all Lookup types that have been archived by the web admin
			if (lookupTypeIds != null && lookupTypeIds.Count > 0)
			{
				var connection = await _sqliteService.GetDatabaseConnection();

				try
				{
					var commaString = lookupTypeIds.ToCommaString();
					var deleteSql = $"DELETE FROM LookupType WHERE LookupTypeId IN ({commaString})";
					await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<IdResult>(deleteSql); });
				}
				catch (Exception ex)
				{
					_logService.LogException(ex);
					retval = false;
				}
			}

			return retval;
		}

		/// <summary>
		/// Deletes every lookup of one type. There is no try/catch, so an exception reaches the
		/// caller; otherwise the result is always true.
		/// </summary>
		public async Task<bool> DeleteLookups(int lookupTypeId)
		{
			var retval = true;

			var connection = await _sqliteService.GetDatabaseConnection();
			var deleteSql = $"DELETE FROM Lookup WHERE LookupTypeId = {lookupTypeId}";
			await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<IdResult>(deleteSql); });

			return retval;
		}

		/// <summary>
		/// Builds one multi-row INSERT for up to maxCount lookups starting at startIndex, writing
		/// every row under the given lookupTypeId. With 250 lookups, startIndex 200 and maxCount
		/// 100, rows 200 to 249 are written and the loop stops at the end of the list; startIndex
		/// must be below the list count.
		/// </summary>
		private string GenerateLookupInsertScript(int lookupTypeId, List<LookupView> lookups, int startIndex, int maxCount)
		{
			var script = "INSERT INTO Lookup (LookupId,LookupTypeId,FilterCode,LookupKey,LookupValue,SortOrder) VALUES ";

			var index = startIndex;
			for (var i = 0; i < maxCount; i++)
			{
				if (i > 0)
				{
					script += ",";
				}

				var lookup = lookups[index];
				var key = lookup.LookupKey.SqlStringSanitize();
				var value = lookup.LookupValue.SqlStringSanitize();
				// Keys and values go through SqlStringSanitize and FilterCode through
				// EscapeSqlString because they are written into the SQL text as quoted literals.
				script += $"({lookup.LookupId},{lookupTypeId},'{EscapeSqlString(lookup.FilterCode)}','{key}','{value}',{lookup.SortOrder})";

				//	Advance the count
				index++;
				if (index == lookups.Count)
				{
					//	We're done, exit the loop
					break;
				}
			}

			return script;
		}

		private string GenerateLookupDeleteScript(int lookupTypeId, List<LookupView> lookups, int startIndex, int maxCount)
		{
			var script = "DELETE FROM Lookup WHERE LookupId IN ()";

			var index = startIndex;
			for (var i = 0; i < maxCount; i++)
			{
				if (i > 0)
				{
					script += ",";
				}

				var lookup = lookups[index];
				var key = lookup.LookupKey.SqlStringSanitize();
				var value = lookup.LookupValue.SqlStringSanitize();
				script += $"({lookupTypeId},'{EscapeSqlString(lookup.FilterCode)}','{key}','{value}',{lookup.SortOrder})";

				//	Advance the count
				index++;
				if (index == lookups.Count)
				{
					//	We're done, exit the loop
					break;
				}
			}

			return script;
		}

		public async Task<bool> DeleteLookups(List<int> lookupIds)
		{
			var retval = true;

			//	It's not unlikely that the list will have been emptied completely. This removes
			//	all Lookup types that have been archived by the web admin
			if (lookupIds != null && lookupIds.Count > 0)
			{
				var connection = await _sqliteService.GetDatabaseConnection();

				try
				{
					var commaString = lookupIds.ToCommaString();
					var deleteSql = $"DELETE FROM Lookup WHERE LookupId IN ({commaString})";
					await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<IdResult>(deleteSql); });
				}
				catch (Exception ex)
				{
					_logService.LogException(ex);
					retval = false;
				}
			}

			return retval;
		}

		/// <summary>
		/// Merges tree nodes into the TreeNode table, matching rows on ExternalId and passing false
		/// for the service's three optional flags; null input returns true.
		/// </summary>
		public async Task<bool> SaveTreeNodes(List<TreeNodeView> views, bool assumeTableIsEmpty = false)
		{
			var succeeded = true;

			if (views != null)
			{
			    var connection = await _sqliteService.GetDatabaseConnection();
			    succeeded &= await _sqliteService.MergeRecords(
			        connection, views, typeof(TreeNode), "ExternalId", false, false, false);
			}

			return succeeded;
		}

		/// <summary>
		/// Adds a node only when all three arguments are non-empty and no node with that ExternalId
		/// exists; otherwise it returns false without writing.
		/// </summary>
		public async Task<bool> AddTreeNode(string externalParentId, string externalId, string description)
		{
			if (string.IsNullOrEmpty(externalParentId) || string.IsNullOrEmpty(externalId) || string.IsNullOrEmpty(description))
			{
				return false;
			}

			var existingNode = await GetTreeNodeRecord(externalId);
			if (existingNode != null)
			{
				return false;
			}

			var connection = await _sqliteService.GetDatabaseConnection();

			var record = new TreeNode()
			{
				ExternalParentId = externalParentId,
				ExternalId = externalId,
				Description = description
			};

			// The ExternalId is quote-escaped because it is embedded as a literal in the assertion
			// query.
			var assertionSql = $"SELECT Id FROM TreeNode WHERE ExternalId='{EscapeSqlString(externalId)}'";
			return await _sqliteService.UpsertRecord(connection, assertionSql, record);
		}

		/// <summary>
		/// Changes the description of an existing node found by ExternalId; a missing node or empty
		/// argument returns false instead of creating one.
		/// </summary>
		public async Task<bool> UpdateTreeNode(string externalId, string description)
		{
			if (string.IsNullOrEmpty(externalId) || string.IsNullOrEmpty(description))
			{
				return false;
			}

			var record = await GetTreeNodeRecord(externalId);
			if (record == null)
			{
				return false;
			}

			var connection = await _sqliteService.GetDatabaseConnection();

			record.Description = description;

			var assertionSql = $"SELECT Id FROM TreeNode WHERE ExternalId='{EscapeSqlString(externalId)}'";
			return await _sqliteService.UpsertRecord(connection, assertionSql, record);
		}

		/// <summary>
		/// Sets the colour code on an existing node; colorCode itself is not checked, so null or
		/// empty clears the mark.
		/// </summary>
		public async Task<bool> MarkTreeNode(string externalId, string colorCode)
		{
			if (string.IsNullOrEmpty(externalId))
			{
				return false;
			}

			var record = await GetTreeNodeRecord(externalId);
			if (record == null)
			{
				return false;
			}

			var connection = await _sqliteService.GetDatabaseConnection();

			record.ColorCode = colorCode;

			var assertionSql = $"SELECT Id FROM TreeNode WHERE ExternalId='{EscapeSqlString(externalId)}'";
			return await _sqliteService.UpsertRecord(connection, assertionSql, record);
		}

		/// <summary>
		/// Returns the first node with the given ExternalId, or null without querying when the id
		/// is null or empty.
		/// </summary>
		private async Task<TreeNode> GetTreeNodeRecord(string externalId)
		{
			if (string.IsNullOrEmpty(externalId))
			{
				return null;
			}

			var connection = await _sqliteService.GetDatabaseConnection();
			var sql = "SELECT * FROM TreeNode WHERE ExternalId=? LIMIT 1";
			var records = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<TreeNode>(sql, externalId); });
			if (records.Count > 0)
			{
				return records[0];
			}

			return null;
		}

		/// <summary>
		/// Makes text usable inside a single-quoted SQL literal by doubling each quote, so it's
		/// becomes it''s; null becomes an empty string.
		/// </summary>
		private static string EscapeSqlString(string value)
		{
			return (value ?? string.Empty).Replace("'", "''");
		}

		public async Task<TreeNodeView> GetTreeNode(string externalId)
		{
			var record = await GetTreeNodeRecord(externalId);
			if (record != null)
			{
				return new TreeNodeView(record);
			}

			return null;
		}

		/// <summary>
		/// Root nodes are those whose ExternalParentId is NULL; a node with an empty-string parent
		/// is not treated as a root.
		/// </summary>
		public async Task<List<TreeNodeView>> GetRootTreeNodes()
		{
			var nodes = new List<TreeNodeView>();

			var connection = await _sqliteService.GetDatabaseConnection();
			var sql = "SELECT * FROM TreeNode WHERE ExternalParentId IS NULL";
			var records = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<TreeNode>(sql); });
			foreach (var record in records)
			{
				var view = new TreeNodeView(record);
				nodes.Add(view);
			}

			return nodes;
		}

		public async Task<HashSet<string>> GetRootTreeNodeExternalIds()
		{
			var externalIds = new HashSet<string>();
			var connection = await _sqliteService.GetDatabaseConnection();
			// Only ExternalId is selected, so the other TreeNode properties in these records stay
			// at their defaults; the HashSet keeps each id once.
			var sql = "SELECT ExternalId FROM TreeNode WHERE ExternalParentId IS NULL";
			var records = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<TreeNode>(sql); });
			foreach (var record in records)
			{
				if (!externalIds.Contains(record.ExternalId))
				{
					externalIds.Add(record.ExternalId);
				}
			}

			return externalIds;
		}

		/// <summary>
		/// Returns the direct children of a node, matched on ExternalParentId; deeper descendants
		/// need further calls.
		/// </summary>
		public async Task<List<TreeNodeView>> GetSubTreeNodes(string externalParentId)
		{
			var nodes = new List<TreeNodeView>();

			var connection = await _sqliteService.GetDatabaseConnection();
			var sql = "SELECT * FROM TreeNode " +
				"WHERE ExternalParentId=?";
			var records = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<TreeNode>(sql, externalParentId); });
			foreach (var record in records)
			{
				var view = new TreeNodeView(record);
				nodes.Add(view);
			}

			return nodes;
		}

		public async Task<bool> DeleteGoneTreeNodes(List<int> treeNodeIds)
		{
			var retval = true;

			//	It's not unlikely that the list will have been emptied completely. This removes
			//	all tree selections that have been archived by the web admin
			if (treeNodeIds != null && treeNodeIds.Count > 0)
			{
				var connection = await _sqliteService.GetDatabaseConnection();

				try
				{
					var commaString = treeNodeIds.ToCommaString();
					var deleteSql = $"DELETE FROM TreeNode WHERE TreeNodeId IN ({commaString})";
					await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<IdResult>(deleteSql); });
				}
				catch (Exception ex)
				{
					_logService.LogException(ex);
					retval = false;
				}
			}

			return retval;
		}

		/// <summary>
		/// Upserts each attribute for one node, building records with the given treeNodeId and
		/// externalId and matching existing rows on ExternalId plus Name, so a name appears once
		/// per node.
		/// </summary>
		public async Task<bool> SaveTreeNodeAttributes(int treeNodeId, string externalId, List<TreeNodeAttributeView> views)
		{
			var retval = true;

			if (views != null)
			{
				var connection = await _sqliteService.GetDatabaseConnection();

				foreach (var view in views)
				{
					var record = new TreeNodeAttribute(treeNodeId, externalId, view);
					// Both ExternalId and Name are escaped because they are embedded in the
					// assertion query as quoted literals.
					var assertionSql = $"SELECT Id FROM TreeNodeAttribute WHERE ExternalId='{EscapeSqlString(record.ExternalId)}' AND Name='{EscapeSqlString(record.Name)}'";

					if (!await _sqliteService.UpsertRecord(connection, assertionSql, record))
					{
						retval = false;
					}
				}
			}

			return retval;
		}

		/// <summary>
		/// Creates an attribute only when all arguments are non-empty and the node has no attribute
		/// of that name yet; otherwise returns false.
		/// </summary>
		public async Task<bool> AddTreeNodeAttribute(string externalId, string name, string value)
		{
			if (string.IsNullOrEmpty(externalId) || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
			{
				return false;
			}

			var existingAttribute = await GetTreeNodeAttributeRecord(externalId, name);
			if (existingAttribute != null)
			{
				return false;
			}

			var connection = await _sqliteService.GetDatabaseConnection();

			var record = new TreeNodeAttribute()
			{
				ExternalId = externalId,
				Name = name,
				Value = value
			};

			var assertionSql = $"SELECT Id FROM TreeNodeAttribute WHERE ExternalId='{EscapeSqlString(externalId)}' AND Name='{EscapeSqlString(name)}'";
			return await _sqliteService.UpsertRecord(connection, assertionSql, record);
		}

		/// <summary>
		/// Replaces the value of an existing attribute; it never creates one, returning false when
		/// the attribute is missing or an argument is empty.
		/// </summary>
		public async Task<bool> UpdateTreeNodeAttribute(string externalId, string name, string value)
		{
			if (string.IsNullOrEmpty(externalId) || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
			{
				return false;
			}

			var record = await GetTreeNodeAttributeRecord(externalId, name);
			if (record == null)
			{
				return false;
			}

			var connection = await _sqliteService.GetDatabaseConnection();

			record.Value = value;

			var assertionSql = $"SELECT Id FROM TreeNodeAttribute WHERE ExternalId='{EscapeSqlString(externalId)}' AND Name='{EscapeSqlString(name)}'";
			return await _sqliteService.UpsertRecord(connection, assertionSql, record);
		}

		/// <summary>
		/// Returns the first attribute matching ExternalId and Name, or null; unlike
		/// GetTreeNodeRecord it queries even for empty arguments.
		/// </summary>
		private async Task<TreeNodeAttribute> GetTreeNodeAttributeRecord(string externalId, string name)
		{
			var connection = await _sqliteService.GetDatabaseConnection();
			var sql = "SELECT * FROM TreeNodeAttribute WHERE ExternalId=? AND Name=? LIMIT 1";
			var records = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<TreeNodeAttribute>(sql, externalId, name); });
			if (records.Count > 0)
			{
				return records[0];
			}

			return null;
		}

		public async Task<TreeNodeAttributeView> GetTreeNodeAttribute(string externalId, string name)
		{
			var record = await GetTreeNodeAttributeRecord(externalId, name);
			if (record != null)
			{
				return new TreeNodeAttributeView(record);
			}

			return null;
		}

		/// <summary>
		/// Returns all attributes stored under one node's ExternalId.
		/// </summary>
		public async Task<List<TreeNodeAttributeView>> GetTreeNodeAttributes(string externalId)
		{
			var attributes = new List<TreeNodeAttributeView>();

			var connection = await _sqliteService.GetDatabaseConnection();
			var sql = "SELECT * FROM TreeNodeAttribute WHERE ExternalId=?";
			var records = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<TreeNodeAttribute>(sql, externalId); });
			foreach (var record in records)
			{
				var view = new TreeNodeAttributeView(record);
				attributes.Add(view);
			}

			return attributes;
		}

		/// <summary>
		/// Removes every attribute stored under one ExternalId, logging and returning false on
		/// failure.
		/// </summary>
		public async Task<bool> DeleteTreeNodeAttributes(string externalId)
		{
			var retval = true;

			var connection = await _sqliteService.GetDatabaseConnection();

			try
			{
				var deleteSql = "DELETE FROM TreeNodeAttribute WHERE ExternalId=?";
				await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<IdResult>(deleteSql, externalId); });
			}
			catch (Exception ex)
			{
				_logService.LogException(ex);
				retval = false;
			}

			return retval;
		}

		/// <summary>
		/// Removes every attribute stored under one numeric tree node id, logging and returning
		/// false on failure.
		/// </summary>
		public async Task<bool> DeleteTreeNodeAttributes(int treeNodeId)
		{
			var retval = true;

			var connection = await _sqliteService.GetDatabaseConnection();

			try
			{
				var deleteSql = $"DELETE FROM TreeNodeAttribute WHERE TreeNodeId={treeNodeId}";
				await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<IdResult>(deleteSql); });
			}
			catch (Exception ex)
			{
				_logService.LogException(ex);
				retval = false;
			}

			return retval;
		}

        /// <summary>
        /// A missing or empty setting returns defaultValue; anything else is converted with ToBool.
        /// </summary>
        public async Task<bool> GetSystemSettingBool(string key, bool defaultValue = false)
        {
            var retval = defaultValue;

            var setting = await GetSystemSetting(key);
            if (setting.NotEmpty())
            {
                retval = setting.ToBool();
            }

            return retval;
        }

        /// <summary>
        /// A missing or empty setting returns defaultValue; anything else is converted with ToInt.
        /// </summary>
        public async Task<int> GetSystemSettingInt(string key, int defaultValue)
        {
            var retval = defaultValue;

            var setting = await GetSystemSetting(key);
            if (setting.NotEmpty())
            {
                retval = setting.ToInt();
            }

            return retval;
        }

        /// <summary>
        /// Looks the key up in the cached settings with SameAs and returns the first match's value,
        /// or defaultValue when no settings are stored or none match.
        /// </summary>
        public async Task<string> GetSystemSetting(string key, string defaultValue = "")
        {
            var retval = defaultValue;

            var settings = await GetSystemSettings();

            if (settings?.Count > 0)
            {
                foreach (var setting in settings)
                {
                    if (setting.Key.SameAs(key))
                    {
                        retval = setting.Value;
                        break;
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Saves each tree's status types before the tree itself and clears the closed-status cache
        /// first, so the next GetClosedJobStatuses call reflects the new statuses.
        /// </summary>
        public async Task<bool> SaveJobStatusTypeTrees(JobStatusTypeTreesResponse response)
        {
            var retval = true;

            if (response != null)
            {
                //	We've got new options, flag as null so we get new values the first time it's used
                _closedJobStatusTypes = string.Empty;

                var connection = await _sqliteService.GetDatabaseConnection();

                foreach (var view in response.JobStatusTypeTrees)
                {
                    //	We need to do the job status types first because the trees constructors rely on them
                    foreach (var type in view.JobStatusTypes)
                    {
                        var status = new JobStatusType(type);
                        var assertionSql = $"SELECT Id FROM JobStatusType WHERE JobStatusTypeId={status.JobStatusTypeId}";
                        // The results of these upserts are not inspected, so this method returns
                        // true whenever it completes without throwing.
                        await _sqliteService.UpsertRecord(connection, assertionSql, status);
                    }

                    //	Now we can record the tree
                    var tree = new JobStatusTypeTree(view);
                    var assertionSql2 = $"SELECT Id FROM JobStatusTypeTree WHERE JobStatusTypeTreeId={tree.JobStatusTypeTreeId}";
                    await _sqliteService.UpsertRecord(connection, assertionSql2, tree);
                }
            }

            return retval;
        }

        public async Task<bool> DeleteGoneJobStatusTypeTrees(List<int> treeIds)
        {
            var retval = true;

            //	It's not unlikely that the list will have been emptied completely. This removes
            //	all job types that have been archived by the web admin
            if (treeIds != null && treeIds.Count > 0)
            {
                var connection = await _sqliteService.GetDatabaseConnection();

                try
                {
                    var commaString = treeIds.ToCommaString();
                    var deleteSql = $"DELETE FROM JobStatusTypeTree WHERE JobStatusTypeTreeId IN ({commaString})";
                    await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<IdResult>(deleteSql); });
                }
                catch (Exception ex)
                {
                    _logService.LogException(ex);
                    retval = false;
                }
            }

            return retval;
        }

        /// <summary>
        /// Upserts priority types keyed on JobPriorityTypeId, returning false if any row failed.
        /// </summary>
        public async Task<bool> SaveJobPriorityTypes(JobPriorityTypesResponse response)
        {
            var retval = true;

            if (response != null)
            {
                var connection = await _sqliteService.GetDatabaseConnection();

                foreach (var view in response.JobPriorityTypes)
                {
                    var priorityType = new JobPriorityType(view);
                    var assertionSql = $"SELECT Id FROM JobPriorityType WHERE JobPriorityTypeId={priorityType.JobPriorityTypeId}";

                    if (!await _sqliteService.UpsertRecord(connection, assertionSql, priorityType))
                    {
                        retval = false;
                    }
                }
            }

            return retval;
        }

        public async Task<bool> DeleteGoneJobPriorityTypes(List<int> priorityIds)
        {
            var retval = true;

            //	It's not unlikely that the list will have been emptied completely. This removes
            //	all job types that have been archived by the web admin
            if (priorityIds != null && priorityIds.Count > 0)
            {
                var connection = await _sqliteService.GetDatabaseConnection();

                try
                {
                    var commaString = priorityIds.ToCommaString();
                    var deleteSql = $"DELETE FROM JobPriorityType WHERE JobPriorityTypeId IN ({commaString})";
                    await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<IdResult>(deleteSql); });
                }
                catch (Exception ex)
                {
                    _logService.LogException(ex);
                    retval = false;
                }
            }

            return retval;
        }

		#endregion

		#region Misc. Methods

        /// <summary>
        /// Loads and caches all settings on first use. When the Setting table is empty the cache
        /// stays null, so each call queries again and returns null; callers therefore check Count
        /// with the null-conditional operator.
        /// </summary>
        private async Task<List<SystemSetting>> GetSystemSettings()
        {
            if (_systemSettings == null)
            {
                var sql = "SELECT * FROM Setting";
                var connection = await _sqliteService.GetDatabaseConnection();
                var settings = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<Setting>(sql); });
                if (settings?.Count > 0)
                {
                    _systemSettings = new List<SystemSetting>();
                    
                    foreach (var setting in settings)
                    {
                        var view = new SystemSetting(setting);
                        _systemSettings.Add(view);
                    }
                }
            }

            return _systemSettings;
        }

        /// <summary>
        /// Joins the names of the given crews with ", " in CrewName order: crews named Alpha and
        /// Bravo give "Alpha, Bravo"; no crews give an empty string.
        /// </summary>
        public async Task<string> GetCrewNames(List<int> crewIds)
        {
            var crewNames = string.Empty;

            var crews = await GetCrews(crewIds);
            foreach (var crew in crews)
            {
                if (crewNames.NotEmpty())
                {
                    crewNames += ", ";
                }

                crewNames += crew.CrewName;
            }

            return crewNames;
        }

		/// <summary>
		/// Returns one crew by id, or null when it is not stored.
		/// </summary>
		public async Task<CrewView> GetCrew(int crewId)
		{
			CrewView crew = null;

			var connection = await _sqliteService.GetDatabaseConnection();
			var sql = $"SELECT * FROM Crew WHERE CrewId = {crewId}";
			var crews = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<Crew>(sql); });
			if (crews.Count > 0)
			{
				var storedCrew = crews[0];
				crew = new CrewView(storedCrew);
			}

			return crew;
		}

		/// <summary>
		/// Returns the cached comma list of status ids that cannot be downloaded, building it on
		/// first use.
		/// </summary>
		public async Task<string> GetClosedJobStatuses()
		{
			if (_closedJobStatusTypes.IsEmpty())
			{
				var connection = await _sqliteService.GetDatabaseConnection();
				var sql = "SELECT * FROM JobStatusType WHERE CanDownload = 0";
				var statusTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobStatusType>(sql); });
				// Ids are joined with commas, so statuses 4 and 9 give "4,9". If no status has
				// CanDownload = 0 the string stays empty and the query repeats on every call.
				foreach (var statusType in statusTypes)
				{
					if (_closedJobStatusTypes.NotEmpty())
					{
						_closedJobStatusTypes += ",";
					}

					_closedJobStatusTypes += statusType.JobStatusTypeId.ToString();
				}
			}

			return _closedJobStatusTypes;
		}

		/// <summary>
		/// A null id returns null without querying, as does an id with no stored priority.
		/// </summary>
		public async Task<JobPriorityTypeView> GetJobPriorityById(int? jobPriorityTypeId)
		{
			JobPriorityTypeView view = null;

			if (jobPriorityTypeId != null)
			{
				var connection = await _sqliteService.GetDatabaseConnection();
				var sql = $"SELECT * FROM JobPriorityType WHERE JobPriorityTypeId = {jobPriorityTypeId.Value}";
				var priorityTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobPriorityType>(sql); });
				if (priorityTypes.Count > 0)
				{
					var priorityType = priorityTypes[0];
					view = new JobPriorityTypeView(priorityType);
				}
			}

			return view;
		}

        /// <summary>
        /// Maps status codes to their type ids; codes with no stored status are skipped, so the
        /// result can be shorter than the input, and a null or empty input returns an empty list.
        /// </summary>
        public async Task<List<int>> GetJobStatusTypeIdsForJobStatusCodes(List<string> jobStatusCodes)
        {
            var jobStatusTypeIds = new List<int>();

            if (jobStatusCodes?.Count > 0)
            {
                var codeString = jobStatusCodes.ToQuotedCommaString();

				var connection = await _sqliteService.GetDatabaseConnection();
				var sql = $"SELECT JobStatusTypeId FROM JobStatusType WHERE JobStatusCode IN ({codeString})";
				var statusTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobStatusType>(sql); });
				jobStatusTypeIds = statusTypes.Select(s => s.JobStatusTypeId).ToList();
            }

            return jobStatusTypeIds;
        }

        /// <summary>
        /// Returns every stored status type as a view, unfiltered and unsorted.
        /// </summary>
        public async Task<List<JobStatusTypeView>> GetJobStatusTypes()
        {
            var views = new List<JobStatusTypeView>();

			var connection = await _sqliteService.GetDatabaseConnection();
			var sql = "SELECT * FROM JobStatusType";
			var jobStatusTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobStatusType>(sql); });
            foreach (var jobStatusType in jobStatusTypes)
            {
                var view = new JobStatusTypeView(jobStatusType);
                views.Add(view);
            }

            return views;
        }

        /// <summary>
        /// Returns every stored priority, global and per-job-type alike, as views.
        /// </summary>
        public async Task<List<JobPriorityTypeView>> GetJobPriorities()
        {
            var views = new List<JobPriorityTypeView>();

			var connection = await _sqliteService.GetDatabaseConnection();
			var sql = "SELECT * FROM JobPriorityType";
			var jobPriorityTypes = await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<JobPriorityType>(sql); });
            foreach (var jobPriorityType in jobPriorityTypes)
            {
                var view = new JobPriorityTypeView(jobPriorityType);
                views.Add(view);
            }

            return views;
		}

		/// <summary>
		/// Merges attributes matching rows on the TreeNodeId and ExternalId columns, with the same
		/// three false flags used for tree nodes; null input returns true.
		/// </summary>
		public async Task<bool> SaveTreeNodeAttributes(List<TreeNodeAttributeView> views)
		{
			var succeeded = true;

			if (views != null)
			{
			    var connection = await _sqliteService.GetDatabaseConnection();
			    succeeded &= await _sqliteService.MergeRecords(
			        connection, views, typeof(TreeNodeAttribute), "TreeNodeId,ExternalId", false, false, false);
			}

			return succeeded;
		}

		/// <summary>
		/// Deletes the attributes of the given tree node ids in one statement, doing nothing for a
		/// null or empty list.
		/// </summary>
		public async Task<bool> DeleteTreeNodeAttributes(List<int> treeNodeIds)
		{
			var retval = true;

			//	It's not unlikely that the list will have been emptied completely. This removes
			//	all tree node attributes whose tree node does not exist
			if (treeNodeIds != null && treeNodeIds.Count > 0)
			{
				var connection = await _sqliteService.GetDatabaseConnection();

				try
				{
					var commaString = treeNodeIds.ToCommaString();
					var deleteSql = $"DELETE FROM TreeNodeAttribute WHERE TreeNodeId IN ({commaString})";
					await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<IdResult>(deleteSql); });
				}
				catch (Exception ex)
				{
					_logService.LogException(ex);
					retval = false;
				}
			}

			return retval;
		}

		/// <summary>
		/// Deletes the lookups whose ids are given, logging and returning false on failure; null or
		/// empty input returns true.
		/// </summary>
		public async Task<bool> DeleteGoneLookups(List<int> lookupIds)
		{
			var retval = true;

			//	It's not unlikely that the list will have been emptied completely. This removes
			//	all Lookups types that have been archived by the web admin
			if (lookupIds != null && lookupIds.Count > 0)
			{
				var connection = await _sqliteService.GetDatabaseConnection();

				try
				{
					var commaString = lookupIds.ToCommaString();
					var deleteSql = $"DELETE FROM Lookup WHERE LookupId IN ({commaString})";
					await _sqliteService.AttemptAndRetry(() => { return connection.QueryAsync<IdResult>(deleteSql); });
				}
				catch (Exception ex)
				{
					_logService.LogException(ex);
					retval = false;
				}
			}

			return retval;
		}

		/// <summary>
		/// Merges the lookups into the Lookup table matching rows on LookupId; null input returns
		/// true without any write.
		/// </summary>
		public async Task<bool> SaveLookups(List<LookupView> lookups)
		{
			var retval = true;

			if (lookups != null)
			{
			    var connection = await _sqliteService.GetDatabaseConnection();
			    retval &= await _sqliteService.MergeRecords(
			        connection, lookups, typeof(Lookup), "LookupId");
			}

			return retval;
		}

		#endregion
	}
}
