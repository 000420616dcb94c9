/*
 * Declares a single asynchronous message sync that returns a bool.
 */
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IMessageSyncService
    {
        Task<bool> SyncMessages();
    }
}
