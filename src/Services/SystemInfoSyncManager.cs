/*
 * Drives periodic system-information syncs through a single ClientSystemSyncService. Start runs a
 * first sync two seconds later on the thread pool, then starts a timer that runs SyncNow followed
 * by SyncPendingQueue every five minutes. Stop disposes the timer. ForceSyncNow and
 * SyncPendingQueue let callers run the same service calls directly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OBRENEX.Services
{
    public class SystemInfoSyncManager
    {
        private readonly ClientSystemSyncService _syncService;
        private Timer? _syncTimer;
        private bool _isRunning;
        private const int SYNC_INTERVAL_MINUTES = 5;
        private const int PENDING_QUEUE_CHECK_MINUTES = 2;

        public static SystemInfoSyncManager Instance => _instance.Value;

        public SystemInfoSyncManager()
        {
            _syncService = new ClientSystemSyncService(null);
            // The three handlers stay subscribed for the life of this instance.
            _syncService.OnSyncSuccess += HandleSyncSuccess;
            _syncService.OnSyncFailed += HandleSyncFailed;
            _syncService.OnSyncQueued += HandleSyncQueued;
        }

        public void Start()
        {
            // Further Start calls while running do nothing, so only one timer exists at a time.
            if (_isRunning) return;
            _isRunning = true;

            // First sync after 2 seconds (let UI initialize)
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(2000);
                    await _syncService.SyncNow();
                }
                catch (Exception)
                {
                    // Silent fail
                }
            });

            // Timer for regular syncs every 5 minutes
            _syncTimer = new Timer(async (_) => await OnSyncTimerTick(), 
                null, 
                TimeSpan.FromMinutes(SYNC_INTERVAL_MINUTES), 
                TimeSpan.FromMinutes(SYNC_INTERVAL_MINUTES));
        }

        public void Stop()
        {
            if (!_isRunning) return;
            _isRunning = false;
            // Stop only disposes the timer, so a first sync still waiting out its two-second delay
            // will still run.
            _syncTimer?.Dispose();
            _syncTimer = null;
        }

        public SyncStatus GetStatus() => _syncService.GetStatus();

        public async Task ForceSyncNow()
        {
            await _syncService.SyncNow();
        }

        public async Task SyncPendingQueue()
        {
            await _syncService.SyncPendingQueue();
        }

        /// <summary>
        /// The pending queue is retried after the regular sync on every tick, and exceptions are
        /// caught so the timer's async callback does not fault. System.Threading.Timer does not
        /// wait for a callback to finish, so a tick that runs longer than five minutes can overlap
        /// the next one.
        /// </summary>
        private async Task OnSyncTimerTick()
        {
            try
            {
                await _syncService.SyncNow();
                await _syncService.SyncPendingQueue();
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        private void HandleSyncSuccess(string message)
        {
        }

        private void HandleSyncFailed(string message)
        {
        }

        private void HandleSyncQueued(string message)
        {
        }

        /// <summary>
        /// Created once, on first access to Instance.
        /// </summary>
        private static readonly Lazy<SystemInfoSyncManager> _instance =
            new(() => new SystemInfoSyncManager());
    }
}
