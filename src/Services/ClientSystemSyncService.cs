/*
 * Sends this PC's telemetry and tracks the outcome in one SyncStatus object. SyncNow tries once
 * and, on failure, leaves a "system_telemetry" marker in the shared pending queue;
 * SyncPendingQueue later drains the queue, puts back items of other types and retries once if any
 * markers were found. GetStatus refreshes the pending count from the queue before returning the
 * same status instance each time.
 */
using System;
using System.Threading.Tasks;

namespace OBRENEX.Services
{
    public class SyncStatus
    {
        public DateTime? LastAttemptAt { get; set; }
        public DateTime? LastSuccessAt { get; set; }
        public string LastMessage { get; set; } = "";
        public int PendingCount { get; set; }
    }

    /// <summary>
    /// Sends this PC's system info through SystemTelemetryApiService; a failed send is queued
    /// ("system_telemetry" in PendingSyncQueueService) and sent again by SyncPendingQueue.
    /// </summary>
    public class ClientSystemSyncService
    {
        private const string QueueType = "system_telemetry";
        private readonly SystemTelemetryApiService _api;
        /// <summary>
        /// Changed by every send and returned by reference from GetStatus, so a caller holding it
        /// sees later updates.
        /// </summary>
        private readonly SyncStatus _status = new SyncStatus();

        public event Action<string> OnSyncSuccess;
        public event Action<string> OnSyncFailed;
        public event Action<string> OnSyncQueued;

        /// <summary>
        /// Null uses the shared SystemTelemetryApiService.
        /// </summary>
        public ClientSystemSyncService(SystemTelemetryApiService? api)
        {
            _api = api ?? SystemTelemetryApiService.Instance;
        }

        public async Task SyncNow()
        {
            if (!await SendAsync().ConfigureAwait(false))
            {
                PendingSyncQueueService.Instance.Enqueue(QueueType);
                // A thrown error fires OnSyncFailed inside SendAsync and then OnSyncQueued here; a
                // plain refusal fires only OnSyncQueued.
                OnSyncQueued?.Invoke("System info queued: " + _status.LastMessage);
            }
        }

        public async Task SyncPendingQueue()
        {
            int pending = 0;
            foreach (var item in PendingSyncQueueService.Instance.DequeueAll())
            {
                // Other services' items go back as they were.
                if (item.Type != QueueType)
                    PendingSyncQueueService.Instance.EnqueueRaw(item.Type, item.PayloadJson);
                else
                    pending++;
            }

            // However many markers were drained, one send is tried: three markers and a failed
            // send leave one marker behind.
            if (pending > 0 && !await SendAsync().ConfigureAwait(false))
                PendingSyncQueueService.Instance.Enqueue(QueueType);
        }

        public SyncStatus GetStatus()
        {
            _status.PendingCount = PendingSyncQueueService.Instance.PeekAll().FindAll(i => i.Type == QueueType).Count;
            return _status;
        }

        private async Task<bool> SendAsync()
        {
            _status.LastAttemptAt = DateTime.Now;
            try
            {
                if (await _api.SyncAsync().ConfigureAwait(false))
                {
                    _status.LastSuccessAt = DateTime.Now;
                    _status.LastMessage = "System info synced";
                    OnSyncSuccess?.Invoke(_status.LastMessage);
                    return true;
                }

                // A refusal sets the message but raises no event; only a thrown error fires
                // OnSyncFailed.
                _status.LastMessage = "Server did not accept system info";
            }
            catch (Exception ex)
            {
                _status.LastMessage = "System info sync failed: " + ex.Message;
                OnSyncFailed?.Invoke(_status.LastMessage);
            }

            return false;
        }
    }
}
