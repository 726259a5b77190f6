/*
 * Persists pending sync items as an indented JSON file in the telemetry config directory, so they
 * survive restarts until they are replayed. Each queue operation reads the whole file, changes the
 * list in memory and writes it back inside one lock. DequeueAll empties the file and returns what
 * it held, while PeekAll leaves it unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using OBRENEX.Config;
using OBRENEX.Models.CloudSync;

namespace OBRENEX.Services;

/// <summary>
/// Local queue of sync payloads to replay when internet/cloud connectivity returns.
/// </summary>
public class PendingSyncQueueService
{
    /// <summary>
    /// Created on first access to Instance. The constructor is public, so other instances can
    /// exist; each has its own lock but uses the same file.
    /// </summary>
    private static readonly Lazy<PendingSyncQueueService> Lazy = new(() => new PendingSyncQueueService());
    public static PendingSyncQueueService Instance => Lazy.Value;

    private readonly object _lock = new();
    private const string FileName = "pending_sync_queue.json";

    public PendingSyncQueueService()
    {
    }

    private string QueuePath()
    {
        return Path.Combine(SystemTelemetryConfig.ConfigDirectory(), FileName);
    }

    public void Enqueue(string type, object? payload = null)
    {
        // Serialized with default options; a null payload is stored as a null PayloadJson.
        var json = payload != null ? JsonSerializer.Serialize(payload) : null;
        EnqueueRaw(type, json);
    }

    public void EnqueueRaw(string type, string? payloadJson)
    {
        lock (_lock)
        {
            var items = Load();
            // CreatedAt is a UTC timestamp in round-trip ("o") text form.
            items.Add(new PendingSyncItem
            {
                Type = type,
                PayloadJson = payloadJson,
                CreatedAt = DateTime.UtcNow.ToString("o")
            });
            Save(items);
        }
    }

    public List<PendingSyncItem> DequeueAll()
    {
        lock (_lock)
        {
            var items = Load();
            // The file is emptied before the items are returned, so a caller that fails to replay
            // them has to enqueue them again to keep them.
            Save(new List<PendingSyncItem>());
            return items;
        }
    }

    public List<PendingSyncItem> PeekAll()
    {
        lock (_lock)
        {
            return Load();
        }
    }

    private List<PendingSyncItem> Load()
    {
        var path = QueuePath();
        if (!File.Exists(path))
            return new List<PendingSyncItem>();

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<List<PendingSyncItem>>(json) ?? new List<PendingSyncItem>();
        }
        catch
        {
            // Keep a copy of the unreadable file so the next save does not discard its items.
            try
            {
                File.Copy(path, $"{path}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmssfff}", false);
            }
            catch
            {
            }
            return new List<PendingSyncItem>();
        }
    }

    private void Save(List<PendingSyncItem> items)
    {
        var options = new JsonSerializerOptions { WriteIndented = true };
        // Overwrites the whole file with the full list each time.
        File.WriteAllText(QueuePath(), JsonSerializer.Serialize(items, options));
    }

    public int Count => Load().Count;
}
