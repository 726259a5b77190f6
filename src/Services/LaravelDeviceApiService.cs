/*
 * Makes this device's calls to the cloud server through one shared HttpClient with a 20-second
 * timeout. Every call goes through CreateRequest, which reads CloudSyncConfig at call time for the
 * base URL, API key and device token, and writes bodies as snake_case JSON. RegisterDeviceAsync
 * and SyncDeviceAsync use PostAsync and throw on a non-success status. HeartbeatAsync and
 * CheckVersionAsync return false on a failed status instead. Network errors and timeouts pass out
 * of all four.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using OBRENEX.Config;
using OBRENEX.Helpers;
using OBRENEX.Models.CloudSync;

namespace OBRENEX.Services
{
    /// <summary>
    /// Device calls to the cloud server: register, heartbeat, device sync and the version check.
    /// </summary>
    public class LaravelDeviceApiService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the instance once, even with several threads,
        /// so every caller shares one HttpClient.
        /// </summary>
        private static readonly Lazy<LaravelDeviceApiService> Lazy = new(() => new LaravelDeviceApiService());
        public static LaravelDeviceApiService Instance => Lazy.Value;

        /// <summary>
        /// SnakeCaseLower writes a property such as DeviceId as device_id. The anonymous payloads
        /// already use snake_case names, which pass through unchanged. Case-insensitive reading
        /// lets response names match either way.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true
        };

        private readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        public static string GetSoftwareVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version?.ToString(3) ?? "1.0.0";
            }
            catch { return "1.0.0"; }
        }

        public async Task<RegisterDeviceResponse> RegisterDeviceAsync(RegisterDeviceRequest request)
        {
            var body = await PostAsync("/api/device/register", request).ConfigureAwait(false);
            // A JSON null body gives an empty response object instead of null. Malformed JSON
            // throws a JsonException.
            return JsonSerializer.Deserialize<RegisterDeviceResponse>(body, JsonOptions) ?? new RegisterDeviceResponse();
        }

        /// <summary>
        /// True when the server accepted the heartbeat of this device.
        /// </summary>
        public async Task<bool> HeartbeatAsync()
        {
            var cfg = CloudSyncConfig.Instance;
            using var request = CreateRequest(HttpMethod.Post, "/api/device/heartbeat", new
            {
                device_id = cfg.DeviceId,
                software_version = GetSoftwareVersion()
            });
            // Unlike PostAsync, this does not read the body, and a failure status does not throw.
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }

        public async Task SyncDeviceAsync()
        {
            var cfg = CloudSyncConfig.Instance;
            // Format "o" sends the full round-trip timestamp; a null LastSyncAt goes out as JSON
            // null. The response body is not used.
            await PostAsync("/api/device/sync", new
            {
                device_id = cfg.DeviceId,
                pc_name = DeviceFingerprintHelper.GetPcName(),
                windows_username = DeviceFingerprintHelper.GetWindowsUsername(),
                os_version = DeviceFingerprintHelper.GetOsVersion(),
                software_version = GetSoftwareVersion(),
                last_sync_at = cfg.LastSyncAt?.ToString("o")
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// True when the update manifest names a newer version than this one.
        /// </summary>
        public async Task<bool> CheckVersionAsync()
        {
            using var request = CreateRequest(HttpMethod.Get, "/api/updates/manifest", null);
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return false;

            var manifest = JsonSerializer.Deserialize<UpdateManifestDto>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false), JsonOptions);
            // Both strings must parse as System.Version. For example, remote 2.5.0 against local
            // 2.4.1 gives true. A missing or malformed manifest version gives false.
            return Version.TryParse(manifest?.Version, out var remote)
                && Version.TryParse(GetSoftwareVersion(), out var local)
                && remote > local;
        }

        private async Task<string> PostAsync(string path, object payload)
        {
            using var request = CreateRequest(HttpMethod.Post, path, payload);
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The body is read before the status check but returned only on success. The exception
            // carries just the numeric status and the path.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"Server returned {(int)response.StatusCode} for {path}.");
            return body;
        }

        /// <summary>
        /// Same device headers as UserSyncService: X-Device-Api-Key and the device token as Bearer.
        /// </summary>
        private static HttpRequestMessage CreateRequest(HttpMethod method, string path, object? payload)
        {
            var cfg = CloudSyncConfig.Instance;
            // The path, which starts with a slash, is appended to the resolved base URL as is.
            var baseUrl = ApiUrlResolver.ResolveBaseUrl(cfg.ApiBaseUrl, "https://pos.example");
            var request = new HttpRequestMessage(method, baseUrl + path);
            // GET calls pass null, so they carry no body.
            if (payload != null)
                request.Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");

            // Each header is sent only when its config value is not blank, so a device without
            // credentials calls with neither header.
            if (!string.IsNullOrWhiteSpace(cfg.ApiKey))
                request.Headers.Add("X-Device-Api-Key", cfg.ApiKey);

            if (!string.IsNullOrWhiteSpace(cfg.DeviceToken))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cfg.DeviceToken);

            return request;
        }
    }
}
