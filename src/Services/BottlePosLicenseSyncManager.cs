/*
 * Every five minutes, re-reads the license status of each locally stored business from the cloud
 * API and writes it back with a new row signature. A DispatcherTimer, started when the singleton
 * is created, triggers a background pass. Each pass walks the businesses table, queries the server
 * by device UUID or user UUID, updates the matching rows, pulls users through UserSyncService, and
 * raises SyncCompleted for each business found. A failure that escapes the pass raises SyncFailed
 * once.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using MySql.Data.MySqlClient;
using OBRENEX.Config;

namespace OBRENEX.Services
{
    public class BottlePosLicenseSyncManager
    {
        private static readonly object _lock = new object();
        private static BottlePosLicenseSyncManager? _instance;
        /// <summary>
        /// DispatcherTimer ticks on the dispatcher of the thread that first reads Instance, so that
        /// thread needs a running dispatcher for any check to happen.
        /// </summary>
        private DispatcherTimer? _licenseCheckTimer;
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Stays set for the length of one pass, so ticks that arrive during a pass are dropped
        /// rather than queued.
        /// </summary>
        private bool _isChecking = false;

        public static BottlePosLicenseSyncManager Instance
        {
            get
            {
                // Double-checked locking: the unlocked test skips the lock once the instance
                // exists, and the locked test stops two threads from both constructing it.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new BottlePosLicenseSyncManager();
                        }
                    }
                }
                return _instance;
            }
        }

        public event EventHandler<LicenseSyncEventArgs>? SyncCompleted;
        public event EventHandler<LicenseSyncEventArgs>? SyncFailed;

        private BottlePosLicenseSyncManager()
        {
            SetupLicenseSyncTimer();
        }

        private void SetupLicenseSyncTimer()
        {
            _licenseCheckTimer = new DispatcherTimer();
            _licenseCheckTimer.Tick += LicenseCheckTimer_Tick;
            // The first check comes five minutes after construction; no pass runs at once.
            _licenseCheckTimer.Interval = TimeSpan.FromMinutes(5);
            _licenseCheckTimer.Start();
        }

        private void LicenseCheckTimer_Tick(object? sender, EventArgs e)
        {
            if (_isChecking) return;
            _ = Task.Run(async () => await CheckAndSyncPendingLicensesAsync());
        }

        /// <summary>
        /// Runs inside Task.Run, so SyncCompleted and SyncFailed are raised on a thread-pool
        /// thread, and handlers that touch UI must marshal. Rows are processed one at a time while
        /// the reader stays open; the server lookup, local update and user sync for one business
        /// finish before the next row is read.
        /// </summary>
        private async Task CheckAndSyncPendingLicensesAsync()
        {
            if (_isChecking) return;
            _isChecking = true;

            try
            {
                using var conn = new MySqlConnection(DatabaseConfig.ConnectionString);
                conn.Open();

                // We query any business registered on this machine (either identified by UUID or device UUID)
                // We check server for their current license status based on ALL identifiers
                string bQuery = @"
                        SELECT user_uuid, device_uuid, name, owner_name, phone, city, license_type 
                        FROM businesses 
                        WHERE (device_uuid IS NOT NULL AND device_uuid <> '') OR (user_uuid IS NOT NULL AND user_uuid <> '')";

                using var cmd = new MySqlCommand(bQuery, conn);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string userUuid = reader["user_uuid"]?.ToString() ?? string.Empty;
                    string deviceUuid = reader["device_uuid"]?.ToString() ?? string.Empty;
                    string name = reader["name"]?.ToString() ?? string.Empty;
                    string owner = reader["owner_name"]?.ToString() ?? string.Empty;
                    string phone = reader["phone"]?.ToString() ?? string.Empty;
                    string city = reader["city"]?.ToString() ?? string.Empty;
                    string licenseType = reader["license_type"]?.ToString() ?? string.Empty;

                    // device_uuid is preferred as the server identifier; user_uuid is used when
                    // the device UUID is blank.
                    string identifier = !string.IsNullOrWhiteSpace(deviceUuid) ? deviceUuid : userUuid;

                    if (!string.IsNullOrWhiteSpace(identifier))
                    {
                        // A server miss leaves the row untouched and raises no event for it.
                        var (found, licenseKey, status, licenseStatus, expiry) = await CheckServerForLicenseStatusAsync(identifier);

                        if (found)
                        {
                            // Name, owner, phone, city and license type come from the local row
                            // and only feed the signature; the server supplies the license key,
                            // both statuses and the expiry.
                            UpdateLocalLicense(userUuid, deviceUuid, licenseKey, status, licenseStatus, expiry, name, owner, phone, city, licenseType);

                            try
                            {
                                // A failure to sync users is ignored, so the license update stands
                                // and SyncCompleted is still raised.
                                await UserSyncService.Instance.SyncUsersFromServerAsync(identifier).ConfigureAwait(false);
                            }
                            catch (Exception)
                            {
                            }

                            SyncCompleted?.Invoke(this, new LicenseSyncEventArgs
                            {
                                BusinessName = name,
                                Message = $"License data synchronized for {name}",
                                DeviceUuid = deviceUuid
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here, such as a failed connection, ends the whole pass; businesses
                // after that point wait for the next tick.
                SyncFailed?.Invoke(this, new LicenseSyncEventArgs { Message = ex.Message });
            }
            finally
            {
                // Cleared in finally so that a failed pass does not block later ticks.
                _isChecking = false;
            }
        }

        /// <summary>
        /// Returns found as true with the four license fields only for a success status and a body
        /// whose success is true. A missing data property, a non-boolean success, a timeout or bad
        /// JSON all end in the not-found tuple with null fields.
        /// </summary>
        private async Task<(bool found, string licenseKey, string status, string licenseStatus, string expiry)> CheckServerForLicenseStatusAsync(string deviceUuid)
        {
            try
            {
                string baseUrl = Helpers.ApiUrlResolver.ResolveBaseUrl(
                    OBRENEX.Config.CloudSyncConfig.Instance.ApiBaseUrl,
                    "https://sync.vendor.example");

                var response = await _httpClient.GetAsync($"{baseUrl}/api/obrenex/business/{Uri.EscapeDataString(deviceUuid)}");

                if (response.IsSuccessStatusCode)
                {
                    var resBody = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(resBody);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("success", out var success) && success.GetBoolean())
                    {
                        var data = root.GetProperty("data");
                        string key = GetString(data, "license_key");
                        string stat = GetString(data, "status");
                        string licStat = GetString(data, "license_status");
                        string exp = GetString(data, "license_expiry");

                        return (true, key, stat, licStat, exp);
                    }
                }
            }
            catch (Exception)
            {
            }

            return (false, null, null, null, null);
        }

        private void UpdateLocalLicense(string userUuid, string deviceUuid, string licenseKey, string status, string licenseStatus, string expiry, string name, string owner, string phone, string city, string licenseType)
        {
            try
            {
                using var conn = new MySqlConnection(DatabaseConfig.ConnectionString);
                conn.Open();

                // Resolve user_id to keep signature consistent with sync payload
                string? userId = null;
                // user_id is read from the first row that matches either identity, so the
                // signature uses that row's user_id; when no row matches, null is passed.
                using (var fetchCmd = new MySqlCommand("SELECT user_id FROM businesses WHERE device_uuid = @device OR user_uuid = @uuid LIMIT 1", conn))
                {
                    fetchCmd.Parameters.AddWithValue("@device", deviceUuid ?? "");
                    fetchCmd.Parameters.AddWithValue("@uuid", userUuid ?? "");
                    object? found = fetchCmd.ExecuteScalar();
                    if (found != null && found != DBNull.Value)
                        userId = found.ToString();
                }

                string? normalizedExpiry = Services.LicenseKeyGenerator.NormalizeExpiry(expiry);
                // The signature inputs are the row's current descriptive fields plus the new
                // license values from the server.
                string signature = Services.LicenseKeyGenerator.ComputeBusinessRowSignatureForRecord(
                    userId,
                    userUuid,
                    name,
                    owner,
                    phone,
                    city,
                    licenseKey,
                    status,
                    licenseStatus,
                    licenseType,
                    normalizedExpiry,
                    deviceUuid);

                // Updates every row whose device_uuid or user_uuid matches, not only the first.
                string query = @"
                        UPDATE businesses 
                        SET license_key = @key,
                            status = @status,
                            license_status = @license_status,
                            license_expiry = @expiry,
                            license_signature = @signature,
                            synced_at = @synced
                        WHERE device_uuid = @device OR user_uuid = @uuid";

                using var cmd = new MySqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@key", (object?)licenseKey ?? DBNull.Value);
                // A null status or license status is written as active; a null key or expiry is
                // written as NULL.
                cmd.Parameters.AddWithValue("@status", status ?? "active");
                cmd.Parameters.AddWithValue("@license_status", licenseStatus ?? "active");
                cmd.Parameters.AddWithValue("@expiry", (object?)normalizedExpiry ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@signature", signature);
                cmd.Parameters.AddWithValue("@synced", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("@device", deviceUuid);
                cmd.Parameters.AddWithValue("@uuid", userUuid);

                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stops further ticks; a pass that is already running continues to the end.
        /// </summary>
        public void Stop()
        {
            _licenseCheckTimer?.Stop();
        }

        private string GetString(JsonElement element, string propertyName)
        {
            // Missing properties and JSON nulls both come back as an empty string; other
            // non-string values throw.
            if (element.TryGetProperty(propertyName, out var el) && el.ValueKind != JsonValueKind.Null)
                return el.GetString();
            return string.Empty;
        }
    }

    /// <summary>
    /// SyncFailed fills only Message; SyncCompleted also sets BusinessName and DeviceUuid.
    /// </summary>
    public class LicenseSyncEventArgs : EventArgs
    {
        public string? DeviceUuid { get; set; }
        public string? BusinessName { get; set; }
        public string? Message { get; set; }
    }
}
