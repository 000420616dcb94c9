/*
 * Declares local message storage: reading by crews and a filter, counting unread, saving a server
 * response, marking read, deleting, and updating message statuses, with a getter for pending
 * statuses and a delete for confirmed ones.
 */
using DalvaNex.Client.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IMessageDataService
    {
        Task<List<MessageView>> GetMessages(List<int> crews, string filter);
        Task<int> CountUnreadMessages(List<int> crews);
        Task<bool> SaveMessages(MessagesResponse response);
        Task<bool> ClearAllMessages();
        Task<bool> MarkMessageAsRead(int messageId);
        Task<bool> DeleteMessage(int messageId);
        Task<bool> UpdateMessageStatus(MessageStatusView view);
        Task<List<MessageStatusView>> GetPendingMessageStatuses();
        Task<bool> DeleteConfirmedMessageStatuses();
    }
}
