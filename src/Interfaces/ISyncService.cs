using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// Synchronises the local store with the server.
    /// </summary>
    public interface ISyncService
    {
        Task Synchronise(bool overrideSyncSecs);
    }
}
