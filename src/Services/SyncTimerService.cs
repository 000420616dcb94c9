/*
 * Runs background syncs on a timer. The constructor builds a System.Timers.Timer whose interval
 * comes from a seconds value in settings, and each tick pauses the timer, awaits the sync service,
 * and then enables the timer again. A new Timer starts disabled, so no sync runs until something
 * resumes it. ChangeSyncTimerRunStatusMessage messages switch the timer on or off, and FireTimer
 * lets callers start a sync directly. Resuming only takes effect while settings report a logged-in
 * user.
 */
using System;
using System.Timers;
using System.Threading.Tasks;
using DalvaNex.Client.Messages;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Services
{
    public class SyncTimerService : ISyncTimerService
    {
        private readonly ISettingsService _settingsService;
        private readonly ISyncService _syncService;
        private readonly IStaticDataService _staticDataService;

        private Timer _timer;

        public SyncTimerService(ISettingsService settingsService, ISyncService syncService, IMessagingService messagingService, IStaticDataService staticDataService)
        {
            _settingsService = settingsService;
            _syncService = syncService;
            _staticDataService = staticDataService;
            
            CreateTimer();

            messagingService.Subscribe<ChangeSyncTimerRunStatusMessage>(this, (sender, message) => 
            {
                ChangeRunStatus(message);
            });
        }

        private void CreateTimer()
        {
            // Settings hold seconds but Timer.Interval takes milliseconds, so 30 becomes 30000.
            // The value is read only here, and Interval throws ArgumentException when it is zero
            // or below.
            var interval = _settingsService.SyncCheckSeconds * 1000;

            _timer = new Timer();
            _timer.Interval = interval;
            // AutoReset keeps Elapsed firing on every interval. Synchronize disables the timer for
            // each run so that ticks do not pile up.
            _timer.AutoReset = true;
            _timer.Elapsed += TimerElapsed;
        }

        private void ChangeRunStatus(ChangeSyncTimerRunStatusMessage message)
        {
            if (message.CanRun)
            {
                ResumeTimer();
            }
            else
            {
                PauseTimer();
            }
        }

        public void PauseTimer()
        {
            if (_timer != null)
            {
                _timer.Enabled = false;
            }
        }

        public void ResumeTimer()
        {
            // Resume is refused while logged out, so neither a message nor a finished sync can
            // restart syncing for a logged-out session.
            if (_timer != null && _settingsService.IsLoggedIn)
            {
                _timer.Enabled = true;
            }
        }

        public async Task FireTimer(bool canResumeTimer, bool overrideSyncSecs)
        {
            await Synchronize(canResumeTimer, overrideSyncSecs);
        }

        /// <summary>
        /// Elapsed handlers must return void. Timer ticks always ask for the timer to resume
        /// afterwards, and they never override the sync seconds.
        /// </summary>
        private async void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            await Synchronize(true, false);
        }

        private async Task Synchronize(bool canResumeTimer, bool overrideSyncSecs)
        {
            // The timer is paused before the sync starts. If Synchronise throws, the resume below
            // is skipped and the timer stays disabled until something else resumes it.
            PauseTimer();
                       
            await _syncService.Synchronise(overrideSyncSecs);

            if (canResumeTimer)
            {
                ResumeTimer();
            }
        }

        private void KillTimer()
        {
            if (_timer != null)
            {
                _timer.Enabled = false;
                _timer.Elapsed -= TimerElapsed;
                _timer.Dispose();
                _timer = null;
            }
        }
    }
}
