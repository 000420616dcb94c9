/*
 * Refreshes the signed-in user's identity and active crew list from the permission API and stores
 * them in settings. Before writing, it compares the result with what was stored and clears cached
 * API sessions when the user or crew set differs. The sessions are cleared before the new settings
 * are written.
 */
using DalvaNex.Client.Interfaces;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
namespace DalvaNex.Client.Services
{
    public class ApiUserService : IApiUserService
    {
        private readonly ISettingsService _settingsService;
        private readonly ILogService _logService;
        private readonly IApiWrapperService _apiWrapperService;
        private readonly IStaticDataService _staticDataService;

        public ApiUserService(ISettingsService settingsService, ILogService logService, IApiWrapperService apiWrapperService, IStaticDataService staticDataService)
        {
            _settingsService = settingsService;
            _logService = logService;
            _apiWrapperService = apiWrapperService;
            _staticDataService = staticDataService;
        }

        public async Task<bool> UpdateUserDetails()
        {
            bool success = true;
            try
            {
                int currentUserId = _settingsService.UserId;
                List<int> currentCrews = _settingsService.Crews;

                var userDetailsResponse = await _apiWrapperService.ApiPermission.User();
                int userId = userDetailsResponse?.UserId ?? 0;
                // Only crews with status type id 1 are kept. A null response or a null crew list
                // both become an empty list rather than null, so the set comparisons below always
                // have a list to work on.
                List<int> crews = userDetailsResponse?.Crews?.Where(x => x.StatusTypeId == 1).Select(crew => crew.CrewId).ToList();
                if (crews == null) crews = new List<int>();

                // Except compares as sets, so order and duplicates don't count. For example,
                // stored [3,5] against fetched [5,7] gives 7 added and 3 removed, and either one
                // on its own triggers a clear.
                bool crewsAdded = crews.Except(currentCrews).Count() > 0;
                // A stored user id of 0 counts as no previous user, so a first sign-in alone does
                // not clear sessions. A null response against a nonzero stored id yields 0, which
                // does clear them.
                bool crewsRemoved = currentCrews.Except(crews).Count() > 0;

                //Has the user changed?
                if ((currentUserId != 0 && currentUserId != userId) || crewsAdded || crewsRemoved)
                {
                    //Clear any cached sessions
                    _apiWrapperService.ClearSessions();
                }

                _settingsService.UserId = userId;
                _settingsService.UserName = userDetailsResponse?.Email;
                _settingsService.UserFullName = userDetailsResponse?.Fullname;
                _settingsService.Crews = crews;
                currentCrews = null;
            }
            catch (System.Exception ex)
            {
                // An exception from the fetch or the comparisons happens before any settings
                // write, so stored values stay as they were and the caller only sees false.
                success = false;
                _logService.LogException(ex);
            }
            return success;
        }
    }
}
