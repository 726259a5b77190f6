/*
 * Runs Google Drive backups on a timer and on demand through one process-wide instance. Creating
 * the instance builds a DispatcherTimer and starts it when GoogleDriveBackupConfig enables backup
 * with a positive interval. Each tick that finds no run in progress and the network online calls
 * PerformBackupAsync. That method checks credentials and authorization, hands the work to
 * GoogleDriveBackupService, and reports the outcome through BackupStarted, BackupCompleted or
 * BackupFailed. The _isBackingUp flag covers one run, so ticks and manual calls do not overlap.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using OBRENEX.Config;

namespace OBRENEX.Services
{
    public class AutoBackupManager
    {
        private static AutoBackupManager _instance;
        private static readonly object _lock = new object();
        private DispatcherTimer _backupTimer;
        /// <summary>
        /// Stays at MinValue until the first backup service call returns.
        /// </summary>
        private DateTime _lastBackupTime = DateTime.MinValue;
        private bool _isBackingUp;

        /// <summary>
        /// The instance is created lazily with double-checked locking. Because the constructor
        /// creates a DispatcherTimer, the timer ticks on the dispatcher of whichever thread first
        /// touched Instance.
        /// </summary>
        public static AutoBackupManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new AutoBackupManager();
                        }
                    }
                }
                return _instance;
            }
        }

        public event EventHandler<BackupEventArgs> BackupStarted;
        public event EventHandler<BackupEventArgs> BackupCompleted;
        public event EventHandler<BackupEventArgs> BackupFailed;

        private AutoBackupManager()
        {
            _backupTimer = new DispatcherTimer();
            _backupTimer.Tick += BackupTimer_Tick;
            StartAutoBackup();
        }

        /// <summary>
        /// Only starts the timer or updates its interval. When backup is disabled or the interval
        /// is zero or negative, it leaves a running timer alone, which is why RestartAutoBackup
        /// stops first. Configuration errors are written to debug output rather than thrown.
        /// </summary>
        public void StartAutoBackup()
        {
            try
            {
                GoogleDriveBackupConfig config = GoogleDriveBackupConfig.Instance;
                if (config.EnableBackup && config.BackupIntervalMinutes > 0)
                {
                    _backupTimer.Interval = TimeSpan.FromMinutes(config.BackupIntervalMinutes);
                    if (!_backupTimer.IsEnabled)
                    {
                        _backupTimer.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error starting auto backup: {ex.Message}");
            }
        }

        public void StopAutoBackup()
        {
            _backupTimer?.Stop();
        }

        public void RestartAutoBackup()
        {
            StopAutoBackup();
            StartAutoBackup();
        }

        public bool IsBackingUp => _isBackingUp;
        public DateTime LastBackupTime => _lastBackupTime;

        private void BackupTimer_Tick(object sender, EventArgs e)
        {
            if (_isBackingUp)
                return; // Prevent overlapping backups

            if (!NetworkConnectivityService.Instance.IsOnline)
                return; // Skip backup if offline

            // The task is discarded. Failures inside the backup run are reported through
            // BackupFailed rather than through the task.
            _ = PerformBackupAsync(false);
        }

        /// <summary>
        /// force skips only the EnableBackup check. A missing credentials file, missing
        /// authorization, or a run already in progress still returns false without raising any
        /// event.
        /// </summary>
        public async Task<bool> PerformBackupAsync(bool force = false)
        {
            GoogleDriveBackupConfig config = GoogleDriveBackupConfig.Instance;

            if (!force && !config.EnableBackup)
                return false;

            // Check if credentials file exists
            if (!config.HasCredentialsFile())
            {
                return false;
            }

            // Check if user has authorized
            if (!GoogleDriveBackupService.Instance.IsAuthorized())
            {
                return false;
            }

            if (_isBackingUp)
                return false;

            _isBackingUp = true;

            try
            {
                OnBackupStarted(new BackupEventArgs { StartTime = DateTime.Now });

                BackupResult result = await GoogleDriveBackupService.Instance.PerformBackupAsync();

                // Set whenever the service call returns, whether or not the backup succeeded. An
                // exception leaves the previous time in place.
                _lastBackupTime = DateTime.Now;

                if (result.IsSuccess)
                {
                    OnBackupCompleted(new BackupEventArgs
                    {
                        StartTime = result.StartTime,
                        EndTime = result.EndTime,
                        FileName = result.GoogleDriveFileName,
                        SizeBytes = result.BackupSizeBytes
                    });
                    return true;
                }
                else
                {
                    OnBackupFailed(new BackupEventArgs
                    {
                        StartTime = result.StartTime,
                        ErrorMessage = result.ErrorMessage
                    });
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnBackupFailed(new BackupEventArgs
                {
                    StartTime = DateTime.Now,
                    ErrorMessage = ex.Message
                });
                return false;
            }
            finally
            {
                // Cleared on every exit from the try, so a failed run does not block later ticks.
                _isBackingUp = false;
            }
        }

        protected virtual void OnBackupStarted(BackupEventArgs e)
        {
            BackupStarted?.Invoke(this, e);
        }

        protected virtual void OnBackupCompleted(BackupEventArgs e)
        {
            BackupCompleted?.Invoke(this, e);
        }

        protected virtual void OnBackupFailed(BackupEventArgs e)
        {
            BackupFailed?.Invoke(this, e);
        }
    }

    public class BackupEventArgs : EventArgs
    {
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string FileName { get; set; }
        public long SizeBytes { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Null when EndTime is unset, as in the failure events raised by PerformBackupAsync.
        /// </summary>
        public TimeSpan? Duration => EndTime.HasValue ? EndTime.Value - StartTime : null;
    }
}
