/*
 * Keeps jobs in a local SQLite database and reads them back. It stores job rows in JobMaster, each
 * job's per-field and per-grid-cell binary payloads, a record of every status change, and one
 * route summary per crew. Nearly every method gets a connection from the SQLite service, builds
 * SQL text by putting ids straight into it, and runs it through AttemptAndRetry. Jobs carry a
 * local Id and a server JobMasterId, and child jobs point at their parent's JobMasterId. The job
 * list is filtered from the settings service twice: as SQL in BuildGetJobsSql, and in memory for
 * one job in CanShowJob.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalvaNex.Client.Services
{
    /// <summary>
    /// Methods whose names contain External write data keyed by server ids, by upsert or insert.
    /// Methods whose names contain Internal write records edited on the device. Most methods return
    /// false or an empty result on failure rather than throwing, but not all of them do.
    /// </summary>
    public class JobDataService : IJobDataService
    {
        private readonly ITranslator _translator;
        private readonly ILogService _logService;
        /// <summary>
        /// Supplies the connection and the retry, insert and upsert helpers that every database
        /// call here goes through.
        /// </summary>
        private readonly ISqliteService _sqliteService;
        /// <summary>
        /// Holds the list filters, crews, user rights and the ParentJobMasterId that picks which
        /// level of the job tree is listed. It is read at call time, so results follow its current
        /// values.
        /// </summary>
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Supplies reference data: the closed status ids as ready comma text, system setting
        /// flags, job types and the names of searchable job fields.
        /// </summary>
        private readonly IStaticDataService _staticDataService;

        public JobDataService(
            ITranslator translator,
            ILogService logService,
            ISqliteService sqliteService,
            ISettingsService settingsService,
            IStaticDataService staticDataService)
        {
            _translator = translator;
            _logService = logService;
            _sqliteService = sqliteService;
            _settingsService = settingsService;
            _staticDataService = staticDataService;
        }

        /// <summary>
        /// Returns every stored job whose ParentJobMasterId equals the given server id, whatever
        /// its status and whatever list filters are set. Unlike GetJobFromQuery, it does not
        /// deserialize job or asset data and does not load binaries.
        /// </summary>
        public async Task<List<JobMasterView>> GetChildJobs(int parentJobMasterId)
        {
            SQLite.SQLiteAsyncConnection connection = await _sqliteService.GetDatabaseConnection();
            var sql = $@"SELECT * FROM JobMaster WHERE ParentJobMasterId = {parentJobMasterId}";
            var jobs = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<JobMaster>(sql));
            // The distance-unit setting is read once and passed to every view built below.
            bool displayDistancesAsImperial = await _staticDataService.GetSystemSettingBool("DisplayDistancesAsImperial");
            var jobViews = new List<JobMasterView>();
            foreach (var job in jobs)
            {
                jobViews.Add(new JobMasterView(job, displayDistancesAsImperial));
            }
            return jobViews;
        }

        /// <summary>
        /// Takes server JobMasterIds, not local Ids, and hands DeleteJobs a query that maps them to
        /// local Ids. A null or empty list returns true without touching the database. For example,
        /// removeJobs holding 501 and 502 selects the local Ids of the rows whose JobMasterId is
        /// 501 or 502.
        /// </summary>
        public async Task<bool> DeleteRemovedJobs(List<int> removeJobs)
        {
            bool retval = true;
            if (removeJobs?.Count > 0)
            {
                string removeString = CommaListHelper.ToCommaString(removeJobs);
                var jobSql = $"SELECT Id FROM JobMaster WHERE JobMasterId IN ({removeString})";
                retval = await DeleteJobs(jobSql);
            }
            return retval;
        }

        /// <summary>
        /// Removes jobs whose status is one of the closed statuses, but only where IsDirty is 0. A
        /// closed job that MakeJobDirty or UpdateJobStatus has flagged is kept until the flag is
        /// cleared.
        /// </summary>
        public async Task<bool> DeleteClosedJobs()
        {
            string closedStatusTypeIds = await _staticDataService.GetClosedJobStatuses();
            var jobSql = $"SELECT Id FROM JobMaster WHERE JobStatusTypeId IN ({closedStatusTypeIds}) AND IsDirty = 0";
            return await DeleteJobs(jobSql);
        }

        /// <summary>
        /// jobSql must select a single Id column of local job ids. The rows of both binary tables
        /// are deleted before the JobMaster rows. Status history rows are not touched here, unlike
        /// in DeleteJob. No transaction is opened, so an exception part way through leaves the
        /// earlier deletes done; it is logged and false is returned.
        /// </summary>
        private async Task<bool> DeleteJobs(string jobSql)
        {
            bool retval = true;
            // A blank query skips all work and counts as success.
            if (jobSql.NotEmpty())
            {
                try
                {
                    SQLite.SQLiteAsyncConnection connection = await _sqliteService.GetDatabaseConnection();
                    var idResults = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<IdResult>(jobSql));
                    var jobIds = ProcessIdList(idResults);
                    // A query matching no rows deletes nothing and still returns true.
                    if (jobIds.Count > 0)
                    {
                        var jobIdString = CommaListHelper.ToCommaString(jobIds);
                        var delete1Sql = $"DELETE FROM JobFieldBinaryData WHERE JobId IN ({jobIdString})";
                        await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(delete1Sql));
                        var delete2Sql = $"DELETE FROM JobGridBinaryData WHERE JobId IN ({jobIdString})";
                        await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(delete2Sql));
                        var delete3Sql = $"DELETE FROM JobMaster WHERE Id IN ({jobIdString})";
                        await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(delete3Sql));
                    }
                }
                catch (Exception e)
                {
                    _logService.LogException(e);
                    retval = false;
                }
            }
            return retval;
        }

        /// <summary>
        /// Flattens IdResult rows into plain ints. A null result gives an empty list, so callers
        /// can test Count without a null check.
        /// </summary>
        private List<int> ProcessIdList(List<IdResult> idResults)
        {
            List<int> ids = new List<int>();
            if (idResults != null)
            {
                foreach (var item in idResults)
                {
                    ids.Add(item.Id);
                }
            }
            return ids;
        }

        /// <summary>
        /// Flags one job, by local Id, so that GetDirtyJobs returns it and DeleteClosedJobs keeps
        /// it. The result is false only when RunSql catches a SQLite error, so an Id with no row
        /// still gives true.
        /// </summary>
        public async Task<bool> MakeJobDirty(int jobId)
        {
            var sql = $"UPDATE JobMaster SET IsDirty=1 WHERE Id={jobId}";
            return await RunSql(sql);
        }

        /// <summary>
        /// Upserts by server JobMasterId, so a job received again updates its existing row. The job
        /// is marked new and keeps the favourite flag the device gave it, and asset data is
        /// serialized onto the view before the record is built.
        /// </summary>
        public async Task<int> SaveExternalJob(JobMasterView view)
        {
            // checkSql finds the existing row by server id, which is what lets a job sent again
            // update that row in place.
            SQLite.SQLiteAsyncConnection connection = await _sqliteService.GetDatabaseConnection();
            var checkSql = $"SELECT Id FROM JobMaster WHERE JobMasterId={view.JobMasterId}";
            view.IsNew = true;
            // The favourite flag is read from the stored row before the new record is built from
            // the view. If it were not, the incoming data would overwrite the flag set on the
            // device.
            view.IsFavourite = await _sqliteService.AttemptAndRetry(() => connection.ExecuteScalarAsync<bool>("SELECT IsFavourite FROM JobMaster WHERE JobMasterId = ?", view.JobMasterId));
            view.SerializeAssetData();
            var job = new JobMaster(view);
            // Returns the local Id that UpsertRecordGetId gives for the row it inserted or
            // updated.
            return await _sqliteService.UpsertRecordGetId(connection, checkSql, job);
        }

        /// <summary>
        /// Updates the existing row by its primary key with the view's values. isDirty defaults to
        /// true, so edits made on the device are picked up by GetDirtyJobs; pass false to save
        /// without flagging. It always returns true, and no exception is caught here, so any that
        /// is thrown passes to the caller.
        /// </summary>
        public async Task<bool> SaveInternalJob(JobMasterView job, bool isDirty = true)
        {
            SQLite.SQLiteAsyncConnection connection = await _sqliteService.GetDatabaseConnection();
            var jobMaster = new JobMaster(job)
            {
                IsDirty = isDirty
            };
            await _sqliteService.AttemptAndRetry(() => connection.UpdateAsync(jobMaster));
            return true;
        }

        /// <summary>
        /// Upserts on the pair of JobId and PageFieldId, so sending a field again replaces its
        /// bytes instead of adding a second row. Returns the Id of that row.
        /// </summary>
        public async Task<int> SaveExternalFieldBinaryData(int jobId, int pageFieldId, byte[] binaryData)
        {
            SQLite.SQLiteAsyncConnection connection = await _sqliteService.GetDatabaseConnection();
            var record = new JobFieldBinaryData
            {
                JobId = jobId,
                PageFieldId = pageFieldId,
                FieldValueBytes = binaryData
            };
            string checkSql = $"SELECT Id FROM JobFieldBinaryData WHERE JobId={jobId} AND PageFieldId={pageFieldId}";
            return await _sqliteService.UpsertRecordGetId(connection, checkSql, record);
        }

        /// <summary>
        /// An Id above 0 means the record is already stored, so it is updated. Otherwise it is
        /// inserted, and binary.Id is read again afterwards to return the key the insert assigned.
        /// </summary>
        public async Task<int> SaveInternalFieldBinaryData(JobFieldBinaryData binary)
        {
            SQLite.SQLiteAsyncConnection connection = await _sqliteService.GetDatabaseConnection();
            int retval = binary.Id;
            if (retval > 0)
            {
                await _sqliteService.AttemptAndRetry(() => connection.UpdateAsync(binary));
            }
            else
            {
                await _sqliteService.AttemptAndRetry(() => connection.InsertAsync(binary));
                retval = binary.Id;
            }
            return retval;
        }

        /// <summary>
        /// Removes every grid binary row of the job, whatever its field. False means RunSql caught
        /// a SQLite error.
        /// </summary>
        public async Task<bool> DeleteGridBinaryData(int jobId)
        {
            var sql = $"DELETE FROM JobGridBinaryData WHERE JobId={jobId}";
            return await RunSql(sql);
        }

        /// <summary>
        /// Removes grid rows only for the grid fields named in the list, deleting once per distinct
        /// PageFieldId. For example, views with PageFieldIds 7, 7 and 9 run two deletes, one for 7
        /// and one for 9. A failed delete makes the result false, but the remaining fields are
        /// still tried. A null list throws.
        /// </summary>
        public async Task<bool> DeleteGridBinaryData(int jobId, List<JobGridDataView> jobGridData)
        {
            bool retval = true;
            List<int> pageFieldIds = new List<int>();
            foreach (var view in jobGridData)
            {
                var pageFieldId = view.PageFieldId;
                if (!pageFieldIds.Contains(pageFieldId))
                {
                    pageFieldIds.Add(pageFieldId);
                }
            }
            foreach (var pageFieldId in pageFieldIds)
            {
                var sql = $"DELETE FROM JobGridBinaryData WHERE JobId={jobId} AND PageFieldId={pageFieldId}";
                if (!await RunSql(sql))
                {
                    retval = false;
                }
            }
            return retval;
        }

        /// <summary>
        /// A plain insert with no check for an existing cell, so saving the same job, field, row
        /// and column twice stores two rows. DeleteGridBinaryData is what clears them.
        /// </summary>
        public async Task<bool> SaveExternalGridBinaryData(int jobId, int pageFieldId, int rowNumber, int gridColumnId, byte[] binaryData)
        {
            bool result = true;
            try
            {
                var connection = await _sqliteService.GetDatabaseConnection();
                var record = new JobGridBinaryData
                {
                    JobId = jobId,
                    PageFieldId = pageFieldId,
                    RowNumber = rowNumber,
                    GridColumnId = gridColumnId,
                    FieldValueBytes = binaryData
                };
                await _sqliteService.AttemptAndRetry(() => connection.InsertAsync(record));
            }
            catch (Exception e)
            {
                _logService.LogException(e);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Replaces the grid data of the listed fields. The deletes must run before the inserts, or
        /// the old rows would stay beside the new ones. The delete's own result is not checked. An
        /// exception stops the loop with earlier inserts kept, is logged, and gives false.
        /// </summary>
        public async Task<bool> SaveInternalGridBinaryData(int jobId, List<JobGridDataView> jobGridData)
        {
            bool result = true;
            try
            {
                var connection = await _sqliteService.GetDatabaseConnection();
                // Only the fields present in jobGridData are cleared; grid rows of other fields of
                // the job are left as they are.
                await DeleteGridBinaryData(jobId, jobGridData);
                foreach (var jobGrid in jobGridData)
                {
                    foreach (var binary in jobGrid.GridBinary)
                    {
                        await _sqliteService.AttemptAndRetry(() => connection.InsertAsync(binary));
                    }
                }
            }
            catch (Exception e)
            {
                _logService.LogException(e);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Inserts the given rows as they are, without clearing anything first. Pair it with a
        /// delete when the rows replace existing ones.
        /// </summary>
        public async Task<bool> SaveInternalGridBinaryData(List<JobGridBinaryData> jobGridData)
        {
            bool result = true;
            try
            {
                var connection = await _sqliteService.GetDatabaseConnection();
                foreach (var binary in jobGridData)
                {
                    await _sqliteService.AttemptAndRetry(() => connection.InsertAsync(binary));
                }
            }
            catch (Exception e)
            {
                _logService.LogException(e);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Fills the supplied JobMaster, or a new one, and stores it as a new row. A status already
        /// set on the supplied object (non-zero) is kept; otherwise jobStatusType supplies it.
        /// Latitude and longitude of 0 count as not given and leave the object's values, so 0,0
        /// itself cannot be set this way. The returned view is built from the stored record.
        /// </summary>
        public async Task<JobMasterView> CreateJob(int jobTypeId, string iconCode, JobStatusTypeView jobStatusType, int? crewId, string crewName, JobMaster jobObj = null, double latitude = 0, double longitude = 0, string jobAddress = "")
        {
            var job = jobObj ?? new JobMaster();
            int statusId = job.JobStatusTypeId;
            if (statusId == 0)
            {
                statusId = jobStatusType.JobStatusTypeId;
            }
            job.JobTypeId = jobTypeId;
            job.JobStatusTypeId = statusId;
            job.CrewId = crewId;
            // Both timestamps are set in UTC.
            job.CreatedOn = DateTime.UtcNow;
            job.LastUpdated = DateTime.UtcNow;
            // IsParent is copied from the job type's parameters, and GetJobs later uses it to
            // decide which jobs get a child count.
            job.IsParent = await GetIsJobTypeParent(jobTypeId);
            job.JobAddress = jobAddress;
            if (latitude != 0)
            {
                job.Latitude = latitude;
            }
            if (longitude != 0)
            {
                job.Longitude = longitude;
            }
            // A job created while one parent's children are shown becomes that parent's child.
            if (_settingsService.ParentJobMasterId != 0)
            {
                job.ParentJobMasterId = _settingsService.ParentJobMasterId;
            }
            var connection = await _sqliteService.GetDatabaseConnection();
            // The insert must come first: SaveJobStatusHistory reads job.Id, which the insert
            // fills in.
            await _sqliteService.InsertRecord(connection, job);
            // The history row stores JobMasterId as it stands on the job. UpdateJobStatusHistory
            // later fills in rows left at 0.
            await SaveJobStatusHistory(job.Id, job.JobMasterId, job.JobStatusTypeId);
            bool displayDistancesAsImperial = await _staticDataService.GetSystemSettingBool("DisplayDistancesAsImperial");
            return new JobMasterView(job, displayDistancesAsImperial);
        }

        /// <summary>
        /// Returns false when the job type is unknown or has no parameters.
        /// </summary>
        private async Task<bool> GetIsJobTypeParent(int jobTypeId)
        {
            bool retval = false;
            JobTypeView jobType = await _staticDataService.GetJobType(jobTypeId);
            if (jobType?.Parameters?.Count > 0)
            {
                // The IsParent parameter with value "Y" marks the job type as a parent. Any other
                // value, or a missing parameter, means not a parent.
                var parameter = jobType.Parameters.Find(param => (param.TypeId == (int)JobTypeParameterTypes.IsParent));
                if (parameter?.Value == "Y")
                {
                    retval = true;
                }
            }
            return retval;
        }
        
        /// <summary>
        /// Looks up by local Id. Returns null when no row matches; otherwise the fully loaded job
        /// from GetJobFromQuery.
        /// </summary>
        public async Task<JobMasterView> GetJob(int jobId)
        {
            var checkSql = $"SELECT * FROM JobMaster WHERE Id={jobId}";
            return await GetJobFromQuery(checkSql);
        }

        /// <summary>
        /// The same as GetJob, but keyed on the server JobMasterId.
        /// </summary>
        public async Task<JobMasterView> GetJobByJobMasterId(int jobMasterId)
        {
            var checkSql = $"SELECT * FROM JobMaster WHERE JobMasterId={jobMasterId}";
            return await GetJobFromQuery(checkSql);
        }

        /// <summary>
        /// Loads a job completely: the first matching row becomes a view, its job and asset data
        /// are deserialized, and both binary lists are attached by local Id. args are passed to the
        /// query as parameters, which GetJobDetails uses for its ? placeholder. Any further
        /// matching rows are ignored, and no match gives null.
        /// </summary>
        private async Task<JobMasterView> GetJobFromQuery(string checkSql, params object[] args)
        {
            JobMasterView job = null;
            var connection = await _sqliteService.GetDatabaseConnection();
            var jobs = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<JobMaster>(checkSql, args));
            if (jobs?.Count > 0)
            {
                var jobData = jobs[0];
                bool displayDistancesAsImperial = await _staticDataService.GetSystemSettingBool("DisplayDistancesAsImperial");
                job = new JobMasterView(jobData, displayDistancesAsImperial);
                job.DeserializeJobData();
                job.DeserializeAssetData();
                job.FieldBinaryData = await GetFieldBinaries(job.Id);
                job.GridBinaryData = await GetGridBinaries(job.Id);
            }
            return job;
        }

        /// <summary>
        /// Returns all field binary rows of one job, by local Id.
        /// </summary>
        public async Task<List<JobFieldBinaryData>> GetFieldBinaries(int jobId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            var fieldSql = $"SELECT * FROM JobFieldBinaryData WHERE JobId={jobId}";
            return await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<JobFieldBinaryData>(fieldSql));
        }

        /// <summary>
        /// Returns all grid binary rows of one job, by local Id.
        /// </summary>
        public async Task<List<JobGridBinaryData>> GetGridBinaries(int jobId)
        {
            var connection = await _sqliteService.GetDatabaseConnection();
            var gridSql = $"SELECT * FROM JobGridBinaryData WHERE JobId={jobId}";
            return await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<JobGridBinaryData>(gridSql));
        }

        /// <summary>
        /// Builds the job list for the current filters. Rows are mapped straight into
        /// JobMasterView, which is why GetJobListFields gives the joined columns aliases. At the
        /// top level the parents get their ChildCount filled in. Among one parent's children
        /// IsParent is forced to false, so no deeper level is offered. Any exception is dropped,
        /// and the list as it stands is returned, empty if the query itself failed.
        /// </summary>
        public async Task<IEnumerable<JobMasterView>> GetJobs()
        {
            List<JobMasterView> retval = new List<JobMasterView>();
            try
            {
                SQLite.SQLiteAsyncConnection connection = await _sqliteService.GetDatabaseConnection();
                string closedStatusTypeIds = await _staticDataService.GetClosedJobStatuses();
                // The closed status ids are fetched once and used both by the list query and by
                // the child count.
                var sql = await BuildGetJobsSql(closedStatusTypeIds);
                retval = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<JobMasterView>(sql));
                if (_settingsService.ParentJobMasterId == 0)
                {
                    // Level 0
                    await GetChildJobCount(connection, retval, closedStatusTypeIds);
                }
                else
                {
                    // Child jobs
                    foreach (var job in retval)
                    {
                        job.IsParent = false;
                    }
                }
            }
            catch (Exception)
            {
            }
            return retval;
        }

        /// <summary>
        /// jobIdString must already be a comma list of local Ids; it is put into the SQL as it is.
        /// Each view gets its asset data deserialized, but not its job data or binaries.
        /// </summary>
        public async Task<List<JobMasterView>> GetJobs(string jobIdString)
        {
            SQLite.SQLiteAsyncConnection connection = await _sqliteService.GetDatabaseConnection();
            var sql = $"SELECT * FROM JobMaster WHERE Id IN ({jobIdString})";
            var jobs = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<JobMaster>(sql));
            bool displayDistancesAsImperial = await _staticDataService.GetSystemSettingBool("DisplayDistancesAsImperial");
            var jobViews = new List<JobMasterView>();
            foreach (var job in jobs)
            {
                JobMasterView view = new JobMasterView(job, displayDistancesAsImperial);
                view.DeserializeAssetData();
                jobViews.Add(view);
            }
            return jobViews;
        }

        /// <summary>
        /// Returns the local Ids of flagged jobs, leaving out those whose server JobMasterId is in
        /// removeJobs. For example, removeJobs holding 501 skips a dirty row whose JobMasterId is
        /// 501, even though that row's local Id differs.
        /// </summary>
        public async Task<List<int>> GetDirtyJobs(List<int> removeJobs)
        {
            string sql = "SELECT Id FROM JobMaster WHERE IsDirty=1 ";
            if (removeJobs?.Count > 0)
            {
                var removeString = CommaListHelper.ToCommaString(removeJobs);
                sql += $"AND JobMasterId NOT IN ({removeString})";
            }
            SQLite.SQLiteAsyncConnection connection = await _sqliteService.GetDatabaseConnection();
            var idResults = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<IdResult>(sql));
            return ProcessIdList(idResults);
        }

        /// <summary>
        /// Counts the children of every listed parent in one grouped query, leaving out children in
        /// status 9 or 8. For example, result rows (3, 1001) and (1, 1002) set ChildCount to 3 on
        /// the job with JobMasterId 1001 and to 1 on 1002. A parent with no counted children gets
        /// no row and keeps the ChildCount it was loaded with.
        /// </summary>
        private async Task GetChildJobCount(SQLite.SQLiteAsyncConnection connection, List<JobMasterView> jobs, string closedStatusTypeIds)
        {
            string sql;
            if (jobs.Count > 0)
            {
                List<int> ids = jobs.Where(job => job.IsParent).Select(job => job.JobMasterId).ToList();
                // The comma text is built before the count check but is only used when at least
                // one parent exists.
                var parentIdString = CommaListHelper.ToCommaString(ids);
                if (ids.Count > 0)
                {
                    sql = "SELECT COUNT(Id) AS ChildCount, ParentJobMasterId FROM JobMaster ";
                    sql += $"WHERE ParentJobMasterId IN ({parentIdString}) ";
                    sql += $"AND JobStatusTypeId NOT IN (9, 8) ";
                    sql += "GROUP BY ParentJobMasterId ";
                    List<ChildJobsCount> response = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<ChildJobsCount>(sql));
                    if (response?.Count > 0)
                    {
                        foreach (var job in jobs)
                        {
                            if (job.IsParent)
                            {
                                foreach (var row in response)
                                {
                                    if (row.ParentJobMasterId == job.JobMasterId)
                                    {
                                        job.ChildCount = row.ChildCount;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the list query. WHERE true lets every later clause begin with AND. Each filter
        /// from the settings service narrows the result, and the query ends ordered by StartOn.
        /// CanShowJob runs most of the same tests on a single job.
        /// </summary>
        private async Task<string> BuildGetJobsSql(string closedStatusTypeIds)
        {
            string jobListFields = GetJobListFields();
            string sql = string.Empty;
            sql += $"SELECT {jobListFields} ";
            sql += $"FROM JobMaster j ";
            sql += $"JOIN Crew c ON c.CrewId = j.CrewId ";
            sql += $"JOIN JobType t ON t.JobTypeId = j.JobTypeId ";
            sql += $"JOIN JobStatusType s ON s.JobStatusTypeId = j.JobStatusTypeId ";
            sql += $"LEFT JOIN JobPriorityType p ON p.JobPriorityTypeId = j.JobPriorityTypeId ";
            sql += $"WHERE true ";
            // A status filter chosen by the user replaces the exclusion of closed statuses, so a
            // chosen filter can bring closed jobs into the list.
            if (_settingsService.FilteredJobStatuses.Count > 0)
            {
                var filtered = CommaListHelper.ToCommaString(_settingsService.FilteredJobStatuses);
                sql += $"AND j.JobStatusTypeId IN ({filtered}) ";
            }
            else
            {
                sql += $"AND j.JobStatusTypeId NOT IN ({closedStatusTypeIds})";
            }
            // The job type filter applies only outside the child level. Otherwise, a user who
            // cannot manage all job types is limited to the types the static data gives for read
            // access. If that list is empty, no type limit is added.
            if (!_settingsService.IsChildJobs && _settingsService.FilteredJobTypes.Count > 0)
            {
                var filtered = CommaListHelper.ToCommaString(_settingsService.FilteredJobTypes);
                sql += $"AND j.JobTypeId IN ({filtered}) ";
            }
            else if (!_settingsService.CanManageAllJobTypes)
            {
                List<ListPickerItem> jobTypes = await _staticDataService.GetJobTypes(_settingsService.UserId, AccessType.Read, 0);
                if (jobTypes.Count > 0)
                {
                    string ids = CommaListHelper.ToCommaString(jobTypes.Select(x => x.Key).ToList<string>());
                    sql += $"AND j.JobTypeId IN ({ids}) ";
                }
            }
            // ParentJobMasterId 0 means the top level, where only rows with a NULL parent are
            // listed. Any other value lists that parent's children.
            if (_settingsService.ParentJobMasterId == 0)
            {
                // Level 0
                sql += $"AND j.ParentJobMasterId IS NULL ";
            }
            else
            {
                // Child jobs
                sql += $"AND j.ParentJobMasterId = {_settingsService.ParentJobMasterId} ";
            }
            if (_settingsService.FilteredPriorities.Count > 0)
            {
                var filtered = CommaListHelper.ToCommaString(_settingsService.FilteredPriorities);
                sql += $"AND j.JobPriorityTypeId IN ({filtered}) ";
            }

            // Codes 1 to 4 give today, tomorrow, the Sunday-to-Saturday week and the calendar
            // month around now. Any other code leaves from unset, so no date clause is added.
            if (!_settingsService.SelectedStartOn.SameAs("0"))
            {
                DateTime? from = null;
                DateTime? to = null;
                DateTime now = DateTime.Now;
                switch (_settingsService.SelectedStartOn)
                {
                    case "1":
                        from = now;
                        to = from;
                        break;
                    case "2":
                        from = now.AddDays(1);
                        to = from;
                        break;
                    case "3":
                        from = DateHelper.StartOfWeek(now, DayOfWeek.Sunday);
                        to = DateHelper.EndOfWeek(now, DayOfWeek.Saturday);
                        break;
                    case "4":
                        from = new DateTime(now.Year, now.Month, 1);
                        to = new DateTime(now.Year, now.Month, DateTime.DaysInMonth(now.Year, now.Month));
                        break;
                }
                if (from.HasValue)
                {
                    var fromDate = from.Value;
                    // The range runs from local midnight of the first day to 23:59:59 of the last
                    // day. Both bounds are converted to UTC ticks and compared with StartOn as a
                    // tick count. For example, at a local offset of +2 hours the day starts at
                    // 22:00 UTC of the previous day.
                    var fromCheck = new DateTime(fromDate.Year, fromDate.Month, fromDate.Day, 0, 0, 0);
                    var fromStartOn = fromCheck.ToUniversalTime().Ticks;
                    var toDate = to.Value;
                    var toCheck = new DateTime(toDate.Year, toDate.Month, toDate.Day, 23, 59, 59);
                    var toStartOn = toCheck.ToUniversalTime().Ticks;
                    sql = sql + $"AND j.StartOn IS NOT NULL AND j.StartOn >= {fromStartOn} AND j.StartOn <= {toStartOn} ";
                }
            }
            // Category 1 keeps only new jobs, and category 2 keeps only favourites.
            if (!_settingsService.SelectedCategory.SameAs("0"))
            {
                switch (_settingsService.SelectedCategory)
                {
                    case "1":
                        sql = sql + $"AND j.IsNew = true ";
                        break;
                    case "2":
                        sql = sql + $"AND j.IsFavourite = true ";
                        break;
                }
            }
            // With no crew filter set, the list is still limited to all of the user's crews.
            var filteredCrews = _settingsService.FilteredCrews.Count > 0 ? CommaListHelper.ToCommaString(_settingsService.FilteredCrews) : CommaListHelper.ToCommaString(_settingsService.Crews);
            sql += $"AND j.CrewId IN ({filteredCrews}) ";
            if (StringHelper.NotEmpty(_settingsService.SearchText))
            {
                List<string> jobListFieldList = await _staticDataService.GetSearchableJobListFields();
                if (jobListFieldList.Count > 0)
                {
                    // Single quotes are doubled so that the text stays inside the SQL literal; for
                    // example, it's becomes it''s.
                    string searchText = _settingsService.SearchText.Replace("'", "''");
                    string searchableFields = string.Empty;
                    foreach (var field in jobListFieldList)
                    {
                        // Fields whose name contains Id (matched with case) are not searched. Each
                        // remaining field becomes a LIKE test for the text anywhere in the value,
                        // and the tests are joined with OR.
                        if (field.IndexOf("Id", StringComparison.InvariantCulture) < 0)
                        {
                            if (StringHelper.NotEmpty(searchableFields))
                            {
                                searchableFields += " OR ";
                            }
                            searchableFields += $"{field} LIKE '%{searchText}%'";
                        }
                    }
                    sql += $"AND ({searchableFields}) ";
                }
            }
            sql += $"ORDER BY StartOn ";
            return sql;
        }

        /// <summary>
        /// Selects every public, writable instance property of JobMaster except FieldDetails and
        /// AssetDetails, each prefixed with the j alias. So a writable property added to JobMaster
        /// joins the list query at once and must exist as a column. The joined columns that follow
        /// are aliased to the names of JobMasterView properties so that rows map by name.
        /// </summary>
        private string GetJobListFields()
        {
            string retval = string.Empty;
            JobMaster tempJob = new JobMaster();
            var objectType = tempJob.GetType();
            var properties = objectType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (var property in properties)
            {
                if (property.CanWrite
                    && !property.Name.SameAs("FieldDetails")
                    && !property.Name.SameAs("AssetDetails"))
                {
                    if (StringHelper.NotEmpty(retval))
                    {
                        retval += ",";
                    }
                    retval += $"j.{property.Name}";
                }
            }
            retval += ",c.CrewName";
            retval += ",t.Name AS JobTypeName";
            retval += ",t.IconCode AS JobTypeIconCode";
            retval += ",s.Description AS JobStatusDescription";
            retval += ",s.ColorHex AS JobStatusColourHex";
            retval += ",p.PriorityValue AS JobPriorityDescription";
            retval += ",p.ColorHex AS JobPriorityColourHex";
            return retval;
        }

        /// <summary>
        /// Sets the favourite flag of one job by local Id. False means RunSql caught a SQLite
        /// error.
        /// </summary>
        public async Task<bool> UpdateFavourite(int id, bool isFavourite)
        {
            string sql = $"UPDATE JobMaster SET IsFavourite = {isFavourite} WHERE Id = {id}";
            return await RunSql(sql);
        }

        /// <summary>
        /// Only a SQLiteException is caught; it is logged under the RunSql name and turned into
        /// false. Any other exception passes to the caller. args bind to ? placeholders in sql.
        /// </summary>
        private async Task<bool> RunSql(string sql, params object[] args)
        {
            bool retval = true;
            try
            {
                var connection = await _sqliteService.GetDatabaseConnection();
                await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(sql, args));
            }
            catch (SQLite.SQLiteException e)
            {
                _logService.LogException(e, callerMemberName: "RunSql");
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// Adds one history row for a status change and returns the insert helper's result.
        /// </summary>
        public async Task<bool> SaveJobStatusHistory(int jobId, int jobMasterId, int jobStatusTypeId)
        {
            SQLite.SQLiteAsyncConnection connection = await _sqliteService.GetDatabaseConnection();
            var history = new JobStatusHistory(jobId, jobMasterId, jobStatusTypeId);
            return await _sqliteService.InsertRecord(connection, history);
        }

        /// <summary>
        /// Once a job has its server id, this fills it into the job's history rows that were stored
        /// with JobMasterId 0.
        /// </summary>
        public async Task<bool> UpdateJobStatusHistory(int jobId, int jobMasterId)
        {
            string sql = $"UPDATE JobStatusHistory SET JobMasterId = {jobMasterId} WHERE JobId = {jobId} AND JobMasterId = 0";
            return await RunSql(sql);
        }

        /// <summary>
        /// Returns only history rows whose server JobMasterId is known (above 0).
        /// </summary>
        public async Task<List<JobStatusHistory>> GetJobStatusHistories()
        {
            string sql = "SELECT * FROM JobStatusHistory WHERE JobMasterId > 0";
            SQLite.SQLiteAsyncConnection connection = await _sqliteService.GetDatabaseConnection();
            return await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<JobStatusHistory>(sql));
        }

        /// <summary>
        /// Deletes the given history rows by their own Id. The comma list is built here by hand,
        /// and a null list throws.
        /// </summary>
        public async Task<bool> DeleteJobStatusHistories(List<JobStatusHistory> statuses)
        {
            string ids = string.Empty;
            foreach (var item in statuses)
            {
                if (ids.NotEmpty())
                {
                    ids += ",";
                }
                ids += item.Id.ToString();
            }
            string sql = $"DELETE FROM JobStatusHistory WHERE Id IN ({ids})";
            return await RunSql(sql);
        }

        /// <summary>
        /// Only the first crew in the list is used. If several rows share that crew, the loop keeps
        /// the last one. An empty list returns a new, empty view.
        /// </summary>
        public async Task<RouteSummaryView> GetRouteSummary(List<int> crews)
        {
            RouteSummaryView retval = new RouteSummaryView();
            if (crews.Count > 0)
            {
                int crewId = crews[0];
                string sql = $"SELECT * FROM RouteSummary WHERE CrewId={crewId}";
                SQLite.SQLiteAsyncConnection connection = await _sqliteService.GetDatabaseConnection();
                List<RouteSummary> summaries = await _sqliteService.AttemptAndRetry<List<RouteSummary>>(() => connection.QueryAsync<RouteSummary>(sql));
                bool displayDistancesAsImperial = await _staticDataService.GetSystemSettingBool("DisplayDistancesAsImperial");
                foreach (RouteSummary summary in summaries)
                {
                    retval = new RouteSummaryView(summary, displayDistancesAsImperial);
                }
            }
            return retval;
        }

        /// <summary>
        /// Upserts one row per crew, keyed on CrewId, so the latest summary replaces the stored
        /// one. One failed upsert makes the result false, but the rest are still saved. A null
        /// response returns true.
        /// </summary>
        public async Task<bool> SaveRouteSummaries(RoutesResponse response)
        {
            bool retval = true;
            if (response != null)
            {
                var connection = await _sqliteService.GetDatabaseConnection();
                foreach (var view in response.Routes)
                {
                    var record = new RouteSummary(view);
                    var checkSql = $"SELECT Id FROM RouteSummary WHERE CrewId={record.CrewId}";
                    if (!await _sqliteService.UpsertRecord(connection, checkSql, record))
                    {
                        retval = false;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Clears IsNew on the given local Ids. Unlike most methods here, an empty list returns
        /// false.
        /// </summary>
        public async Task<bool> MarkAllRead(List<int> jobIds)
        {
            bool retval = false;
            if (jobIds.Count > 0)
            {
                var idString = CommaListHelper.ToCommaString(jobIds);
                var sql = $"UPDATE JobMaster SET IsNew = 0 WHERE Id IN ({idString})";
                retval = await RunSql(sql);
            }
            return retval;
        }

        /// <summary>
        /// Returns true when any job other than jobId has one of the statuses. LIMIT 1 stops at the
        /// first match. A null or empty status list gives false.
        /// </summary>
        public async Task<bool> GetAreStatusesUsedByAnyJobs(int jobId, List<int> jobStatusTypeIds)
        {
            bool retval = false;
            if (jobStatusTypeIds?.Count > 0)
            {
                var idString = CommaListHelper.ToCommaString(jobStatusTypeIds);
                var connection = await _sqliteService.GetDatabaseConnection();
                var sql = $"SELECT Id FROM JobMaster WHERE Id != {jobId} AND JobStatusTypeId IN ({idString}) LIMIT 1";
                var response = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<int>(sql));
                if (response.Count > 0)
                {
                    retval = true;
                }
            }
            return retval;
        }

        /// <summary>
        /// Looks for one child whose status is outside the list; finding none gives true. So a
        /// parent with no children, or a null or empty status list, also gives true.
        /// </summary>
        public async Task<bool> GetAreStatusesUsedByAllChildJobs(int parentJobMasterId, List<int> jobStatusTypeIds)
        {
            bool retval = true;
            if (jobStatusTypeIds?.Count > 0)
            {
                var idString = CommaListHelper.ToCommaString(jobStatusTypeIds);
                var connection = await _sqliteService.GetDatabaseConnection();
                var sql = $"SELECT Id FROM JobMaster WHERE ParentJobMasterId = {parentJobMasterId} AND JobStatusTypeId NOT IN ({idString}) LIMIT 1";
                var response = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<int>(sql));
                if (response.Count > 0)
                {
                    retval = false;
                }
            }
            return retval;
        }

        /// <summary>
        /// Applies the list filters in memory to one job and returns false at the first filter it
        /// fails. It differs from the SQL in BuildGetJobsSql in several ways. It has no status
        /// test. The job type test has no fallback to the user's readable types. A job without
        /// StartOn passes the date test. Crews are checked only when a crew filter is set. Search
        /// does not skip the fields named with Id.
        /// </summary>
        public async Task<bool> CanShowJob(JobMasterView job)
        {
            if (_settingsService.SelectedCategory.SameAs("1") && !job.IsNew)
            {
                return false;
            }
            if (_settingsService.SelectedCategory.SameAs("2") && !job.IsFavourite)
            {
                return false;
            }
            if (!_settingsService.IsChildJobs && _settingsService.FilteredJobTypes.Count > 0)
            {
                bool check = false;
                foreach (var value in _settingsService.FilteredJobTypes)
                {
                    // Filter values are strings, so each id is turned into a string before it is
                    // compared.
                    if (job.JobTypeId.ToString().SameAs(value))
                    {
                        check = true;
                        break;
                    }
                }
                if (!check)
                {
                    return false;
                }
            }
            // At the top level, any job with a parent above 0 is hidden. At the child level, only
            // children of the current parent are shown.
            if (_settingsService.ParentJobMasterId == 0)
            {
                if (job.ParentJobMasterId.HasValue && job.ParentJobMasterId.Value > 0)
                {
                    return false;
                }
            }
            else
            {
                if (!job.ParentJobMasterId.HasValue || job.ParentJobMasterId.Value != _settingsService.ParentJobMasterId)
                {
                    return false;
                }
            }
            if (_settingsService.FilteredPriorities.Count > 0)
            {
                bool check = false;
                foreach (var value in _settingsService.FilteredPriorities)
                {
                    if (job.JobPriorityTypeId.ToString().SameAs(value))
                    {
                        check = true;
                        break;
                    }
                }
                if (!check)
                {
                    return false;
                }
            }
            if (!_settingsService.SelectedStartOn.SameAs("0"))
            {
                DateTime? from = null;
                DateTime? to = null;
                DateTime now = DateTime.Now;
                switch (_settingsService.SelectedStartOn)
                {
                    case "1":
                        from = now;
                        to = from;
                        break;
                    case "2":
                        from = now.AddDays(1);
                        to = from;
                        break;
                    case "3":
                        from = DateHelper.StartOfWeek(now, DayOfWeek.Sunday);
                        to = DateHelper.EndOfWeek(now, DayOfWeek.Saturday);
                        break;
                    case "4":
                        from = new DateTime(now.Year, now.Month, 1);
                        to = new DateTime(now.Year, now.Month, DateTime.DaysInMonth(now.Year, now.Month));
                        break;
                }
                if (from.HasValue)
                {
                    var fromDate = from.Value;
                    var fromCheck = new DateTime(fromDate.Year, fromDate.Month, fromDate.Day, 0, 0, 0);
                    var fromStartOn = fromCheck.ToUniversalTime().Ticks;
                    var toDate = to.Value;
                    var toCheck = new DateTime(toDate.Year, toDate.Month, toDate.Day, 23, 59, 59);
                    var toStartOn = toCheck.ToUniversalTime().Ticks;
                    if (job.StartOn.HasValue)
                    {
                        // The raw ticks of StartOn are compared with the UTC tick bounds computed
                        // above.
                        var startCheck = job.StartOn.Value.Ticks;
                        if (startCheck < fromStartOn || startCheck > toStartOn)
                        {
                            return false;
                        }
                    }
                }
            }
            if (_settingsService.FilteredCrews.Count > 0)
            {
                bool check = false;
                foreach (var value in _settingsService.FilteredCrews)
                {
                    if (job.CrewId.ToString().SameAs(value))
                    {
                        check = true;
                        break;
                    }
                }
                if (!check)
                {
                    return false;
                }
            }
            if (_settingsService.SearchText.NotEmpty())
            {
                bool searchTextIsValid = false;
                // Search ignores case because both sides are upper-cased. Each field is read from
                // the view by name, and a null value does not match. With no searchable fields
                // configured, the search text filters nothing.
                string upperSearchText = _settingsService.SearchText.ToUpper();
                List<string> jobFields = await _staticDataService.GetSearchableJobListFields();
                if (jobFields.Count > 0)
                {
                    foreach (var field in jobFields)
                    {
                        var value = ReflectionHelperService.GetObjectPropertyAsString(job, field);
                        if (value != null && value.ToUpper().Contains(upperSearchText))
                        {
                            searchTextIsValid = true;
                            break;
                        }
                    }
                    if (!searchTextIsValid)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// For each job, sets the status and the IsDirty flag, then adds a history row only if the
        /// update succeeded. A failed update is skipped silently. The method always returns true.
        /// </summary>
        public async Task<bool> UpdateJobStatus(List<JobIds> jobIds, int jobStatusTypeId)
        {
            if (jobIds != null && jobIds.Count > 0)
            {
                var connection = await _sqliteService.GetDatabaseConnection();
                foreach (var ids in jobIds)
                {
                    var sql = $"UPDATE JobMaster SET JobStatusTypeId={jobStatusTypeId}, IsDirty=1 WHERE Id={ids.JobId}";
                    if (await RunSql(sql))
                    {
                        JobStatusHistory history = new JobStatusHistory(ids.JobId, ids.JobMasterId, jobStatusTypeId);
                        await _sqliteService.InsertRecord(connection, history);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// jobMasterId is bound as a parameter through the ? placeholder. The job is loaded through
        /// GetJobFromQuery, and only its local Id, server id and type are returned, or null when no
        /// row matches.
        /// </summary>
        public async Task<JobEditDetails> GetJobDetails(string jobMasterId)
        {
            var sql = "SELECT * FROM JobMaster WHERE JobMasterId=?";
            JobMasterView result = await GetJobFromQuery(sql, jobMasterId);
            JobEditDetails details = null;
            if (result != null)
            {
                details = new JobEditDetails()
                {
                    JobId = result.Id,
                    JobMasterId = result.JobMasterId,
                    JobTypeId = result.JobTypeId
                };
            }
            return details;
        }

        /// <summary>
        /// Removes the job's status history, then its field and grid binaries, then the job row
        /// itself, with the child tables first. An Id of 0 or below returns true without deleting
        /// anything. An exception part way through is logged and gives false, and the deletes
        /// already run stay done.
        /// </summary>
        public async Task<bool> DeleteJob(int jobId)
        {
            bool retval = true;
            if (jobId > 0)
            {
                try
                {
                    SQLite.SQLiteAsyncConnection connection = await _sqliteService.GetDatabaseConnection();
                    var delete1Sql = $"DELETE FROM JobStatusHistory WHERE JobId = {jobId}";
                    await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(delete1Sql));
                    var delete2Sql = $"DELETE FROM JobFieldBinaryData WHERE JobId = {jobId}";
                    await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(delete2Sql));
                    var delete3Sql = $"DELETE FROM JobGridBinaryData WHERE JobId = {jobId}";
                    await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(delete3Sql));
                    var delete4Sql = $"DELETE FROM JobMaster WHERE Id = {jobId}";
                    await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(delete4Sql));
                }
                catch (Exception e)
                {
                    _logService.LogException(e);
                    retval = false;
                }
            }
            return retval;
        }
    }
}
