/*
 * Pulls business and license records from the cloud API and writes them into the local businesses
 * table. Start runs one sync right away and then every ten minutes. Each sync gathers user UUIDs
 * from the Users and businesses tables and the registry, fetches the remote business record for
 * each, and upserts it with a freshly computed license signature. If an exception reaches
 * SyncBottlePosDataAsync, a one-shot retry timer fires again with a doubling delay until a sync
 * completes. The static helpers let startup code decide whether an active licensed business is
 * already stored locally.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using MySql.Data.MySqlClient;
using OBRENEX.Config;

namespace OBRENEX.Services
{
    public class BottlePosDataSyncService
    {
        /// <summary>
        /// Created on first access to Instance; every caller shares this one instance, its
        /// HttpClient and its two timers.
        /// </summary>
        private static BottlePosDataSyncService _instance;
        private readonly HttpClient _httpClient;
        private Timer _timer;
        private Timer _retryTimer;
        /// <summary>
        /// Number of consecutive failed syncs since the last success; it sets the exponent of the
        /// retry delay and is cleared by ResetRetryState.
        /// </summary>
        private int _retryCount;
        /// <summary>
        /// Retry delays start at 30 seconds and are capped at 5 minutes by the constant below.
        /// </summary>
        private const int InitialRetryDelayMilliseconds = 30000;
        private const int MaxRetryDelayMilliseconds = 300000;

        public static BottlePosDataSyncService Instance => _instance ?? (_instance = new BottlePosDataSyncService());

        private BottlePosDataSyncService()
        {
            // Each remote request is abandoned after 10 seconds; the resulting exception is
            // swallowed in FetchAndSaveBottlePosAsync, so only that UUID is skipped.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        }

        public void Start()
        {
            // A second Start while running does nothing; after Stop both timers are null, so Start
            // builds them anew.
            if (_timer != null) return;

            // 600000 ms is the regular ten-minute sync period, and AutoReset keeps it repeating.
            _timer = new Timer(600000);
            _timer.Elapsed += async (s, e) => await SyncBottlePosDataAsync();
            _timer.AutoReset = true;
            _timer.Start();
            // The retry timer is created but not started here; ScheduleRetry starts it, and with
            // AutoReset false it fires once per start.
            _retryTimer = new Timer(InitialRetryDelayMilliseconds);
            _retryTimer.Elapsed += async (s, e) => await SyncBottlePosDataAsync();
            _retryTimer.AutoReset = false;

            // The first sync starts at once and is not awaited, so Start does not block on network
            // calls; its outcome shows only through the retry state.
            _ = SyncBottlePosDataAsync();
        }

        public void Stop()
        {
            // Stop leaves _retryCount as it is; setting the retry timer to null makes any later
            // ScheduleRetry do nothing.
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;

            _retryTimer?.Stop();
            _retryTimer?.Dispose();
            _retryTimer = null;
        }

        /// <summary>
        /// UUIDs are processed one at a time in the order GetLocalBottlePosUuids returns them. Only
        /// an exception that escapes this loop schedules a retry; finishing the loop, even over an
        /// empty list, counts as success and clears the retry state.
        /// </summary>
        public async Task SyncBottlePosDataAsync()
        {
            try
            {
                List<string> uuids = GetLocalBottlePosUuids();

                foreach (string uuid in uuids)
                {
                    await FetchAndSaveBottlePosAsync(uuid);
                }
            }
            catch (Exception)
            {
                ScheduleRetry();
                return;
            }

            ResetRetryState();
        }

        /// <summary>
        /// Returns true when a license key is present and either status field equals active,
        /// ignoring case; a blank or whitespace key gives false. Example: key set, license_status
        /// Active, status expired gives true.
        /// </summary>
        public static bool ShouldSkipStartupSync(string licenseKey, string licenseStatus, string status, string syncedAt)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                return false;

            bool isActive =
                string.Equals(licenseStatus, "active", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "active", StringComparison.OrdinalIgnoreCase);

            // If login/session already performed sync, avoid redundant startup sync artifacts.
            return isActive;
        }

        /// <summary>
        /// Reads only the one businesses row with a non-blank license key and the latest
        /// last_active, and reports whether ShouldSkipStartupSync accepts it. No row, or any
        /// database error, gives false, so the caller goes on to sync.
        /// </summary>
        public static bool HasExistingSyncedLicenseRecord()
        {
            try
            {
                using var conn = new MySqlConnection(DatabaseConfig.ConnectionString);
                conn.Open();

                using var cmd = new MySqlCommand(@"
                        SELECT license_key, license_status, status, synced_at
                        FROM businesses
                        WHERE license_key IS NOT NULL
                          AND TRIM(license_key) != ''
                        ORDER BY last_active DESC
                        LIMIT 1", conn);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // NULL columns reach ShouldSkipStartupSync as empty strings.
                    string licenseKey = reader["license_key"]?.ToString() ?? string.Empty;
                    string licenseStatus = reader["license_status"]?.ToString() ?? string.Empty;
                    string status = reader["status"]?.ToString() ?? string.Empty;
                    string syncedAt = reader["synced_at"]?.ToString() ?? string.Empty;

                    if (ShouldSkipStartupSync(licenseKey, licenseStatus, status, syncedAt))
                        return true;
                }
            }
            catch (Exception)
            {
                // Never block startup due to lookup failure.
            }

            return false;
        }

        /// <summary>
        /// Without a retry timer, before Start or after Stop, a failed sync is not retried.
        /// </summary>
        private void ScheduleRetry()
        {
            if (_retryTimer == null)
                return;

            // The delay is 30 s times 2 to the power of the failure count, with the exponent
            // capped at 4 and the result capped at 300000 ms. Counts 0, 1, 2 and 3 give 30, 60,
            // 120 and 240 seconds; count 4 or more gives 480 s, which the cap cuts to 300 s.
            int nextDelay = Math.Min(
                MaxRetryDelayMilliseconds,
                InitialRetryDelayMilliseconds * (int)Math.Pow(2, Math.Min(4, _retryCount)));

            // The count grows after the delay is computed, so the first retry after a reset waits
            // 30 seconds.
            _retryCount++;
            // Setting Interval on a running System.Timers.Timer restarts its countdown, so a later
            // failure pushes back a pending retry.
            _retryTimer.Interval = nextDelay;
            _retryTimer.Start();
        }

        private void ResetRetryState()
        {
            _retryCount = 0;
            // Stopping the retry timer cancels any pending retry once a sync has succeeded,
            // including a success from the regular timer.
            _retryTimer?.Stop();
        }

        /// <summary>
        /// Builds a duplicate-free list from Users.user_uuid, then businesses.user_uuid, then one
        /// registry value, comparing strings exactly and case-sensitively. A database error ends
        /// collection and returns whatever was gathered so far, and in that case the registry is
        /// not read.
        /// </summary>
        private List<string> GetLocalBottlePosUuids()
        {
            List<string> uuids = new List<string>();
            
            try
            {
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new MySqlCommand("SELECT DISTINCT user_uuid FROM Users WHERE user_uuid IS NOT NULL", conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string val = reader["user_uuid"]?.ToString();
                            if (!string.IsNullOrEmpty(val) && !uuids.Contains(val))
                                uuids.Add(val);
                        }
                    }
                    
                    using (var cmd = new MySqlCommand("SELECT DISTINCT user_uuid FROM businesses WHERE user_uuid IS NOT NULL", conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string val = reader["user_uuid"]?.ToString();
                            if (!string.IsNullOrEmpty(val) && !uuids.Contains(val))
                                uuids.Add(val);
                        }
                    }
                }
                
                // Also check registry for device_uuid/user_uuid
                try
                {
                    // Reads HKCU\Software\OBRENEX; DeviceUuid wins, and UserUuid is used only when
                    // DeviceUuid is missing or empty. A registry error is ignored and the database
                    // results are kept.
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\OBRENEX"))
                    {
                        if (key != null)
                        {
                            string regVal = key.GetValue("DeviceUuid")?.ToString();
                            if (string.IsNullOrEmpty(regVal))
                                regVal = key.GetValue("UserUuid")?.ToString();
                                
                            if (!string.IsNullOrEmpty(regVal) && !uuids.Contains(regVal))
                                uuids.Add(regVal);
                                
                            key.Close();
                        }
                    }
                }
                catch { }
            }
            catch { }
            
            return uuids;
        }

        /// <summary>
        /// Fetches one business record by UUID and passes its data object to SaveBottlePosToLocal.
        /// A blank UUID, a non-success HTTP status, a missing or false success flag, or a missing
        /// data property ends the call quietly; a timeout, malformed JSON or a non-boolean success
        /// value throws and is swallowed, so one bad UUID never stops the loop in
        /// SyncBottlePosDataAsync.
        /// </summary>
        private async Task FetchAndSaveBottlePosAsync(string UserUuid)
        {
            try
            {
                if (string.IsNullOrEmpty(UserUuid)) return;

                // ApiUrlResolver resolves the configured API base URL against a built-in fallback
                // address.
                string baseUrl = Helpers.ApiUrlResolver.ResolveBaseUrl(
                    Config.CloudSyncConfig.Instance.ApiBaseUrl,
                    "https://sync.vendor.example");

                // The UUID is escaped as a path segment so characters such as slashes cannot
                // change the route.
                HttpResponseMessage response = await _httpClient.GetAsync(
                    $"{baseUrl}/api/obrenex/business/{Uri.EscapeDataString(UserUuid)}");
                if (!response.IsSuccessStatusCode) return;

                string responseBody = await response.Content.ReadAsStringAsync();
                using JsonDocument doc = JsonDocument.Parse(responseBody);
                
                if (!doc.RootElement.TryGetProperty("success", out var successEl) || !successEl.GetBoolean())
                    return;

                if (!doc.RootElement.TryGetProperty("data", out var data))
                    return;

                SaveBottlePosToLocal(data);
            }
            catch { }
        }

        /// <summary>
        /// Merges the remote record with any existing local row and upserts it. Missing JSON
        /// properties become empty strings and JSON nulls become null. A non-string property value
        /// throws, and the final catch then drops the whole save.
        /// </summary>
        private void SaveBottlePosToLocal(JsonElement data)
        {
            try
            {
                string uuid = GetString(data, "uuid");
                string name = GetString(data, "name");
                string owner = GetString(data, "owner_name");
                string phone = GetString(data, "phone");
                string city = GetString(data, "city");
                string licenseKey = GetString(data, "license_key");
                string status = GetString(data, "status");
                string licenseStatus = GetString(data, "license_status");
                string licenseType = GetString(data, "license_type");
                string expiry = GetString(data, "license_expiry");
                string deviceUuid = GetString(data, "device_uuid");
                // The UUID used to match and write the row is the payload user_uuid, or else the
                // local user_uuid found by device UUID or response UUID.
                string resolvedBusinessUuid = ResolveBusinessUserUuid(data, deviceUuid, uuid);

                // Look up existing business rows by device_uuid OR user_uuid (prefer fetching them to preserve columns)
                object existingUserId = null;
                string existingBusinessUuid = string.Empty;
                string existingLicenseType = string.Empty;

                // With neither identity there is nothing to match, so the existing-row values stay
                // empty and no user_id is carried over.
                if (!string.IsNullOrWhiteSpace(deviceUuid) || !string.IsNullOrWhiteSpace(resolvedBusinessUuid))
                {
                    using (var fetchConn = new MySqlConnection(DatabaseConfig.ConnectionString))
                    {
                        fetchConn.Open();
                        // Only the first matching row is read; its user_id, user_uuid and
                        // license_type fill gaps in the remote data.
                        using (var fetchCmd = new MySqlCommand("SELECT user_id, user_uuid, license_type FROM businesses WHERE device_uuid = @device OR user_uuid = @uuid LIMIT 1", fetchConn))
                        {
                            fetchCmd.Parameters.AddWithValue("@device", deviceUuid ?? string.Empty);
                            fetchCmd.Parameters.AddWithValue("@uuid", resolvedBusinessUuid ?? string.Empty);
                            using (var reader = fetchCmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    if (reader["user_id"] != DBNull.Value)
                                        existingUserId = reader["user_id"];
                                    existingBusinessUuid = reader["user_uuid"]?.ToString() ?? string.Empty;
                                    existingLicenseType = reader["license_type"]?.ToString() ?? string.Empty;
                                }
                            }
                        }
                    }
                }

                // License type falls back from the payload to the stored value and then to trial;
                // for example, an empty payload value with an empty stored value gives trial.
                if (string.IsNullOrWhiteSpace(licenseType))
                    licenseType = !string.IsNullOrWhiteSpace(existingLicenseType) ? existingLicenseType : "trial";

                // The stored user_uuid comes from the resolved UUID, then the payload uuid, then
                // the one already on the local row.
                string businessUuid = !string.IsNullOrWhiteSpace(resolvedBusinessUuid)
                    ? resolvedBusinessUuid
                    : (!string.IsNullOrWhiteSpace(uuid) ? uuid : existingBusinessUuid);
                string normalizedExpiry = Services.LicenseKeyGenerator.NormalizeExpiry(expiry);
                // If NormalizeExpiry yields nothing, the raw expiry string from the payload is
                // stored instead.
                string persistedExpiry = !string.IsNullOrWhiteSpace(normalizedExpiry) ? normalizedExpiry : expiry;
                // The signature is computed over the same values written below, including the
                // expiry as stored. If the written values change without the same change here, the
                // stored signature no longer matches the row.
                string signature = Services.LicenseKeyGenerator.ComputeBusinessRowSignatureForRecord(
                    existingUserId,
                    businessUuid,
                    name,
                    owner,
                    phone,
                    city,
                    licenseKey,
                    status,
                    licenseStatus,
                    licenseType,
                    persistedExpiry,
                    deviceUuid);

                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    // Which existing row counts as a duplicate depends on the table's unique keys.
                    // On a duplicate, user_uuid is left as it is, user_id keeps its current value
                    // unless that is NULL, and every other listed column takes the new value.
                    string q = @"
                        INSERT INTO businesses 
                        (user_id, user_uuid, name, owner_name, phone, city, license_key, status, license_status, 
                         license_type, license_expiry, license_signature, device_uuid, software_version, last_active, synced_at)
                        VALUES (@user_id, @uuid, @name, @owner, @phone, @city, @license_key, @status, @license_status,
                                @license_type, @expiry, @license_signature, @device_uuid, @version, @last_active, @synced_at)
                        ON DUPLICATE KEY UPDATE
                            user_id = COALESCE(user_id, VALUES(user_id)),
                            name = VALUES(name),
                            owner_name = VALUES(owner_name),
                            phone = VALUES(phone),
                            city = VALUES(city),
                            license_key = VALUES(license_key),
                            status = VALUES(status),
                            license_status = VALUES(license_status),
                            license_type = VALUES(license_type),
                            license_expiry = VALUES(license_expiry),
                            license_signature = VALUES(license_signature),
                            device_uuid = VALUES(device_uuid),
                            software_version = VALUES(software_version),
                            last_active = VALUES(last_active),
                            synced_at = VALUES(synced_at)";
                            
                    using var cmd = new MySqlCommand(q, conn);
                    // DBNull means no known user_id, so the insert stores NULL.
                    cmd.Parameters.AddWithValue("@user_id", existingUserId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@uuid", businessUuid);
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.Parameters.AddWithValue("@owner", owner);
                    cmd.Parameters.AddWithValue("@phone", phone);
                    cmd.Parameters.AddWithValue("@city", city);
                    cmd.Parameters.AddWithValue("@license_key", licenseKey);
                    cmd.Parameters.AddWithValue("@status", status);
                    cmd.Parameters.AddWithValue("@license_status", licenseStatus);
                    cmd.Parameters.AddWithValue("@license_type", licenseType);
                    cmd.Parameters.AddWithValue("@expiry", persistedExpiry);
                    cmd.Parameters.AddWithValue("@license_signature", signature);
                    cmd.Parameters.AddWithValue("@device_uuid", deviceUuid);
                    // software_version is taken straight from the payload and is not part of the
                    // signature.
                    cmd.Parameters.AddWithValue("@version", GetString(data, "software_version"));
                    // last_active and synced_at both get the local time in MySQL DATETIME text
                    // form; HasExistingSyncedLicenseRecord orders rows by last_active.
                    cmd.Parameters.AddWithValue("@last_active", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@synced_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the payload user_uuid when present. Otherwise it looks up a local businesses row
        /// whose device_uuid or user_uuid equals the device UUID, or the response uuid when there
        /// is no device UUID. No match, or a database error, gives an empty string.
        /// </summary>
        private string ResolveBusinessUserUuid(JsonElement data, string deviceUuid, string responseUuid)
        {
            string direct = GetString(data, "user_uuid");
            if (!string.IsNullOrWhiteSpace(direct))
                return direct;

            string lookupIdentity = !string.IsNullOrWhiteSpace(deviceUuid) ? deviceUuid : responseUuid;
            if (string.IsNullOrWhiteSpace(lookupIdentity))
                return string.Empty;

            try
            {
                using var conn = new MySqlConnection(DatabaseConfig.ConnectionString);
                conn.Open();
                using var cmd = new MySqlCommand("SELECT user_uuid FROM businesses WHERE device_uuid = @device OR user_uuid = @device LIMIT 1", conn);
                cmd.Parameters.AddWithValue("@device", lookupIdentity);
                string fromLocal = cmd.ExecuteScalar()?.ToString();
                if (!string.IsNullOrWhiteSpace(fromLocal))
                    return fromLocal;
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns an empty string for a missing property but null for a JSON null, and throws for
        /// a non-string value.
        /// </summary>
        private string GetString(JsonElement el, string prop)
        {
            if (el.TryGetProperty(prop, out var val))
                return val.GetString();
            return "";
        }
    }
}
