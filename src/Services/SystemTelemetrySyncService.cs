/*
 * Triggers SystemTelemetryApiService.SyncAsync from several sources: a periodic timer, a retry
 * timer with growing delays, each switch to online reported by NetworkConnectivityService, and one
 * run two seconds after Start. All of them go through RunSyncAsync. There, an interlocked flag
 * lets only one run proceed at a time; each run first drains queued telemetry entries, then
 * performs a fresh sync. A false result or an exception adds a queue entry and schedules a retry,
 * while success resets the retry count and stops the retry timer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using OBRENEX.Config;
using OBRENEX.Models.CloudSync;
using OBRENEX.Services;

namespace OBRENEX.Services
{
    /// <summary>
    /// Runs periodic device fingerprint sync at the configured interval, with retries on failure.
    /// </summary>
    public class SystemTelemetrySyncService
    {
        private static readonly Lazy<SystemTelemetrySyncService> Lazy = new(() => new SystemTelemetrySyncService());
        public static SystemTelemetrySyncService Instance => Lazy.Value;

        private DispatcherTimer? _timer;
        private DispatcherTimer? _retryTimer;
        /// <summary>
        /// Set to 1 while RunSyncAsync is in progress and 0 otherwise; changed only through
        /// Interlocked.
        /// </summary>
        private int _running;
        private int _retryCount;
        private const string QueueType = "system_telemetry";
        private const int InitialRetryDelaySeconds = 30;
        private const int MaxRetryDelaySeconds = 300;

        public void Start()
        {
            var config = SystemTelemetryConfig.Instance;
            if (!config.Enabled)
                return;

            // Coming online starts a sync at once, independent of either timer.
            NetworkConnectivityService.Instance.NetworkStatusChanged += (_, e) =>
            {
                if (e.IsOnline)
                    _ = RunSyncAsync();
            };

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(Math.Max(1, config.SyncIntervalMinutes))
            };
            _timer.Tick += (_, __) => _ = Task.Run(RunSyncAsync);
            _timer.Start();

            _retryTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(InitialRetryDelaySeconds)
            };
            // Stopping inside its own tick makes the retry timer one-shot: it fires once for each
            // ScheduleRetry call.
            _retryTimer.Tick += (_, __) =>
            {
                _retryTimer!.Stop();
                _ = Task.Run(RunSyncAsync);
            };

            _ = Task.Run(async () =>
            {
                // The first sync runs two seconds after Start instead of waiting a full interval.
                await Task.Delay(2000).ConfigureAwait(false);
                await RunSyncAsync().ConfigureAwait(false);
            });
        }

        public void Stop()
        {
            _timer?.Stop();
            _retryTimer?.Stop();
        }

        public async Task RunSyncAsync()
        {
            // If another run holds the flag, this call returns immediately rather than waiting, so
            // overlapping triggers are dropped.
            if (Interlocked.CompareExchange(ref _running, 1, 0) == 1)
                return;

            try
            {
                if (!SystemTelemetryConfig.Instance.Enabled)
                    return;

                var isOnline = NetworkConnectivityService.Instance.IsOnline;

                // Queued entries are handled before the fresh sync.
                await ProcessQueueAsync().ConfigureAwait(false);

                var success = await SystemTelemetryApiService.Instance.SyncAsync().ConfigureAwait(false);

                if (!success)
                {
                    PendingSyncQueueService.Instance.Enqueue(QueueType);
                    ScheduleRetry();
                }
                else
                {
                    ResetRetryState();
                }
            }
            catch (Exception)
            {
                PendingSyncQueueService.Instance.Enqueue(QueueType);
                ScheduleRetry();
            }
            finally
            {
                // The flag is cleared even on early return (for example when disabled) or on an
                // exception.
                Interlocked.Exchange(ref _running, 0);
            }
        }

        private void ScheduleRetry()
        {
            if (_retryTimer == null) return;
            // The delay doubles from 30 seconds with the exponent capped at 4: retry count 0 gives
            // 30, 1 gives 60, 2 gives 120, 3 gives 240, and 4 or more gives 480, which is capped
            // to 300.
            var seconds = Math.Min(MaxRetryDelaySeconds, InitialRetryDelaySeconds * (int)Math.Pow(2, Math.Min(4, _retryCount)));
            _retryCount++;
            _retryTimer.Interval = TimeSpan.FromSeconds(seconds);
            _retryTimer.Start();
        }

        private void ResetRetryState()
        {
            _retryCount = 0;
            _retryTimer?.Stop();
        }

        private static async Task ProcessQueueAsync()
        {
            // DequeueAll removes every item. Items of other types are put back unchanged, so this
            // service consumes only its own type.
            var items = PendingSyncQueueService.Instance.DequeueAll();
            foreach (var item in items)
            {
                if (item.Type != QueueType)
                {
                    PendingSyncQueueService.Instance.EnqueueRaw(item.Type, item.PayloadJson);
                    continue;
                }

                try
                {
                    // Each queued telemetry entry triggers another full sync. Only an exception
                    // puts an entry back; a false result does not.
                    await SystemTelemetryApiService.Instance.SyncAsync().ConfigureAwait(false);
                }
                catch
                {
                    PendingSyncQueueService.Instance.Enqueue(QueueType);
                }
            }
        }
    }
}
