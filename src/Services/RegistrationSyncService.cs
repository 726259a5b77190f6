using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using OBRENEX.Config;
using OBRENEX.Helpers;

namespace OBRENEX.Services
{
    public class RegistrationSyncService
    {
        private static readonly Lazy<RegistrationSyncService> _instance =
            new Lazy<RegistrationSyncService>(() => new RegistrationSyncService());

        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private int _retryScheduled;
        private int _retryCount;
        private const int InitialRetryDelaySeconds = 30;
        private const int MaxRetryDelaySeconds = 300;

        private RegistrationSyncService()
        {
            NetworkConnectivityService.Instance.NetworkStatusChanged += async (_, e) =>
            {
                if (!e.IsOnline)
                    return;

                try
                {
                    await SyncPendingRegistrationsAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
#if DEBUG
                    System.Diagnostics.Debug.WriteLine($"[REGISTRATION] Background retry error: {ex.Message}");
#endif
                }
            };
        }

        public static RegistrationSyncService Instance => _instance.Value;

        public event Action<string> OnSyncProgress;
        public event Action<string> OnSyncSuccess;
        public event Action<string> OnSyncError;

        public async Task<RegistrationSyncResult> RegisterBottlePosAsync(
            string businessName,
            string ownerName,
            string phone,
            string city,
            string deviceUuid = null,
            string userUuid = null)
        {
            var result = new RegistrationSyncResult { Success = false };

            try
            {
                OnSyncProgress?.Invoke("Saving registration locally...");
                string resolvedDeviceUuid = deviceUuid ?? DeviceFingerprintHelper.GetDeviceId();

                var localLicense = SaveToLocalDatabase(
                    businessName,
                    ownerName,
                    phone,
                    city,
                    resolvedDeviceUuid,
                    userUuid);

                OnSyncProgress?.Invoke("Saved locally. Attempting to sync to server...");

                string resolvedUserUuid = !string.IsNullOrWhiteSpace(userUuid)
                    ? userUuid
                    : GetUserUuidFromLocalDatabase(resolvedDeviceUuid);

                var serverResult = await SyncToLaravelAsync(
                    businessName,
                    ownerName,
                    phone,
                    city,
                    resolvedDeviceUuid,
                    localLicense.LicenseKey,
                    localLicense.LicenseType,
                    localLicense.LicenseExpiry,
                    "pending",
                    "pending",
                    resolvedUserUuid);

                if (serverResult.Success)
                {
                    UpdateLocalWithServerData(
                        resolvedDeviceUuid,
                        serverResult.LicenseKey,
                        serverResult.LicenseExpiry,
                        serverResult.LicenseType,
                        serverResult.Status,
                        serverResult.LicenseStatus,
                        serverResult.Name,
                        serverResult.OwnerName,
                        serverResult.Phone,
                        serverResult.City);

                    result.Success = true;
                    result.Message = "Registration synced with server successfully";
                    result.LicenseKey = serverResult.LicenseKey;
                    result.Status = serverResult.Status;
                    result.LicenseStatus = serverResult.LicenseStatus;
                    result.LicenseExpiry = serverResult.LicenseExpiry;
                    result.LicenseType = serverResult.LicenseType;
                    OnSyncSuccess?.Invoke("Registration synced and license generated");
                }
                else
                {
                    result.Success = true;
                    result.Message = "Saved locally (server sync pending)";
                    result.IsOfflineSync = true;
                    result.LicenseKey = localLicense.LicenseKey;
                    result.Status = "active";
                    result.LicenseStatus = "active";
                    result.LicenseExpiry = localLicense.LicenseExpiry;
                    result.LicenseType = localLicense.LicenseType;
                    OnSyncProgress?.Invoke("Registration saved locally. Will sync when online.");

                    ScheduleRetry();
                }

                result.DeviceUuid = resolvedDeviceUuid;
                return result;
            }
            catch (Exception ex)
            {
                OnSyncError?.Invoke(ex.Message);
                result.Success = false;
                result.Message = "Registration error: " + ex.Message;
                return result;
            }
        }

        public async Task<bool> SyncPendingRegistrationsAsync()
        {
            try
            {
                if (!NetworkConnectivityService.Instance.IsOnline)
                {
                    ScheduleRetry();
                    OnSyncProgress?.Invoke("Network unavailable. Pending registration sync will retry automatically.");
                    return false;
                }

                OnSyncProgress?.Invoke("Syncing pending registrations...");

                bool hadFailure = false;

                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    EnsureBusinessesTableColumns(conn);

                    string querySQL = @"
                        SELECT user_uuid, name, owner_name, phone, city, device_uuid, license_key, license_type, license_expiry, status, license_status
                        FROM businesses 
                        WHERE synced_at IS NULL OR TRIM(synced_at) = ''
                        LIMIT 10";

                    using (var cmd = new MySqlCommand(querySQL, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        bool hasPending = false;
                        while (reader.Read())
                        {
                            hasPending = true;
                            string user_uuid = reader[0]?.ToString() ?? string.Empty;
                            string name = reader[1]?.ToString() ?? string.Empty;
                            string owner = reader[2]?.ToString() ?? string.Empty;
                            string phone = reader[3]?.ToString() ?? string.Empty;
                            string city = reader[4]?.ToString() ?? string.Empty;
                                string deviceUuidValue = reader[5]?.ToString() ?? string.Empty;
                            string license_key = reader[6]?.ToString();
                            string licenseType = reader[7]?.ToString();
                            string license_expiry = reader[8]?.ToString();

                            var syncResult = await SyncToLaravelAsync(
                                name,
                                owner,
                                phone,
                                city,
                                deviceUuidValue,
                                license_key,
                                licenseType,
                                license_expiry,
                                "pending",
                                "pending",
                                user_uuid);

                            if (syncResult.Success)
                            {
                                UpdateLocalWithServerData(
                                    deviceUuidValue,
                                    syncResult.LicenseKey,
                                    syncResult.LicenseExpiry,
                                    syncResult.LicenseType,
                                    syncResult.Status,
                                    syncResult.LicenseStatus,
                                    syncResult.Name,
                                    syncResult.OwnerName,
                                    syncResult.Phone,
                                    syncResult.City);
#if DEBUG
                                System.Diagnostics.Debug.WriteLine($"[REGISTRATION] Synced: {name} ({user_uuid})");
#endif
                            }
                            else
                            {
                                hadFailure = true;
#if DEBUG
                                System.Diagnostics.Debug.WriteLine($"[REGISTRATION] Failed to sync {user_uuid}");
#endif
                            }
                        }

                        if (hasPending)
                        {
                            if (hadFailure)
                            {
                                ScheduleRetry();
                                OnSyncError?.Invoke("Some pending registrations could not be synced. Retrying automatically.");
                                return false;
                            }

                            ResetRetryState();
                            OnSyncSuccess?.Invoke("Pending registrations synced");
                            return true;
                        }
                    }
                }

                ResetRetryState();
                return true;
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[REGISTRATION] Sync error: {ex.Message}");
#endif
                ScheduleRetry();
                OnSyncError?.Invoke("Sync error: " + ex.Message);
                return false;
            }
        }

        private void ScheduleRetry()
        {
            if (Interlocked.Exchange(ref _retryScheduled, 1) == 1)
                return;

            int delaySeconds = Math.Min(MaxRetryDelaySeconds, InitialRetryDelaySeconds * (int)Math.Pow(2, Math.Min(4, _retryCount)));
            _retryCount++;

            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds)).ConfigureAwait(false);
                // Cleared before the run, so a run that fails again schedules the next retry.
                Interlocked.Exchange(ref _retryScheduled, 0);
                await SyncPendingRegistrationsAsync().ConfigureAwait(false);
            });
        }

        private void ResetRetryState()
        {
            _retryCount = 0;
            Interlocked.Exchange(ref _retryScheduled, 0);
        }

        private async Task<LaravelSyncResult> SyncToLaravelAsync(
            string businessName,
            string ownerName,
            string phone,
            string city,
            string deviceUuid,
            string licenseKey = null,
            string licenseType = null,
            string licenseExpiry = null,
            string status = null,
            string licenseStatus = null,
            string userUuid = null)
        {
            var result = new LaravelSyncResult { Success = false };

            try
            {
                string laravelUrl = OBRENEX.Helpers.ApiUrlResolver.ResolveBaseUrl(
                    OBRENEX.Config.CloudSyncConfig.Instance.ApiBaseUrl,
                    "https://pos.grocery-pos.example");

                var payload = new
                {
                    business_name = businessName.Trim(),
                    owner_name = ownerName.Trim(),
                    phone = phone.Trim(),
                    city = city.Trim(),
                    device_uuid = deviceUuid,
                    user_uuid = string.IsNullOrWhiteSpace(userUuid) ? null : userUuid,
                    software_version = LaravelDeviceApiService.GetSoftwareVersion(),
                    license_key = licenseKey,
                    license_type = licenseType,
                    license_expiry = licenseExpiry,
                    status = string.IsNullOrWhiteSpace(status) ? "active" : status,
                    license_status = string.IsNullOrWhiteSpace(licenseStatus) ? "active" : licenseStatus
                };

                string registerUrl = laravelUrl + "/api/obrenex/register";

                using (var request = new HttpRequestMessage(HttpMethod.Post, registerUrl))
                {
                    request.Content = new StringContent(
                        JsonSerializer.Serialize(payload, _jsonOptions),
                        Encoding.UTF8,
                        "application/json");

                    var response = await _http.SendAsync(request);
                    var content = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        result.Success = false;
                        return result;
                    }

                    var json = JsonSerializer.Deserialize<JsonElement>(content, _jsonOptions);

                    if (json.TryGetProperty("success", out var success) && success.GetBoolean())
                    {
                        if (json.TryGetProperty("data", out var data))
                        {
                            result.Success = true;
                            result.LicenseKey = data.TryGetProperty("license_key", out var licKey) ? licKey.GetString() : licenseKey;
                            result.Status = data.TryGetProperty("status", out var st) ? st.GetString() : (status ?? "active");
                            result.LicenseStatus = data.TryGetProperty("license_status", out var ls) ? ls.GetString() : (licenseStatus ?? "active");
                            result.LicenseType = data.TryGetProperty("license_type", out var lt) ? lt.GetString() : (licenseType ?? "trial");
                            result.Name = data.TryGetProperty("name", out var name) ? name.GetString() : null;
                            result.OwnerName = data.TryGetProperty("owner_name", out var owner) ? owner.GetString() : null;
                            result.Phone = data.TryGetProperty("phone", out var phoneValue) ? phoneValue.GetString() : null;
                            result.City = data.TryGetProperty("city", out var cityValue) ? cityValue.GetString() : null;
                            result.LicenseExpiry = data.TryGetProperty("license_expiry", out var le) ? le.GetString() : licenseExpiry;
                        }
                    }
                }

                return result;
            }
            catch (HttpRequestException ex)
            {
                result.Success = false;
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[REGISTRATION] HTTP error: {ex.Message}");
#endif
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[REGISTRATION] Sync error: {ex.Message}");
#endif
                return result;
            }
        }

        private (string LicenseKey, string LicenseType, string LicenseExpiry) SaveToLocalDatabase(
            string businessName,
            string ownerName,
            string phone,
            string city,
            string deviceUuid,
            string userUuid = null)
        {
            try
            {
                string licenseKey = null;
                string licenseType = null;
                string licenseExpiry = null;

                        using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                            EnsureBusinessesTableColumns(conn);
                    DeleteOldUnsyncedRecordsForDevice(deviceUuid);

                    string uuid = string.IsNullOrWhiteSpace(userUuid)
                        ? Guid.NewGuid().ToString()
                        : userUuid;

                            var trialLicense = LicenseKeyGenerator.GenerateTrialLicense(7);
                            licenseKey = trialLicense.Key;
                            licenseType = trialLicense.Type;
                            licenseExpiry = trialLicense.ExpiryDate.ToString("yyyy-MM-dd HH:mm:ss");

                            string? userIdStr = null;
                            using (var cmd = new MySqlCommand("SELECT user_id FROM businesses WHERE device_uuid = @device OR user_uuid = @uuid LIMIT 1", conn))
                            {
                                cmd.Parameters.AddWithValue("@device", deviceUuid ?? "");
                                cmd.Parameters.AddWithValue("@uuid", uuid ?? "");
                                var res = cmd.ExecuteScalar();
                                if (res != null && res != DBNull.Value)
                                    userIdStr = res.ToString();
                            }
                            var normalizedExpiry = LicenseKeyGenerator.NormalizeExpiry(licenseExpiry);
                            var rowSignature = LicenseKeyGenerator.ComputeBusinessRowSignatureForRecord(
                                userIdStr, uuid, businessName.Trim(), ownerName.Trim(), phone.Trim(), city.Trim(),
                                licenseKey, "active", "active", licenseType, normalizedExpiry, deviceUuid);

                    string updateSQL = @"
                        UPDATE businesses
                        SET user_uuid = @uuid,
                            name = @name,
                            owner_name = @owner,
                            phone = @phone,
                            city = @city,
                            license_key = @license_key,
                            status = @status,
                            license_status = @licstatus,
                            license_type = @license_type,
                            license_expiry = @license_expiry,
                            license_signature = @license_signature,
                            software_version = @version,
                            last_active = @last,
                            synced_at = @synced
                        WHERE device_uuid = @device";

                    using (var cmd = new MySqlCommand(updateSQL, conn))
                    {
                        cmd.Parameters.AddWithValue("@uuid", uuid);
                        cmd.Parameters.AddWithValue("@name", businessName.Trim());
                        cmd.Parameters.AddWithValue("@owner", ownerName.Trim());
                        cmd.Parameters.AddWithValue("@phone", phone.Trim());
                        cmd.Parameters.AddWithValue("@city", city.Trim());
                        cmd.Parameters.AddWithValue("@license_key", licenseKey);
                        cmd.Parameters.AddWithValue("@status", "active");
                        cmd.Parameters.AddWithValue("@licstatus", "active");
                        cmd.Parameters.AddWithValue("@license_type", licenseType);
                        cmd.Parameters.AddWithValue("@license_expiry", normalizedExpiry);
                        cmd.Parameters.AddWithValue("@license_signature", rowSignature);
                        cmd.Parameters.AddWithValue("@device", deviceUuid);
                        cmd.Parameters.AddWithValue("@version", LaravelDeviceApiService.GetSoftwareVersion());
                        cmd.Parameters.AddWithValue("@last", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@synced", DBNull.Value);

                        int affected = cmd.ExecuteNonQuery();
                        if (affected > 0)
                            return (licenseKey, licenseType, licenseExpiry);
                    }

                    string insertSQL = @"
                        INSERT INTO businesses 
                        (user_uuid, name, owner_name, phone, city, license_key, status, license_status, license_type, license_expiry, license_signature, 
                         device_uuid, software_version, last_active, synced_at)
                        VALUES (@uuid, @name, @owner, @phone, @city, @license_key, @status, @licstatus, @license_type, @license_expiry, @license_signature,
                                @device, @version, @last, @synced)";

                    using (var cmd = new MySqlCommand(insertSQL, conn))
                    {
                        cmd.Parameters.AddWithValue("@uuid", uuid);
                        cmd.Parameters.AddWithValue("@name", businessName.Trim());
                        cmd.Parameters.AddWithValue("@owner", ownerName.Trim());
                        cmd.Parameters.AddWithValue("@phone", phone.Trim());
                        cmd.Parameters.AddWithValue("@city", city.Trim());
                        cmd.Parameters.AddWithValue("@license_key", licenseKey);
                        cmd.Parameters.AddWithValue("@status", "active");
                        cmd.Parameters.AddWithValue("@licstatus", "active");
                        cmd.Parameters.AddWithValue("@license_type", licenseType);
                        cmd.Parameters.AddWithValue("@license_expiry", licenseExpiry);
                        cmd.Parameters.AddWithValue("@license_signature", rowSignature);
                        cmd.Parameters.AddWithValue("@device", deviceUuid);
                        cmd.Parameters.AddWithValue("@version", LaravelDeviceApiService.GetSoftwareVersion());
                        cmd.Parameters.AddWithValue("@last", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@synced", DBNull.Value);

                        cmd.ExecuteNonQuery();
                    }
                }

                return (licenseKey, licenseType, licenseExpiry);
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[REGISTRATION] Failed to save to local database: {ex.Message}");
#endif
                throw;
            }
        }

        private void EnsureBusinessesTableColumns(MySqlConnection conn)
        {
            try
            {
                string[] requiredColumns = new[]
                {
                    "user_uuid",
                    "name",
                    "owner_name",
                    "phone",
                    "city",
                    "license_key",
                    "status",
                    "license_status",
                    "license_type",
                    "license_expiry",
                    "license_signature",
                    "device_uuid",
                    "software_version",
                    "last_active",
                    "backup_status",
                        "synced_at"
                };

                List<string> existingColumns = new List<string>();

                using (var cmd = new MySqlCommand("SHOW COLUMNS FROM businesses;", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        existingColumns.Add(reader["Field"].ToString());
                    }
                }

                foreach (var col in requiredColumns)
                {
                    if (!existingColumns.Contains(col))
                    {
                        try
                        {
                            string colDefault = col == "status" || col == "license_status" ? " DEFAULT 'active'" : "";
                            using (var cmd = new MySqlCommand($"ALTER TABLE businesses ADD COLUMN {col} TEXT{colDefault}", conn))
                            {
                                cmd.ExecuteNonQuery();
                            }
#if DEBUG
                            System.Diagnostics.Debug.WriteLine($"[DB] Added missing column: {col}");
#endif
                        }
                        catch (MySqlException ex)
                        {
#if DEBUG
                            System.Diagnostics.Debug.WriteLine($"[DB] Column {col} might already exist: {ex.Message}");
#endif
                        }
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[DB] Error ensuring columns: {ex.Message}");
#endif
            }
        }

        private void DeleteOldUnsyncedRecordsForDevice(string deviceUuid)
        {
            try
            {
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new MySqlCommand("DELETE FROM businesses WHERE device_uuid = @device AND synced_at IS NULL", conn))
                    {
                        cmd.Parameters.AddWithValue("@device", deviceUuid);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[REGISTRATION] Failed to clean old unsynced records: {ex.Message}");
#endif
            }
        }

        private string GetUserUuidFromLocalDatabase(string deviceUuid)
        {
            try
            {
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new MySqlCommand("SELECT user_uuid FROM businesses WHERE device_uuid = @device LIMIT 1", conn))
                    {
                        cmd.Parameters.AddWithValue("@device", deviceUuid);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                var uuid = reader["user_uuid"]?.ToString() ?? string.Empty;
                                if (!string.IsNullOrWhiteSpace(uuid))
                                    return uuid;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[REGISTRATION] Error reading user_uuid from local database: {ex.Message}");
#endif
            }

            return deviceUuid;
        }

        private void UpdateLocalWithServerData(
            string deviceUuid,
            string licenseKey,
            string licenseExpiry,
            string licenseType,
            string status,
            string licenseStatus,
            string? name = null,
            string? owner = null,
            string? phone = null,
            string? city = null)
        {
            try
            {
                    using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                        EnsureBusinessesTableColumns(conn);

                    string userId = string.Empty;
                    string? user_id = null;
                    string? currentName = string.Empty;
                    string? currentOwner = string.Empty;
                    string? currentPhone = string.Empty;
                    string? currentCity = string.Empty;
                    string? currentLicenseType = string.Empty;

                    using (var cmd = new MySqlCommand("SELECT user_id, user_uuid, name, owner_name, phone, city, license_type FROM businesses WHERE device_uuid = @device OR user_uuid = @device LIMIT 1", conn))
                    {
                        cmd.Parameters.AddWithValue("@device", deviceUuid);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                user_id = reader["user_id"] != DBNull.Value ? reader["user_id"]?.ToString() : null;
                                userId = reader["user_uuid"]?.ToString() ?? string.Empty;
                                currentName = reader["name"]?.ToString() ?? string.Empty;
                                currentOwner = reader["owner_name"]?.ToString() ?? string.Empty;
                                currentPhone = reader["phone"]?.ToString() ?? string.Empty;
                                currentCity = reader["city"]?.ToString() ?? string.Empty;
                                currentLicenseType = reader["license_type"]?.ToString() ?? string.Empty;
                            }
                        }
                    }

                    if (string.IsNullOrWhiteSpace(licenseType))
                        licenseType = !string.IsNullOrWhiteSpace(currentLicenseType) ? currentLicenseType : "trial";

                    status = string.IsNullOrWhiteSpace(status) ? "active" : status;
                    licenseStatus = string.IsNullOrWhiteSpace(licenseStatus) ? "active" : licenseStatus;
                    var effectiveName = !string.IsNullOrWhiteSpace(name) ? name : currentName;
                    var effectiveOwner = !string.IsNullOrWhiteSpace(owner) ? owner : currentOwner;
                    var effectivePhone = !string.IsNullOrWhiteSpace(phone) ? phone : currentPhone;
                    var effectiveCity = !string.IsNullOrWhiteSpace(city) ? city : currentCity;
                    var normalizedExpiry = LicenseKeyGenerator.NormalizeExpiry(licenseExpiry);
                    var rowSignature = LicenseKeyGenerator.ComputeBusinessRowSignatureForRecord(
                        user_id, userId, effectiveName, effectiveOwner, effectivePhone, effectiveCity,
                        licenseKey, status, licenseStatus, licenseType, normalizedExpiry, deviceUuid);

                    string updateSQL = @"
                        UPDATE businesses 
                        SET license_key = @key, 
                            license_expiry = @expiry,
                            status = @status,
                            license_status = @license_status,
                            license_type = @license_type,
                            license_signature = @license_signature,
                            name = CASE WHEN @name IS NOT NULL AND TRIM(@name) <> '' THEN @name ELSE name END,
                            owner_name = CASE WHEN @owner IS NOT NULL AND TRIM(@owner) <> '' THEN @owner ELSE owner_name END,
                            phone = CASE WHEN @phone IS NOT NULL AND TRIM(@phone) <> '' THEN @phone ELSE phone END,
                            city = CASE WHEN @city IS NOT NULL AND TRIM(@city) <> '' THEN @city ELSE city END,
                            synced_at = @synced
                        WHERE device_uuid = @device OR user_uuid = @device";

                    using (var cmd = new MySqlCommand(updateSQL, conn))
                    {
                        cmd.Parameters.AddWithValue("@key", licenseKey ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@expiry", normalizedExpiry ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@status", status);
                        cmd.Parameters.AddWithValue("@license_status", licenseStatus);
                        cmd.Parameters.AddWithValue("@license_type", licenseType);
                        cmd.Parameters.AddWithValue("@license_signature", rowSignature);
                        cmd.Parameters.AddWithValue("@name", name ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@owner", owner ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@phone", phone ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@city", city ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@device", deviceUuid);
                        cmd.Parameters.AddWithValue("@synced", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                        int affected = cmd.ExecuteNonQuery();
#if DEBUG
                        System.Diagnostics.Debug.WriteLine($"[REGISTRATION] Updated {affected} local row(s) with server data for device: {deviceUuid}");
#endif
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[REGISTRATION] Update failed: {ex.Message}");
#endif
            }
        }
    }

    public class RegistrationSyncResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string DeviceUuid { get; set; }
        public string LicenseKey { get; set; }
        public string Status { get; set; }
        public string LicenseStatus { get; set; }
        public string LicenseType { get; set; }
        public string LicenseExpiry { get; set; }
        public bool IsOfflineSync { get; set; }
    }

    internal class LaravelSyncResult
    {
        public bool Success { get; set; }
        public string LicenseKey { get; set; }
        public string Status { get; set; }
        public string LicenseStatus { get; set; }
        public string LicenseType { get; set; }
        public string LicenseExpiry { get; set; }
        public string Name { get; set; }
        public string OwnerName { get; set; }
        public string Phone { get; set; }
        public string City { get; set; }
    }
}
