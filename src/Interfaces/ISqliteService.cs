/*
 * Declares SQLite helpers over SQLiteAsyncConnection: getting or creating the database, retrying
 * an async action, reading an id from IdResult rows, and inserting, upserting, merging and
 * deleting records. Record methods take the connection from the caller and work on IRecord.
 */
using DalvaNex.Client.Models;
using SQLite;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface ISqliteService
    {
        Task<SQLiteAsyncConnection> GetDatabaseConnection();
        Task<SQLiteAsyncConnection> CreateDatabase();
        /// <summary>
        /// numRetries defaults to 3.
        /// </summary>
        Task<T> AttemptAndRetry<T>(Func<Task<T>> action, int numRetries = 3);
        int ProcessIdResult(List<IdResult> idResults);
        Task<bool> InsertRecord(SQLiteAsyncConnection connection, IRecord record);
        Task<bool> UpsertRecord(SQLiteAsyncConnection connection, string checkSql, IRecord record, object[] parameters = null);
        /// <summary>
        /// Takes view records of any class type plus the database record Type and csvKeys; all
        /// three flags default to false.
        /// </summary>
        Task<bool> MergeRecords<T>(SQLiteAsyncConnection connection,
                                   System.Collections.Generic.IEnumerable<T> viewRecords,
                                   System.Type dbRecordType,
                                   string csvKeys,
                                   bool assumeTableIsEmpty = false,
                                   bool deleteAbsentRecords = false,
                                   bool onlyUpdateClean = false) where T : class;
        /// <summary>
        /// The check-based methods each take checkSql, the record, then optional parameters that
        /// default to null.
        /// </summary>
        Task<bool> InsertRecordIfNoMatch(SQLiteAsyncConnection connection, string checkSql, IRecord record, object[] parameters = null);
        /// <summary>
        /// Returns an int, unlike UpsertRecord, which returns a bool.
        /// </summary>
        Task<int> UpsertRecordGetId(SQLiteAsyncConnection connection, string checkSql, IRecord record, object[] parameters = null);
        bool DeleteLocalDatabases();
        Task<bool> DeleteAllData();
    }
}
