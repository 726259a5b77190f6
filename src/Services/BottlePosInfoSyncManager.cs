/*
 * Runs BottlePosSyncService.SyncNow on a schedule: once about three seconds after Start, unless an
 * active licensed business is already stored locally, and then every ten minutes. Exceptions from
 * the startup and timed syncs are swallowed; ForceSyncNow lets them reach its caller.
 */
using MySql.Data.MySqlClient;
using OBRENEX.Config;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OBRENEX.Services
{
    /// <summary>
    /// Manages automatic synchronization of BottlePOS information
    /// </summary>
    public class BottlePosInfoSyncManager
    {
        private static readonly Lazy<BottlePosInfoSyncManager> _instance = 
            new Lazy<BottlePosInfoSyncManager>(() => new BottlePosInfoSyncManager());
        
        private readonly BottlePosSyncService _syncService;
        private Timer _syncTimer;
        /// <summary>
        /// Guards Start and Stop so that repeated calls do not create a second timer.
        /// </summary>
        private bool _isRunning = false;
        
        // Configuration
        private const int SYNC_INTERVAL_MINUTES = 10; // Sync every 10 minutes
        
        public static BottlePosInfoSyncManager Instance => _instance.Value;
        
        public BottlePosInfoSyncManager()
        {
            _syncService = new BottlePosSyncService(null);
            
            // Subscribe to sync events
            _syncService.OnSyncSuccess += HandleSyncSuccess;
            _syncService.OnSyncFailed += HandleSyncFailed;
            _syncService.OnSyncQueued += HandleSyncQueued;
        }
        
        /// <summary>
        /// Start automatic synchronization
        /// </summary>
        public void Start()
        {
            if (_isRunning) return;
            
            _isRunning = true;

            // Trigger an immediate sync attempt on startup so activation is not blocked.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The delay and the local license check run on a pool thread, so Start returns
                    // at once. When HasExistingSyncedLicenseRecord is true, only this startup sync
                    // is skipped; the timer still runs.
                    await Task.Delay(3000);
                    if (BottlePosDataSyncService.HasExistingSyncedLicenseRecord())
                        return;

                    await _syncService.SyncNow();
                }
                catch (Exception)
                {
                }
            });
            
            // The timer first fires ten minutes after Start and then every ten minutes. A tick
            // does not wait for the previous sync to finish, so two runs can overlap if one lasts
            // longer than the period.
            _syncTimer = new Timer(
                callback: async _ => await OnSyncTimerTick(),
                state: null,
                dueTime: TimeSpan.FromMinutes(SYNC_INTERVAL_MINUTES),
                period: TimeSpan.FromMinutes(SYNC_INTERVAL_MINUTES)
            );
        }
        
        /// <summary>
        /// Stop automatic synchronization
        /// </summary>
        public void Stop()
        {
            if (!_isRunning) return;
            
            _isRunning = false;
            // Disposing the timer stops future ticks; a sync already in progress is not cancelled.
            _syncTimer?.Dispose();
            _syncTimer = null;
        }

        /// <summary>
        /// Force an immediate sync
        /// </summary>
        public async Task ForceSyncNow()
        {
            // Unlike the timer path, exceptions from SyncNow propagate to the caller here.
            await _syncService.SyncNow();
        }

        private async Task OnSyncTimerTick()
        {
            try
            {
                await _syncService.SyncNow();
            }
            catch (Exception)
            {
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
    }
}
