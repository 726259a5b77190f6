/*
 * Keeps this machine's data in step with a MySQL server through one process-wide instance, syncing
 * on a timer, when the network comes back, or on request. The constructor identifies the machine
 * and prepares the timer and a network-status handler, but the timer runs only after
 * StartAutoSync. Each run in PerformSyncAsync first syncs pharmacy licenses and tests the MySQL
 * connection. It then calls MySQLSyncService.SyncDataAsync with the machine id, the host name and
 * the id given to SetCurrentUser. The _isSyncing flag blocks overlapping runs, and outcomes go out
 * through SyncStarted, SyncCompleted and SyncFailed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using OBRENEX.Config;

namespace OBRENEX.Services
{
    /// <summary>
    /// Automatic synchronization manager for MySQL multi-computer sync
    /// </summary>
    public class AutoSyncManager
    {
        private static AutoSyncManager _instance;
        private static readonly object _lock = new object();
        private DispatcherTimer _syncTimer;
        private DateTime _lastSyncTime;
        private bool _isSyncing;
        private string _computerId;
        private string _computerName;
        private int? _currentUserId;

        /// <summary>
        /// Created lazily with double-checked locking. The first access also subscribes to network
        /// changes and builds the DispatcherTimer on the calling thread.
        /// </summary>
        public static AutoSyncManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new AutoSyncManager();
                        }
                    }
                }
                return _instance;
            }
        }

        public event EventHandler<SyncEventArgs> SyncStarted;
        public event EventHandler<SyncEventArgs> SyncCompleted;
        public event EventHandler<SyncEventArgs> SyncFailed;

        private AutoSyncManager()
        {
            InitializeComputerInfo();
            SetupSyncTimer();
            SubscribeToNetworkChanges();
        }

        /// <summary>
        /// GetMachineId catches its own errors, so this catch mainly covers Dns.GetHostName. On
        /// failure both values are replaced, with a fresh GUID as the id.
        /// </summary>
        private void InitializeComputerInfo()
        {
            try
            {
                _computerId = GetMachineId();
                _computerName = System.Net.Dns.GetHostName();
            }
            catch
            {
                _computerId = Guid.NewGuid().ToString();
                _computerName = "Unknown";
            }
        }

        /// <summary>
        /// Tries the first enclosure serial number from WMI, then the address of the first network
        /// interface that is up, and finally a new GUID. Only the GUID fallback changes from one
        /// run of the program to the next.
        /// </summary>
        private string GetMachineId()
        {
            try
            {
                // Try to get the enclosure serial number from WMI
                foreach (System.Management.ManagementBaseObject obj in new System.Management.ManagementClass("Win32_SystemEnclosure").GetInstances())
                {
                    // Returns on the first instance found. A null SerialNumber throws here and
                    // falls through to the network-interface lookup.
                    return obj.GetPropertyValue("SerialNumber").ToString();
                }
            }
            catch { }

            try
            {
                // Fallback to MAC address
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        return nic.GetPhysicalAddress().ToString();
                    }
                }
            }
            catch { }

            // Final fallback - generate unique ID
            return Guid.NewGuid().ToString();
        }

        private void SetupSyncTimer()
        {
            _syncTimer = new DispatcherTimer();
            _syncTimer.Tick += SyncTimer_Tick;
            // LastSyncTime reports MinValue until a run's SyncDataAsync call returns.
            _lastSyncTime = DateTime.MinValue;
        }

        /// <summary>
        /// Does nothing when sync is disabled or the interval is zero or negative. It never stops a
        /// running timer, so turning sync off requires StopAutoSync.
        /// </summary>
        public void StartAutoSync()
        {
            try
            {
                var config = MySQLConfig.Instance;
                if (config.EnableSync && config.SyncIntervalMinutes > 0)
                {
                    _syncTimer.Interval = TimeSpan.FromMinutes(config.SyncIntervalMinutes);
                    _syncTimer.Start();
                    System.Diagnostics.Debug.WriteLine($"[AutoSyncManager] Auto sync started. Interval: {config.SyncIntervalMinutes} minutes");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[AutoSyncManager] Error starting auto sync: {ex.Message}");
            }
        }

        public void StopAutoSync()
        {
            _syncTimer?.Stop();
            System.Diagnostics.Debug.WriteLine("[AutoSyncManager] Auto sync stopped");
        }

        /// <summary>
        /// The id is passed to each later SyncDataAsync call and stays null until this is called.
        /// </summary>
        public void SetCurrentUser(int userId)
        {
            _currentUserId = userId;
        }

        private void SyncTimer_Tick(object sender, EventArgs e)
        {
            // Skips the tick while a run is in progress or while the network is offline.
            if (_isSyncing) return;
            if (!NetworkConnectivityService.Instance.IsOnline) return; // Skip sync if offline
            FireAndForget(PerformSyncAsync(), "AutoSyncManager.SyncTimer");
        }

        private void SubscribeToNetworkChanges()
        {
            // With sync enabled, reconnecting triggers a full sync immediately, independent of the timer interval.
            NetworkConnectivityService.Instance.NetworkStatusChanged += (sender, e) =>
            {
                // Checks the EnableSync setting, not whether the timer was started, so a reconnect
                // triggers a sync even before StartAutoSync is called.
                if (e.IsOnline && !_isSyncing && MySQLConfig.Instance.EnableSync)
                {
                    System.Diagnostics.Debug.WriteLine("[AutoSyncManager] Network came online, resuming sync");
                    FireAndForget(PerformSyncAsync(forceFullSync: true), "AutoSyncManager.NetworkStatusChanged");
                }
                else if (!e.IsOnline)
                {
                    System.Diagnostics.Debug.WriteLine("[AutoSyncManager] Network went offline, sync paused");
                }
            };
        }

        /// <summary>
        /// Observes a task's failure and writes the first inner exception message to debug output.
        /// The continuation runs only when the task faults, so successful or cancelled tasks log
        /// nothing.
        /// </summary>
        private void FireAndForget(System.Threading.Tasks.Task task, string context)
        {
            if (task == null) return;
            task.ContinueWith(t =>
            {
                if (t.Exception != null)
                    System.Diagnostics.Debug.WriteLine($"[{context}] Fire-and-forget task failed: {t.Exception.Flatten().InnerException?.Message ?? t.Exception.Message}");
            }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Perform synchronization with MySQL database
        /// </summary>
        public async Task<bool> PerformSyncAsync(bool forceFullSync = false)
        {
            // Returns false at once when another run is already active.
            if (_isSyncing) return false;

            _isSyncing = true;

            try
            {
                OnSyncStarted(new SyncEventArgs { StartTime = DateTime.Now });

                // License sync runs before the MySQL connection test, and an exception from it
                // ends the run through the catch below.
                await OfflineFirstLicenseSyncService.Instance.SyncAllPharmaciesAsync();

                System.Diagnostics.Debug.WriteLine($"[AutoSyncManager] Starting sync - Computer: {_computerId}, Force: {forceFullSync}");

                // Test connection
                if (!await MySQLSyncService.Instance.TestMySQLConnectionAsync())
                {
                    throw new Exception("Cannot connect to MySQL server. Please check your MySQL configuration.");
                }

                // Perform synchronization
                var result = await MySQLSyncService.Instance.SyncDataAsync(
                    _computerId, 
                    _computerName, 
                    _currentUserId, 
                    forceFullSync
                );

                // Updated when SyncDataAsync returns, whether it succeeded or not. An exception
                // leaves the previous value.
                _lastSyncTime = DateTime.Now;

                if (result.IsSuccess)
                {
                    System.Diagnostics.Debug.WriteLine($"[AutoSyncManager] Sync completed successfully. Records synced: {result.RecordsSynced}");
                    OnSyncCompleted(new SyncEventArgs
                    {
                        StartTime = result.StartTime,
                        EndTime = result.EndTime,
                        RecordsSynced = result.RecordsSynced,
                        SyncType = result.SyncType
                    });
                    return true;
                }
                else
                {
                    // Turns a failed result into an exception so both failure paths share one
                    // catch. As a result, the failure event's StartTime is the time of failure,
                    // not the start of the run.
                    throw new Exception(result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[AutoSyncManager] Sync failed: {ex.Message}");
                OnSyncFailed(new SyncEventArgs
                {
                    StartTime = DateTime.Now,
                    ErrorMessage = ex.Message
                });
                return false;
            }
            finally
            {
                // Cleared on every exit so later ticks and reconnects can run again.
                _isSyncing = false;
            }
        }

        public DateTime LastSyncTime => _lastSyncTime;
        public bool IsSyncing => _isSyncing;

        protected virtual void OnSyncStarted(SyncEventArgs e)
        {
            SyncStarted?.Invoke(this, e);
        }

        protected virtual void OnSyncCompleted(SyncEventArgs e)
        {
            SyncCompleted?.Invoke(this, e);
        }

        protected virtual void OnSyncFailed(SyncEventArgs e)
        {
            SyncFailed?.Invoke(this, e);
        }
    }

    public class SyncEventArgs : EventArgs
    {
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public int RecordsSynced { get; set; }
        public string SyncType { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Null when EndTime is unset, as in the SyncFailed events raised by PerformSyncAsync.
        /// </summary>
        public TimeSpan? Duration => EndTime.HasValue ? EndTime.Value - StartTime : null;
    }
}
