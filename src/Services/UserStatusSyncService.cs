/*
 * Periodically pulls user activation flags from the business endpoint of the cloud API and copies
 * them into the local Users table. A System.Timers timer fires every five minutes, and Start also
 * runs one pass immediately. Each pass walks every local user, fetches the device's user list
 * using the configured device id, finds the matching username case-insensitively and writes its
 * is_active value. Network, parsing and database errors are all swallowed, so a pass never throws
 * and a user keeps their local IsActive value whenever a step fails.
 */
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Timers;
using OBRENEX.Config;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Helpers;
using MySql.Data.MySqlClient;

namespace OBRENEX.Services
{
    /// <summary>
    /// Service to periodically sync all users status from admin panel
    /// </summary>
    public class UserStatusSyncService
    {
        /// <summary>
        /// Created on first access to Instance.
        /// </summary>
        private static UserStatusSyncService? _instance;
        private readonly HttpClient _httpClient;
        private readonly UserService _userService;
        private System.Timers.Timer? _timer;
        
        public static UserStatusSyncService Instance => _instance ?? (_instance = new UserStatusSyncService());
        
        /// <summary>
        /// Base API URL from CloudSyncConfig (environment-aware)
        /// </summary>
        private string ApiUrl => ApiUrlResolver.ResolveBaseUrl(CloudSyncConfig.Instance.ApiBaseUrl, "https://pos.example") + "/api/obrenex/business";
        
        private UserStatusSyncService()
        {
            // A request over 8 seconds throws on timeout, and SyncSingleUserAsync catches it.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            _userService = new UserService();
        }
        
        /// <summary>
        /// Start periodic sync - runs every 5 minutes
        /// </summary>
        public void Start()
        {
            // A second Start is ignored while a timer exists. Stop clears it, so Start can run
            // again afterwards.
            if (_timer != null)
                return;
                
            _timer = new System.Timers.Timer(300000); // 5 minutes
            // Elapsed is raised on a thread-pool thread. Exceptions from the pass are already
            // swallowed inside it.
            _timer.Elapsed += async (s, e) => await SyncAllUsersStatusAsync();
            _timer.AutoReset = true;
            _timer.Start();
            
            // Run initial sync
            _ = SyncAllUsersStatusAsync();
        }
        
        /// <summary>
        /// Stop periodic sync
        /// </summary>
        public void Stop()
        {
            _timer?.Stop();
            // The timer is disposed and then nulled, so the next Start builds a fresh one.
            _timer?.Dispose();
            _timer = null;
        }
        
        /// <summary>
        /// Sync all users status from admin panel
        /// </summary>
        public async System.Threading.Tasks.Task SyncAllUsersStatusAsync()
        {
            try
            {
                // Get all local users
                var localUsers = _userService.GetAllUsers();
                
                // Users are handled one after another, and each one makes its own HTTP request for
                // the same device.
                foreach (var user in localUsers)
                {
                    await SyncSingleUserAsync(user.Username);
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Sync single user's status
        /// </summary>
        private async System.Threading.Tasks.Task SyncSingleUserAsync(string username)
        {
            try
            {
                // Get device ID
                var config = CloudSyncConfig.Instance;
                // Without a device id no request is made, and every user keeps their local status.
                var deviceId = !string.IsNullOrWhiteSpace(config.DeviceId) ? config.DeviceId : string.Empty;
                
                if (string.IsNullOrWhiteSpace(deviceId))
                    return;
                
                // Call API to get user status
                var response = await _httpClient.GetAsync($"{ApiUrl}/{Uri.EscapeDataString(deviceId)}");
                
                if (!response.IsSuccessStatusCode)
                    return;
                
                var content = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(content);
                
                // A missing "success" property and a false value both abort. A non-boolean value
                // makes GetBoolean throw, which the catch below absorbs.
                if (!doc.RootElement.TryGetProperty("success", out var success) || !success.GetBoolean())
                    return;
                
                if (!doc.RootElement.TryGetProperty("data", out var data) || 
                    !data.TryGetProperty("users", out var users))
                    return;
                
                // Find the user and update status
                foreach (var user in users.EnumerateArray())
                {
                    // A missing or null username comes back as empty, so such an entry can match
                    // only an empty local username.
                    var remoteUsername = GetString(user, "username");
                    if (string.Equals(remoteUsername, username, StringComparison.OrdinalIgnoreCase))
                    {
                        // Get is_active status
                        var isActive = false;
                        // A missing or null is_active counts as false, so the local user is
                        // deactivated.
                        if (user.TryGetProperty("is_active", out var isActiveProp) && 
                            isActiveProp.ValueKind != JsonValueKind.Null)
                        {
                            isActive = isActiveProp.GetBoolean();
                        }
                        
                        // Update local user's status
                        UpdateLocalUserStatus(username, isActive);
                        // The first match wins, and later remote entries with the same name are
                        // ignored.
                        break;
                    }
                }
            }
            catch
            {
                // Silent fail - keep local credentials working
            }
        }
        
        /// <summary>
        /// Returns empty for a missing or null property. GetString throws for any other non-string
        /// kind, and the caller catches that.
        /// </summary>
        private static string GetString(System.Text.Json.JsonElement element, string propertyName)
        {
            return element.TryGetProperty(propertyName, out var prop) && prop.ValueKind != JsonValueKind.Null
                ? prop.GetString() ?? string.Empty
                : string.Empty;
        }
        
        private void UpdateLocalUserStatus(string username, bool isActive)
        {
            // Connection or SQL failures are swallowed, leaving the stored value unchanged.
            try
            {
                using var conn = new MySqlConnection(DatabaseConfig.ConnectionString);
                conn.Open();
                
                // Updates every row with this username. An unknown username silently affects zero
                // rows. The flag is stored as 1 or 0.
                var cmd = new MySqlCommand("UPDATE Users SET IsActive = @isActive WHERE Username = @username", conn);
                cmd.Parameters.AddWithValue("@isActive", isActive ? 1 : 0);
                cmd.Parameters.AddWithValue("@username", username);
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }
        }
    }
}
