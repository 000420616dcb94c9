/*
 * Declares refreshing, reading and clearing a job list configuration; only the clear call is
 * synchronous.
 */
using System.Threading.Tasks;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Interfaces
{
    public interface IJobListConfigService
    {
        Task UpdateJobListConfig();
        Task<JobListConfigView> GetJobListConfig();
        void ClearJobListConfig();
    }
}
