/*
 * Caches the job list configuration fetched from the static data service so repeated reads do not
 * fetch it again. GetJobListConfig loads it on first use, UpdateJobListConfig refreshes it
 * unconditionally, and ClearJobListConfig drops it so the next read fetches again.
 */
namespace DalvaNex.Client.Services
{
    using System.Threading.Tasks;
    using DalvaNex.Client.Interfaces;
    using DalvaNex.Client.Models;

    public class JobListConfigService : IJobListConfigService
    {
        #region Private Fields

        private readonly IStaticDataService _staticDataService;

        /// <summary>
        /// Null means "not loaded yet"; if the static data service itself returns null, every
        /// GetJobListConfig call fetches again.
        /// </summary>
        private JobListConfigView _jobListConfig;

        #endregion

        #region Constructors

        public JobListConfigService(IStaticDataService staticDataService)
        {
            _staticDataService = staticDataService;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Replaces the cached value even when one is already held, so callers can force a refresh
        /// without clearing first.
        /// </summary>
        public async Task UpdateJobListConfig()
        {
            _jobListConfig = await _staticDataService.GetJobListConfiguration();
        }

        public async Task<JobListConfigView> GetJobListConfig()
        {
            if (_jobListConfig == null)
            {
                await UpdateJobListConfig();
            }

            return _jobListConfig;
        }

        public void ClearJobListConfig()
        {
            _jobListConfig = null;
        }

        #endregion
    }
}
