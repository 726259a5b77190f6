/*
 * Keeps a list of device sync requests in a JSON file under the user's application data folder, so
 * the requests survive restarts until they are sent. Each public method takes the instance lock,
 * reads the whole file through LoadQueue, changes the list, and writes it back whole through
 * SaveQueue. The lock only orders calls made through the same instance. At most one entry per
 * DeviceId is kept, and read or write failures are swallowed, so callers get an empty list, false
 * or no change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace OBRENEX.Services
{
    /// <summary>
    /// Manages offline sync queue using persistent storage
    /// Automatically retries when internet is available
    /// </summary>
    public class SyncQueueManager
    {
        /// <summary>
        /// Full path of the JSON file, fixed at construction.
        /// </summary>
        private readonly string _queueFilePath;
        private const string QUEUE_FOLDER = "SyncQueue";
        private const string QUEUE_FILE = "sync_queue.json";
        private readonly object _lockObject = new object();

        /// <summary>
        /// Uses the first non-empty base among roaming application data, local application data,
        /// the executable's base directory, the current directory, and the TEMP variable (or
        /// C:\Temp when TEMP is unset). The file then lives at that base plus
        /// OBRENEX\SyncQueue\sync_queue.json.
        /// </summary>
        public SyncQueueManager()
        {
            // Queue stored in AppData - per-user, no admin permission needed
            var appDataBase = Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrEmpty(appDataBase))
            {
                appDataBase = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);
            }
            if (string.IsNullOrEmpty(appDataBase))
            {
                appDataBase = AppDomain.CurrentDomain.BaseDirectory?.TrimEnd(Path.DirectorySeparatorChar);
            }
            if (string.IsNullOrEmpty(appDataBase))
            {
                appDataBase = Environment.CurrentDirectory;
            }
            if (string.IsNullOrEmpty(appDataBase))
            {
                appDataBase = Environment.GetEnvironmentVariable("TEMP") ?? "C:\\Temp";
            }
            if (string.IsNullOrEmpty(appDataBase))
            {
                // Reached only when TEMP is set to an empty string, since the ?? above covers an
                // unset variable.
                throw new InvalidOperationException("Unable to determine application data path for sync queue.");
            }
            var queueDirectory = System.IO.Path.Combine(appDataBase ?? "C:\\Temp", "OBRENEX");
            var queuePath = System.IO.Path.Combine(queueDirectory, QUEUE_FOLDER);

            // The folder is created here; an exception from CreateDirectory is not caught and
            // escapes the constructor.
            if (!Directory.Exists(queuePath))
            {
                Directory.CreateDirectory(queuePath);
            }

            _queueFilePath = System.IO.Path.Combine(queuePath, QUEUE_FILE);
        }

        /// <summary>
        /// Add a device to sync queue for later sync
        /// </summary>
        public void QueueSync(SyncQueueItem item)
        {
            lock (_lockObject)
            {
                try
                {
                    var queue = LoadQueue();

                    // Remove existing entry with same device ID (avoid duplicates)
                    var existing = queue.FirstOrDefault(q => q.DeviceId == item.DeviceId);
                    // Replacing instead of appending keeps one entry per DeviceId, and a re-queued
                    // device moves to the end of the list.
                    if (existing != null)
                        queue.Remove(existing);

                    // Queuing restarts the item's history: QueuedAt becomes now and RetryCount
                    // becomes 0, overwriting whatever the caller set, while LastRetryAt is kept as
                    // passed.
                    item.QueuedAt = DateTime.Now;
                    item.RetryCount = 0;
                    queue.Add(item);

                    SaveQueue(queue);
                }
                catch (Exception)
                {
                    // Silent fail - queue storage failure doesn't block app
                }
            }
        }

        /// <summary>
        /// Get all pending sync items
        /// </summary>
        public List<SyncQueueItem> GetPendingItems()
        {
            lock (_lockObject)
            {
                try
                {
                    // Returns a fresh list read from disk, so changing it does not change the
                    // file.
                    return LoadQueue();
                }
                catch (Exception)
                {
                    return new List<SyncQueueItem>();
                }
            }
        }

        /// <summary>
        /// Remove an item from queue after successful sync
        /// </summary>
        public void RemoveFromQueue(string deviceId)
        {
            lock (_lockObject)
            {
                try
                {
                    var queue = LoadQueue();
                    // Only the first match is removed, and QueueSync keeps at most one entry per
                    // id. An unknown id leaves the file untouched.
                    var item = queue.FirstOrDefault(q => q.DeviceId == deviceId);
                    if (item != null)
                    {
                        queue.Remove(item);
                        SaveQueue(queue);
                    }
                }
                catch (Exception)
                {
                    // Silent fail
                }
            }
        }

        /// <summary>
        /// Increment retry count for an item
        /// </summary>
        public void IncrementRetryCount(string deviceId)
        {
            lock (_lockObject)
            {
                try
                {
                    var queue = LoadQueue();
                    var item = queue.FirstOrDefault(q => q.DeviceId == deviceId);
                    if (item != null)
                    {
                        // No upper limit is applied to the count here.
                        item.RetryCount++;
                        item.LastRetryAt = DateTime.Now;
                        SaveQueue(queue);
                    }
                }
                catch (Exception)
                {
                    // Silent fail
                }
            }
        }

        /// <summary>
        /// Check if there are pending items
        /// </summary>
        public bool HasPendingItems()
        {
            lock (_lockObject)
            {
                try
                {
                    return LoadQueue().Count > 0;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Never throws: a missing file, an unreadable file, invalid JSON or the literal null all
        /// give an empty list. Because of that, the next save replaces whatever was on disk.
        /// </summary>
        private List<SyncQueueItem> LoadQueue()
        {
            try
            {
                if (!File.Exists(_queueFilePath))
                    return new List<SyncQueueItem>();

                var json = File.ReadAllText(_queueFilePath);
                return JsonSerializer.Deserialize<List<SyncQueueItem>>(json) ?? new List<SyncQueueItem>();
            }
            catch
            {
                return new List<SyncQueueItem>();
            }
        }

        private void SaveQueue(List<SyncQueueItem> queue)
        {
            try
            {
                // Writes indented output and rewrites the file in full each time.
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(queue, options);
                File.WriteAllText(_queueFilePath, json);
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        /// <summary>
        /// Clear all pending sync queue items (called after Cloud DB reset)
        /// </summary>
        public void ClearQueue()
        {
            // Deleting the file is enough, because LoadQueue treats a missing file as an empty
            // queue.
            lock (_lockObject)
            {
                try
                {
                    if (File.Exists(_queueFilePath))
                        File.Delete(_queueFilePath);
                }
                catch (Exception)
                {
                    // Silent fail
                }
            }
        }
    }

    /// <summary>
    /// Sync queue item model
    /// </summary>
    public class SyncQueueItem
    {
        /// <summary>
        /// Key used for deduplication and removal, compared with ordinal string equality.
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;
        public string? PCName { get; set; }
        public string? WindowsUsername { get; set; }
        public string? OSVersion { get; set; }
        /// <summary>
        /// Set by QueueSync rather than by the caller.
        /// </summary>
        public DateTime QueuedAt { get; set; }
        public DateTime? LastRetryAt { get; set; }
        /// <summary>
        /// Reset to 0 by QueueSync and raised by one each time IncrementRetryCount is called.
        /// </summary>
        public int RetryCount { get; set; }
    }
}
