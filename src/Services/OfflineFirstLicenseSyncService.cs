/*
 * Keeps the local businesses table in step with the license server, so the local copy can be used
 * while offline. A sync call takes the shared _isSyncing flag, checks connectivity, fetches
 * business JSON over HTTP and passes each record to SavePharmacyToLocalAsync. That method matches
 * an existing row and updates it, or inserts one, with a freshly computed license signature.
 * Single sync maps a user UUID to a device UUID through the local database, falling back to an
 * employee's owner. Batch sync reads identifiers from the table in groups of 20 and retries them
 * one by one when a group request yields nothing. Outcomes are reported through three string
 * events, not exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// Offline-First License Sync Service
    /// Handles both local business registration and online sync with fallback
    /// </summary>
    public class OfflineFirstLicenseSyncService
    {
        /// <summary>
        /// The single shared instance, created on first use of Instance; the private constructor
        /// stops callers from creating others.
        /// </summary>
        private static OfflineFirstLicenseSyncService _instance;
        private static readonly object _lock = new object();
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Guard shared by both sync methods: while either sync runs, any further call to either
        /// method returns false at once instead of waiting. Each method clears it in its finally
        /// block.
        /// </summary>
        private bool _isSyncing = false;
        /// <summary>
        /// Number of identifiers per batch request in SyncAllPharmaciesAsync; for example 45
        /// identifiers go out as requests of 20, 20 and 5.
        /// </summary>
        private const int PharmacySyncBatchSize = 20;
        /// <summary>
        /// Pause between consecutive batch requests; none follows the last batch.
        /// </summary>
        private const int PharmacySyncBatchDelayMilliseconds = 500;

        public static OfflineFirstLicenseSyncService Instance
        {
            get
            {
                // The first check skips the lock once the instance exists; the ??= inside the lock
                // makes sure that two threads passing the first check together still create only
                // one instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new OfflineFirstLicenseSyncService();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// This client is reused for every license-server request; the connectivity probe uses its
        /// own short-lived client instead.
        /// </summary>
        private OfflineFirstLicenseSyncService()
        {
            // 8 second timeout to ensure fast fallback
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        }

        /// <summary>
        /// Event triggered when business data is successfully synced from server
        /// </summary>
        public event Action<string> OnSyncSuccess;

        /// <summary>
        /// Event triggered when sync fails (will retry on next cycle)
        /// </summary>
        public event Action<string> OnSyncError;

        /// <summary>
        /// Event triggered when sync is in progress
        /// </summary>
        public event Action<string> OnSyncProgress;

        /// <summary>
        /// Sync a specific pharmacy's business data from server
        /// </summary>
        public async Task<bool> SyncBusinessDataAsync(string userUuid)
        {
            // A blank id returns false without touching the sync flag or raising any event.
            if (string.IsNullOrWhiteSpace(userUuid))
                return false;

            // Another sync is running, so this call returns false and raises no event; the return
            // value alone does not tell this apart from a failed sync.
            if (_isSyncing)
                return false;

            // The flag is set before the try so that every exit path below goes through the
            // finally that clears it.
            _isSyncing = true;
            try
            {
                // Check internet first
                if (!await IsInternetAvailableAsync())
                {
                    // Offline is reported through OnSyncProgress rather than OnSyncError, and the
                    // server is not contacted.
                    OnSyncProgress?.Invoke("No internet connection. Skipping business data sync.");
                    return false;
                }

                // The admin side identifies a business by its device UUID, so the given user UUID
                // is first resolved to one through the local database.
                OnSyncProgress?.Invoke($"Syncing business data for {userUuid}...");

                // Try to get the device_uuid first (it's what admin uses)
                var deviceUuid = GetLocalDeviceUuid(userUuid);
                // GetLocalDeviceUuid returns null when neither the user nor its owner has a local
                // row; the given id is then sent to the server as is.
                if (string.IsNullOrWhiteSpace(deviceUuid))
                {
                    deviceUuid = userUuid;
                }

                // Fetch from server
                var serverData = await FetchPharmacyDataFromServerAsync(deviceUuid);

                // Null covers a non-success status, success false, a missing data field, the
                // 8-second timeout and any parse error, because the fetch method folds all of them
                // into null.
                if (serverData == null)
                {
                    OnSyncProgress?.Invoke("Could not fetch business data from server");
                    return false;
                }

                // Save to local database
                await SavePharmacyToLocalAsync(serverData.Value);

                // Success is raised once data was fetched; SavePharmacyToLocalAsync catches its
                // own database errors, so those do not reach the catch below.
                OnSyncSuccess?.Invoke($"Business data synced successfully for {userUuid}");
                return true;
            }
            catch (Exception ex)
            {
                OnSyncError?.Invoke($"Error syncing business data: {ex.Message}");
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns above, so a later sync is not
                // blocked.
                _isSyncing = false;
            }
        }

        /// <summary>
        /// Sync all pharmacies known locally (batch sync for appinfo)
        /// </summary>
        public async Task<bool> SyncAllPharmaciesAsync()
        {
            // Same guard as SyncBusinessDataAsync, so a batch sync and a single sync never run at
            // the same time.
            if (_isSyncing)
                return false;

            _isSyncing = true;
            try
            {
                if (!await IsInternetAvailableAsync())
                {
                    OnSyncProgress?.Invoke("No internet connection. Skipping pharmacy data sync.");
                    return false;
                }

                OnSyncProgress?.Invoke("Syncing all pharmacy data from server...");

                // The identifiers are device_uuid where set and user_uuid otherwise, with
                // duplicates removed by the query; a database error yields an empty array, which
                // is reported as nothing to sync.
                var pharmacyUuids = GetAllPharmacyUserUuids();
                if (pharmacyUuids == null || pharmacyUuids.Length == 0)
                {
                    OnSyncProgress?.Invoke("No pharmacies found locally to sync");
                    return false;
                }

                int syncedCount = 0;
                // Walks the identifiers in steps of the batch size; 45 identifiers give offsets 0,
                // 20 and 40 and batches of 20, 20 and 5.
                for (int offset = 0; offset < pharmacyUuids.Length; offset += PharmacySyncBatchSize)
                {
                    var batch = pharmacyUuids.Skip(offset).Take(PharmacySyncBatchSize).ToArray();
                    // One request per batch; null means the request failed in some way, and an
                    // empty list means the server returned no records.
                    var businesses = await FetchPharmaciesDataFromServerAsync(batch).ConfigureAwait(false);

                    // Every returned record is saved, whether or not it matches a requested id;
                    // ids the server leaves out of a non-empty response are not retried one by
                    // one.
                    if (businesses != null && businesses.Count > 0)
                    {
                        foreach (var business in businesses)
                        {
                            // Each record has its own try, so one failing record does not stop the
                            // rest of the batch.
                            try
                            {
                                await SavePharmacyToLocalAsync(business).ConfigureAwait(false);
                                syncedCount++;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        // Used when the batch request failed or came back empty: each id gets the
                        // same device-UUID resolution as SyncBusinessDataAsync and is fetched
                        // through the single-business endpoint.
                        foreach (var uuid in batch)
                        {
                            try
                            {
                                var deviceUuid = GetLocalDeviceUuid(uuid);
                                if (string.IsNullOrWhiteSpace(deviceUuid))
                                {
                                    deviceUuid = uuid;
                                }

                                var serverData = await FetchPharmacyDataFromServerAsync(deviceUuid).ConfigureAwait(false);
                                if (serverData != null)
                                {
                                    await SavePharmacyToLocalAsync(serverData.Value).ConfigureAwait(false);
                                    syncedCount++;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    // For 45 identifiers this waits twice, after the first and second batches, and
                    // not after the third.
                    if (offset + PharmacySyncBatchSize < pharmacyUuids.Length)
                    {
                        await Task.Delay(PharmacySyncBatchDelayMilliseconds).ConfigureAwait(false);
                    }
                }

                // Raised even when the count is zero, while the return value is true only when at
                // least one record was counted.
                OnSyncSuccess?.Invoke($"Synced {syncedCount} pharmacies");
                return syncedCount > 0;
            }
            catch (Exception ex)
            {
                // Reached only by errors outside the per-record try blocks; the flag is still
                // cleared by the finally.
                OnSyncError?.Invoke($"Error syncing pharmacies: {ex.Message}");
                return false;
            }
            finally
            {
                _isSyncing = false;
            }
        }

        /// <summary>
        /// Fetch multiple businesses from license server in one request (GET with uuids[] query parameters).
        /// </summary>
        private async Task<List<JsonElement>?> FetchPharmaciesDataFromServerAsync(string[] deviceUuids)
        {
            // Null or empty input returns null, which the caller handles the same way as a failed
            // request and retries one id at a time.
            if (deviceUuids == null || deviceUuids.Length == 0)
                return null;

            try
            {
                var apiUrl = ApiUrlResolver.ResolveBaseUrl(CloudSyncConfig.Instance.ApiBaseUrl, "https://pos.example");

                // Builds repeated uuids[] pairs joined by '&', escaping only the values; ids "a"
                // and "b" give "uuids[]=a&uuids[]=b".
                var query = new StringBuilder();
                for (int i = 0; i < deviceUuids.Length; i++)
                {
                    if (i > 0)
                        query.Append('&');
                    query.Append("uuids[]=").Append(Uri.EscapeDataString(deviceUuids[i]));
                }

                var url = $"{apiUrl}/api/obrenex/businesses?{query}";

                var watch = System.Diagnostics.Stopwatch.StartNew();
                var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
                watch.Stop();

                // Any non-success status returns null, which sends the caller into its per-id
                // fallback.
                if (!response.IsSuccessStatusCode)
                    return null;

                var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(responseContent);
                // The root must carry success set to true; GetBoolean throws when success is not a
                // boolean, and that exception is turned into null below.
                if (!doc.RootElement.TryGetProperty("success", out var success) || !success.GetBoolean())
                    return null;

                // The data field must be a JSON array; an object or any other kind returns null.
                if (!doc.RootElement.TryGetProperty("data", out var dataArray) || dataArray.ValueKind != JsonValueKind.Array)
                    return null;

                var businesses = new List<JsonElement>();
                foreach (var element in dataArray.EnumerateArray())
                {
                    // Clone copies each element out of the document, because the using declaration
                    // disposes it when the method returns and elements of a disposed document can
                    // no longer be read.
                    businesses.Add(element.Clone());
                }

                return businesses;
            }
            catch (Exception)
            {
                // Timeouts, network errors and malformed JSON all end here as null.
                return null;
            }
        }

        /// <summary>
        /// Fetch pharmacy data from license server by device UUID
        /// </summary>
        private async Task<JsonElement?> FetchPharmacyDataFromServerAsync(string deviceUuid)
        {
            try
            {
                var apiUrl = ApiUrlResolver.ResolveBaseUrl(CloudSyncConfig.Instance.ApiBaseUrl, "https://pos.example");

                // Try the deviceUuid as provided
                var url = $"{apiUrl}/api/obrenex/business/{Uri.EscapeDataString(deviceUuid)}";

                var response = await _httpClient.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    using (var doc = JsonDocument.Parse(responseContent))
                    {
                        var root = doc.RootElement;
                        // The same success check as the batch fetch; the data value is not checked
                        // for kind here, and SavePharmacyToLocalAsync reads it as an object.
                        if (root.TryGetProperty("success", out var success) && success.GetBoolean())
                        {
                            if (root.TryGetProperty("data", out var data))
                            {
                                // Cloned for the same reason as in the batch fetch: the document
                                // is disposed when the using block ends.
                                return data.Clone();
                            }
                        }
                    }
                }

                // Reached on a non-success status, success false or a missing data field.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Save pharmacy data to local MySQL database
        /// </summary>
        private async Task SavePharmacyToLocalAsync(JsonElement data)
        {
            // Any database or JSON error inside this block is caught and dropped at the end of the
            // method, so callers never see a failed save.
            try
            {
                // A new connection is opened for each record and disposed when the method ends.
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    await connection.OpenAsync();

                    // GetString turns missing and null fields into "", so every value below is a
                    // non-null string.
                    var licenseKey = GetString(data, "license_key");
                    var status = GetString(data, "status");
                    var licenseStatus = GetString(data, "license_status");
                    var licenseType = GetString(data, "license_type");
                    var licenseExpiry = GetString(data, "license_expiry");
                    var deviceUuid = GetString(data, "device_uuid");
                    var uuid = GetString(data, "uuid");
                    var name = GetString(data, "name");
                    var owner = GetString(data, "owner_name");
                    var phone = GetString(data, "phone");
                    var city = GetString(data, "city");
                    var version = GetString(data, "software_version");
                    // The response's user_uuid is used first; otherwise the device or response
                    // uuid is looked up locally; otherwise the result is empty.
                    var businessUserUuid = ResolveBusinessUserUuid(data, deviceUuid, uuid);

                    // Check if exists (by device_uuid or user_uuid)
                    long? id = null;
                    object userId = null;
                    string existingUserUuid = string.Empty;
                    string existingLicenseType = string.Empty;

                    // The lookup runs only when at least one key is non-empty; the other parameter
                    // is then bound as an empty string.
                    if (!string.IsNullOrWhiteSpace(deviceUuid) || !string.IsNullOrWhiteSpace(businessUserUuid))
                    {
                        using (var cmd = new MySqlCommand(
                            "SELECT Id, user_id, user_uuid, license_type FROM businesses WHERE device_uuid = @device OR user_uuid = @uuid LIMIT 1",
                            connection))
                        {
                            cmd.Parameters.AddWithValue("@device", deviceUuid ?? string.Empty);
                            cmd.Parameters.AddWithValue("@uuid", businessUserUuid ?? string.Empty);
                            using (var reader = cmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    // Id is parsed through its string form, so any integer column
                                    // type works.
                                    if (reader["Id"] != DBNull.Value && long.TryParse(reader["Id"].ToString(), out long foundId))
                                    {
                                        id = foundId;
                                    }

                                    // user_id is kept as the raw database object so that it is
                                    // written back with its original type; it stays null when the
                                    // column is NULL.
                                    if (reader["user_id"] != DBNull.Value)
                                    {
                                        userId = reader["user_id"];
                                    }

                                    // The reader returns DBNull for a NULL column, and DBNull
                                    // converts to an empty string.
                                    existingUserUuid = reader["user_uuid"]?.ToString() ?? string.Empty;
                                    existingLicenseType = reader["license_type"]?.ToString() ?? string.Empty;
                                }
                            }
                        }
                    }

                    // Backward fallback for old clients/server responses
                    if (!id.HasValue)
                    {
                        // When no row matched, or the lookup was skipped, the newest row by Id is
                        // taken, so the record updates that row; a new row is inserted only when
                        // the table is empty.
                        using (var cmd = new MySqlCommand(
                            "SELECT Id, user_id, user_uuid, license_type FROM businesses ORDER BY Id DESC LIMIT 1",
                            connection))
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                if (reader["Id"] != DBNull.Value && long.TryParse(reader["Id"].ToString(), out long foundId))
                                {
                                    id = foundId;
                                }

                                if (reader["user_id"] != DBNull.Value)
                                {
                                    userId = reader["user_id"];
                                }

                                existingUserUuid = reader["user_uuid"]?.ToString() ?? string.Empty;
                                existingLicenseType = reader["license_type"]?.ToString() ?? string.Empty;
                            }
                        }
                    }

                    // License type order: value from the server, then the existing row's value,
                    // then "trial".
                    if (string.IsNullOrWhiteSpace(licenseType))
                    {
                        licenseType = !string.IsNullOrWhiteSpace(existingLicenseType) ? existingLicenseType : "trial";
                    }

                    // User UUID order: resolved business user UUID, then the response uuid, then
                    // the existing row's user_uuid.
                    var resolvedUserUuid = !string.IsNullOrWhiteSpace(businessUserUuid)
                        ? businessUserUuid
                        : (!string.IsNullOrWhiteSpace(uuid) ? uuid : existingUserUuid);

                    // If normalization yields an empty string, the raw expiry from the server is
                    // stored instead.
                    var normalizedExpiry = LicenseKeyGenerator.NormalizeExpiry(licenseExpiry);
                    var syncedExpiry = !string.IsNullOrWhiteSpace(normalizedExpiry)
                        ? normalizedExpiry
                        : licenseExpiry;

                    // The signature is computed from the same values written below, so any change
                    // to what is stored must be made in this call too, or the stored signature
                    // will not correspond to the row.
                    var licenseSignature = LicenseKeyGenerator.ComputeBusinessRowSignatureForRecord(
                        userId,
                        resolvedUserUuid,
                        name,
                        owner,
                        phone,
                        city,
                        licenseKey,
                        status,
                        licenseStatus,
                        licenseType,
                        syncedExpiry,
                        deviceUuid);

                    // Update when a row was found by key or by the newest-row fallback; insert
                    // otherwise.
                    if (id.HasValue)
                    {
                        // Update
                        using (var cmd = new MySqlCommand(@"
                            UPDATE businesses SET
                                user_id = CASE WHEN @user_id IS NOT NULL THEN @user_id ELSE user_id END,
                                user_uuid = @uuid,
                                name = @name,
                                owner_name = @owner,
                                phone = @phone,
                                city = @city,
                                license_key = @license_key,
                                status = @status,
                                license_status = @license_status,
                                license_type = @license_type,
                                license_expiry = @expiry,
                                license_signature = @license_signature,
                                device_uuid = @device_uuid,
                                software_version = @version,
                                last_active = @last_active,
                                synced_at = @synced_at
                            WHERE Id = @id",
                            connection
                        ))
                        {
                            // With a null userId the CASE in the SQL keeps the column's current
                            // user_id instead of clearing it.
                            cmd.Parameters.AddWithValue("@user_id", userId ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@uuid", resolvedUserUuid);
                            cmd.Parameters.AddWithValue("@name", name);
                            cmd.Parameters.AddWithValue("@owner", owner);
                            cmd.Parameters.AddWithValue("@phone", phone);
                            cmd.Parameters.AddWithValue("@city", city);
                            cmd.Parameters.AddWithValue("@license_key", licenseKey);
                            cmd.Parameters.AddWithValue("@status", status);
                            cmd.Parameters.AddWithValue("@license_status", licenseStatus);
                            cmd.Parameters.AddWithValue("@license_type", licenseType);
                            cmd.Parameters.AddWithValue("@expiry", syncedExpiry);
                            cmd.Parameters.AddWithValue("@license_signature", licenseSignature);
                            cmd.Parameters.AddWithValue("@device_uuid", deviceUuid);
                            cmd.Parameters.AddWithValue("@version", version);
                            // Both timestamps use local time formatted as text, not UTC.
                            cmd.Parameters.AddWithValue("@last_active", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            cmd.Parameters.AddWithValue("@synced_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            cmd.Parameters.AddWithValue("@id", id.Value);

                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // Insert
                        using (var cmd = new MySqlCommand(@"
                            INSERT INTO businesses 
                            (user_id, user_uuid, name, owner_name, phone, city, license_key, status, license_status, 
                             license_type, license_expiry, license_signature, device_uuid, software_version, last_active, synced_at)
                            VALUES (@user_id, @uuid, @name, @owner, @phone, @city, @license_key, @status, @license_status,
                                    @license_type, @expiry, @license_signature, @device_uuid, @version, @last_active, @synced_at)",
                            connection
                        ))
                        {
                            // Usually DBNull here, since no row was read; MySQL then stores NULL.
                            cmd.Parameters.AddWithValue("@user_id", userId ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@uuid", resolvedUserUuid);
                            cmd.Parameters.AddWithValue("@name", name);
                            cmd.Parameters.AddWithValue("@owner", owner);
                            cmd.Parameters.AddWithValue("@phone", phone);
                            cmd.Parameters.AddWithValue("@city", city);
                            cmd.Parameters.AddWithValue("@license_key", licenseKey);
                            cmd.Parameters.AddWithValue("@status", status);
                            cmd.Parameters.AddWithValue("@license_status", licenseStatus);
                            cmd.Parameters.AddWithValue("@license_type", licenseType);
                            cmd.Parameters.AddWithValue("@expiry", syncedExpiry);
                            cmd.Parameters.AddWithValue("@license_signature", licenseSignature);
                            cmd.Parameters.AddWithValue("@device_uuid", deviceUuid);
                            cmd.Parameters.AddWithValue("@version", version);
                            cmd.Parameters.AddWithValue("@last_active", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            cmd.Parameters.AddWithValue("@synced_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resolve the device_uuid for a given user_uuid from the local database.
        /// </summary>
        private string GetLocalDeviceUuid(string userUuid)
        {
            // A blank id returns null, so the caller uses the id as given.
            if (string.IsNullOrWhiteSpace(userUuid)) return null;
            try
            {
                using (var con = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    con.Open();
                    // COALESCE(NULLIF(...)) returns device_uuid unless it is NULL or empty, then
                    // user_uuid; a row with device_uuid '' and user_uuid 'u1' yields 'u1'. The id
                    // is matched against both columns.
                    using (var cmd = new MySqlCommand(
                        "SELECT COALESCE(NULLIF(device_uuid, ''), user_uuid) FROM businesses WHERE user_uuid = @uuid OR device_uuid = @uuid LIMIT 1", con))
                    {
                        cmd.Parameters.AddWithValue("@uuid", userUuid);
                        var result = cmd.ExecuteScalar();
                        // ExecuteScalar gives null when no row matches; a NULL value comes back as
                        // DBNull, which returns "" and which callers treat as missing.
                        if (result != null)
                            return result.ToString();
                    }
                }
            }
            catch { }

            // If this is an employee UUID, resolve owner UUID and use owner's device UUID.
            var ownerUuid = ResolveOwnerUuidForEmployee(userUuid);
            // Reached when no row matched or the first query threw: the id is then treated as an
            // employee's, and the same query is run with the owner's UUID.
            if (!string.IsNullOrWhiteSpace(ownerUuid))
            {
                try
                {
                    using (var con = new MySqlConnection(DatabaseConfig.ConnectionString))
                    {
                        con.Open();
                        using (var cmd = new MySqlCommand(
                            "SELECT COALESCE(NULLIF(device_uuid, ''), user_uuid) FROM businesses WHERE user_uuid = @uuid OR device_uuid = @uuid LIMIT 1", con))
                        {
                            cmd.Parameters.AddWithValue("@uuid", ownerUuid);
                            var result = cmd.ExecuteScalar();
                            if (result != null)
                                return result.ToString();
                        }
                    }
                }
                catch { }
            }
            // Neither the id nor an owner resolved to a business row.
            return null;
        }

        /// <summary>
        /// Resolve employee -> owner UUID from EmployeeUsers metadata/tables.
        /// </summary>
        private string ResolveOwnerUuidForEmployee(string userUuid)
        {
            // Returns an empty string, not null, on every miss, which the caller checks with
            // IsNullOrWhiteSpace.
            if (string.IsNullOrWhiteSpace(userUuid)) return string.Empty;

            try
            {
                using (var con = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    con.Open();
                    using (var cmd = new MySqlCommand(
                        "SELECT CreatedByOwnerUuid, CreatedByOwnerId FROM EmployeeUsers WHERE user_uuid = @uuid LIMIT 1", con))
                    {
                        cmd.Parameters.AddWithValue("@uuid", userUuid);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // The stored owner UUID is preferred; the numeric owner id is used
                                // only when it is empty.
                                var byUuid = reader["CreatedByOwnerUuid"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(byUuid))
                                    return byUuid;

                                // The owner id must parse as a positive integer; zero, negative
                                // and non-numeric values end the lookup.
                                if (reader["CreatedByOwnerId"] != DBNull.Value &&
                                    int.TryParse(reader["CreatedByOwnerId"].ToString(), out int ownerId) &&
                                    ownerId > 0)
                                {
                                    // The reader is closed first because MySqlConnection allows
                                    // only one open reader, and the owner query reuses this
                                    // connection.
                                    reader.Close();
                                    // Only a user flagged is_owner = 1 is accepted as the owner.
                                    using (var ownerCmd = new MySqlCommand(
                                        "SELECT user_uuid FROM Users WHERE Id = @ownerId AND is_owner = 1 LIMIT 1", con))
                                    {
                                        ownerCmd.Parameters.AddWithValue("@ownerId", ownerId);
                                        var ownerUuid = ownerCmd.ExecuteScalar()?.ToString();
                                        if (!string.IsNullOrWhiteSpace(ownerUuid))
                                            return ownerUuid;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // Empty when there is no employee row, no usable owner reference, or a database error.
            return string.Empty;
        }

        /// <summary>
        /// Get all known pharmacy user UUIDs from local database
        /// </summary>
        private string[] GetAllPharmacyUserUuids()
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // DISTINCT applies to the coalesced value, so rows sharing a device_uuid
                    // produce one entry; rows where both columns are NULL or empty are excluded.
                    using (var cmd = new MySqlCommand(
                        "SELECT DISTINCT COALESCE(NULLIF(device_uuid, ''), user_uuid) as uuid " +
                        "FROM businesses WHERE (device_uuid IS NOT NULL AND device_uuid <> '') " +
                        "OR (user_uuid IS NOT NULL AND user_uuid <> '')",
                        connection
                    ))
                    using (var reader = cmd.ExecuteReader())
                    {
                        var uuids = new List<string>();
                        while (reader.Read())
                        {
                            var uuid = reader["uuid"]?.ToString();
                            // Also drops whitespace-only values, which the SQL's '' comparison
                            // lets through.
                            if (!string.IsNullOrWhiteSpace(uuid))
                                uuids.Add(uuid);
                        }
                        return uuids.ToArray();
                    }
                }
            }
            catch { }

            // Any database error yields an empty array, never null.
            return Array.Empty<string>();
        }

        /// <summary>
        /// Check if internet is available
        /// </summary>
        private async Task<bool> IsInternetAvailableAsync()
        {
            try
            {
                // A separate client with a 2-second timeout keeps the offline check short; a
                // timeout, DNS failure or non-success status all count as no internet.
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(2);
                    var response = await client.GetAsync("http://www.google.com");
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolve the true user_uuid from the response or from a device_uuid (local DB)
        /// </summary>
        private string ResolveBusinessUserUuid(JsonElement data, string deviceUuid, string responseUuid)
        {
            // An explicit user_uuid in the server response always wins.
            var userUuid = GetString(data, "user_uuid");
            if (!string.IsNullOrWhiteSpace(userUuid))
                return userUuid;

            // The device uuid is preferred over the response uuid; with device "d1" and no
            // user_uuid in the JSON, the local row whose device_uuid or user_uuid is "d1" supplies
            // the answer.
            var candidate = !string.IsNullOrWhiteSpace(deviceUuid) ? deviceUuid : responseUuid;
            if (string.IsNullOrWhiteSpace(candidate))
                return string.Empty;

            try
            {
                using (var con = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    con.Open();
                    using (var cmd = new MySqlCommand("SELECT user_uuid FROM businesses WHERE device_uuid = @device OR user_uuid = @device LIMIT 1", con))
                    {
                        cmd.Parameters.AddWithValue("@device", candidate);
                        var found = cmd.ExecuteScalar()?.ToString();
                        if (!string.IsNullOrWhiteSpace(found))
                            return found;
                    }
                }
            }
            catch { }

            // Empty here makes SavePharmacyToLocalAsync fall back to the response uuid and then to
            // the existing row.
            return string.Empty;
        }

        /// <summary>
        /// Helper to safely get string from JSON element
        /// </summary>
        private static string GetString(JsonElement element, string propertyName)
        {
            // Missing and null properties give "". TryGetProperty throws when the element is not
            // an object, and GetString throws for non-string values such as numbers; both reach
            // the caller's catch.
            if (element.TryGetProperty(propertyName, out var prop) && prop.ValueKind != JsonValueKind.Null)
                return prop.GetString() ?? "";
            return "";
        }
    }
}
