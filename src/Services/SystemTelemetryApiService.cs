/*
 * Collects a device fingerprint from DeviceFingerprintHelper and the software version, writes part
 * of it into the local MySQL device_fingerprints table, then posts the full set as JSON to the
 * cloud API. SyncAsync is the single entry point. It returns true only when telemetry is enabled,
 * a base URL resolves and the server answers with a success status. The local write runs before
 * the HTTP request, so the database row is refreshed even when the upload then fails or throws.
 * Every call goes through the lazily created singleton and shares one HttpClient with a 20-second
 * timeout.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using OBRENEX.Config;
using OBRENEX.Helpers;
using MySql.Data.MySqlClient;

namespace OBRENEX.Services
{
    /// <summary>
    /// Sends the device fingerprint (device id, PC name, Windows username, OS version, software version,
    /// processor, RAM, disk serial) to the cloud API and stores it in the local database.
    /// </summary>
    public class SystemTelemetryApiService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode builds exactly one instance, even when
        /// several threads read Instance at the same moment.
        /// </summary>
        private static readonly Lazy<SystemTelemetryApiService> Lazy = new(() => new SystemTelemetryApiService());
        public static SystemTelemetryApiService Instance => Lazy.Value;

        /// <summary>
        /// Reused across calls. A request running past 20 seconds is cancelled and SendAsync
        /// throws; SyncAsync catches nothing, so the exception reaches its caller.
        /// </summary>
        private readonly HttpClient _http = new()
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        public async Task<bool> SyncAsync()
        {
            var config = SystemTelemetryConfig.Instance;
            // Returning false when disabled looks the same to callers as a failed upload.
            if (!config.Enabled)
                return false;

            // A blank or whitespace key is replaced by a fixed literal, so the header below always
            // carries a value.
            var apiKey = string.IsNullOrWhiteSpace(config.ApiKey) ? "YOUR_DEVICE_API_KEY" : config.ApiKey;
            var configuredCloudBase = ApiUrlResolver.Normalize(CloudSyncConfig.Instance.ApiBaseUrl ?? "");
            // The cloud-sync base URL wins, and the telemetry config's own ApiBaseUrl is used only
            // when the normalized cloud URL is blank. A null cloud URL becomes "" before
            // normalizing.
            var baseUrl = !string.IsNullOrWhiteSpace(configuredCloudBase)
                ? configuredCloudBase
                : ApiUrlResolver.Normalize(config.ApiBaseUrl);
            // With no usable URL, the method returns before touching the database or the network.
            if (string.IsNullOrWhiteSpace(baseUrl))
                return false;

            var url = baseUrl + "/api/obrenex/sync-device-fingerprint";
            var deviceId = DeviceFingerprintHelper.GetDeviceId();
            var pcName = DeviceFingerprintHelper.GetPcName();
            var windowsUsername = DeviceFingerprintHelper.GetWindowsUsername();
            var osVersion = DeviceFingerprintHelper.GetOsVersion();

            var payload = new
            {
                device_id = deviceId,
                pc_name = pcName,
                windows_username = windowsUsername,
                os_version = osVersion,
                software_version = LaravelDeviceApiService.GetSoftwareVersion(),
                processor = DeviceFingerprintHelper.GetProcessor(),
                ram = DeviceFingerprintHelper.GetRam(),
                disk_serial = DeviceFingerprintHelper.GetDiskSerial()
            };

            // Only the identity fields, the version and the timestamps are stored locally;
            // processor, RAM and disk serial go only to the API.
            SaveToLocalDatabase(deviceId, pcName, windowsUsername, osVersion);

            using var msg = new HttpRequestMessage(HttpMethod.Post, url);
            msg.Headers.Add("X-Device-Api-Key", apiKey);
            msg.Content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json");

            var response = await _http.SendAsync(msg).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read and discarded, and the result is false whatever it
                // contains.
                _ = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return false;
            }

            return true;
        }

        private void SaveToLocalDatabase(string deviceId, string pcName, string windowsUsername, string osVersion)
        {
            // Any failure while opening the connection or executing is swallowed, so local storage
            // problems never block the upload.
            try
            {
                using var conn = new MySqlConnection(DatabaseConfig.ConnectionString);
                conn.Open();

                // When the insert collides with a unique or primary key, the existing row is
                // updated instead. CreatedAt is not in the update list, so it keeps the first
                // insert's time.
                const string sql = @"
                    INSERT INTO device_fingerprints
                    (device_id, pc_name, windows_username, os_version, software_version, last_seen_at, CreatedAt, UpdatedAt)
                    VALUES (@device_id, @pc_name, @windows_username, @os_version, @software_version, @last_seen_at, @created_at, @updated_at)
                    ON DUPLICATE KEY UPDATE
                        pc_name = VALUES(pc_name),
                        windows_username = VALUES(windows_username),
                        os_version = VALUES(os_version),
                        software_version = VALUES(software_version),
                        last_seen_at = VALUES(last_seen_at),
                        UpdatedAt = VALUES(UpdatedAt)";

                using var cmd = new MySqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@device_id", deviceId);
                cmd.Parameters.AddWithValue("@pc_name", pcName);
                cmd.Parameters.AddWithValue("@windows_username", windowsUsername);
                cmd.Parameters.AddWithValue("@os_version", osVersion);
                cmd.Parameters.AddWithValue("@software_version", LaravelDeviceApiService.GetSoftwareVersion());
                // Timestamps are local wall-clock time, passed as text in the "yyyy-MM-dd
                // HH:mm:ss" form MySQL accepts for datetime.
                cmd.Parameters.AddWithValue("@last_seen_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("@created_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("@updated_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }
    }
}
