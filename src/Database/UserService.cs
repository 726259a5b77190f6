/*
 * Manages local user accounts in MySQL across two tables: Users holds owner-level accounts and
 * EmployeeUsers holds accounts created under an owner. A UserPermissions table is keyed by user Id
 * plus an IsEmployee flag. Lookups by name or Id try EmployeeUsers before Users, and
 * MapUserFromReader turns a row into a User and loads its permissions with a second query. Login
 * runs in two stages: AuthenticateUser checks the stored hash and stamps the last login, then
 * ValidateUserLoginStateAsync applies local active flags, the owner's state and a remote business
 * lookup over HTTP. Depending on the method, failures are either swallowed into a null, false,
 * true or empty result, or rethrown as a plain Exception carrying only the inner message.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Database
{
    /// <summary>
    /// The only instance state is the HTTP client used for the remote lookup. Each database method
    /// opens and disposes its own MySqlConnection, so calls share neither a connection nor a
    /// transaction.
    /// </summary>
    public class UserService
    {
        public static bool CanCreateSubordinateUser(User user)
        {
            if (user == null)
            {
                return false;
            }

            // Both conditions must hold: a non-owner never qualifies, and an owner still needs
            // whatever PermissionHelper.CanManageUsers requires.
            return user.is_owner && OBRENEX.Services.PermissionHelper.CanManageUsers(user);
        }

        /// <summary>
        /// Returns only rows with IsActive = 1 from the table side named by isEmployee. Any failure
        /// in connecting, querying or reading is swallowed, so the caller gets whatever rows were
        /// read before the error, possibly none. It cannot tell a failure apart from an account
        /// that has no permissions.
        /// </summary>
        public List<string> GetUserPermissions(int userId, bool isEmployee = false)
        {
            var permissions = new List<string>();

            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    var cmd = new MySqlCommand("SELECT PermissionName FROM UserPermissions WHERE UserId = @userId AND IsEmployee = @isEmployee AND IsActive = 1", connection);
                    cmd.Parameters.AddWithValue("@userId", userId);
                    cmd.Parameters.AddWithValue("@isEmployee", isEmployee ? 1 : 0);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL name comes back as DBNull, whose string form is empty, so an
                            // empty entry is passed on to NormalizePermissions.
                            permissions.Add(reader["PermissionName"]?.ToString() ?? string.Empty);
                        }
                    }
                }
            }
            catch
            {
            }

            // Normalization runs after the catch, so it also applies to an empty or partial list.
            return OBRENEX.Services.PermissionHelper.NormalizePermissions(permissions).ToList();
        }

        /// <summary>
        /// Replaces the whole set: all rows for the user of that table (Users or EmployeeUsers) are
        /// deleted, then one row is inserted per normalized name. There is no transaction, so an
        /// exception partway through leaves only the rows inserted so far. Ids of zero or below are
        /// ignored without a write.
        /// </summary>
        public void SaveUserPermissions(int userId, IEnumerable<string> permissions, bool isEmployee = false)
        {
            if (userId <= 0)
            {
                return;
            }

            // Normalization happens before the connection opens. The delete below therefore runs
            // even when the normalized list is empty, which leaves the user with no permission
            // rows at all.
            var normalizedPermissions = OBRENEX.Services.PermissionHelper.NormalizePermissions(permissions).ToList();

            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // The delete also removes inactive rows, not only the active ones that
                    // GetUserPermissions returns.
                    var deleteCmd = new MySqlCommand("DELETE FROM UserPermissions WHERE UserId = @userId AND IsEmployee = @isEmployee", connection);
                    deleteCmd.Parameters.AddWithValue("@userId", userId);
                    deleteCmd.Parameters.AddWithValue("@isEmployee", isEmployee ? 1 : 0);
                    deleteCmd.ExecuteNonQuery();

                    const string query = "INSERT INTO UserPermissions (UserId, IsEmployee, PermissionName, IsActive, CreatedDate) VALUES (@userId, @isEmployee, @permissionName, 1, @createdDate)";
                    foreach (var permission in normalizedPermissions)
                    {
                        var cmd = new MySqlCommand(query, connection);
                        cmd.Parameters.AddWithValue("@userId", userId);
                        cmd.Parameters.AddWithValue("@isEmployee", isEmployee ? 1 : 0);
                        cmd.Parameters.AddWithValue("@permissionName", permission);
                        // The timestamp is the local clock formatted as text and taken per row, so
                        // rows from one save can differ by a second if the loop crosses a second
                        // boundary.
                        cmd.Parameters.AddWithValue("@createdDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message survives; the original exception and its stack trace are not
                // attached. Callers such as CreateEmployeeUser wrap this message again.
                throw new Exception("Error saving user permissions: " + ex.Message);
            }
        }

        /// <summary>
        /// Inserts the account into EmployeeUsers with is_owner forced to 0, then writes its
        /// permissions under the new Id with the employee flag set. The two steps use separate
        /// connections and no transaction, so if the permission save throws, the employee row
        /// stays. The caller then sees a nested message such as "Error creating employee user:
        /// Error saving user permissions: ...". A null permission list saves an empty set.
        /// </summary>
        public void CreateEmployeeUser(User user, string password, IEnumerable<string> permissions, int ownerId, string ownerUuid)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    var cmd = new MySqlCommand(@"
                        INSERT INTO EmployeeUsers (user_id, user_uuid, Username, PasswordHash, FullName, Email, PhoneNumber, Role, is_owner, IsActive, CreatedDate, LastLoginDate, CreatedByOwnerId, CreatedByOwnerUuid)
                        VALUES (@user_id, @user_uuid, @username, @passwordHash, @fullName, @email, @phoneNumber, @role, @is_owner, @isActive, @createdDate, @lastLoginDate, @createdByOwnerId, @createdByOwnerUuid)", connection);

                    cmd.Parameters.AddWithValue("@user_id", user.user_id.HasValue ? user.user_id.Value : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@user_uuid", user.user_uuid ?? string.Empty);
                    cmd.Parameters.AddWithValue("@username", user.Username);
                    // The stored format is whatever PasswordHelper.HashPassword produces;
                    // AuthenticateUser later checks it with PasswordHelper.VerifyPassword.
                    cmd.Parameters.AddWithValue("@passwordHash", PasswordHelper.HashPassword(password));
                    cmd.Parameters.AddWithValue("@fullName", user.FullName ?? user.Username);
                    cmd.Parameters.AddWithValue("@email", user.Email ?? string.Empty);
                    cmd.Parameters.AddWithValue("@phoneNumber", user.PhoneNumber ?? string.Empty);
                    // Employee accounts default to the role "manager", while CreateUser defaults
                    // to "admin".
                    cmd.Parameters.AddWithValue("@role", user.Role ?? "manager");
                    cmd.Parameters.AddWithValue("@is_owner", 0);
                    cmd.Parameters.AddWithValue("@isActive", user.IsActive ? 1 : 0);
                    cmd.Parameters.AddWithValue("@createdDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@lastLoginDate", user.LastLoginDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? (object)DBNull.Value);
                    // An owner Id of zero or below is stored as NULL, which leaves the owner uuid
                    // as the only creator field GetEmployeeUsersForOwner can match on.
                    cmd.Parameters.AddWithValue("@createdByOwnerId", ownerId > 0 ? ownerId : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@createdByOwnerUuid", ownerUuid ?? string.Empty);

                    cmd.ExecuteNonQuery();

                    long newUserId = cmd.LastInsertedId;
                    SaveUserPermissions((int)newUserId, permissions ?? Array.Empty<string>(), true);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error creating employee user: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the employees whose CreatedByOwnerId equals ownerId or whose CreatedByOwnerUuid
        /// equals ownerUuid, newest first. When neither identifier is usable, it returns an empty
        /// list without querying.
        /// </summary>
        public List<User> GetEmployeeUsersForOwner(int ownerId, string ownerUuid)
        {
            var users = new List<User>();

            if (ownerId <= 0 && string.IsNullOrWhiteSpace(ownerUuid))
            {
                return users;
            }

            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    var cmd = new MySqlCommand("SELECT *, 1 AS IsEmployee FROM EmployeeUsers WHERE CreatedByOwnerId = @ownerId OR CreatedByOwnerUuid = @ownerUuid ORDER BY CreatedDate DESC", connection);
                    cmd.Parameters.AddWithValue("@ownerId", ownerId);
                    // A null or empty uuid is sent as NULL, and an SQL comparison with NULL is
                    // never true, so only the Id condition can match. A whitespace-only uuid is
                    // sent unchanged.
                    cmd.Parameters.AddWithValue("@ownerUuid", string.IsNullOrEmpty(ownerUuid) ? (object)DBNull.Value : ownerUuid);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The User's IsEmployee comes from this argument, not from the
                            // selected constant column. Each mapping runs its own permissions
                            // query on a separate connection while this reader is still open.
                            users.Add(MapUserFromReader(reader, true));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving employee users for owner: " + ex.Message);
            }

            return users;
        }

        /// <summary>
        /// Runs AuthenticateUser on the thread pool. Its exceptions, including the inactive-account
        /// one, surface when this task is awaited.
        /// </summary>
        public async Task<User> AuthenticateUserAsync(string username, string password)
        {
            return await Task.Run(() => AuthenticateUser(username, password));
        }

        /// <summary>
        /// Decides login from a local active flag and a free-text status. For example, (true, "
        /// Approved ") trims and lowercases to "approved" and returns true, and (true, "suspended")
        /// returns false. (true, null) returns true because a blank status is not checked, and
        /// (false, anything) returns false.
        /// </summary>
        public static bool ShouldAllowLogin(bool isActive, string serverStatus)
        {
            if (!isActive)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(serverStatus))
            {
                return true;
            }

            var normalizedStatus = serverStatus.Trim().ToLowerInvariant();
            return normalizedStatus == "active" ||
                   normalizedStatus == "enabled" ||
                   normalizedStatus == "approved" ||
                   normalizedStatus == "1" ||
                   normalizedStatus == "true";
        }

        /// <summary>
        /// Gate applied after the password check. It returns whether login may proceed, an optional
        /// message for the user, and a flag that is true only on the final offline path. Checks run
        /// in order: the local active flag, the owner account's active flag for non-owners, demo
        /// mode, then the remote lookup.
        /// </summary>
        public async Task<(bool CanLogin, string? Message, bool SyncQueued)> ValidateUserLoginStateAsync(User user)
        {
            if (user == null)
            {
                return (false, "Invalid username or password", false);
            }

            if (!user.IsActive)
            {
                return (false, "Your user account is not active. Login is allowed only when the local user is active.", false);
            }

            var ownerScope = ResolveOwnerScope(user);
            // A null scope does not block. That covers an owner account, a missing uuid, no
            // matching owner row, or a failed owner query.
            if (ownerScope != null && !ownerScope.IsActive)
            {
                return (false, "This account is blocked because the owner account is inactive.", false);
            }

            // Demo mode stops after the local checks, so neither the remote lookup nor a sync
            // happens.
            if (DemoMode.IsEnabled)
            {
                return (true, null, false);
            }

            var remoteState = await ResolveRemoteUserStateAsync(user);
            if (remoteState.Success)
            {
                // The local IsActive is already known to be true here, so the server status
                // string and any refusal message from the server decide the result.
                if (remoteState.Message != null || !ShouldAllowLogin(user.IsActive, remoteState.ServerStatus))
                {
                    return (false, remoteState.Message ?? $"Your account status is '{remoteState.ServerStatus}'. Login is not allowed.", false);
                }

                // The sync is started without awaiting, so login is not delayed and a failure
                // while queuing is not observed here.
                _ = OBRENEX.Services.UserSyncService.Instance.QueueUserSyncForLaterAsync(user);
                return (true, null, false);
            }

            // ResolveRemoteUserStateAsync sets this flag on every path except its catch. This
            // branch therefore covers a server that answered without a matching user: an error
            // status, success false, no users list, or no match. Login is allowed.
            if (remoteState.RemoteUnavailable)
            {
                _ = OBRENEX.Services.UserSyncService.Instance.QueueUserSyncForLaterAsync(user);
                return (true, null, false);
            }

            // Reached only when the remote lookup threw, for example on a network error, the
            // six-second timeout or unreadable JSON. Here the sync is awaited before the offline
            // message is returned.
            await OBRENEX.Services.UserSyncService.Instance.QueueUserSyncForLaterAsync(user);
            return (true, "No internet connection. Login allowed locally; your account will be synced once the connection is restored.", true);
        }

        /// <summary>
        /// Finds the owner row that governs a non-owner account through their shared user_uuid.
        /// Owners and accounts without a uuid have no scope and get null.
        /// </summary>
        private User? ResolveOwnerScope(User user)
        {
            if (user == null || user.is_owner)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(user.user_uuid))
            {
                return null;
            }

            return GetOwnerByUserUuid(user.user_uuid);
        }

        /// <summary>
        /// Reads the first Users row with this uuid and is_owner = 1. Any error, including a NULL
        /// IsActive or is_owner that makes Convert throw, is swallowed and reported as null. Unlike
        /// MapUserFromReader, it loads no permissions, sets no dates, and uses "admin" as the
        /// default for a blank role.
        /// </summary>
        internal User? GetOwnerByUserUuid(string userUuid)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    var cmd = new MySqlCommand("SELECT * FROM Users WHERE user_uuid = @user_uuid AND is_owner = 1 LIMIT 1", connection);
                    cmd.Parameters.AddWithValue("@user_uuid", userUuid);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return new User
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                user_id = reader["user_id"] != DBNull.Value ? Convert.ToInt32(reader["user_id"]) : null,
                                user_uuid = reader["user_uuid"]?.ToString(),
                                Username = reader["Username"].ToString(),
                                PasswordHash = reader["PasswordHash"]?.ToString(),
                                FullName = reader["FullName"]?.ToString(),
                                Email = reader["Email"]?.ToString(),
                                PhoneNumber = reader["PhoneNumber"]?.ToString(),
                                Role = reader["Role"] != DBNull.Value && !string.IsNullOrWhiteSpace(reader["Role"].ToString()) ? reader["Role"].ToString() : "admin",
                                is_owner = Convert.ToBoolean(reader["is_owner"]),
                                IsActive = Convert.ToBoolean(reader["IsActive"])
                            };
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Fetches the remote account list for a business and looks for this user in it. Success
        /// means a matching user was found, and ServerStatus is that user's status. Message is set
        /// only when that status refuses login. The last flag is true on every path except an
        /// exception.
        /// </summary>
        private async Task<(bool Success, string? ServerStatus, string? Message, bool RemoteUnavailable)> ResolveRemoteUserStateAsync(User user)
        {
            try
            {
                // The key is the configured device Id, else the user's uuid, else the username,
                // taking the first that is not blank. It is URL-escaped into the path.
                var lookupKey = !string.IsNullOrWhiteSpace(OBRENEX.Config.CloudSyncConfig.Instance.DeviceId)
                    ? OBRENEX.Config.CloudSyncConfig.Instance.DeviceId
                    : !string.IsNullOrWhiteSpace(user.user_uuid)
                        ? user.user_uuid
                        : user.Username;

                // ResolveBaseUrl receives the configured base URL and a fixed fallback address,
                // and decides between them.
                var baseUrl = Helpers.ApiUrlResolver.ResolveBaseUrl(OBRENEX.Config.CloudSyncConfig.Instance.ApiBaseUrl, "https://pos.quavefen.example");
                using var response = await _httpClient.GetAsync($"{baseUrl}/api/obrenex/business/{Uri.EscapeDataString(lookupKey)}").ConfigureAwait(false);
                // A non-success status gives the same result as a reply that does not contain the
                // user.
                if (!response.IsSuccessStatusCode)
                {
                    return (false, null, null, true);
                }

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var document = System.Text.Json.JsonDocument.Parse(json);
                var root = document.RootElement;

                // A missing success flag or a false one means "not found". A non-boolean value
                // makes GetBoolean throw, which ends in the catch.
                if (!root.TryGetProperty("success", out var successElement) || !successElement.GetBoolean())
                {
                    return (false, null, null, true);
                }

                if (!root.TryGetProperty("data", out var dataElement) || !dataElement.TryGetProperty("users", out var usersElement))
                {
                    return (false, null, null, true);
                }

                // EnumerateArray throws if users is not an array, and that exception ends in the
                // catch. A user matches on uuid or on username, both compared ignoring case, and
                // the first match in array order decides.
                foreach (var item in usersElement.EnumerateArray())
                {
                    var remoteUuid = GetString(item, "user_uuid");
                    var remoteUsername = GetString(item, "username");
                    if (string.Equals(user.user_uuid, remoteUuid, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(user.Username, remoteUsername, StringComparison.OrdinalIgnoreCase))
                    {
                        // A true value passes at once, and a false value reaches GetBoolean and
                        // yields false. A missing property yields false. A number or string here
                        // makes GetBoolean throw, which lands in the catch.
                        var isActive = item.TryGetProperty("is_active", out var isActiveElement) &&
                                       (isActiveElement.ValueKind == System.Text.Json.JsonValueKind.True || isActiveElement.GetBoolean());
                        var status = GetString(item, "status");
                        if (string.IsNullOrWhiteSpace(status))
                        {
                            // Without a status, the flag supplies one, so any refusal message
                            // names "inactive".
                            status = isActive ? "active" : "inactive";
                        }

                        // For example, is_active true with status "Pending" is refused with "Your
                        // account status is 'Pending'...", keeping the server's casing. is_active
                        // false with status "active" is refused too, because ShouldAllowLogin
                        // checks the flag first.
                        if (!ShouldAllowLogin(isActive, status))
                        {
                            return (true, status, $"Your account status is '{status}'. Login is not allowed.", true);
                        }

                        return (true, status, null, true);
                    }
                }

                return (false, null, null, true);
            }
            catch
            {
                // Every exception becomes this result with a false last flag, which the caller
                // reads as offline.
                return (false, null, null, false);
            }
        }

        /// <summary>
        /// A missing property and JSON null both give an empty string. Any other kind that is not a
        /// string makes JsonElement.GetString throw, and the remote lookup's catch handles that.
        /// </summary>
        private static string GetString(System.Text.Json.JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind == System.Text.Json.JsonValueKind.Null)
            {
                return string.Empty;
            }

            return value.GetString() ?? string.Empty;
        }

        /// <summary>
        /// One client exists per UserService instance. The 6-second timeout makes a slow server
        /// raise an exception, which the remote lookup turns into the offline result.
        /// </summary>
        private readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(6)
        };

        /// <summary>
        /// The body has no await, so it completes synchronously, and any exception is stored in the
        /// returned task. An unknown username or a wrong password gives null.
        /// </summary>
        public async Task<User?> AuthenticateUser(string username, string password)
        {
            try
            {
                User? user = GetUserByUsername(username);

                if (user == null) return null;
                // The active check runs before password verification, so an inactive account
                // produces this exception even with a wrong password. The catch below wraps it as
                // "Authentication failed: ..." and keeps the inner exception.
                if (!user.IsActive) throw new System.Exception("Your account is not Active. Please Contact Quavefen Solutions.");

                if (PasswordHelper.VerifyPassword(password, user.PasswordHash))
                {
                    // The timestamp goes to the table the account was found in. A failure there is
                    // ignored and does not affect login.
                    UpdateLastLogin(user.Id, user.IsEmployee);
                    return user;
                }

                return null;
            }
            catch (Exception ex)
            {
                throw new Exception("Authentication failed: " + ex.Message, ex);
            }
        }


        /// <summary>
        /// Writes the local clock as text to LastLoginDate in EmployeeUsers or Users. Non-positive
        /// Ids are skipped, and all errors are swallowed.
        /// </summary>
        private void UpdateLastLogin(int userId, bool isEmployee)
        {
            if (userId <= 0)
            {
                return;
            }

            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    var query = isEmployee ? "UPDATE EmployeeUsers SET LastLoginDate = @lastLoginDate WHERE Id = @id" : "UPDATE Users SET LastLoginDate = @lastLoginDate WHERE Id = @id";
                    var cmd = new MySqlCommand(query, connection);

                    cmd.Parameters.AddWithValue("@lastLoginDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@id", userId);

                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
            catch (Exception)
            {
            }
        }
        public int CreateUser(User user, string password)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    var query = @"
                         INSERT INTO Users (user_id, user_uuid, Username, PasswordHash, FullName, Email, PhoneNumber, Role, is_owner, IsActive, CreatedDate)
                        VALUES (@user_id, @user_uuid, @username, @passwordHash, @fullName, @email, @phoneNumber, @role, @is_owner, @isActive, @createdDate)";

                    var cmd = new MySqlCommand(query, connection);

                    cmd.Parameters.AddWithValue("@user_id", user.user_id.HasValue ? user.user_id.Value : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@user_uuid", user.user_uuid ?? "");
                    cmd.Parameters.AddWithValue("@username", user.Username);
                    cmd.Parameters.AddWithValue("@passwordHash", PasswordHelper.HashPassword(password));
                    cmd.Parameters.AddWithValue("@fullName", user.FullName ?? user.Username);
                    cmd.Parameters.AddWithValue("@email", user.Email ?? "");
                    cmd.Parameters.AddWithValue("@phoneNumber", user.PhoneNumber ?? "");
                    cmd.Parameters.AddWithValue("@role", user.Role ?? "admin");
                    cmd.Parameters.AddWithValue("@is_owner", user.is_owner ? 1 : 0);
                    cmd.Parameters.AddWithValue("@isActive", user.IsActive ? 1 : 0);
                    cmd.Parameters.AddWithValue("@createdDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                    cmd.ExecuteNonQuery();

                    long newUserId = cmd.LastInsertedId;
                    connection.Close();

                    return (int)newUserId;
                }
            }
            catch (Exception ex)
            {
                // A null user fails on its first property access and arrives here, wrapped like
                // any database error.
                throw new Exception("Error creating user: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads every Users row with no filter or ordering. This mapping loads no permissions and
        /// does not read LastLoginDate or set IsEmployee. A NULL IsActive, or a NULL or unparsable
        /// CreatedDate, fails the whole call with "Error retrieving users: ...".
        /// </summary>
        public List<User> GetAllUsers()
        {
            var users = new List<User>();

            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    var query = "SELECT * FROM Users";
                    var cmd = new MySqlCommand(query, connection);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            users.Add(new User
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                user_id = reader["user_id"] != DBNull.Value ? Convert.ToInt32(reader["user_id"]) : null,
                                user_uuid = reader["user_uuid"]?.ToString(),
                                Username = reader["Username"].ToString(),
                                PasswordHash = reader["PasswordHash"]?.ToString(),
                                FullName = reader["FullName"].ToString(),
                                Email = reader["Email"].ToString(),
                                PhoneNumber = reader["PhoneNumber"].ToString(),
                                Role = reader["Role"] != DBNull.Value && !string.IsNullOrWhiteSpace(reader["Role"].ToString()) ? reader["Role"].ToString() : "صارف",
                                is_owner = reader["is_owner"] != DBNull.Value && Convert.ToBoolean(reader["is_owner"]),
                                IsActive = Convert.ToBoolean(reader["IsActive"]),
                                CreatedDate = DateTime.Parse(reader["CreatedDate"].ToString())
                            });
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving users: " + ex.Message);
            }

            return users;
        }

        /// <summary>
        /// Returns all Users rows that share this uuid, newest first. A blank uuid gives an empty
        /// list without querying. The mapping is the same as GetAllUsers plus LastLoginDate, which
        /// becomes null when absent or unparsable. EmployeeUsers is not searched.
        /// </summary>
        public List<User> GetUsersByUserUuid(string userUuid)
        {
            var users = new List<User>();
            if (string.IsNullOrWhiteSpace(userUuid)) return users;

            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    var query = "SELECT * FROM Users WHERE user_uuid = @user_uuid ORDER BY CreatedDate DESC";
                    var cmd = new MySqlCommand(query, connection);
                    cmd.Parameters.AddWithValue("@user_uuid", userUuid);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            users.Add(new User
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                user_id = reader["user_id"] != DBNull.Value ? Convert.ToInt32(reader["user_id"]) : null,
                                user_uuid = reader["user_uuid"]?.ToString(),
                                Username = reader["Username"].ToString(),
                                PasswordHash = reader["PasswordHash"]?.ToString(),
                                FullName = reader["FullName"].ToString(),
                                Email = reader["Email"].ToString(),
                                PhoneNumber = reader["PhoneNumber"].ToString(),
                                Role = reader["Role"] != DBNull.Value && !string.IsNullOrWhiteSpace(reader["Role"].ToString()) ? reader["Role"].ToString() : "صارف",
                                is_owner = reader["is_owner"] != DBNull.Value && Convert.ToBoolean(reader["is_owner"]),
                                IsActive = Convert.ToBoolean(reader["IsActive"]),
                                CreatedDate = DateTime.Parse(reader["CreatedDate"].ToString()),
                                LastLoginDate = DateTime.TryParse(reader["LastLoginDate"]?.ToString(), out var lastLoginDate) ? lastLoginDate : null
                            });
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving users by UUID: " + ex.Message);
            }

            return users;
        }

        /// <summary>
        /// Lists the non-owner rows of Users whose user_id equals ownerId, newest first; an ownerId
        /// of zero or below returns an empty list. is_owner and LastLoginDate are not mapped, and
        /// EmployeeUsers is not searched, unlike in GetEmployeeUsersForOwner.
        /// </summary>
        public List<User> GetEmployeesForOwner(int ownerId)
        {
            var users = new List<User>();
            if (ownerId <= 0) return users;

            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    var query = "SELECT * FROM Users WHERE user_id = @ownerId AND is_owner = 0 ORDER BY CreatedDate DESC";
                    var cmd = new MySqlCommand(query, connection);
                    cmd.Parameters.AddWithValue("@ownerId", ownerId);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            users.Add(new User
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                user_id = reader["user_id"] != DBNull.Value ? Convert.ToInt32(reader["user_id"]) : null,
                                user_uuid = reader["user_uuid"]?.ToString(),
                                Username = reader["Username"].ToString(),
                                PasswordHash = reader["PasswordHash"]?.ToString(),
                                FullName = reader["FullName"]?.ToString(),
                                Email = reader["Email"].ToString(),
                                PhoneNumber = reader["PhoneNumber"].ToString(),
                                Role = reader["Role"] != DBNull.Value && !string.IsNullOrWhiteSpace(reader["Role"].ToString()) ? reader["Role"].ToString() : "صارف",
                                IsActive = Convert.ToBoolean(reader["IsActive"]),
                                CreatedDate = DateTime.Parse(reader["CreatedDate"].ToString())
                            });
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving employees for owner: " + ex.Message);
            }

            return users;
        }

        /// <summary>
        /// The two tables can hold the same Id, and when they do, the employee row is returned.
        /// </summary>
        public User? GetUserById(int userId)
        {
            if (userId <= 0)
            {
                return null;
            }

            var employeeUser = GetUserByIdFromTable("EmployeeUsers", userId, true);
            if (employeeUser != null)
            {
                return employeeUser;
            }

            return GetUserByIdFromTable("Users", userId, false);
        }

        /// <summary>
        /// tableName is placed directly into the SQL text, so only the fixed names passed by
        /// GetUserById belong here. Errors are rethrown, unlike the by-username variant, which
        /// returns null.
        /// </summary>
        private User? GetUserByIdFromTable(string tableName, int userId, bool isEmployee)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    var cmd = new MySqlCommand($"SELECT * FROM {tableName} WHERE Id = @id LIMIT 1", connection);
                    cmd.Parameters.AddWithValue("@id", userId);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Returning from inside the using blocks still disposes the reader and
                            // the connection. The Close call below runs only when no row was
                            // found.
                            return MapUserFromReader(reader, isEmployee);
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving user by Id: " + ex.Message);
            }

            return null;
        }


        /// <summary>
        /// Changes the hash in Users only, by Id, so an EmployeeUsers account with the same Id is
        /// not touched. A missing Id updates nothing and raises no error.
        /// </summary>
        public void UpdatePassword(int userId, string newPassword)
        {
            try
            {
                string hashedPassword = PasswordHelper.HashPassword(newPassword);
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    var cmd = new MySqlCommand("UPDATE Users SET PasswordHash = @passwordHash WHERE Id = @id", connection);
                    cmd.Parameters.AddWithValue("@passwordHash", hashedPassword);
                    cmd.Parameters.AddWithValue("@id", userId);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error updating password: " + ex.Message);
            }
        }

        /// <summary>
        /// Reports whether the Id exists in EmployeeUsers. A non-positive Id or any query failure
        /// gives false.
        /// </summary>
        public bool IsEmployeeUser(int userId)
        {
            if (userId <= 0)
            {
                return false;
            }

            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    using (MySqlCommand cmd = new MySqlCommand("SELECT 1 FROM EmployeeUsers WHERE Id = @id LIMIT 1", connection))
                    {
                        cmd.Parameters.AddWithValue("@id", userId);
                        return cmd.ExecuteScalar() != null;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A blank username counts as taken, so it is always rejected. The exclude Id applies in
        /// the table of the account being edited (isEmployee). A failed query also reports
        /// "taken", which blocks the save rather than allowing a duplicate.
        /// </summary>
        public bool IsUsernameTaken(string username, int excludeUserId, bool isEmployee = false)
        {
            if (string.IsNullOrWhiteSpace(username)) return true;
            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // For example, when editing employee 5 (isEmployee true) to the name "clerk",
                    // the Users branch counts every "clerk" row because its OR is true. The
                    // EmployeeUsers branch counts "clerk" rows other than Id 5. A Users account
                    // that happens to have Id 5 is still counted.
                    using (MySqlCommand cmd = new MySqlCommand(@"
                        SELECT COUNT(*) FROM (
                            SELECT Username FROM Users WHERE Username = @username AND (Id != @excludeId OR @isEmployee = 1)
                            UNION ALL
                            SELECT Username FROM EmployeeUsers WHERE Username = @username AND (Id != @excludeId OR @isEmployee = 0)
                        ) AS combined", connection))
                    {
                        cmd.Parameters.AddWithValue("@username", username);
                        cmd.Parameters.AddWithValue("@excludeId", excludeUserId);
                        cmd.Parameters.AddWithValue("@isEmployee", isEmployee ? 1 : 0);
                        long count = (long)cmd.ExecuteScalar();
                        return count > 0;
                    }
                }
            }
            catch
            {
                return true;
            }
        }

        public bool IsPhoneTaken(string phoneNumber, int excludeUserId, bool isEmployee = false)
        {
            // Unlike a username, a blank phone number is never reported as taken, so several
            // accounts may have none. A failed query still reports taken.
            if (string.IsNullOrWhiteSpace(phoneNumber)) return false;
            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // The same exclusion rule as IsUsernameTaken applies: the excluded Id is
                    // skipped only in the table chosen by isEmployee.
                    using (MySqlCommand cmd = new MySqlCommand(@"
                        SELECT COUNT(*) FROM (
                            SELECT PhoneNumber FROM Users WHERE PhoneNumber = @phoneNumber AND (Id != @excludeId OR @isEmployee = 1)
                            UNION ALL
                            SELECT PhoneNumber FROM EmployeeUsers WHERE PhoneNumber = @phoneNumber AND (Id != @excludeId OR @isEmployee = 0)
                        ) AS combined", connection))
                    {
                        cmd.Parameters.AddWithValue("@phoneNumber", phoneNumber);
                        cmd.Parameters.AddWithValue("@excludeId", excludeUserId);
                        cmd.Parameters.AddWithValue("@isEmployee", isEmployee ? 1 : 0);
                        long count = (long)cmd.ExecuteScalar();
                        return count > 0;
                    }
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// There is no table flag, so excludeUserId is skipped in both tables. For example,
        /// excluding Id 7 leaves out Users row 7 and EmployeeUsers row 7 alike. A blank email is
        /// reported as not taken, and a failed query as taken.
        /// </summary>
        public bool IsEmailTaken(string email, int excludeUserId)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    using (MySqlCommand cmd = new MySqlCommand(@"
                        SELECT COUNT(*) FROM (
                            SELECT Email FROM Users WHERE Email = @email AND Id != @excludeId
                            UNION ALL
                            SELECT Email FROM EmployeeUsers WHERE Email = @email AND Id != @excludeId
                        ) AS combined", connection))
                    {
                        cmd.Parameters.AddWithValue("@email", email);
                        cmd.Parameters.AddWithValue("@excludeId", excludeUserId);
                        long count = (long)cmd.ExecuteScalar();
                        return count > 0;
                    }
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Overwrites the username, full name, phone, role and active flag of row userId in the
        /// table picked by isEmployee; Email is not changed. A null or blank newPassword keeps the
        /// stored hash. Otherwise the password is rehashed and saved in the same statement.
        /// Uniqueness is not checked here.
        /// </summary>
        public void UpdateUserProfile(int userId, string newUsername, string fullName, string phoneNumber, string role, string? newPassword = null, bool isEmployee = false, bool isActive = true)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    string tableName = isEmployee ? "EmployeeUsers" : "Users";

                    if (!string.IsNullOrWhiteSpace(newPassword))
                    {
                        string hashedPassword = PasswordHelper.HashPassword(newPassword);
                        var cmd = new MySqlCommand($"UPDATE {tableName} SET Username = @username, FullName = @fullName, PhoneNumber = @phoneNumber, Role = @role, IsActive = @isActive, PasswordHash = @passwordHash WHERE Id = @id", connection);
                        cmd.Parameters.AddWithValue("@username", newUsername);
                        cmd.Parameters.AddWithValue("@fullName", fullName);
                        cmd.Parameters.AddWithValue("@phoneNumber", phoneNumber);
                        cmd.Parameters.AddWithValue("@role", role);
                        cmd.Parameters.AddWithValue("@isActive", isActive ? 1 : 0);
                        cmd.Parameters.AddWithValue("@passwordHash", hashedPassword);
                        cmd.Parameters.AddWithValue("@id", userId);
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        var cmd = new MySqlCommand($"UPDATE {tableName} SET Username = @username, FullName = @fullName, PhoneNumber = @phoneNumber, Role = @role, IsActive = @isActive WHERE Id = @id", connection);
                        cmd.Parameters.AddWithValue("@username", newUsername);
                        cmd.Parameters.AddWithValue("@fullName", fullName);
                        cmd.Parameters.AddWithValue("@phoneNumber", phoneNumber);
                        cmd.Parameters.AddWithValue("@role", role);
                        cmd.Parameters.AddWithValue("@isActive", isActive ? 1 : 0);
                        cmd.Parameters.AddWithValue("@id", userId);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error updating profile: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the account that AuthenticateUser verifies. A name present in both tables
        /// resolves to the employee account, so the Users row with that name is not returned. A
        /// blank name gives null without querying.
        /// </summary>
        public User? GetUserByUsername(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return null;
            }

            // Check EmployeeUsers table first
            var employeeUser = GetUserByUsernameFromTable("EmployeeUsers", username, true);
            if (employeeUser != null)
            {
                return employeeUser;
            }

            // Fallback to Users table
            return GetUserByUsernameFromTable("Users", username, false);
        }

        /// <summary>
        /// Errors are swallowed and reported as null. A failed EmployeeUsers query therefore falls
        /// through to the Users table, and a database outage looks like an unknown user.
        /// </summary>
        private User? GetUserByUsernameFromTable(string tableName, string username, bool isEmployee)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    var cmd = new MySqlCommand($"SELECT * FROM {tableName} WHERE Username = @username LIMIT 1", connection);
                    cmd.Parameters.AddWithValue("@username", username);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return MapUserFromReader(reader, isEmployee);
                        }
                    }

                    connection.Close();
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Missing text columns become empty strings, and a NULL IsActive reads as inactive. A date
        /// that cannot be parsed becomes MinValue for CreatedDate and null for LastLoginDate.
        /// Permissions are looked up by Id in the table the row came from.
        /// </summary>
        private User MapUserFromReader(MySqlDataReader reader, bool isEmployee = false)
        {
            // The fallback for a blank Role is the same fixed string that GetAllUsers uses.
            var user = new User
            {
                Id = Convert.ToInt32(reader["Id"]),
                user_id = reader["user_id"] != DBNull.Value ? Convert.ToInt32(reader["user_id"]) : null,
                user_uuid = reader["user_uuid"]?.ToString(),
                Username = reader["Username"]?.ToString() ?? string.Empty,
                PasswordHash = reader["PasswordHash"]?.ToString() ?? string.Empty,
                FullName = reader["FullName"]?.ToString() ?? string.Empty,
                Email = reader["Email"]?.ToString() ?? string.Empty,
                PhoneNumber = reader["PhoneNumber"]?.ToString() ?? string.Empty,
                Role = reader["Role"] != DBNull.Value && !string.IsNullOrWhiteSpace(reader["Role"].ToString()) ? reader["Role"].ToString() : "صارف",
                is_owner = reader["is_owner"] != DBNull.Value && Convert.ToBoolean(reader["is_owner"]),
                IsEmployee = isEmployee,
                IsActive = reader["IsActive"] != DBNull.Value && Convert.ToBoolean(reader["IsActive"]),
                CreatedDate = DateTime.TryParse(reader["CreatedDate"]?.ToString(), out var createdDate) ? createdDate : DateTime.MinValue,
                LastLoginDate = DateTime.TryParse(reader["LastLoginDate"]?.ToString(), out var lastLoginDate) ? lastLoginDate : null
            };

            // Opens a second connection for each mapped row while the caller's reader is still
            // open. A failure there yields an empty permission list, not an error.
            user.Permissions = GetUserPermissions(user.Id, isEmployee);
            return user;
        }

        /// <summary>
        /// Sets a new hash in Users and also forces IsActive to 1. Errors are swallowed, so the
        /// caller gets no sign of failure.
        /// </summary>
        private void UpdateUserPassword(int userId, string password)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    var cmd = new MySqlCommand("UPDATE Users SET PasswordHash = @passwordHash, IsActive = 1 WHERE Id = @id", connection);
                    cmd.Parameters.AddWithValue("@passwordHash", PasswordHelper.HashPassword(password));
                    cmd.Parameters.AddWithValue("@id", userId);
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs GetUserByUsername on the thread pool, including the permissions query for the
        /// mapped row.
        /// </summary>
        public async Task<User?> GetUserByUsernameAsync(string username)
        {
            return await Task.Run(() => GetUserByUsername(username));
        }
    }
}
