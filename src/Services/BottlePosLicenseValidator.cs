/*
 * Decides whether a user may log in by checking a signed business licence row in the local MySQL
 * database, refreshing that row from the cloud first when the machine is online. The login entry
 * point runs the cloud sync, validates the local rows, then starts one more sync in the background
 * and returns the local result. Local validation tries the rows tied to the user's id or
 * identifiers, and if there are none it tries the rows of the owner who created that employee
 * account. The server path can fetch a business record over HTTP and store it locally with a newly
 * computed row signature, so the local check can verify that row later.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace OBRENEX.Services
{
    /// <summary>
    /// Bottle POS Specific License Validator
    /// </summary>
    public class BottlePosLicenseValidator
    {
        /// <summary>
        /// One client with a six-second timeout, reused for each business lookup that
        /// ValidateFromServerAsync sends; the connectivity probe creates its own shorter-lived
        /// client instead.
        /// </summary>
        private readonly HttpClient _httpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(6)
        };

        /// <summary>
        /// Login flow for Bottle POS. If internet is available we first sync fresh business data
        /// from the cloud into the local database, then validate the local record
        /// (including signature verification). A background sync is started afterwards.
        /// </summary>
        public async Task<(bool isValid, string? message)> ValidateBottlePosForLoginAsync(int? UserId, string UserUuid)
        {
            // With neither a uuid nor a user id there is no row to look up, so the login is
            // allowed and nothing is synced.
            if (string.IsNullOrWhiteSpace(UserUuid) && !UserId.HasValue)
            {
                return (true, null); // Can't validate without identifier
            }

            // Online / internet mein hain to hamesha fresh server data lete hain pehle
            bool onlineMode = !DemoMode.IsEnabled && await IsInternetAvailable();

            // Online mode needs demo mode off and a successful connectivity probe; in demo mode or
            // offline the cloud call is skipped and only local data decides.
            if (onlineMode)
            {
                // Pehle local CRM tables se fresh data le aao, taaki owner panel ke latest changes
                // local MySQL mein aa jayen. Phir hi local se validate karo.
                try
                {
                    // The sync is awaited before local validation so that status or expiry changes
                    // made on the server are already in the local row that is checked next.
                    await OfflineFirstLicenseSyncService.Instance.SyncBusinessDataAsync(UserUuid!);
                }
                catch (Exception)
                {
                    // Sync fail hone par bhi local se validate karte hain
                }
            }

            // The result always comes from the local table, even when the sync above failed, so an
            // online login still depends on a valid signed local row.
            var localOutcome = ValidateFromLocal(UserId, UserUuid!);

            // Background best-effort refresh. Failures ignored when offline so login still works.
            _ = Task.Run(async () =>
            {
                // Fire-and-forget: the task is not awaited and the local result is returned
                // without waiting for it, so this refresh only affects later logins. Its
                // exceptions are caught here so an offline machine does not raise unobserved task
                // errors.
                try
                {
                    await OfflineFirstLicenseSyncService.Instance.SyncBusinessDataAsync(UserUuid!);
                }
                catch (Exception)
                {
                    // Ignore background errors
                }
            });

            // The returned message is null on success, or the message from the last rejected row
            // or fallback path.
            return localOutcome;
        }

        /// <summary>
        /// Returns true only when a businesses row exists for this uuid and its status equals
        /// "pending" ignoring case; no row, or any database error, gives false.
        /// </summary>
        private bool IsPendingStatus(string UserUuid)
        {
            try
            {
                using var conn = new MySql.Data.MySqlClient.MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString);
                conn.Open();
                using var cmd = new MySql.Data.MySqlClient.MySqlCommand(
                    "SELECT status FROM businesses WHERE user_uuid = @uuid LIMIT 1", conn);
                cmd.Parameters.AddWithValue("@uuid", UserUuid);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    // A SQL NULL arrives as DBNull, whose ToString is empty, so the "pending"
                    // fallback applies only when the indexer returns a real null.
                    var status = r["status"]?.ToString() ?? "pending";
                    return status.Equals("pending", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Any HTTP response, including an error status code, counts as connected; only an
        /// exception such as a DNS failure or the two-second timeout makes this return false.
        /// </summary>
        private async Task<bool> IsInternetAvailable()
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(2);
                await client.GetAsync("http://www.google.com");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the server's "data" element along with the verdict, so a caller can save even a
        /// rejected record; data is null whenever the request or the parse fails.
        /// </summary>
        private async Task<(bool isValid, string? error, JsonElement? data)> ValidateFromServerAsync(string UserUuid)
        {
            try
            {
                // The configured API base URL is passed to the resolver together with a fixed
                // fallback host.
                var baseUrl = OBRENEX.Helpers.ApiUrlResolver.ResolveBaseUrl(
                    OBRENEX.Config.CloudSyncConfig.Instance.ApiBaseUrl, "https://pos.quavefen.com");

                // The local row can map the given uuid to a device uuid; for example, a row with
                // user_uuid A and device_uuid D turns A into D, and the server is queried with D.
                var resolvedUserUuid = ResolveRegisteredUuid(UserUuid);
                if (string.IsNullOrWhiteSpace(resolvedUserUuid))
                {
                    return (false, "License not found. Please restart the application to sync with server", null);
                }

                // The uuid is escaped as a single path segment, so characters such as '/' cannot
                // change the route.
                var response = await _httpClient.GetAsync($"{baseUrl}/api/obrenex/business/{Uri.EscapeDataString(resolvedUserUuid)}");
                if (!response.IsSuccessStatusCode)
                {
                    return (false, "License not found. Please restart the application to sync with server", null);
                }

                var body = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // A missing "success" flag counts as failure. A non-boolean flag makes GetBoolean
                // throw, which the outer catch turns into "Server validation failed".
                if (!root.TryGetProperty("success", out var successProp) || !successProp.GetBoolean())
                {
                    return (false, "License not found. Please restart the application to sync with server", null);
                }

                // GetProperty throws when "data" is absent. GetString also throws when one of
                // these fields is a JSON number or another non-string value, and both cases reach
                // the catch below.
                var data = root.GetProperty("data");
                var status = GetString(data, "status");
                var licenseStatus = GetString(data, "license_status");
                var expiryStr = GetString(data, "license_expiry");

                // Unlike the local check, the server values are compared to "active" literally
                // with no normalization, so "approved" or "1" are rejected here.
                if (!string.Equals(status, "active", StringComparison.OrdinalIgnoreCase))
                {
                    return (false, $"Business status is '{status}'. Login allowed only when status is active.", data);
                }

                if (!string.Equals(licenseStatus, "active", StringComparison.OrdinalIgnoreCase))
                {
                    return (false, $"License status is '{licenseStatus}'. Login allowed only when license status is active.", data);
                }

                // DateTime.TryParse uses the current culture. An empty or unparsable expiry does
                // not block the login; only a parsed time earlier than local now does.
                if (!string.IsNullOrEmpty(expiryStr) && DateTime.TryParse(expiryStr, out var expiry) && expiry < DateTime.Now)
                {
                    return (false, "License has expired", data);
                }

                return (true, null, data);
            }
            catch
            {
                // Network failures, timeouts and JSON errors all end up here with a generic
                // message and no data.
                return (false, "Server validation failed", null);
            }
        }

        /// <summary>
        /// Saves the server record locally only when it passed every server check; a rejected
        /// record is not stored.
        /// </summary>
        private async Task<(bool isValid, string? error)> TryRefreshFromServerAsync(string UserUuid)
        {
            var (isValid, error, dataElement) = await ValidateFromServerAsync(UserUuid);
            if (!isValid || dataElement == null)
            {
                return (false, error ?? "Server validation failed");
            }

            // The save swallows its own database errors, so success here means the server accepted
            // the license, not that the local write succeeded.
            await SavePharmacyToLocalAsync(dataElement.Value);
            return (true, null);
        }

        /// <summary>
        /// Returns the device_uuid of the first matching row when it is set, otherwise that row's
        /// user_uuid, otherwise the input unchanged (or empty for null).
        /// </summary>
        private string ResolveRegisteredUuid(string userUuid)
        {
            try
            {
                using var conn = new MySql.Data.MySqlClient.MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString);
                conn.Open();
                // The parameter is compared against both columns, so a caller may pass either the
                // user uuid or the device uuid.
                using var cmd = new MySql.Data.MySqlClient.MySqlCommand(
                    "SELECT COALESCE(device_uuid, user_uuid) AS resolved_uuid FROM businesses " +
                    "WHERE user_uuid = @uuid OR device_uuid = @uuid LIMIT 1",
                    conn);
                cmd.Parameters.AddWithValue("@uuid", userUuid ?? string.Empty);

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    var resolved = reader["resolved_uuid"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(resolved))
                    {
                        return resolved;
                    }
                }
            }
            catch { }

            // Reached when no row matches, the resolved value is blank, or the database is
            // unreachable.
            return userUuid ?? string.Empty;
        }

        /// <summary>
        /// Validate using local database with cryptographic signature verification.
        /// Employees without their own business row are validated against their owner's row.
        /// </summary>
        private (bool isValid, string? message) ValidateFromLocal(int? UserId, string UserUuid)
        {
            // Each path reuses a single connection. With MySQL, the first reader must be closed
            // before the owner query runs on the same connection.
            try
            {
                using var conn = new MySql.Data.MySqlClient.MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString);
                conn.Open();

                // ORDER BY Id DESC puts the newest rows first, so when several rows match, a valid
                // newer row is accepted before older ones are examined.
                using var cmd = new MySql.Data.MySqlClient.MySqlCommand(
                    @"SELECT user_uuid, user_id, status, license_status, license_expiry, license_key, license_type, license_signature, device_uuid, name, owner_name, phone, city 
                                   FROM businesses WHERE user_id = @userId OR user_uuid = @uuid OR device_uuid = @uuid ORDER BY Id DESC", conn);

                // When UserId is null, user_id = NULL never matches in SQL, so only the uuid
                // conditions can select rows.
                cmd.Parameters.AddWithValue("@userId", UserId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@uuid", UserUuid ?? string.Empty);

                using var reader = cmd.ExecuteReader();
                string? lastError = null;

                // Every matching row is checked until one passes. When none pass, lastError keeps
                // the message from the last row read, which is the oldest one.
                while (reader.Read())
                {
                    var result = ValidateLocalReader(reader, UserUuid);
                    if (result.isValid)
                    {
                        return result;
                    }
                    lastError = result.message;
                }

                // If the user has rows but none are valid, that rejection stands and the
                // employee-to-owner fallback is not tried.
                if (!string.IsNullOrWhiteSpace(lastError))
                {
                    return (false, lastError);
                }

                // Runs only when no row matched at all. Employees without their own business row
                // inherit the license of the owner who created them, and an owner uuid equal to
                // the user's own uuid is skipped as pointless.
                var ownerUuid = ResolveOwnerUuidForEmployee(UserUuid);
                if (!string.IsNullOrWhiteSpace(ownerUuid) &&
                    !string.Equals(ownerUuid, UserUuid, StringComparison.OrdinalIgnoreCase))
                {
                    cmd.Parameters.Clear();
                    cmd.CommandText = @"SELECT user_uuid, user_id, status, license_status, license_expiry, license_key, license_type, license_signature, device_uuid, name, owner_name, phone, city 
                                                          FROM businesses WHERE user_uuid = @ownerUuid OR device_uuid = @ownerUuid ORDER BY Id DESC";
                    cmd.Parameters.AddWithValue("@ownerUuid", ownerUuid);
                    // The first reader is closed here, before the reused command executes again,
                    // because the connection cannot serve a second reader while one is open.
                    reader.Close();

                    using var ownerReader = cmd.ExecuteReader();
                    string? ownerError = null;

                    // Owner rows are validated with the owner uuid as the fallback identifier, so
                    // a row with an empty user_uuid column is checked against the owner.
                    while (ownerReader.Read())
                    {
                        var ownerResult = ValidateLocalReader(ownerReader, ownerUuid);
                        if (ownerResult.isValid)
                        {
                            return ownerResult;
                        }
                        ownerError = ownerResult.message;
                    }

                    if (!string.IsNullOrWhiteSpace(ownerError))
                    {
                        return (false, ownerError);
                    }
                }

                // Returned when neither the user nor any owner has a matching row, or the owner
                // rows produced no message.
                return (false, "license not found. Please restart the application to sync with server");
            }
            catch
            {
                // Any database or reader failure rejects the login with a generic message instead
                // of letting the exception escape.
                return (false, "License validation failed. Please contact Quavefen Solutions.");
            }
        }

        /// <summary>
        /// Validates a single local businesses row, including signature checks.
        /// </summary>
        private (bool isValid, string? message) ValidateLocalReader(MySql.Data.MySqlClient.MySqlDataReader reader, string UserUuid)
        {
            // Each column is read as text because the signature checks below take strings; SQL
            // NULL values become empty strings through DBNull.ToString.
            string user_uuid = reader["user_uuid"]?.ToString() ?? UserUuid ?? string.Empty;
            string user_id_raw = reader["user_id"]?.ToString() ?? string.Empty;
            string status = reader["status"]?.ToString() ?? "pending";
            string license_status = reader["license_status"]?.ToString() ?? "pending";
            string license_key = reader["license_key"]?.ToString() ?? string.Empty;
            string license_expiry_str = string.Empty;
            // The expiry is rewritten as "yyyy-MM-dd HH:mm:ss" whether MySQL returns a DateTime or
            // text, so the signature input has one format; text that cannot be parsed is passed
            // through unchanged.
            if (reader["license_expiry"] != DBNull.Value && reader["license_expiry"] != null)
            {
                if (reader["license_expiry"] is DateTime dt) license_expiry_str = dt.ToString("yyyy-MM-dd HH:mm:ss");
                else if (DateTime.TryParse(reader["license_expiry"].ToString(), out var parsedDt)) license_expiry_str = parsedDt.ToString("yyyy-MM-dd HH:mm:ss");
                else license_expiry_str = reader["license_expiry"].ToString();
            }
            string license_type = reader["license_type"]?.ToString() ?? string.Empty;
            string license_signature = reader["license_signature"]?.ToString() ?? string.Empty;
            string device_uuid = reader["device_uuid"]?.ToString() ?? string.Empty;
            string name = reader["name"]?.ToString() ?? string.Empty;
            string owner_name = reader["owner_name"]?.ToString() ?? string.Empty;
            string phone = reader["phone"]?.ToString() ?? string.Empty;
            string city = reader["city"]?.ToString() ?? string.Empty;

            // Skip signature verification for pending/unregistered rows
            // (these have no real backend signature yet). For approved rows,
            // accept EITHER the business signature OR the license signature.
            if (!status.Equals("pending", StringComparison.OrdinalIgnoreCase))
            {
                // The first accepted signature layout covers the full row, including user_id and
                // device_uuid, in a fixed argument order.
                bool bizValid = LicenseKeyGenerator.VerifyBusinessRowSignature(
                    license_signature, user_id_raw, user_uuid, name, owner_name, phone, city,
                    license_key, status, license_status, license_type, license_expiry_str, device_uuid);

                // The second accepted layout orders the same fields differently and leaves out
                // user_id; passing either check is enough.
                bool licValid = LicenseKeyGenerator.VerifyLicenseSignature(
                    license_signature, license_key, status, license_status, license_type,
                    license_expiry_str, device_uuid, user_uuid, name, owner_name, phone, city);

                // Both checks failing means at least one signed field differs from what was
                // signed, so the row is rejected before its status is trusted.
                if (!bizValid && !licValid)
                {
                    return (false, "Local license record appears to have been tampered with. Please re-sync your registration.");
                }
            }

            // Normalization lets values such as "approved", "enabled" or "1" count as active here,
            // while the server path accepts only the literal "active".
            var normalizedStatus = NormalizeLicenseStatus(license_status);

            // Business status goes through the same mapping, so a row with status "pending" skips
            // the signature check above but is still rejected at this point.
            if (!string.Equals(NormalizeLicenseStatus(status), "active", StringComparison.OrdinalIgnoreCase))
            {
                return (false, $"Your business status is '{status}'. Login not allowed with this status. Please contact Quavefen Solutions.");
            }

            if (!string.Equals(normalizedStatus, "active", StringComparison.OrdinalIgnoreCase))
            {
                return (false, $"Your license status is '{license_status}'. Login not allowed with this status. Please contact Quavefen Solutions.");
            }

            // Expiry compares local time to the stored value; for example, an expiry of 2020-01-01
            // 00:00:00 fails once local time is past it, while an empty or unparsable value is not
            // checked.
            if (!string.IsNullOrEmpty(license_expiry_str) && DateTime.TryParse(license_expiry_str, out var expiry))
            {
                if (expiry < DateTime.Now)
                {
                    return (false, "Your license has expired. Please contact Quavefen Solutions.");
                }
            }

            return (true, null);
        }

        /// <summary>
        /// Finds the owner uuid for an employee by looking it up by its own uuid. The recorded
        /// creator uuid is preferred; otherwise the employee's user_id is used to find a Users row
        /// flagged as owner.
        /// </summary>
        private string ResolveOwnerUuidForEmployee(string userUuid)
        {
            if (string.IsNullOrWhiteSpace(userUuid)) return string.Empty;
            try
            {
                using var conn = new MySql.Data.MySqlClient.MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString);
                conn.Open();
                using var cmd = new MySql.Data.MySqlClient.MySqlCommand(
                    "SELECT CreatedByOwnerUuid, user_id FROM EmployeeUsers WHERE user_uuid = @uuid LIMIT 1", conn);
                cmd.Parameters.AddWithValue("@uuid", userUuid);
                using var reader = cmd.ExecuteReader();
                // Not an employee, so there is no owner and the caller skips the fallback.
                if (!reader.Read()) return string.Empty;

                var createdBy = reader["CreatedByOwnerUuid"]?.ToString();
                // A non-blank CreatedByOwnerUuid is returned as-is without checking that such an
                // owner exists.
                if (!string.IsNullOrWhiteSpace(createdBy)) return createdBy;

                // Fallback: Users.is_owner = 1 AND Users.Id == EmployeeUsers.user_id
                if (reader["user_id"] != DBNull.Value && int.TryParse(reader["user_id"].ToString(), out int ownerId) && ownerId > 0)
                {
                    // This reader must be closed before ownerCmd runs on the same connection.
                    // After this the first reader's values can no longer be read, which is why
                    // ownerId was captured first.
                    reader.Close();
                    using var ownerCmd = new MySql.Data.MySqlClient.MySqlCommand(
                        "SELECT user_uuid FROM Users WHERE Id = @ownerId AND is_owner = 1 LIMIT 1", conn);
                    ownerCmd.Parameters.AddWithValue("@ownerId", ownerId);
                    using var ownerReader = ownerCmd.ExecuteReader();
                    if (ownerReader.Read())
                    {
                        var ownerUuid = ownerReader["user_uuid"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(ownerUuid)) return ownerUuid;
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Saves the business row from server JSON locally, with a freshly computed row signature.
        /// </summary>
        private async Task SavePharmacyToLocalAsync(JsonElement data)
        {
            // The method contains no await, so it runs synchronously on the caller's thread. Any
            // failure in the probe, the signing or the upsert is swallowed, leaving the local
            // table unchanged.
            try
            {
                using var conn = new MySql.Data.MySqlClient.MySqlConnection(
                    OBRENEX.Config.DatabaseConfig.ConnectionString);
                conn.Open();

                var licenseKey = GetString(data, "license_key");
                var status = GetString(data, "status");
                var licenseStatus = GetString(data, "license_status");
                var licenseType = GetString(data, "license_type");
                var licenseExpiry = GetString(data, "license_expiry");
                var deviceUuid = GetString(data, "device_uuid");
                var responseUuid = GetString(data, "uuid");
                var name = GetString(data, "name");
                var ownerName = GetString(data, "owner_name");
                var phone = GetString(data, "phone");
                var city = GetString(data, "city");

                // The server may omit user_uuid, so it is taken from the JSON when present,
                // otherwise recovered from a local row keyed by the device or response uuid.
                var userUuid = ResolveBusinessUserUuid(data, deviceUuid, responseUuid);

                // Preserve user_id if row already exists locally; server may not send it.
                object? preservedUserId = null;
                var existingTypeForSig = string.Empty;
                // The probe keeps the existing user_id, prefers the existing local user_uuid over
                // the resolved one, and remembers the stored license_type for use when the server
                // sends none.
                if (!string.IsNullOrWhiteSpace(deviceUuid) || !string.IsNullOrWhiteSpace(userUuid))
                {
                    using var probe = new MySql.Data.MySqlClient.MySqlCommand(
                        "SELECT user_id, user_uuid, license_type FROM businesses WHERE device_uuid = @device OR user_uuid = @uuid LIMIT 1",
                        conn);
                    probe.Parameters.AddWithValue("@device", deviceUuid ?? string.Empty);
                    probe.Parameters.AddWithValue("@uuid", userUuid ?? string.Empty);
                    using var probeReader = probe.ExecuteReader();
                    if (probeReader.Read())
                    {
                        if (probeReader["user_id"] != DBNull.Value)
                            preservedUserId = probeReader["user_id"];
                        userUuid = probeReader["user_uuid"]?.ToString() ?? userUuid;
                        existingTypeForSig = probeReader["license_type"]?.ToString() ?? string.Empty;
                    }
                }

                // The type is chosen in order: server type, then stored type, then "trial"; for
                // example, a blank server type with no local row gives "trial".
                var resolvedType = !string.IsNullOrWhiteSpace(licenseType) ? licenseType : existingTypeForSig;
                if (string.IsNullOrWhiteSpace(resolvedType))
                {
                    resolvedType = string.IsNullOrWhiteSpace(existingTypeForSig) ? "trial" : existingTypeForSig;
                }
                // The signed uuid falls back to the response "uuid" when no user uuid could be
                // found.
                var userUuidSig = !string.IsNullOrWhiteSpace(userUuid) ? userUuid : (!string.IsNullOrWhiteSpace(responseUuid) ? responseUuid : userUuid);
                // The same normalized expiry string is both signed and stored, so the value read
                // back later matches what was signed; if normalization yields nothing, the raw
                // server text is used.
                var expirySig = LicenseKeyGenerator.NormalizeExpiry(licenseExpiry);
                if (string.IsNullOrWhiteSpace(expirySig)) expirySig = licenseExpiry;

                // The signature is computed over the exact values written below, with the
                // preserved user_id possibly null, so that ValidateLocalReader can verify the row
                // with the business-row check.
                string sig = LicenseKeyGenerator.ComputeBusinessRowSignatureForRecord(
                    preservedUserId, userUuidSig, name, ownerName, phone, city,
                    licenseKey, status, licenseStatus, resolvedType, expirySig, deviceUuid);

                // The upsert overwrites the license fields when it hits a duplicate key, but
                // COALESCE keeps any user_id already on the row rather than replacing it with the
                // server value.
                var cmd = new MySql.Data.MySqlClient.MySqlCommand(@"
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
                            synced_at = VALUES(synced_at)", conn);

                // DBNull is sent when no local user_id exists, because the server record does not
                // supply one.
                cmd.Parameters.AddWithValue("@user_id", preservedUserId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@uuid", userUuid);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@owner", ownerName);
                cmd.Parameters.AddWithValue("@phone", phone);
                cmd.Parameters.AddWithValue("@city", city);
                cmd.Parameters.AddWithValue("@license_key", licenseKey);
                cmd.Parameters.AddWithValue("@status", status);
                cmd.Parameters.AddWithValue("@license_status", licenseStatus);
                cmd.Parameters.AddWithValue("@license_type", resolvedType);
                cmd.Parameters.AddWithValue("@expiry", expirySig);
                cmd.Parameters.AddWithValue("@license_signature", sig);
                cmd.Parameters.AddWithValue("@device_uuid", deviceUuid);
                cmd.Parameters.AddWithValue("@version", GetString(data, "software_version"));
                // Both timestamps use local time as plain "yyyy-MM-dd HH:mm:ss" text for MySQL to
                // parse.
                cmd.Parameters.AddWithValue("@last_active", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("@synced_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                // The command is not placed in a using block, and the connection's using statement
                // closes the connection when the method exits.
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        /// <summary>
        /// Server JSON often sends device_uuid but not user_uuid; resolve from existing local row.
        /// </summary>
        private string ResolveBusinessUserUuid(JsonElement data, string deviceUuid, string responseUuid)
        {
            // An explicit user_uuid in the JSON wins and no database query is made.
            var userUuidProp = GetString(data, "user_uuid");
            if (!string.IsNullOrWhiteSpace(userUuidProp))
                return userUuidProp;

            // Without one, the device uuid is used, or else the response "uuid"; if both are
            // blank, an empty string is returned.
            var device = !string.IsNullOrWhiteSpace(deviceUuid) ? deviceUuid : responseUuid;
            if (string.IsNullOrWhiteSpace(device))
                return string.Empty;

            try
            {
                using var conn = new MySql.Data.MySqlClient.MySqlConnection(
                    OBRENEX.Config.DatabaseConfig.ConnectionString);
                conn.Open();
                // The key is matched against both columns, so it finds a row whether the server's
                // identifier was stored as the device uuid or the user uuid.
                using var cmd = new MySql.Data.MySqlClient.MySqlCommand(
                    "SELECT user_uuid FROM businesses WHERE device_uuid = @device OR user_uuid = @device LIMIT 1",
                    conn);
                cmd.Parameters.AddWithValue("@device", device);
                var result = cmd.ExecuteScalar()?.ToString();
                if (!string.IsNullOrWhiteSpace(result))
                    return result;
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Folds the many spellings of a status into four values; blank or null input counts as
        /// "pending".
        /// </summary>
        private static string NormalizeLicenseStatus(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "pending";

            // Input is trimmed and lowercased first; for example " Approved " becomes "active",
            // "0" becomes "suspended", and any unknown word falls back to "pending".
            return value.Trim().ToLowerInvariant() switch
            {
                "active" or "approved" or "enabled" or "true" or "1" => "active",
                "expired" => "expired",
                "inactive" or "disabled" or "suspended" or "false" or "0" => "suspended",
                "review" or "awaiting" or "pending" => "pending",
                _ => "pending"
            };
        }

        /// <summary>
        /// Returns the string value of a JSON property, or an empty string when the property is
        /// missing or JSON null.
        /// </summary>
        private static string GetString(JsonElement data, string propertyName)
        {
            // JsonElement.GetString throws for numbers, booleans and objects, so a non-string
            // field surfaces as an exception in the calling method's catch.
            return data.TryGetProperty(propertyName, out var value) && value.ValueKind != JsonValueKind.Null
                ? value.GetString() ?? ""
                : "";
        }
    }
}
