/*
 * A queued sync entry holding its type, its JSON payload text and its creation time as a string.
 */
using System;

namespace OBRENEX.Models.CloudSync
{
    public class PendingSyncItem
    {
        public string? Type { get; set; }
        public string? PayloadJson { get; set; }
        public string? CreatedAt { get; set; }
    }
}
