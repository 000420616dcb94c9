/*
 * Stores and queries messages and their receipt statuses in the local SQLite database. Reads fetch
 * rows through ISqliteService.AttemptAndRetry with a count of 3 and wrap them in view models,
 * keeping only messages that share at least one crew id with the caller's list. Writes either
 * upsert a model found by a lookup query or run a raw statement through RunSql, which reports
 * SQLite failures as false instead of throwing. MessageSyncService drives the status methods in
 * order: delete confirmed, read pending, update.
 */
namespace DalvaNex.Client.Services
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using DalvaNex.Client.Enums;
    using DalvaNex.Client.Interfaces;
    using DalvaNex.Client.Models;
    using SQLite;

    public class MessageDataService : IMessageDataService
    {
        #region Private Fields

        private readonly ILogService _logService;
        private readonly ISqliteService _sqliteService;
        #endregion

        #region Constructors

        public MessageDataService(ILogService logService, ISqliteService sqliteService)
        {
            _logService = logService;
            _sqliteService = sqliteService;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Only SQLiteException is caught and logged; any other exception propagates. The
        /// affected-row count is ignored, so a statement touching no rows still returns true.
        /// </summary>
        private async Task<bool> RunSql(string sql, params object[] args)
        {
            bool retval = true;
            try
            {
                var connection = await _sqliteService.GetDatabaseConnection();
                var result = await _sqliteService.AttemptAndRetry(() => connection.ExecuteAsync(sql, args), 3);
            }
            catch (SQLiteException sqlEx)
            {
                _logService.LogException(sqlEx);
                retval = false;
            }

            return retval;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// An empty or null filter returns all messages; otherwise the filter becomes one pattern
        /// bound to three placeholders, so "pump" matches any Title, MessageBody or Url containing
        /// "pump". Results are newest first by CreatedTime.
        /// </summary>
        public async Task<List<MessageView>> GetMessages(List<int> crews, string filter)
        {
            var messages = new List<MessageView>();

            var connection = await _sqliteService.GetDatabaseConnection();
            string sql = "SELECT * FROM Message";
            object[] args = new object[0];
            if (!string.IsNullOrEmpty(filter))
            {
                sql += " WHERE Title LIKE ? OR MessageBody LIKE ? OR Url LIKE ?";
                string pattern = $"%{filter}%";
                args = new object[] { pattern, pattern, pattern };
            }
            sql += " ORDER BY CreatedTime DESC";

            var results = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<Message>(sql, args), 3);
            foreach (var result in results)
            {
                var message = new MessageView(result);
                // A message is kept once as soon as any of its crew ids is in crews; the break
                // prevents adding it again for a second matching crew.
                foreach (var crewId in message.CrewIds)
                {
                    if (crews.Contains(crewId))
                    {
                        messages.Add(message);
                        break;
                    }
                }
            }

            return messages;
        }

        /// <summary>
        /// Counts rows whose MessageStatusId is 1, keeping only messages with at least one crew in
        /// crews, each counted at most once.
        /// </summary>
        public async Task<int> CountUnreadMessages(List<int> crews)
        {
            int count = 0;
            var connection = await _sqliteService.GetDatabaseConnection();
            string sql = "SELECT * FROM Message WHERE MessageStatusId = 1";

            var results = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<Message>(sql), 3);
            foreach (var result in results)
            {
                var message = new MessageView(result);
                foreach (var crewId in message.CrewIds)
                {
                    if (crews.Contains(crewId))
                    {
                        count++;
                        break;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Each message is upserted using a lookup keyed on MessageId, so a message received again
        /// replaces its earlier row. A failed upsert marks the result false but the remaining
        /// messages are still saved; a null response returns true with nothing written.
        /// </summary>
        public async Task<bool> SaveMessages(MessagesResponse response)
        {
            bool retval = true;
            if (response != null)
            {
                var connection = await _sqliteService.GetDatabaseConnection();
                foreach (var messageView in response.Messages)
                {
                    var message = new Message(messageView);

                    string query = $"SELECT Id FROM Message WHERE MessageId = {message.MessageId}";
                    if (!await _sqliteService.UpsertRecord(connection, query, message))
                    {
                        retval = false;
                    }
                }
            }

            return retval;
        }

        public async Task<bool> ClearAllMessages()
        {
            string sql = "DELETE FROM Message";
            return await RunSql(sql);
        }


        public async Task<bool> MarkMessageAsRead(int messageId)
        {
            int statusRead = (int)MessageStatusType.Read;
            string sql = $"UPDATE Message SET MessageStatusId = {statusRead} WHERE MessageId = {messageId}";
            return await RunSql(sql);
        }

        public async Task<bool> DeleteMessage(int messageId)
        {
            string sql = $"DELETE FROM Message WHERE MessageId = {messageId}";
            return await RunSql(sql);
        }

        /// <summary>
        /// The lookup is keyed on both MessageId and StatusId, so each message holds at most one
        /// row per status type, and saving the same pair again updates that row.
        /// </summary>
        public async Task<bool> UpdateMessageStatus(MessageStatusView view)
        {
            bool retval = true;
            if (view != null)
            {

                var connection = await _sqliteService.GetDatabaseConnection();

                var status = new MessageStatus(view);

                string query = $"SELECT Id FROM MessageStatus WHERE MessageId = {status.MessageId} AND StatusId = {(int)status.StatusId}";
                if (!await _sqliteService.UpsertRecord(connection, query, status))
                {
                    retval = false;
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns statuses still waiting for server confirmation, oldest first by Time.
        /// </summary>
        public async Task<List<MessageStatusView>> GetPendingMessageStatuses()
        {
            var statuses = new List<MessageStatusView>();
            var connection = await _sqliteService.GetDatabaseConnection();
            string sql = "SELECT * FROM MessageStatus WHERE IsPending = 1 ORDER BY Time";

            var results = await _sqliteService.AttemptAndRetry(() => connection.QueryAsync<MessageStatus>(sql), 3);
            foreach (var result in results)
            {
                var status = new MessageStatusView(result);
                statuses.Add(status);
            }

            return statuses;
        }

        public async Task<bool> DeleteConfirmedMessageStatuses()
        {
            string sql = $"DELETE FROM MessageStatus WHERE IsPending = 0";
            return await RunSql(sql);

        }
        #endregion
    }
}
