/*
 * Restores a license by posting the license key, username, device id and software version to a
 * remote recovery endpoint, then writing the returned business record and users into the local
 * MySQL database. The constructor pre-fills fields from the shared CloudSyncConfig singleton and
 * subscribes to network status changes, which OnClosed removes. The recover click handler
 * validates input, calls the server, saves config, then runs SaveRecoveredLicenseLocallyAsync on a
 * worker thread. Because the awaits use ConfigureAwait(false), later control updates go through
 * Dispatch. After success the same button becomes a restart button that relaunches the executable
 * and shuts the application down.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using OBRENEX.Config;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    using System.Windows;
    using System.Windows.Media;
    using MySql.Data.MySqlClient;

    public partial class LicenseRecoveryWindow : Window
    {
        /// <summary>
        /// A request that runs past 20 seconds throws, and the click handler's catch reports it as
        /// a recovery error.
        /// </summary>
        private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Used only to serialize the request. Case-insensitive matching affects deserialization
        /// only, and responses are read through JsonDocument instead.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Shared singleton whose event holds a reference to this window until OnClosed
        /// unsubscribes.
        /// </summary>
        private readonly NetworkConnectivityService _networkService = NetworkConnectivityService.Instance;

        public LicenseRecoveryWindow()
        {
            InitializeComponent();

            ApiUrlTextBox.Text = CloudSyncConfig.Instance.ApiBaseUrl?.Trim().TrimEnd('/') ?? string.Empty;
            DeviceUuidTextBox.Text = CloudSyncConfig.Instance.DeviceId ?? string.Empty;
            SoftwareVersionTextBox.Text = LaravelDeviceApiService.GetSoftwareVersion();

            // Shows the current state right away, since the event only fires when the state
            // changes.
            UpdateNetworkStatus(_networkService.IsOnline);
            _networkService.NetworkStatusChanged += OnNetworkStatusChanged;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Runs on the UI thread up to the first await. Every failure inside the try ends in the
        /// catch, and the finally re-enables both buttons on every exit path, including the early
        /// validation returns.
        /// </summary>
        private async void RecoverButton_Click(object sender, RoutedEventArgs e)
        {
            StatusTextBlock.Text = string.Empty;
            RecoveryStatusTextBlock.Text = string.Empty;
            // Disabling both buttons keeps a second request from starting while one is in flight.
            RecoverButton.IsEnabled = false;
            CancelButton.IsEnabled = false;

            try
            {
                // The button caption doubles as state: after a success it is set to "Restart Now",
                // so the next click restarts instead of recovering again. The text must match
                // exactly.
                if (RecoverButton.Content?.ToString() == "Restart Now")
                {
                    RestartApplication();
                    return;
                }

                var apiBaseUrl = ApiUrlTextBox.Text.Trim().TrimEnd('/');
                var username = UsernameTextBox.Text.Trim();
                var licenseKey = LicenseKeyTextBox.Text.Trim();
                var deviceUuid = DeviceUuidTextBox.Text.Trim();
                var softwareVersion = SoftwareVersionTextBox.Text.Trim();

                // Device id and software version may be empty; only these three fields block the
                // request.
                if (string.IsNullOrWhiteSpace(apiBaseUrl) || string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(username))
                {
                    StatusTextBlock.Text = "Username, license key, and API base URL are required.";
                    return;
                }

                // Uses the service's cached state, so the request itself can still fail and land
                // in the catch.
                if (!_networkService.IsOnline)
                {
                    StatusTextBlock.Text = "Internet is unavailable. Please connect and try again.";
                    return;
                }

                RecoveryStatusTextBlock.Text = "Checking from server...";
                // The anonymous type's property names become the JSON keys as written. An empty
                // device id is sent as JSON null rather than an empty string.
                var request = new
                {
                    license_key = licenseKey,
                    username = string.IsNullOrWhiteSpace(username) ? null : username,
                    device_uuid = string.IsNullOrWhiteSpace(deviceUuid) ? null : deviceUuid,
                    software_version = softwareVersion
                };

                var endpoint = $"{apiBaseUrl}/api/obrenex/recover-license";
                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint);
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(request, _jsonOptions), Encoding.UTF8, "application/json");

                // After this await the code may run on a thread-pool thread, which is why every
                // control update below goes through Dispatch.
                var response = await _httpClient.SendAsync(httpRequest).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // A non-2xx status shows the status code plus whatever message ParseErrorMessage
                // can extract from the body.
                if (!response.IsSuccessStatusCode)
                {
                    Dispatch(() =>
                    {
                        StatusTextBlock.Text = $"Recovery failed: {response.StatusCode}. {ParseErrorMessage(body)}";
                    });
                    return;
                }

                // A body that is not JSON throws here, and a "success" value that is not a boolean
                // throws at GetBoolean. Both end up in the catch.
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                // A missing "success" property is treated the same as false.
                if (!root.TryGetProperty("success", out var successElement) || !successElement.GetBoolean())
                {
                    Dispatch(() =>
                    {
                        StatusTextBlock.Text = $"Recovery failed: {ParseErrorMessage(body)}";
                    });
                    return;
                }

                // GetProperty throws if "data" is absent. The config is saved before the database
                // write, so if that write fails the new URL and key are already stored.
                var data = root.GetProperty("data");
                CloudSyncConfig.Instance.ApiBaseUrl = apiBaseUrl;
                CloudSyncConfig.Instance.LicenseKey = licenseKey;
                CloudSyncConfig.Instance.Save();

                // Database failures come back as an InvalidOperationException and are shown by the
                // catch.
                await SaveRecoveredLicenseLocallyAsync(data).ConfigureAwait(false);

                // The only place the status text turns green and the buttons switch to their
                // post-recovery captions.
                Dispatch(() =>
                {
                    StatusTextBlock.Foreground = Brushes.Green;
                    StatusTextBlock.Text = "License recovered successfully.";
                    RecoveryStatusTextBlock.Text = "Recovery complete. Restart the application to continue.";
                    RecoverButton.Content = "Restart Now";
                    CancelButton.Content = "Close";
                });
            }
            catch (Exception ex)
            {
                // For a local save failure the message carries the "Could not save recovered
                // license locally" prefix.
                Dispatch(() =>
                {
                    StatusTextBlock.Text = $"Recovery error: {ex.Message}";
                });
            }
            finally
            {
                Dispatch(() =>
                {
                    RecoverButton.IsEnabled = true;
                    CancelButton.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Starts a fresh copy of the current executable and then shuts down this instance.
        /// </summary>
        private void RestartApplication()
        {
            try
            {
                // MainModule can be null. With no path, no new process starts, but the application
                // still shuts down below.
                var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(exePath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = exePath,
                        UseShellExecute = true
                    });
                }
            }
            catch
            {
                // Fall back to a clean close if restart process launch fails.
            }

            // Runs whether or not the launch succeeded.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Does the blocking MySQL work on a thread-pool thread. It reads the server fields, finds
        /// the local business row, fills blank values from that row or defaults, resolves a user
        /// id, signs the record, updates or inserts the row, and then applies any users. Every
        /// failure is rethrown wrapped.
        /// </summary>
        private async System.Threading.Tasks.Task SaveRecoveredLicenseLocallyAsync(JsonElement data)
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // GetString turns missing or null fields into "", so none of these strings is
                    // null.
                    var licenseKey = GetString(data, "license_key");
                    var licenseStatus = GetString(data, "license_status");
                    var licenseType = GetString(data, "license_type");
                    var licenseExpiry = GetString(data, "license_expiry");
                    var businessStatus = GetString(data, "status");
                    var deviceUuid = GetString(data, "device_uuid");
                    var businessName = GetString(data, "name");
                    var ownerName = GetString(data, "owner_name");
                    var phone = GetString(data, "phone");
                    var city = GetString(data, "city");
                    var softwareVersion = GetString(data, "software_version");
                    // The user identifier is taken from "uuid" first and from "user_uuid" when
                    // that is blank.
                    var uuid = GetString(data, "uuid");
                    if (string.IsNullOrWhiteSpace(uuid))
                    {
                        uuid = GetString(data, "user_uuid");
                    }
                    // Kept as text and parsed as an int further down.
                    var remoteUserId = GetString(data, "user_id");

                    using var conn = new MySqlConnection(DatabaseConfig.ConnectionString);
                    conn.Open();

                    long? existingBusinessId = null;
                    object? userIdValue = null;
                    var userUuidFromDb = string.Empty;
                    var deviceUuidFromDb = string.Empty;
                    var licenseTypeFromDb = string.Empty;

                    // Matches the newest row by device id or user uuid. An empty parameter
                    // switches its branch off, so "" never matches rows whose column is also
                    // empty.
                    using (var findExisting = new MySqlCommand(@"
                        SELECT Id, user_id, user_uuid, device_uuid, license_type 
                        FROM businesses 
                        WHERE (@device <> '' AND device_uuid = @device)
                           OR (@uuid <> '' AND user_uuid = @uuid)
                        ORDER BY Id DESC LIMIT 1", conn))
                    {
                        findExisting.Parameters.AddWithValue("@device", deviceUuid ?? string.Empty);
                        findExisting.Parameters.AddWithValue("@uuid", uuid ?? string.Empty);
                        using var reader = findExisting.ExecuteReader();
                        if (reader.Read())
                        {
                            // Parsed through ToString so any numeric type the driver returns
                            // works.
                            if (reader["Id"] != DBNull.Value && long.TryParse(reader["Id"].ToString(), out var parsedId))
                            {
                                existingBusinessId = parsedId;
                            }

                            if (reader["user_id"] != DBNull.Value)
                            {
                                // Kept as the raw column object so it can be written back
                                // unchanged as a parameter.
                                userIdValue = reader["user_id"];
                            }

                            // A DBNull column becomes "" through ToString.
                            userUuidFromDb = reader["user_uuid"]?.ToString() ?? string.Empty;
                            deviceUuidFromDb = reader["device_uuid"]?.ToString() ?? string.Empty;
                            licenseTypeFromDb = reader["license_type"]?.ToString() ?? string.Empty;
                        }
                    }

                    // With no id match, the newest row in the table is used whatever its ids.
                    // Recovery then rewrites that row, and existingBusinessId stays null only when
                    // no row yields an Id.
                    if (!existingBusinessId.HasValue)
                    {
                        using var fallbackExisting = new MySqlCommand("SELECT Id, user_id, user_uuid, device_uuid, license_type FROM businesses ORDER BY Id DESC LIMIT 1", conn);
                        using var reader = fallbackExisting.ExecuteReader();
                        if (reader.Read())
                        {
                            if (reader["Id"] != DBNull.Value && long.TryParse(reader["Id"].ToString(), out var parsedId))
                            {
                                existingBusinessId = parsedId;
                            }

                            if (reader["user_id"] != DBNull.Value)
                            {
                                userIdValue = reader["user_id"];
                            }

                            userUuidFromDb = reader["user_uuid"]?.ToString() ?? string.Empty;
                            deviceUuidFromDb = reader["device_uuid"]?.ToString() ?? string.Empty;
                            licenseTypeFromDb = reader["license_type"]?.ToString() ?? string.Empty;
                        }
                    }

                    // Server values always win; values from the local row only fill blanks.
                    if (string.IsNullOrWhiteSpace(uuid))
                    {
                        uuid = !string.IsNullOrWhiteSpace(userUuidFromDb) ? userUuidFromDb : string.Empty;
                    }

                    if (string.IsNullOrWhiteSpace(deviceUuid))
                    {
                        // The device id is taken from the server, then the matched row, then the
                        // configured DeviceId, then "".
                        deviceUuid = string.IsNullOrWhiteSpace(deviceUuidFromDb) ? (CloudSyncConfig.Instance.DeviceId ?? string.Empty) : deviceUuidFromDb;
                    }

                    if (string.IsNullOrWhiteSpace(licenseType))
                    {
                        // Falls back to the row's license type, then "standard".
                        licenseType = !string.IsNullOrWhiteSpace(licenseTypeFromDb) ? licenseTypeFromDb : "standard";
                    }

                    // The user id is the server's user_id if it parses as an int, otherwise the
                    // row's user_id, otherwise the first owner or admin in Users, otherwise 1. For
                    // example "42" gives 42, while "abc" falls through to the next source.
                    object? resolvedUserId = null;
                    if (!string.IsNullOrWhiteSpace(remoteUserId) && int.TryParse(remoteUserId, out var parsedRemoteUserId))
                    {
                        resolvedUserId = parsedRemoteUserId;
                    }
                    else if (userIdValue != null)
                    {
                        resolvedUserId = userIdValue;
                    }
                    else
                    {
                        try
                        {
                            using var ownerLookup = new MySqlCommand("SELECT Id, user_id, user_uuid FROM Users WHERE is_owner = 1 OR Role = 'admin' ORDER BY Id ASC LIMIT 1", conn);
                            using var reader = ownerLookup.ExecuteReader();
                            if (reader.Read())
                            {
                                // Prefers the user's user_id column and falls back to its Id.
                                resolvedUserId = reader["user_id"] != DBNull.Value ? reader["user_id"] : reader["Id"];
                                if (string.IsNullOrWhiteSpace(uuid))
                                {
                                    uuid = reader["user_uuid"]?.ToString() ?? string.Empty;
                                }
                            }
                        }
                        catch
                        {
                            // Ignore local fallback failure and rely on generated defaults below.
                        }
                    }

                    if (resolvedUserId == null)
                    {
                        resolvedUserId = 1;
                    }

                    // Last fallback for the user uuid: the device id, else a new GUID. After this
                    // step uuid is never empty.
                    if (string.IsNullOrWhiteSpace(uuid))
                    {
                        uuid = !string.IsNullOrWhiteSpace(deviceUuid) ? deviceUuid : Guid.NewGuid().ToString();
                    }

                    // If normalization yields nothing, the raw server value is kept. When the
                    // server sent no expiry, it is set to one year from now in local time, e.g.
                    // "2030-05-01 10:00:00" style "yyyy-MM-dd HH:mm:ss".
                    var normalizedExpiry = LicenseKeyGenerator.NormalizeExpiry(licenseExpiry);
                    if (string.IsNullOrWhiteSpace(normalizedExpiry))
                    {
                        normalizedExpiry = string.IsNullOrWhiteSpace(licenseExpiry)
                            ? DateTime.Now.AddYears(1).ToString("yyyy-MM-dd HH:mm:ss")
                            : licenseExpiry;
                    }

                    // Computed after every fallback is settled, so its inputs are exactly the
                    // values written in the same statement. Changing any of them later would make
                    // the stored signature disagree with the row.
                    var localSignature = LicenseKeyGenerator.ComputeBusinessRowSignatureForRecord(
                        resolvedUserId,
                        uuid,
                        businessName,
                        ownerName,
                        phone,
                        city,
                        licenseKey,
                        businessStatus,
                        licenseStatus,
                        licenseType,
                        normalizedExpiry,
                        deviceUuid);

                    // Targets the found row by Id. Otherwise it matches by user uuid or device id,
                    // with empty values disabling their branch as in the lookup.
                    using var upsert = new MySqlCommand(@"
                        UPDATE businesses SET
                            user_id = @user_id,
                            user_uuid = @uuid,
                            name = @name,
                            owner_name = @owner,
                            phone = @phone,
                            city = @city,
                            license_key = @license_key,
                            status = @status,
                            license_status = @license_status,
                            license_type = @license_type,
                            license_expiry = @license_expiry,
                            license_signature = @license_signature,
                            device_uuid = @device_uuid,
                            software_version = @software_version,
                            last_active = @last_active,
                            synced_at = @synced_at
                        WHERE " + (existingBusinessId.HasValue
                            ? "Id = @existing_id"
                            : "(@uuid <> '' AND user_uuid = @uuid) OR (@device_uuid <> '' AND device_uuid = @device_uuid)") + ";", conn);

                    // Added in both cases; the uuid/device clause simply does not reference it.
                    upsert.Parameters.AddWithValue("@existing_id", existingBusinessId ?? (object)DBNull.Value);

                    upsert.Parameters.AddWithValue("@user_id", resolvedUserId ?? DBNull.Value);
                    upsert.Parameters.AddWithValue("@uuid", uuid);
                    upsert.Parameters.AddWithValue("@name", businessName);
                    upsert.Parameters.AddWithValue("@owner", ownerName);
                    upsert.Parameters.AddWithValue("@phone", phone);
                    upsert.Parameters.AddWithValue("@city", city);
                    upsert.Parameters.AddWithValue("@license_key", licenseKey);
                    upsert.Parameters.AddWithValue("@status", businessStatus);
                    upsert.Parameters.AddWithValue("@license_status", licenseStatus);
                    upsert.Parameters.AddWithValue("@license_type", licenseType);
                    upsert.Parameters.AddWithValue("@license_expiry", normalizedExpiry);
                    upsert.Parameters.AddWithValue("@license_signature", localSignature);
                    upsert.Parameters.AddWithValue("@device_uuid", deviceUuid);
                    upsert.Parameters.AddWithValue("@software_version", softwareVersion);
                    // Timestamps are stored as local-time strings in the same format as the
                    // expiry.
                    upsert.Parameters.AddWithValue("@last_active", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    upsert.Parameters.AddWithValue("@synced_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                    // Zero rows means nothing matched, so the same values are inserted as a new
                    // row.
                    var rowsAffected = upsert.ExecuteNonQuery();
                    if (rowsAffected == 0)
                    {
                        using var insert = new MySqlCommand(@"
                            INSERT INTO businesses
                            (user_id, user_uuid, name, owner_name, phone, city, license_key, status, license_status, license_type,
                             license_expiry, license_signature, device_uuid, software_version, last_active, synced_at)
                            VALUES (@user_id, @uuid, @name, @owner, @phone, @city, @license_key, @status, @license_status, @license_type,
                                    @license_expiry, @license_signature, @device_uuid, @software_version, @last_active, @synced_at);", conn);

                        insert.Parameters.AddWithValue("@user_id", resolvedUserId ?? DBNull.Value);
                        insert.Parameters.AddWithValue("@uuid", uuid);
                        insert.Parameters.AddWithValue("@name", businessName);
                        insert.Parameters.AddWithValue("@owner", ownerName);
                        insert.Parameters.AddWithValue("@phone", phone);
                        insert.Parameters.AddWithValue("@city", city);
                        insert.Parameters.AddWithValue("@license_key", licenseKey);
                        insert.Parameters.AddWithValue("@status", businessStatus);
                        insert.Parameters.AddWithValue("@license_status", licenseStatus);
                        insert.Parameters.AddWithValue("@license_type", licenseType);
                        insert.Parameters.AddWithValue("@license_expiry", normalizedExpiry);
                        insert.Parameters.AddWithValue("@license_signature", localSignature);
                        insert.Parameters.AddWithValue("@device_uuid", deviceUuid);
                        insert.Parameters.AddWithValue("@software_version", softwareVersion);
                        insert.Parameters.AddWithValue("@last_active", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        insert.Parameters.AddWithValue("@synced_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        insert.ExecuteNonQuery();
                    }

                    // Update Users using the standard helper
                    if (data.TryGetProperty("users", out var usersArray) && usersArray.ValueKind == JsonValueKind.Array)
                    {
                        // Only runs when "data" carries a "users" array. Any failure while mapping
                        // or applying users is swallowed, so the license recovery still reports
                        // success.
                        try
                        {
                            var usersData = new System.Collections.Generic.List<object>();
                            foreach (var user in usersArray.EnumerateArray())
                            {
                                // is_owner defaults to false and is_active to true when absent. A
                                // present value that is not a JSON boolean throws and abandons the
                                // whole user update.
                                usersData.Add(new
                                {
                                    user_uuid = GetString(user, "user_uuid"),
                                    username = GetString(user, "username"),
                                    full_name = GetString(user, "full_name"),
                                    email = GetString(user, "email"),
                                    phone_number = GetString(user, "phone_number"),
                                    role = GetString(user, "role"),
                                    is_owner = user.TryGetProperty("is_owner", out var io) && io.GetBoolean(),
                                    is_active = !user.TryGetProperty("is_active", out var ia) || ia.GetBoolean(),
                                    password_hash = GetString(user, "password_hash")
                                });
                            }

                            // Skips the sync call for an empty array.
                            if (usersData.Count > 0)
                            {
                                var userSync = OBRENEX.Services.UserSyncService.Instance;
                                userSync.ApplyUsersToLocalDatabase(usersData);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The prefix wraps the original message and keeps the inner exception for the
                    // click handler's catch.
                    throw new InvalidOperationException($"Could not save recovered license locally: {ex.Message}", ex);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns "" for a missing or JSON-null property. Any other non-string value, such as
        /// {"user_id": 5}, throws InvalidOperationException, so every field read this way must be a
        /// string or null.
        /// </summary>
        private string GetString(JsonElement element, string name)
        {
            return element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
                ? value.GetString() ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// Tries "message" first, then a Laravel-style "errors" object of string arrays. For
        /// example {"errors":{"email":["taken","invalid"]}} yields "email: taken, invalid". An
        /// empty, non-JSON or differently shaped body throws inside the try and falls back to the
        /// raw body.
        /// </summary>
        private static string ParseErrorMessage(string body)
        {
            try
            {
                using var document = JsonDocument.Parse(body);
                if (document.RootElement.TryGetProperty("message", out var messageElement))
                {
                    // A JSON-null message also falls back to the raw body.
                    return messageElement.GetString() ?? body;
                }

                if (document.RootElement.TryGetProperty("errors", out var errorsElement))
                {
                    var sb = new StringBuilder();
                    foreach (var property in errorsElement.EnumerateObject())
                    {
                        sb.AppendLine($"{property.Name}: {string.Join(", ", property.Value.EnumerateArray().Select(x => x.GetString()))}");
                    }
                    // Trim drops the newline left by the last AppendLine.
                    return sb.ToString().Trim();
                }
            }
            catch
            {
                // ignore parsing exceptions and return raw body
            }

            return body;
        }

        /// <summary>
        /// The event can be raised off the UI thread, so the update is marshalled through Dispatch.
        /// </summary>
        private void OnNetworkStatusChanged(object sender, NetworkStatusChangedEventArgs e)
        {
            Dispatch(() =>
            {
                UpdateNetworkStatus(e.IsOnline);
            });
        }

        private void UpdateNetworkStatus(bool isOnline)
        {
            InternetStatusTextBlock.Text = isOnline ? "Online" : "Offline";
            InternetStatusTextBlock.Foreground = isOnline ? Brushes.Green : Brushes.OrangeRed;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Unsubscribing stops the singleton from keeping this window alive and calling into it
            // after close.
            _networkService.NetworkStatusChanged -= OnNetworkStatusChanged;
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous: a background caller waits until the UI thread has run
        /// the action, and a call made on the UI thread runs it directly.
        /// </summary>
        private void Dispatch(Action action)
        {
            Dispatcher.Invoke(action);
        }
    }
}
