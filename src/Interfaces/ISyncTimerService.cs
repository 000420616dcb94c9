using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// Runs the background sync on a timer.
    /// </summary>
    public interface ISyncTimerService
    {
        void ResumeTimer();
        Task FireTimer(bool canResumeTimer, bool overrideSyncSecs);
    }
}
