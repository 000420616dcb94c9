/*
 * Provides the app's local SQLite store and the helpers other services use to read and write it.
 * GetDatabaseConnection lazily opens one shared connection to a file in the app data directory and
 * creates the tables on first use; on every call it also checks whether AssetAttributeField needs
 * its extra column. Single-record helpers run a caller-supplied ID query, then insert or update
 * through AttemptAndRetry, which retries only SQLite errors with growing waits. MergeRecords
 * bulk-loads records into a temporary table and reconciles the destination with generated DELETE
 * and INSERT statements inside one transaction. DeleteAllData drops the tables and clears the
 * cached connection so the next request rebuilds them, while DeleteLocalDatabases removes the
 * files themselves; most public operations log exceptions and report failure as false or 0 instead
 * of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using Polly;
using SQLite;
using Xamarin.Essentials;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Newtonsoft.Json;

namespace DalvaNex.Client.Services
{
    public class SqliteService : ISqliteService
    {
        private readonly ILogService _logService;
        /// <summary>
        /// Stays null when the one-argument constructor is used; ApplyDatabaseChanges writes to it
        /// only when it has to add the missing AssetAttributeField column.
        /// </summary>
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Cached for the service's lifetime: null until the first GetDatabaseConnection call, and
        /// set back to null by DeleteAllData so the next call builds the tables again.
        /// </summary>
        private SQLiteAsyncConnection _databaseConnection;

        public SqliteService(ILogService logService)
        {
            _logService = logService;
        }

        public SqliteService(ILogService logService, ISettingsService settingsService)
        {
            _logService = logService;
            _settingsService = settingsService;
        }

        /// <summary>
        /// Returns connection that has been created for CRUD operations.
        /// </summary>
        /// <returns></returns>
        public async Task<SQLiteAsyncConnection> GetDatabaseConnection()
        {
            // Only the first call, or the first one after DeleteAllData, opens the file and
            // creates tables; later calls reuse the cached connection.
            if (_databaseConnection == null)
            {
                _databaseConnection = await CreateDatabase();
            }

            // check to see if the settings are to apply a change in database structure or content
            await ApplyDatabaseChanges();

            return _databaseConnection;
        }

        /// <summary>
        /// Does the action of creating the database, with the relevant tables for data storage.
        /// No error will be thrown and exceptions are logged
        /// </summary>
        /// <returns></returns>
        public async Task<SQLiteAsyncConnection> CreateDatabase()
        {
            // Stays null if OpenConnection throws. If a later table creation fails, the opened
            // connection is still returned, holding only the tables created before the failure,
            // because the catch below logs and does not rethrow.
            SQLiteAsyncConnection connection = null;
            try
            {
                connection = await OpenConnection();

                // Each Wait blocks until that table exists, so tables are created strictly one
                // after another; a failure arrives wrapped in an AggregateException, which the
                // catch below logs.
                connection.CreateTableAsync<JobMaster>().Wait();
                connection.CreateTableAsync<JobFieldBinaryData>().Wait();
                connection.CreateTableAsync<JobGridBinaryData>().Wait();
                connection.CreateTableAsync<JobStatusHistory>().Wait();
                connection.CreateTableAsync<RouteSummary>().Wait();
                connection.CreateTableAsync<JobType>().Wait();
                connection.CreateTableAsync<PageCollection>().Wait();
                connection.CreateTableAsync<VersionNumber>().Wait();
                connection.CreateTableAsync<UserJobTypePermission>().Wait();
                connection.CreateTableAsync<Crew>().Wait();
                connection.CreateTableAsync<Setting>().Wait();

                connection.CreateTableAsync<JobListConfig>().Wait();

                connection.CreateTableAsync<LookupType>().Wait();
                connection.CreateTableAsync<Lookup>().Wait();

                connection.CreateTableAsync<JobStatusType>().Wait();
                connection.CreateTableAsync<JobStatusTypeTree>().Wait();
                connection.CreateTableAsync<JobPriorityType>().Wait();

                connection.CreateTableAsync<TreeNode>().Wait();
                connection.CreateTableAsync<TreeNodeAttribute>().Wait();

                connection.CreateTableAsync<Message>().Wait();
                connection.CreateTableAsync<MessageStatus>().Wait();

                connection.CreateTableAsync<DefectType>().Wait();
                connection.CreateTableAsync<DefectInspectionInfo>().Wait();
                connection.CreateTableAsync<DefectInspectionHistoryMedia>().Wait();

                connection.CreateTableAsync<ConditionInspectionType>().Wait();
                connection.CreateTableAsync<ConditionInspectionFactor>().Wait();

                connection.CreateTableAsync<AssetAttributeField>().Wait();
                connection.CreateTableAsync<AssetAttributeFieldLookupDefault>().Wait();
                connection.CreateTableAsync<AssetExtraField>().Wait();

                connection.CreateTableAsync<ConditionInspectionInfo>().Wait();
                connection.CreateTableAsync<ConditionInspectionHistoryMedia>().Wait();

                connection.CreateTableAsync<AssetAttributeData>().Wait();
                connection.CreateTableAsync<AssetExtraFieldData>().Wait();

                connection.CreateTableAsync<AssetClassPermission>().Wait();
                connection.CreateTableAsync<ContractTypePermission>().Wait();
                connection.CreateTableAsync<ServiceTypePermission>().Wait();

                connection.CreateTableAsync<AssetClassGroupReference>().Wait();
                connection.CreateTableAsync<AssetClassComponent>().Wait();
                connection.CreateTableAsync<AssetClassUtilityPointDepth>().Wait();
                connection.CreateTableAsync<ContractActivityItem>().Wait();

                connection.CreateTableAsync<InspectionNoDefectInfo>().Wait();

                connection.CreateTableAsync<MapStyle>().Wait();
                connection.CreateTableAsync<MapStyleAssetClass>().Wait();
                connection.CreateTableAsync<MapStyleStaticRule>().Wait();

                connection.CreateTableAsync<PrisaRaSetting>().Wait();
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }

            return connection;
        }

        private async Task<SQLiteAsyncConnection> OpenConnection()
        {
            // DeleteLocalDatabases finds this file through its *.sq3* pattern, so the extension
            // here and that pattern must stay in step.
            String dbPath = Path.Combine(FileSystem.AppDataDirectory, "unity.sq3");
            // Create makes the file when it is absent, and SharedCache lets connections in this
            // process share one page cache.
            const SQLiteOpenFlags flags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache;
            // The third argument makes sqlite-net store DateTime values as ticks.
            SQLiteAsyncConnection connection = new SQLiteAsyncConnection(dbPath, flags, true);
            // Write-ahead logging lets reads proceed while a write is in progress and keeps extra
            // files beside the database.
            await connection.EnableWriteAheadLoggingAsync().ConfigureAwait(false);
            return connection;
        }


        private async Task ApplyDatabaseChanges()
        {
            var sqlForTableColumnList = "SELECT name FROM pragma_table_info('AssetAttributeField')";
            var assetAttributeFieldColumnList = await _databaseConnection.QueryScalarsAsync<string>(sqlForTableColumnList);

            if (assetAttributeFieldColumnList.Count == 0)
            {
                // Not caught here, so it surfaces from GetDatabaseConnection; it is reached, for
                // example, when CreateDatabase stopped before creating AssetAttributeField.
                throw new Exception("Table AssetAttributeField does not exist and cannot be checked for modifications");
            }

            if (assetAttributeFieldColumnList.Count > 0)
            {
                var hasColumn = assetAttributeFieldColumnList.Contains("AdditionalProcessing");

                if (!hasColumn)
                {
                    // SQLite adds the column with NULL in every existing row.
                    var sqlForAlterTable = "ALTER TABLE AssetAttributeField ADD AdditionalProcessing VARCHAR;";

                    await _databaseConnection.ExecuteAsync(sqlForAlterTable);

                    // force a download of new data as the AdditionalProcessing column was added.
                    _settingsService.PrisaRaStaticDataVersionNumber = 0;
                }
            }
        }

        /// <summary>
        /// Polly calls the action again on each retry, so the caller must pass a factory that
        /// starts a new operation, not an already running task. Only SQLiteException is retried;
        /// any other exception, or the last SQLiteException once retries run out, reaches the
        /// caller. With numRetries 3 the action runs at most 4 times with 14 seconds of waiting in
        /// all; numRetries 0 means a single attempt.
        /// </summary>
        public Task<T> AttemptAndRetry<T>(Func<Task<T>> action, int numRetries = 3)
        {
            // Retry just 3 times, but double the wait time each attempt 2, 4, 8...
            TimeSpan PollyRetryAttempt(int attemptNumber) => TimeSpan.FromSeconds(Math.Pow(2, attemptNumber));

            var policy = Policy.Handle<SQLiteException>()
                .WaitAndRetryAsync(numRetries, PollyRetryAttempt);

            return policy.ExecuteAsync(action);
        }

        /// <summary>
        /// Turns the rows of an ID query into one ID: 0 for a null or empty list, otherwise the
        /// first row's Id, so rows with Ids 7 and 9 yield 7 and later rows are ignored. Callers
        /// treat 0 as no match.
        /// </summary>
        public int ProcessIdResult(List<IdResult> idResults)
        {
            var retval = 0;
            if (idResults?.Count > 0)
            {
                retval = idResults[0].Id;
            }

            return retval;
        }

        /// <summary>
        /// Executes an SQL query that returns an ID.  If the ID does not exist, a new record is inserted via AutoIncrement.  
        /// If the ID exists, an update is applied to said ID.  
        /// The result can be retrieved from the original record.Id.  
        /// </summary>
        /// <param name="connection">SQLiteAsync Connection</param>
        /// <param name="checkSql">Should be in the form of a query to select the ID column from a table. SELECT {{IDColumn}} FROM {{table}} WHERE {{condition}}</param>
        /// <param name="record"></param>
        /// <param name="parameters"></param>
        /// <returns>Indicates success or failure</returns>
        public async Task<bool> UpsertRecord(SQLiteAsyncConnection connection, String checkSql, IRecord record, object[] parameters = null)
        {
            var retval = true;

            try
            {
                // Any id above 0 counts as an existing row; 0 and negative values both lead to an
                // insert.
                int id = await GetIdForRecord(connection, checkSql, parameters);

                if (id > 0)
                {
                    // Record already exists; update...
                    record.Id = id;

                    // The record's Id was overwritten with the found id just before, so the update
                    // is keyed on the row the check query found rather than whatever Id the caller
                    // had set.
                    int recordsUpdated = await AttemptAndRetry(() => connection.UpdateAsync(record));

                    // Exactly one changed row is expected; any other count is logged and reported
                    // as false without throwing.
                    if (recordsUpdated != 1)
                    {
                        var recordType = record.GetType().Name;
                        _logService.LogError("{0} records were updated for id {1} of type {2}; should have been 1", recordsUpdated, id, recordType);
                        retval = false;
                    }
                }
                else
                {
                    // Record does not exist; insert...
                    int recordsInserted = await AttemptAndRetry(() => connection.InsertAsync(record));

                    if (recordsInserted != 1)
                    {
                        var recordType = record.GetType().Name;
                        _logService.LogError("{0} records of type {1} were inserted; should have been 1", recordsInserted, recordType);
                        retval = false;
                    }
                }
            }
            catch (Exception e)
            {
                // Covers exceptions from the check query or the write, including a SQLiteException
                // that outlasted its retries.
                _logService.LogException(e);
                retval = false;
            }

            return retval;
        }

        /// <summary>
        /// Builds an UPDATE ... FROM statement that copies every non-key column from the temporary
        /// table S into the destination rows T that match on all key columns. For example nonkeys
        /// [Name, Code], keys [A, B] and onlyUpdateClean true give: UPDATE Db AS T SET Name =
        /// S.Name, Code = S.Code FROM Tmp S WHERE T.IsDirty = 0 AND S.A = T.A AND S.B = T.B ;. Both
        /// lists need at least one entry for the SET and WHERE clauses to be complete.
        /// </summary>
        private string GenerateMergeUpdateQuery(Type tempRecordType, Type dbRecordType, List<string> nonkeys, List<string> keys, bool onlyUpdateClean)
        {
            string tempRecordTypeName = tempRecordType.Name;
            string dbRecordTypeName = dbRecordType.Name;

            StringWriter sql = new StringWriter();
            sql.WriteLine("UPDATE " + dbRecordTypeName + " AS T SET ");
            for (int i = 0; i < nonkeys.Count; ++i)
            {

                string nonkey = nonkeys[i];                
                sql.WriteLine(nonkey + " = S." + nonkey + (i < nonkeys.Count - 1 ? ", " : " "));

            }
            sql.WriteLine("FROM " + tempRecordTypeName + " S ");
            sql.WriteLine("WHERE ");
            if(onlyUpdateClean)
            {
                // The trailing AND joins this filter to the key conditions written next, so
                // destination rows with IsDirty other than 0 are left untouched.
                sql.WriteLine("T.IsDirty = 0 AND ");
            }
            for (int i = 0; i < keys.Count; ++i)
            {

                string key = keys[i];
                sql.WriteLine("S." + key + " = T." + key + (i < keys.Count - 1 ? " AND " : " "));

            }
            sql.Write(";");
            return sql.ToString();

        }

        /// <summary>
        /// Builds a DELETE of the destination rows whose key columns all equal those of some row in
        /// the temporary table, i.e. the rows about to be replaced by their source versions.
        /// Columns carry full table names because the subquery joins the two tables without
        /// aliases.
        /// </summary>
        private string GenerateDeleteItemsBeingReplacedQuery(Type tempRecordType, Type dbRecordType, List<string> nonkeys, List<string> keys, bool onlyUpdateClean)
        {            
            string tempRecordTypeName = tempRecordType.Name;
            string dbRecordTypeName = dbRecordType.Name;

            StringWriter sql = new StringWriter();
            sql.WriteLine("DELETE FROM " + dbRecordTypeName);            
            sql.WriteLine("WHERE Id IN (");
            sql.WriteLine("SELECT " + dbRecordTypeName + ".Id");
            sql.WriteLine("FROM " + dbRecordTypeName + " JOIN " + tempRecordTypeName + " ON ");           
            for (int i = 0; i < keys.Count; ++i)
            {

                string key = keys[i];
                sql.WriteLine(tempRecordTypeName + "." + key + " = " + dbRecordTypeName + "." + key + (i < keys.Count - 1 ? " AND " : " "));

            }
            sql.WriteLine(")");
            if (onlyUpdateClean)
            {                
                // Written after the closing parenthesis, this condition filters the outer DELETE:
                // with onlyUpdateClean a destination row whose IsDirty is not 0 survives even when
                // its keys match, and the insert that follows then finds it by key and does not
                // add the source copy, so local edits win.
                sql.WriteLine("AND " + dbRecordTypeName + ".IsDirty = 0");
            }
            return sql.ToString();

        }       

        /// <summary>
        /// Builds an INSERT ... SELECT of the listed columns from temporary rows whose keys have no
        /// match in the destination: the LEFT OUTER JOIN leaves T's columns NULL for unmatched
        /// rows, and WHERE T.Id IS NULL keeps only those, which is why MergeRecords requires an Id
        /// column. With temp keys 1 and 2 and a destination holding only key 1, only key 2 is
        /// inserted. A source row with a NULL key never matches, so it is always inserted.
        /// </summary>
        private string GenerateMergeInsertQuery(Type tempRecordType, Type dbRecordType, List<string> columns, List<string> keys)
        {
            string tempRecordTypeName = tempRecordType.Name;
            string dbRecordTypeName = dbRecordType.Name;

            StringWriter sql = new StringWriter();
            sql.WriteLine("INSERT INTO " + dbRecordTypeName + " (");

            for (int i = 0; i < columns.Count; ++i)
            {

                string column = columns[i];
                sql.WriteLine(column + (i < columns.Count - 1 ? ", " : " "));

            }

            sql.WriteLine(")");
            sql.WriteLine("SELECT");

            for (int i = 0; i < columns.Count; ++i)
            {

                string column = columns[i];
                sql.WriteLine("S." + column + (i < columns.Count - 1 ? ", " : " "));

            }

            sql.WriteLine("FROM " + tempRecordTypeName + " S LEFT OUTER JOIN " + dbRecordTypeName + " T ON ");

            for (int i = 0; i < keys.Count; ++i)
            {

                string key = keys[i];
                sql.WriteLine("S." + key + " = T." + key + (i < keys.Count - 1 ? " AND " : " "));

            }
            sql.WriteLine("WHERE T.Id IS NULL;");
            return sql.ToString();

        }

        /// <summary>
        /// Builds a DELETE of destination rows with no key match in the temporary table: the LEFT
        /// OUTER JOIN pairs each destination row with matching source rows, and rows whose S keys
        /// are all NULL had no partner. With destination keys 1, 2, 3 and source keys 2, 3, only
        /// key 1 is removed; if the temporary table is empty, every destination row is removed.
        /// </summary>
        private string GenerateMergeDeleteQuery(Type tempRecordType, Type dbRecordType, List<string> keys)
        {

            string tempRecordTypeName = tempRecordType.Name;
            string dbRecordTypeName = dbRecordType.Name;

            StringWriter sql = new StringWriter();
            sql.WriteLine("DELETE FROM " + dbRecordTypeName + " ");
            sql.WriteLine("WHERE Id IN (");
            sql.WriteLine("   SELECT T.Id ");
            sql.WriteLine("   FROM " + dbRecordTypeName + " T LEFT OUTER JOIN " + tempRecordTypeName + " S ON ");

            for (int i = 0; i < keys.Count; ++i)
            {

                string key = keys[i];
                sql.WriteLine("   S." + key + " = T." + key + (i < keys.Count - 1 ? " AND " : " "));

            }

            sql.WriteLine("   WHERE ");

            for (int i = 0; i < keys.Count; ++i)
            {

                string key = keys[i];
                sql.WriteLine("   S." + key + " IS NULL" + (i < keys.Count - 1 ? " AND " : " "));

            }

            sql.Write(");");
            return sql.ToString();

        }

        /// <summary>
        /// Reconciles the destination table with viewRecords by key and returns true on success;
        /// any failure, including the checks below, is logged and yields false. T's name must
        /// differ from the destination's, T must not implement IRecord, and its columns must all
        /// exist in the destination. csvKeys names the matching columns. deleteAbsentRecords also
        /// removes destination rows whose keys are missing from viewRecords, and onlyUpdateClean
        /// keeps rows with IsDirty not 0 from being replaced.
        /// </summary>
        public async Task<bool> MergeRecords<T>(SQLiteAsyncConnection connection, IEnumerable<T> viewRecords, Type dbRecordType, string csvKeys, bool assumeTableIsEmpty = false, bool deleteAbsentRecords = false, bool onlyUpdateClean = false) where T : class
        {           
            try
            {
                // If assumeTableIsEmpty is true, bypass the whole temp table stuff, create instances of dbRecordType and just insert them.
                // Otherwise use the algorithm at https://stackoverflow.com/questions/2334712/how-do-i-update-from-a-select-in-sql-server
                if (assumeTableIsEmpty)
                {
                    // This path skips every check and all key matching: each view record is passed
                    // to a dbRecordType constructor that accepts it, and the results are inserted
                    // in one transaction. Existing rows are neither looked at nor replaced, and a
                    // missing constructor throws into the catch below.
                    IEnumerable<object> dbRecords = viewRecords.ToList().Select(viewRecord => Activator.CreateInstance(dbRecordType, viewRecord));
                    await connection.InsertAllAsync(dbRecords, true);
                    return true;
                }

                Type tempRecordType = typeof(T);
                string tempRecordTypeName = tempRecordType.Name;
                string dbRecordTypeName = dbRecordType.Name;

                // Keys are split on commas only, so "Code,Area" gives [Code, Area] while any space
                // stays part of a name; null or empty csvKeys gives no keys and is rejected below.
                List<string> keys = !string.IsNullOrEmpty(csvKeys) ? csvKeys.Split(new char[] { ',' }).ToList() : new List<string>();
                List<string> sourceColumns = ReflectionHelperService.GetColumnNames(tempRecordType);
                List<string> destinationColumns = ReflectionHelperService.GetColumnNames(dbRecordType);
                // Every source column that is not a key is a value column; if all source columns
                // are keys this list is empty and the replacing delete below is skipped.
                List<string> nonkeys = sourceColumns.Except(keys).ToList();

                // The temporary table takes T's name and sqlite-net inserts T objects into the
                // table of that name, so T must not collide with the destination or be a type
                // already mapped as a record.
                if (tempRecordTypeName.Equals(dbRecordTypeName) || tempRecordType.GetInterface("IRecord") != null)
                {
                    throw new Exception("Cannot create temporary table for type " + tempRecordTypeName + " as the type is already bound to a table.");
                }

                if (!destinationColumns.Contains("Id"))
                {
                    throw new Exception("Destination table " + dbRecordTypeName + " does not contain an \"Id\" column, therefore cannot be merged using this function.");
                }

                if (keys.Count == 0)
                {
                    throw new Exception("No keys were specified for merge on table " + dbRecordTypeName + ".");
                }

                if (sourceColumns.Count == 0)
                {
                    throw new Exception("Type " + tempRecordTypeName + " does not have any properties and therefore cannot be bound to a table.");
                }

                // For example source columns [Id, Code, Name] against destination [Id, Code]
                // intersect to 2 of 3, so the merge is refused.
                if (sourceColumns.Intersect(destinationColumns).Count() != sourceColumns.Count)
                {
                    throw new Exception("Not all columns in source type " + tempRecordTypeName + " are present in destination type " + dbRecordTypeName + " therefore table mapping is unsupported");
                }

                // Every statement inside runs on one synchronous connection in a single
                // transaction; if any of them throws, the transaction is rolled back and the
                // exception reaches the catch below, leaving the destination as it was.
                await connection.RunInTransactionAsync((SQLiteConnection trans) =>
                {                    

                    // Clears any same-named table left on this connection so the CREATE that
                    // follows cannot fail on it.
                    trans.Execute("DROP TABLE IF EXISTS " + tempRecordTypeName + ";");
                    // LIMIT 0 copies the destination's column names without rows, so every
                    // destination column exists in the temporary table and those T lacks stay NULL
                    // there.
                    trans.Execute("CREATE TEMPORARY TABLE " + tempRecordTypeName + " AS SELECT * FROM " + dbRecordTypeName + " LIMIT 0;");                    

                    // sqlite-net maps T to the table named after it, which here is the temporary
                    // table just created.
                    trans.InsertAll(viewRecords, true);

                    // With no view records nothing can be replaced or inserted, so only the
                    // optional absent-record delete can still change the destination.
                    if (viewRecords.Count() > 0 && nonkeys.Count > 0)
                    {
                        // Delete the DB records that are being replaced; the insert below puts the source versions in.
                        // Rationale; SQLite wasn't performing the keyed update properly and breaking the structure of some entities.								
                        var deleteQuery = GenerateDeleteItemsBeingReplacedQuery(tempRecordType, dbRecordType, nonkeys, keys, onlyUpdateClean);
                        // Running this delete before the insert is what makes it a replace: the
                        // removed rows no longer match by key, so the insert below adds them back
                        // from the source.
                        trans.Execute(deleteQuery);
                    }

                    if (viewRecords.Count() > 0)
                    {
                        // Insert records which exist in the source but not the destination                    
                        var insertQuery = GenerateMergeInsertQuery(tempRecordType, dbRecordType, sourceColumns, keys);
                        // Only T's columns are listed, so destination columns that T lacks get
                        // their column defaults in the inserted rows.
                        trans.Execute(insertQuery);
                    }

                    // If the flag is true, delete all existing DB records not in the view list.
                    if (deleteAbsentRecords)
                    {
                        // Runs after the insert, so it compares against the full source set; with
                        // deleteAbsentRecords set and no view records the temporary table is empty
                        // and every destination row is deleted.
                        var deleteQuery = GenerateMergeDeleteQuery(tempRecordType, dbRecordType, keys);
                        trans.Execute(deleteQuery);
                    }
                    
                    // Dropped inside the transaction, so the next merge of the same type on this
                    // connection starts without it.
                    trans.Execute("DROP TABLE " + tempRecordTypeName + ";");
                });

                return true;
            }
            catch (Exception e)
            {
                _logService.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Inserts a record if the applied SQL isn't found.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="checkSql"></param>
        /// <param name="record"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public async Task<bool> InsertRecordIfNoMatch(SQLiteAsyncConnection connection, String checkSql, IRecord record, object[] parameters = null)
        {
            var retval = true;

            try
            {
                int id = await GetIdForRecord(connection, checkSql, parameters);

                // Only an id of exactly 0 triggers the insert; a match, or a negative id from the
                // query, leaves the table unchanged and still returns true.
                if (id == 0)
                {
                    // Record does not exist; insert...
                    int recordsInserted = await AttemptAndRetry<int>(() => connection.InsertAsync(record));

                    if (recordsInserted != 1)
                    {
                        var recordType = record.GetType().Name;
                        _logService.LogError("{0} records of type {1} were inserted; should have been 1", recordsInserted, recordType);
                        retval = false;
                    }
                }
            }
            catch (Exception e)
            {
                _logService.LogException(e);
                retval = false;
            }

            return retval;
        }

        /// <summary>
        /// Runs the caller's check query with retries and reduces its rows to one id through
        /// ProcessIdResult, so the query's first row must carry the Id that IdResult reads. Null
        /// parameters run the query without arguments.
        /// </summary>
        private async Task<int> GetIdForRecord(SQLiteAsyncConnection connection, String checkSql, object[] parameters)
        {
            List<IdResult> rows = await AttemptAndRetry<List<IdResult>>(() => (parameters == null) ? connection.QueryAsync<IdResult>(checkSql) : connection.QueryAsync<IdResult>(checkSql, parameters));
            var id = ProcessIdResult(rows);

            return id;
        }

        /// <summary>
        /// Inserts a record as a single action.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="record"></param>
        /// <returns></returns>
        public async Task<bool> InsertRecord(SQLiteAsyncConnection connection, IRecord record)
        {
            var retval = true;

            try
            {
                int recordsChanged = await AttemptAndRetry<int>(() => connection.InsertAsync(record));

                // A count other than 1 returns false without a log entry; only exceptions are
                // logged here.
                if (recordsChanged != 1)
                {
                    retval = false;
                }
            }
            catch (Exception e)
            {
                _logService.LogException(e);
                retval = false;
            }

            return retval;
        }

        /// <summary>
        /// Executes an SQL query that returns an ID.  If the ID does not exist, a new record is inserted via AutoIncrement.  
        /// If the ID exists, an update is applied to said ID.  
        /// The result can be retrieved from the record.Id prior to this function that was passed in.  It will also be retuned here if successful.
        /// </summary>
        /// <param name="connection">SQLiteAsync Connection</param>
        /// <param name="checkSql">Should be in the form of a query to select the ID column from a table. SELECT {{IDColumn}} FROM {{table}} WHERE {{condition}}</param>
        /// <param name="record"></param>
        /// <param name="parameters"></param>
        /// <returns>The Id of the record created or updated</returns>
        public async Task<int> UpsertRecordGetId(SQLiteAsyncConnection connection, String checkSql, IRecord record, object[] parameters = null)
        {
            var id = 0; 

            try
            {
                // Unlike UpsertRecord, the row counts of the update and insert that follow are not
                // checked.
                id = await GetIdForRecord(connection, checkSql, parameters);
                
                if (id > 0)
                {
                    // Record already exists; update...
                    record.Id = id;

                    await AttemptAndRetry<int>(() => connection.UpdateAsync(record));
                }
                else
                {
                    // Record does not exist; insert...
                    await AttemptAndRetry<int>(() => connection.InsertAsync(record));
                    // Read back from the record after the insert, which sqlite-net fills in for an
                    // auto-increment primary key.
                    id = record.Id;
                }
                
            }
            catch (Exception e)
            {
                _logService.LogException(e);
                // 0 is the failure value even if record.Id had already been set above.
                id = 0;
            }

            return id;
        }

        /// <summary>
        /// Removes DB databases from the application data directory.
        /// </summary>
        /// <returns></returns>
        public bool DeleteLocalDatabases()
        {
            var retval = true;

            try
            {
                // The store opened by OpenConnection (unity.sq3) is removed with its write-ahead
                // log files.
                string[] files = Directory.GetFiles(Path.Combine(FileSystem.AppDataDirectory), "*.sq3*");
                // Stops at the first file that cannot be deleted; the files after it stay and
                // false is returned.
                foreach (string i in files)
                {
                    File.Delete(i);
                }
            }
            catch (Exception e)
            {
                _logService.LogException(e);
                retval = false;
            }

            return retval;
        }

        public async Task<bool> DeleteAllData()
        {
            var retval = true;
            try
            {
                // Fetching the connection this way creates the tables first if none is cached and
                // runs the AssetAttributeField check, so an exception there ends the method with
                // false before any table is dropped.
                SQLiteAsyncConnection connection = await GetDatabaseConnection();

                // Each Wait blocks until that table is dropped; if one drop fails, the tables
                // after it remain and the cached connection is kept.
                connection.DropTableAsync<JobMaster>().Wait();
                connection.DropTableAsync<JobFieldBinaryData>().Wait();
                connection.DropTableAsync<JobGridBinaryData>().Wait();
                connection.DropTableAsync<JobStatusHistory>().Wait();
                connection.DropTableAsync<RouteSummary>().Wait();
                connection.DropTableAsync<JobType>().Wait();
                connection.DropTableAsync<PageCollection>().Wait();
                connection.DropTableAsync<VersionNumber>().Wait();
                connection.DropTableAsync<UserJobTypePermission>().Wait();
                connection.DropTableAsync<Crew>().Wait();
                connection.DropTableAsync<Setting>().Wait();

                connection.DropTableAsync<JobListConfig>().Wait();

                connection.DropTableAsync<Lookup>().Wait();
                connection.DropTableAsync<LookupType>().Wait();

                connection.DropTableAsync<JobStatusType>().Wait();
                connection.DropTableAsync<JobStatusTypeTree>().Wait();
                connection.DropTableAsync<JobPriorityType>().Wait();

                connection.DropTableAsync<TreeNode>().Wait();
                connection.DropTableAsync<TreeNodeAttribute>().Wait();

                connection.DropTableAsync<Message>().Wait();
                connection.DropTableAsync<MessageStatus>().Wait();

                connection.DropTableAsync<DefectType>().Wait();
                connection.DropTableAsync<DefectInspectionInfo>().Wait();
                connection.DropTableAsync<DefectInspectionHistoryMedia>().Wait();

                connection.DropTableAsync<ConditionInspectionType>().Wait();
                connection.DropTableAsync<ConditionInspectionFactor>().Wait();

                connection.DropTableAsync<ConditionInspectionInfo>().Wait();
                connection.DropTableAsync<ConditionInspectionHistoryMedia>().Wait();

                connection.DropTableAsync<AssetAttributeField>().Wait();
                connection.DropTableAsync<AssetAttributeFieldLookupDefault>().Wait();
                connection.DropTableAsync<AssetExtraField>().Wait();

                connection.DropTableAsync<AssetAttributeData>().Wait();
                connection.DropTableAsync<AssetExtraFieldData>().Wait();

                connection.DropTableAsync<AssetClassPermission>().Wait();
                connection.DropTableAsync<ContractTypePermission>().Wait();
                connection.DropTableAsync<ServiceTypePermission>().Wait();

                connection.DropTableAsync<AssetClassGroupReference>().Wait();
                connection.DropTableAsync<AssetClassComponent>().Wait();
                connection.DropTableAsync<AssetClassUtilityPointDepth>().Wait();
                connection.DropTableAsync<ContractActivityItem>().Wait();

                connection.DropTableAsync<InspectionNoDefectInfo>().Wait();

                connection.DropTableAsync<MapStyle>().Wait();
                connection.DropTableAsync<MapStyleAssetClass>().Wait();
                connection.DropTableAsync<MapStyleStaticRule>().Wait();

                connection.DropTableAsync<PrisaRaSetting>().Wait();

                // Clearing the cache makes the next GetDatabaseConnection open a new connection
                // and run CreateDatabase, which recreates the tables empty.
                _databaseConnection = null;
            }
            catch (Exception e)
            {
                _logService.LogException(e);
                
                retval = false;
            }

            return retval;
        }

    }
}
