using System;
using System.Collections.Generic;

namespace OBRENEX.Models
{
    /// <summary>
    /// Account read from either Users (owners) or EmployeeUsers; IsEmployee tells which table the row
    /// came from, and Permissions holds the normalized keys from UserPermissions.
    /// </summary>
    public class User
    {
        public int Id { get; set; }
        public int? user_id { get; set; }
        public string? user_uuid { get; set; }
        public string Username { get; set; }
        public string PasswordHash { get; set; }
        public string FullName { get; set; }
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }
        public string Role { get; set; }
        public bool is_owner { get; set; }
        public bool IsEmployee { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime? LastLoginDate { get; set; }
        public List<string>? Permissions { get; set; }
    }
}
