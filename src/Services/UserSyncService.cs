/*
 * Keeps the local MySQL Users table and a remote API in step in both directions. To pull,
 * SyncUsersFromServerAsync turns an identifier into a device uuid through ResolveDeviceUuid,
 * fetches that business's users and hands them to ApplyUsersToLocalDatabase, which upserts by uuid
 * and then by username but skips users with a queued local change. To push,
 * SyncLocalUsersToServerAsync posts the whole local table, while QueueUserSyncForLaterAsync parks
 * one user in the pending queue for SyncPendingQueuedUsersAsync to send later, requeuing failures.
 * Password recovery posts uuid and username probes and writes back any hashes returned. All
 * requests share one HttpClient and the same auth headers, and most public methods catch and
 * discard exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OBRENEX.Config;
using OBRENEX.Helpers;
using OBRENEX.Models.CloudSync;
using MySql.Data.MySqlClient;

namespace OBRENEX.Services
{
    public class UserSyncService
    {
        /// <summary>
        /// One client per service instance, reused by every request. The 20 second timeout raises
        /// an exception, which the calling method's catch absorbs.
        /// </summary>
        private readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Instance builds the service on first access, and Lazy's default mode makes that first
        /// creation thread-safe.
        /// </summary>
        private static readonly Lazy<UserSyncService> Lazy = new Lazy<UserSyncService>(() => new UserSyncService());
        public static UserSyncService Instance => Lazy.Value;

        /// <summary>
        /// The identifier may be a device uuid, a user uuid or a username, because
        /// ResolveDeviceUuid accepts all three. Every failure path ends quietly with the local
        /// table unchanged.
        /// </summary>
        public async Task SyncUsersFromServerAsync(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier)) return;

            try
            {
                var resolvedDeviceUuid = ResolveDeviceUuid(identifier);
                if (string.IsNullOrWhiteSpace(resolvedDeviceUuid)) return;

                var baseUrl = ApiUrlResolver.ResolveBaseUrl(CloudSyncConfig.Instance.ApiBaseUrl, "https://pos.example");
                // Escaping the uuid keeps characters such as '/' or '?' from changing the request
                // path.
                var requestUri = $"{baseUrl}/api/obrenex/business/{Uri.EscapeDataString(resolvedDeviceUuid)}";

                using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
                ApplyCommonHeaders(request);

                var response = await _http.SendAsync(request).ConfigureAwait(false);
                // A non-success status simply ends the pull, with no retry and no queueing.
                if (!response.IsSuccessStatusCode) return;

                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(raw);
                // The expected shape is {"success": true, "data": {"users": [...]}}. If success is
                // not a JSON boolean, GetBoolean throws, and if users is not an array,
                // EnumerateArray throws, and the outer catch absorbs both.
                if (!doc.RootElement.TryGetProperty("success", out var success) || !success.GetBoolean()) return;
                if (!doc.RootElement.TryGetProperty("data", out var data)) return;
                if (!data.TryGetProperty("users", out var usersArray)) return;

                // The users are rebuilt as anonymous objects with snake_case property names
                // because ApplyUsersToLocalDatabase reads them back by reflection using exactly
                // those names.
                var usersToApply = new List<object>();
                foreach (var item in usersArray.EnumerateArray())
                {
                    // A field that is missing or null becomes "". A non-string value such as a
                    // number makes GetString throw, which abandons the whole batch before anything
                    // is written.
                    var userUuidValue = GetString(item, "user_uuid");
                    var usernameValue = GetString(item, "username");
                    var fullNameValue = GetString(item, "full_name");
                    var emailValue = GetString(item, "email");
                    var phoneValue = GetString(item, "phone_number");
                    var roleValue = GetString(item, "role");
                    var isOwnerValue = GetBool(item, "is_owner");
                    var isActiveValue = GetBool(item, "is_active");
                    var passwordHashValue = GetString(item, "password_hash");

                    usersToApply.Add(new
                    {
                        user_uuid = userUuidValue,
                        username = usernameValue,
                        full_name = fullNameValue,
                        email = emailValue,
                        phone_number = phoneValue,
                        role = roleValue,
                        is_owner = isOwnerValue,
                        is_active = isActiveValue,
                        password_hash = passwordHashValue
                    });
                }

                // An empty users array writes nothing. Local users absent from the response are
                // never deleted by this path.
                if (usersToApply.Count == 0) return;

                ApplyUsersToLocalDatabase(usersToApply);
            }
            catch
            {
                // Offline-first rule: no UI exception to user.
            }
        }

        /// <summary>
        /// Tries four sources in order: a businesses row matching the identifier as a device or
        /// user uuid, then a Username mapped to its user_uuid and from there to a businesses row,
        /// then the configured DeviceId, then the device fingerprint. For example, "alice" matches
        /// no business uuid, Users gives user_uuid U, and the business row with user_uuid U
        /// supplies its device_uuid.
        /// </summary>
        private string ResolveDeviceUuid(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier)) return null;

            try
            {
                using var connection = new MySqlConnection(DatabaseConfig.ConnectionString);
                connection.Open();

                // Matching either column lets callers pass a device uuid or a user uuid
                // interchangeably.
                using (var businessLookup = new MySqlCommand(@"
                    SELECT device_uuid, user_uuid
                    FROM businesses
                    WHERE device_uuid = @id OR user_uuid = @id
                    LIMIT 1", connection))
                {
                    businessLookup.Parameters.AddWithValue("@id", identifier);

                    using var reader = businessLookup.ExecuteReader();
                    // A matching row with an empty device_uuid does not end the search; control
                    // falls through to the username lookup.
                    if (reader.Read())
                    {
                        var deviceUuid = reader["device_uuid"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(deviceUuid)) return deviceUuid;
                    }
                }

                // The first reader was disposed when its block closed, which matters because a
                // MySQL connection allows only one open data reader at a time.
                using var userLookup = new MySqlCommand("SELECT user_uuid FROM Users WHERE Username = @id LIMIT 1", connection);
                userLookup.Parameters.AddWithValue("@id", identifier);
                using var userReader = userLookup.ExecuteReader();
                if (userReader.Read())
                {
                    var resolvedUserUuid = userReader["user_uuid"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(resolvedUserUuid))
                    {
                        // The reader is closed before the next command runs on the same
                        // connection, for the same one-open-reader rule.
                        userReader.Close();
                        using var businessByUser = new MySqlCommand(@"
                                SELECT device_uuid
                                FROM businesses
                                WHERE user_uuid = @uuid OR device_uuid = @uuid
                                LIMIT 1", connection);
                        businessByUser.Parameters.AddWithValue("@uuid", resolvedUserUuid);
                        using var businessReader = businessByUser.ExecuteReader();
                        if (businessReader.Read())
                        {
                            var deviceUuid = businessReader["device_uuid"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(deviceUuid)) return deviceUuid;
                        }
                    }
                }
            }
            catch
            {
                // ignore local lookup errors
            }

            // Database errors and misses both land here. With a configured DeviceId, any non-empty
            // identifier therefore resolves, even one that matched nothing locally.
            if (!string.IsNullOrWhiteSpace(CloudSyncConfig.Instance.DeviceId))
                return CloudSyncConfig.Instance.DeviceId;

            try
            {
                // The fingerprint is the last resort; if it throws, the method returns null and
                // callers stop without a request.
                return DeviceFingerprintHelper.GetDeviceId();
            }
            catch
            {
                // ignore fingerprint failures
            }

            return null;
        }

        /// <summary>
        /// Pushes every row in the local Users table, not just the given user. The identifier only
        /// selects the device uuid the batch is sent under.
        /// </summary>
        public async Task SyncLocalUsersToServerAsync(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier)) return;

            try
            {
                var resolvedDeviceUuid = ResolveDeviceUuid(identifier);
                if (string.IsNullOrWhiteSpace(resolvedDeviceUuid)) return;

                var users = new List<object>();

                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    using var selectCmd = new MySqlCommand(@"
                    SELECT user_uuid, Username, FullName, Email, PhoneNumber, Role, is_owner, IsActive, PasswordHash
                    FROM Users", connection);

                    using var reader = selectCmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // Uses the same snake_case field names as the server payload and the
                        // queued payloads, so all three paths share one user shape.
                        users.Add(new
                        {
                            user_uuid = reader["user_uuid"]?.ToString() ?? string.Empty,
                            username = reader["Username"]?.ToString() ?? string.Empty,
                            full_name = reader["FullName"]?.ToString() ?? string.Empty,
                            email = reader["Email"]?.ToString() ?? string.Empty,
                            phone_number = reader["PhoneNumber"]?.ToString() ?? string.Empty,
                            role = reader["Role"]?.ToString() ?? "user",
                            is_owner = Convert.ToBoolean(reader["is_owner"]),
                            is_active = Convert.ToBoolean(reader["IsActive"]),
                            password_hash = reader["PasswordHash"]?.ToString() ?? string.Empty
                        });
                    }
                }

                // An empty table sends no request.
                if (users.Count == 0) return;

                // The boolean result is ignored, so a failed push here is neither queued nor
                // retried.
                await PushUsersToServerAsync(users, resolvedDeviceUuid).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Overwrites the stored hash on rows matched by uuid or by username. An empty value
        /// switches its branch of the WHERE off, so with username "bob" and no uuid only Username =
        /// 'bob' rows change. If both values are given, a row matching either one is updated.
        /// </summary>
        public void ApplyRecoveredPasswordHashToLocalDatabase(string username, string userUuid, string passwordHash)
        {
            if (string.IsNullOrWhiteSpace(passwordHash)) return;
            if (string.IsNullOrWhiteSpace(username) && string.IsNullOrWhiteSpace(userUuid)) return;

            try
            {
                using var connection = new MySqlConnection(DatabaseConfig.ConnectionString);
                connection.Open();

                using var updateCmd = new MySqlCommand(@"
                    UPDATE Users
                    SET PasswordHash = @password_hash
                    WHERE (@user_uuid IS NOT NULL AND @user_uuid <> '' AND user_uuid = @user_uuid)
                       OR (@username IS NOT NULL AND @username <> '' AND Username = @username)", connection);

                updateCmd.Parameters.AddWithValue("@password_hash", passwordHash);
                // Null arguments become "" so the SQL's empty-string guards can disable that
                // branch.
                updateCmd.Parameters.AddWithValue("@user_uuid", userUuid ?? string.Empty);
                updateCmd.Parameters.AddWithValue("@username", username ?? string.Empty);
                updateCmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Makes no network call. It snapshots the user into the pending queue as a "user_sync"
        /// item, whose field names are the ones BuildUserPayload and HasPendingUserSync later read.
        /// </summary>
        public async Task QueueUserSyncForLaterAsync(Models.User user)
        {
            if (user == null || string.IsNullOrWhiteSpace(user.Username)) return;

            try
            {
                // Null optional fields are stored as "" and a null role as "user", so the queued
                // JSON has no nulls for these fields.
                var payload = new
                {
                    user_uuid = user.user_uuid ?? string.Empty,
                    username = user.Username,
                    full_name = user.FullName ?? string.Empty,
                    email = user.Email ?? string.Empty,
                    phone_number = user.PhoneNumber ?? string.Empty,
                    role = user.Role ?? "user",
                    is_owner = user.is_owner,
                    is_active = user.IsActive,
                    password_hash = user.PasswordHash ?? string.Empty
                };

                PendingSyncQueueService.Instance.Enqueue("user_sync", payload);
                await Task.CompletedTask;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends only identifiers to the server and applies whatever hashes come back, one local
        /// update per returned user.
        /// </summary>
        public async Task SyncPasswordRecoveryHashesFromServerAsync(List<Models.User> localUsers)
        {
            if (localUsers == null || localUsers.Count == 0) return;

            // Users with neither a uuid nor a username are dropped, and nulls become "". For
            // example, {user_uuid = null, Username = "ann"} becomes {user_uuid = "", username =
            // "ann"}.
            var probes = localUsers
                .Where(u => !string.IsNullOrWhiteSpace(u.user_uuid) || !string.IsNullOrWhiteSpace(u.Username))
                .Select(u => new { user_uuid = u.user_uuid ?? string.Empty, username = u.Username ?? string.Empty })
                .Where(u => !string.IsNullOrWhiteSpace(u.user_uuid) || !string.IsNullOrWhiteSpace(u.username))
                .ToList();

            if (probes.Count == 0) return;

            try
            {
                var baseUrl = ApiUrlResolver.ResolveBaseUrl(CloudSyncConfig.Instance.ApiBaseUrl, "https://pos.example");
                var requestUri = baseUrl + "/api/obrenex/password-recovery-sync";
                var payload = new
                {
                    users = probes
                };

                // The body is {"users": [{"user_uuid": ..., "username": ...}, ...]}.
                using var request = new HttpRequestMessage(HttpMethod.Post, requestUri)
                {
                    Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
                };
                ApplyCommonHeaders(request);

                var response = await _http.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return;

                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(raw);
                if (!doc.RootElement.TryGetProperty("success", out var success) || !success.GetBoolean()) return;
                if (!doc.RootElement.TryGetProperty("data", out var data)) return;
                if (!data.TryGetProperty("users", out var usersArray)) return;

                foreach (var item in usersArray.EnumerateArray())
                {
                    var usernameValue = GetString(item, "username");
                    var userUuidValue = GetString(item, "user_uuid");
                    var hashValue = GetString(item, "password_hash");

                    // Entries without a hash are skipped so an existing local hash is not blanked.
                    if (string.IsNullOrWhiteSpace(hashValue)) continue;

                    // Each entry opens its own connection. A failure on one entry is swallowed
                    // inside that call and does not stop the loop.
                    ApplyRecoveredPasswordHashToLocalDatabase(usernameValue, userUuidValue, hashValue);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Drains the whole queue but only handles "user_sync" items. Items of other types are put
        /// back as they were.
        /// </summary>
        public async Task SyncPendingQueuedUsersAsync()
        {
            // When offline the queue is left untouched.
            if (!NetworkConnectivityService.Instance.IsOnline) return;

            // The queue is emptied up front, so every item has to be explicitly re-added to
            // survive this pass.
            var queued = PendingSyncQueueService.Instance.DequeueAll();

            foreach (var item in queued)
            {
                if (!string.Equals(item.Type, "user_sync", StringComparison.OrdinalIgnoreCase))
                {
                    PendingSyncQueueService.Instance.EnqueueRaw(item.Type, item.PayloadJson);
                    continue;
                }

                var shouldRequeue = false;

                try
                {
                    // Empty or null payloads are discarded here, since continue skips the requeue
                    // step while shouldRequeue is still false.
                    if (string.IsNullOrWhiteSpace(item.PayloadJson)) continue;
                    var payload = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(item.PayloadJson);
                    if (payload == null) continue;

                    var users = new List<object> { BuildUserPayload(payload) };
                    // The uuid is preferred and the username is the fallback; either works because
                    // ResolveDeviceUuid accepts both.
                    var userUuid = !string.IsNullOrWhiteSpace(GetString(payload, "user_uuid"))
                        ? GetString(payload, "user_uuid")
                        : GetString(payload, "username");

                    var deviceUuid = ResolveDeviceUuid(userUuid);
                    // A false result means there was no device uuid or the server returned a
                    // non-success status. That, like any exception including malformed payload
                    // JSON, puts the item back.
                    var ok = await PushUsersToServerAsync(users, deviceUuid).ConfigureAwait(false);
                    shouldRequeue = !ok;
                }
                catch (Exception)
                {
                    shouldRequeue = true;
                }

                if (shouldRequeue)
                {
                    PendingSyncQueueService.Instance.EnqueueRaw(item.Type, item.PayloadJson);
                }
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Rebuilds the queued dictionary into the same anonymous shape that
        /// SyncLocalUsersToServerAsync sends.
        /// </summary>
        private object BuildUserPayload(Dictionary<string, JsonElement> payload)
        {
            return new
            {
                user_uuid = GetString(payload, "user_uuid"),
                username = GetString(payload, "username"),
                full_name = GetString(payload, "full_name"),
                email = GetString(payload, "email"),
                phone_number = GetString(payload, "phone_number"),
                role = GetString(payload, "role") ?? "user",
                is_owner = GetBool(payload, "is_owner"),
                is_active = GetBool(payload, "is_active"),
                password_hash = GetString(payload, "password_hash")
            };
        }

        /// <summary>
        /// Returns false without any request when there is no device uuid or the list is empty.
        /// Exceptions are not caught here and propagate to the caller.
        /// </summary>
        private async Task<bool> PushUsersToServerAsync(List<object> users, string deviceUuid)
        {
            if (string.IsNullOrWhiteSpace(deviceUuid) || users.Count == 0) return false;

            var baseUrl = ApiUrlResolver.ResolveBaseUrl(CloudSyncConfig.Instance.ApiBaseUrl, "https://pos.example");
            var requestUri = baseUrl + "/api/obrenex/sync-users";
            var payload = new
            {
                device_uuid = deviceUuid,
                users = users
            };

            // System.Text.Json serializes object-typed list elements by their runtime type, so the
            // anonymous users keep all their fields. The body is {"device_uuid": ..., "users":
            // [...]}.
            var json = JsonSerializer.Serialize(payload);
            using var request = new HttpRequestMessage(HttpMethod.Post, requestUri)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            ApplyCommonHeaders(request);
            var response = await _http.SendAsync(request).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Each header is added only when its config value is set, so a request may carry neither.
        /// Config is read per request, so a changed key or token applies to the next call.
        /// </summary>
        private static void ApplyCommonHeaders(HttpRequestMessage request)
        {
            var cfg = CloudSyncConfig.Instance;
            if (!string.IsNullOrWhiteSpace(cfg.ApiKey))
                request.Headers.Add("X-Device-Api-Key", cfg.ApiKey);

            if (!string.IsNullOrWhiteSpace(cfg.DeviceToken))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cfg.DeviceToken);
        }

        /// <summary>
        /// Accepts any objects exposing the snake_case property names, read by reflection. One try
        /// wraps the whole loop with no transaction, so an exception on one user stops the rest
        /// while earlier writes stay committed.
        /// </summary>
        public void ApplyUsersToLocalDatabase(List<object> users)
        {
            try
            {
                using var connection = new MySqlConnection(DatabaseConfig.ConnectionString);
                connection.Open();

                foreach (var userObj in users)
                {
                    // The dictionary is case-insensitive, so property-name casing does not matter.
                    var payload = userObj.GetType().GetProperties()
                        .ToDictionary(p => p.Name, p => p.GetValue(userObj), StringComparer.OrdinalIgnoreCase);
                    var userUuid = payload.TryGetValue("user_uuid", out var u) ? u?.ToString() ?? string.Empty : string.Empty;
                    if (string.IsNullOrWhiteSpace(userUuid)) continue;
                    // A user with a queued local change is skipped so server data cannot overwrite
                    // that edit before it is pushed.
                    if (HasPendingUserSync(userUuid)) continue;

                    var username = payload.TryGetValue("username", out var un) ? un?.ToString() ?? string.Empty : string.Empty;
                    var fullName = payload.TryGetValue("full_name", out var fn) ? fn?.ToString() ?? string.Empty : string.Empty;
                    var email = payload.TryGetValue("email", out var em) ? em?.ToString() ?? string.Empty : string.Empty;
                    var phone = payload.TryGetValue("phone_number", out var pn) ? pn?.ToString() ?? string.Empty : string.Empty;
                    var role = payload.TryGetValue("role", out var rl) ? rl?.ToString() ?? "user" : "user";
                    // A missing flag counts as false; Convert.ToBoolean handles the bool values
                    // the callers supply.
                    var isOwner = payload.TryGetValue("is_owner", out var io) && Convert.ToBoolean(io);
                    var isActive = payload.TryGetValue("is_active", out var ia) && Convert.ToBoolean(ia);
                    var passwordHash = payload.TryGetValue("password_hash", out var ph) ? ph?.ToString() ?? string.Empty : string.Empty;
                    var localUserUuid = string.Empty;
                    var existsCount = 0;

                    // The uuid match comes first. When it hits, localUserUuid is set so the UPDATE
                    // targets the row by uuid.
                    if (!string.IsNullOrWhiteSpace(userUuid))
                    {
                        using var checkByUuid = new MySqlCommand("SELECT COUNT(1) FROM Users WHERE user_uuid = @user_uuid", connection);
                        checkByUuid.Parameters.AddWithValue("@user_uuid", userUuid);
                        existsCount = Convert.ToInt32(checkByUuid.ExecuteScalar());
                        if (existsCount > 0) localUserUuid = userUuid;
                    }

                    // The username fallback adopts a local row that lacks the server's uuid. For
                    // example, local "sam" with an empty uuid and server uuid U1 gives 0 uuid
                    // matches and 1 username match, then UPDATE ... WHERE Username = 'sam' sets
                    // user_uuid to U1.
                    if (existsCount == 0 && !string.IsNullOrWhiteSpace(username))
                    {
                        using var checkByUsername = new MySqlCommand("SELECT COUNT(1) FROM Users WHERE Username = @username", connection);
                        checkByUsername.Parameters.AddWithValue("@username", username);
                        existsCount = Convert.ToInt32(checkByUsername.ExecuteScalar());
                    }

                    if (existsCount > 0)
                    {
                        // The CASE expressions keep the existing uuid and hash when the incoming
                        // value is empty. Every other column is overwritten, even with "".
                        using var update = new MySqlCommand(@"
                            UPDATE Users
                            SET user_uuid = CASE WHEN @user_uuid IS NULL OR @user_uuid = '' THEN user_uuid ELSE @user_uuid END,
                                Username = @username,
                                FullName = @full_name,
                                Email = @email,
                                PhoneNumber = @phone,
                                Role = @role,
                                is_owner = @is_owner,
                                IsActive = @is_active,
                                PasswordHash = CASE WHEN @password_hash IS NULL OR @password_hash = '' THEN PasswordHash ELSE @password_hash END
                            WHERE " + (string.IsNullOrWhiteSpace(localUserUuid) ? "Username = @username" : "user_uuid = @user_uuid") + ";", connection);
                        update.Parameters.AddWithValue("@user_uuid", userUuid);
                        update.Parameters.AddWithValue("@username", username);
                        update.Parameters.AddWithValue("@full_name", fullName);
                        update.Parameters.AddWithValue("@email", email);
                        update.Parameters.AddWithValue("@phone", phone);
                        update.Parameters.AddWithValue("@role", role);
                        // Flags are written as 1 or 0.
                        update.Parameters.AddWithValue("@is_owner", isOwner ? 1 : 0);
                        update.Parameters.AddWithValue("@is_active", isActive ? 1 : 0);
                        update.Parameters.AddWithValue("@password_hash", passwordHash ?? string.Empty);
                        update.ExecuteNonQuery();
                    }
                    else
                    {
                        using var insert = new MySqlCommand(@"
                            INSERT INTO Users (user_uuid, Username, FullName, Email, PhoneNumber, Role, is_owner, IsActive, PasswordHash, CreatedDate)
                            VALUES (@user_uuid, @username, @full_name, @email, @phone, @role, @is_owner, @is_active, @password_hash, @created_date)", connection);
                        insert.Parameters.AddWithValue("@user_uuid", userUuid);
                        insert.Parameters.AddWithValue("@username", username);
                        insert.Parameters.AddWithValue("@full_name", fullName);
                        insert.Parameters.AddWithValue("@email", email);
                        insert.Parameters.AddWithValue("@phone", phone);
                        insert.Parameters.AddWithValue("@role", role);
                        insert.Parameters.AddWithValue("@is_owner", isOwner ? 1 : 0);
                        insert.Parameters.AddWithValue("@is_active", isActive ? 1 : 0);
                        insert.Parameters.AddWithValue("@password_hash", passwordHash ?? string.Empty);
                        // CreatedDate uses the local clock, formatted as a MySQL DATETIME literal.
                        insert.Parameters.AddWithValue("@created_date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        insert.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns "" for a missing property or JSON null. Any other non-string kind makes
        /// GetString throw InvalidOperationException, which the callers' catch blocks absorb.
        /// </summary>
        private static string GetString(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var prop) || prop.ValueKind == JsonValueKind.Null)
                return string.Empty;
            return prop.GetString() ?? string.Empty;
        }

        /// <summary>
        /// Same rule as the element version, applied to queued payloads deserialized into a
        /// dictionary.
        /// </summary>
        private static string GetString(Dictionary<string, JsonElement> payload, string propertyName)
        {
            if (!payload.TryGetValue(propertyName, out var prop) || prop.ValueKind == JsonValueKind.Null)
                return string.Empty;
            return prop.GetString() ?? string.Empty;
        }

        /// <summary>
        /// PeekAll reads the queue without removing anything. The uuid comparison ignores case, and
        /// unparsable items are skipped by the empty catch.
        /// </summary>
        private bool HasPendingUserSync(string userUuid)
        {
            if (string.IsNullOrWhiteSpace(userUuid)) return false;
            var queue = PendingSyncQueueService.Instance.PeekAll();
            foreach (var item in queue)
            {
                if (!string.Equals(item.Type, "user_sync", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrWhiteSpace(item.PayloadJson)) continue;
                try
                {
                    using var doc = JsonDocument.Parse(item.PayloadJson);
                    if (doc.RootElement.TryGetProperty("user_uuid", out var uuidProp)
                        && string.Equals(uuidProp.GetString(), userUuid, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Yields true only for JSON true, and false for JSON false, a missing property or null.
        /// Kinds such as 1 or "true" make GetBoolean throw.
        /// </summary>
        private static bool GetBool(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var prop) || prop.ValueKind == JsonValueKind.Null)
                return false;
            return prop.ValueKind == JsonValueKind.True || prop.GetBoolean();
        }

        /// <summary>
        /// Same rule as the element version, for dictionary payloads.
        /// </summary>
        private static bool GetBool(Dictionary<string, JsonElement> payload, string propertyName)
        {
            if (!payload.TryGetValue(propertyName, out var prop) || prop.ValueKind == JsonValueKind.Null)
                return false;
            return prop.ValueKind == JsonValueKind.True || prop.GetBoolean();
        }
    }
}
