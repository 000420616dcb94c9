/*
 * Synchronizes messages with the server in two passes. First it uploads locally pending receipt
 * statuses and clears the confirmed ones; then it downloads messages newer than the last sync
 * time, stores them, records a pending Received status for each, raises alerts for urgent unread
 * ones and advances the stored sync time. SyncMessages runs both passes while App.IsMessageSyncing
 * is set.
 */
namespace DalvaNex.Client.Services
{
    using System;
    using System.Threading.Tasks;
    using DalvaNex.Client.Enums;
    using DalvaNex.Client.Interfaces;
    using DalvaNex.Client.Models;

    public class MessageSyncService : IMessageSyncService
    {
        #region Private Fields

        private readonly IAlertService _alertService;
        private readonly ISettingsService _settingsService;
        private readonly IApiClientService _apiClientService;
        private readonly IMessageDataService _messageDataService;

        #endregion

        #region Constructors

        public MessageSyncService(IAlertService alertService,
                                 ISettingsService settingsService,
                                 IApiClientService apiClientService,
                                 IMessageDataService messageDataService)
        {
            _alertService = alertService;
            _settingsService = settingsService;
            _apiClientService = apiClientService;
            _messageDataService = messageDataService;
        }

        #endregion

        #region Private Methods

        private async Task ProcessMessageStatuses()
        {
            // cleanup local confirmed statuses
            await _messageDataService.DeleteConfirmedMessageStatuses();

            // get message statuses that have not been confirmed by the server
            var messageStatuses = await _messageDataService.GetPendingMessageStatuses();
            if (messageStatuses.Count > 0)
            {
                foreach (var status in messageStatuses)
                {
                    // The flag is changed only on this in-memory copy; it reaches the database
                    // only when the receipt post succeeds, so failed posts stay pending and are
                    // retried on the next sync.
                    status.IsPending = false;
                    // push message status to api
                    if (await _apiClientService.PostMessageReceipt(status.MessageId, (int)status.StatusId))
                    {
                        // update confirmation flags
                        await _messageDataService.UpdateMessageStatus(status);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when messages arrived and every save and status update succeeded. A
        /// null response leaves the sync time unchanged; an empty message list advances it to the
        /// server timestamp and returns false.
        /// </summary>
        private async Task<bool> ProcessMessages()
        {
            var lastSync = _settingsService.LastMessageSyncTime;
            var crews = _settingsService.Crews;
            var response = await _apiClientService.GetMessages(crews, lastSync);
            if (response == null)
            {
                return false;
            }

            lastSync = response.Timestamp;
            var messages = response.Messages;
            if (messages == null || messages.Count == 0)
            {
                _settingsService.LastMessageSyncTime = lastSync;
                return false;
            }

            foreach (var message in messages)
            {
                // A zero receipt status is treated as Received.
                if (message.MessageReceiptStatusId == 0)
                {
                    message.MessageReceiptStatusId = MessageStatusType.Received;
                }
                // Every message is tagged with the full crew list used in the request, which
                // GetMessages and CountUnreadMessages later filter on.
                message.CrewIds = crews;
            }

            bool success = await _messageDataService.SaveMessages(response);
            if (success)
            {
                // update status
                DateTime now = DateTime.UtcNow;
                foreach (var message in messages)
                {
                    var status = new MessageStatusView()
                    {
                        MessageId = message.MessageId,
                        StatusId = MessageStatusType.Received,
                        Time = now,
                        IsPending = true
                    };
                    
                    // The non-short-circuit & makes every status update run even after an earlier
                    // one failed, while still remembering the failure.
                    success = success & await _messageDataService.UpdateMessageStatus(status);
                }

                if (success)
                {
                    // update alerts
                    foreach (var message in messages)
                    {
                        // Only urgent messages not already read produce an alert.
                        if (message.MessagePriorityId == MessagePriorityType.Urgent && message.MessageReceiptStatusId != MessageStatusType.Read)
                        {
                            _alertService.AddAlert(new MessageAlert(message));
                        }
                    }

                    // finalize last sync marker
                    _settingsService.LastMessageSyncTime = lastSync;
                    // The sync time advances only after all saves succeed, so a partial failure
                    // makes the next sync fetch the same messages again.
                    await _alertService.Notify();
                }
            }

            return success;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The finally block clears App.IsMessageSyncing even when either pass throws; exceptions
        /// are not caught here.
        /// </summary>
        public async Task<bool> SyncMessages()
        {
            bool retval = false;
            try
            {
                // set message syncing status
                App.IsMessageSyncing = true;

                await ProcessMessageStatuses();
                retval = await ProcessMessages();
            }
            finally
            {
                // reset message syncing status
                App.IsMessageSyncing = false;
            }
            return retval;
        }
        #endregion
    }
}
