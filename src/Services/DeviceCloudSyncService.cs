/*
 * Runs the device's periodic cloud sync. Start wires a repeating timer, a one-shot retry timer and
 * a network-online handler, and all of them lead to RunCycleAsync, which drains the pending queue,
 * sends a heartbeat and a device sync, and records the sync time. A failed cycle enqueues a "sync"
 * item and arms the retry timer with exponential backoff, while a successful one clears the
 * backoff. The _running flag keeps cycles from overlapping, so triggers that arrive mid-cycle are
 * dropped rather than queued.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using OBRENEX.Config;
using OBRENEX.Helpers;
using OBRENEX.Models.CloudSync;

namespace OBRENEX.Services
{
    public class DeviceCloudSyncService
    {
        private DispatcherTimer? _timer;
        private DispatcherTimer? _retryTimer;
        /// <summary>
        /// 0 when idle and 1 while a cycle runs; it is changed only through Interlocked, so
        /// thread-pool, timer and network triggers all see the same value.
        /// </summary>
        private int _running;
        /// <summary>
        /// Counts consecutive failed cycles; it sets the backoff exponent and returns to 0 after a
        /// successful cycle.
        /// </summary>
        private int _retryCount;

        private static readonly Lazy<DeviceCloudSyncService> Lazy = new(() => new DeviceCloudSyncService());
        public static DeviceCloudSyncService Instance => Lazy.Value;

        private const int InitialRetryDelaySeconds = 30;
        private const int MaxRetryDelaySeconds = 300;

        public void Start()
        {
            var cfg = CloudSyncConfig.Instance;
            // Nothing is scheduled unless sync is enabled and the device is registered; each
            // further Start call adds another network handler and creates new timers.
            if (!cfg.Enabled || !cfg.IsRegistered) return;

            NetworkConnectivityService.Instance.NetworkStatusChanged += (_, e) =>
            {
                if (e.IsOnline)
                    _ = RunCycleAsync();
            };

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(Math.Max(1, cfg.SyncIntervalMinutes))
            };
            _timer.Tick += (_, __) => { _ = Task.Run(RunCycleAsync); };
            _timer.Start();

            // Created stopped, so only ScheduleRetry starts it; its tick stops it first, so each
            // armed retry fires once.
            _retryTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(InitialRetryDelaySeconds)
            };
            _retryTimer.Tick += (_, __) =>
            {
                _retryTimer.Stop();
                _ = Task.Run(RunCycleAsync);
            };

            _ = Task.Run(RunCycleAsync);
        }

        /// <summary>
        /// Stops the timers only; the connectivity handler attached in Start still triggers cycles
        /// when the network comes back.
        /// </summary>
        public void Stop()
        {
            _timer?.Stop();
            _retryTimer?.Stop();
        }

        public async Task RunCycleAsync()
        {
            if (Interlocked.CompareExchange(ref _running, 1, 0) == 1) return;

            try
            {
                var cfg = CloudSyncConfig.Instance;
                // Checked again in every cycle, so disabling sync or losing registration takes
                // effect without restarting the timers.
                if (!cfg.Enabled || !cfg.IsRegistered) return;

                _ = NetworkConnectivityService.Instance.IsOnline;

                await ProcessQueueAsync().ConfigureAwait(false);
                await LaravelDeviceApiService.Instance.HeartbeatAsync().ConfigureAwait(false);
                await LaravelDeviceApiService.Instance.SyncDeviceAsync().ConfigureAwait(false);
                // Reached only when the queue drain, heartbeat and sync all succeed; the version
                // check below runs afterwards, and its failure neither marks the cycle failed nor
                // triggers a retry.
                cfg.LastSyncAt = DateTime.UtcNow;
                cfg.Save();
                ResetRetryState();

                try
                {
                    await LaravelDeviceApiService.Instance.CheckVersionAsync().ConfigureAwait(false);
                }
                catch
                {
                }
            }
            catch
            {
                PendingSyncQueueService.Instance.Enqueue("sync");
                ScheduleRetry();
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        private void ScheduleRetry()
        {
            if (_retryTimer == null) return;

            // The delay doubles from 30 s, with the exponent capped at 4 and the result capped at
            // 300 s: retry counts 0, 1, 2 and 3 give 30, 60, 120 and 240 s, while count 4 gives
            // 480, which is capped to 300, as is every later retry.
            var delaySeconds = Math.Min(MaxRetryDelaySeconds, InitialRetryDelaySeconds * (int)Math.Pow(2, Math.Min(4, _retryCount)));
            _retryCount++;

            _retryTimer.Interval = TimeSpan.FromSeconds(delaySeconds);
            _retryTimer.Start();
        }

        private void ResetRetryState()
        {
            _retryCount = 0;
            _retryTimer?.Stop();
        }

        private static async Task ProcessQueueAsync()
        {
            // Items that fail are re-enqueued after this drain, so they wait for a later cycle
            // instead of looping within this one; other services' items go back as they were.
            var items = PendingSyncQueueService.Instance.DequeueAll();
            foreach (var item in items)
            {
                try
                {
                    switch (item.Type)
                    {
                        case "heartbeat":
                            await LaravelDeviceApiService.Instance.HeartbeatAsync().ConfigureAwait(false);
                            break;
                        case "sync":
                            await LaravelDeviceApiService.Instance.SyncDeviceAsync().ConfigureAwait(false);
                            break;
                        default:
                            // Unknown types go back with their payload untouched, whereas failed
                            // heartbeat or sync items below are re-enqueued by type only.
                            PendingSyncQueueService.Instance.EnqueueRaw(item.Type, item.PayloadJson);
                            break;
                    }
                }
                catch
                {
                    PendingSyncQueueService.Instance.Enqueue(item.Type);
                }
            }
        }
    }
}
