/*
 * Holds one audit record: which user took what action on which entity, details with old and new
 * values, when, from which address and with what result.
 */
using System;
using OBRENEX.Models;

namespace OBRENEX.Services
{
    public class AuditLog
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string Action { get; set; }
        public string EntityType { get; set; }
        public int EntityId { get; set; }
        public string Details { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public DateTime ActionDate { get; set; }
        public string IpAddress { get; set; }
        public string Result { get; set; }
    }
}
