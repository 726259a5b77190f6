/*
 * Decides and records whether the software has been registered on this machine for the current
 * Windows user. Registration state is written to three places by MarkAsRegistered: values under a
 * HKEY_CURRENT_USER subkey, a flag in CloudSyncConfig, and a marker file under the local
 * application data folder. IsRegistered accepts the registry value or, failing that, the marker
 * file. RegisterSoftware posts the business details to a web endpoint, upserts a row into the
 * local MySQL businesses table keyed by device id, then marks registration and reports through
 * three events. Every method catches its own exceptions, so callers get false, null or nothing
 * rather than an error.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using OBRENEX.Config;
using Microsoft.Win32;
using MySql.Data.MySqlClient;

namespace OBRENEX.Services
{
    /// <summary>
    /// Service to handle software registration
    /// Stores registration status in local registry
    /// </summary>
    public class SoftwareRegistrationService
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds the registration values; IsRegistered,
        /// MarkAsRegistered, ResetRegistration and GetRegistrationInfo all open this same path.
        /// </summary>
        private const string REGISTRY_PATH = @"Software\OBRENEX";
        /// <summary>
        /// Value name whose string content "1" means registered; MarkAsRegistered writes it and
        /// ResetRegistration deletes it.
        /// </summary>
        private const string REGISTRATION_KEY = "IsRegistered";
        /// <summary>
        /// IsRegistered uses this constant twice: as the value name to read, and as the text that
        /// value must equal when it is present.
        /// </summary>
        private const string APP_ID_KEY = "GardaTor";
        /// <summary>
        /// File name of the fallback marker; only the file's existence is checked, and its
        /// timestamp content is never read back.
        /// </summary>
        private const string REGISTRATION_MARKER_FILE = "software_registration.marker";

        /// <summary>
        /// Shared instance built on first access by the Lazy field at the end of the class; the
        /// class has no declared constructor, so its implicit public one can still create other
        /// instances.
        /// </summary>
        public static SoftwareRegistrationService Instance => _instance.Value;

        /// <summary>
        /// Raised once at the end of a successful RegisterSoftware; it is not raised when that
        /// method returns early because the software was already registered.
        /// </summary>
        public event Action<string>? OnRegistrationSuccess;
        /// <summary>
        /// Raised with the exception message when RegisterSoftware's own steps throw, for example
        /// when a null argument reaches Trim.
        /// </summary>
        public event Action<string>? OnRegistrationFailed;
        /// <summary>
        /// Raised with a fixed text before RegisterSoftware does any work.
        /// </summary>
        public event Action<string>? OnRegistrationProgress;

        /// <summary>
        /// Check if software is registered
        /// </summary>
        public bool IsRegistered()
        {
            // Any registry or file-system exception makes the answer false instead of propagating.
            try
            {
                // Check registry first
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_PATH))
                {
                    // A missing subkey is not final; control falls through to the marker-file
                    // check below.
                    if (key != null)
                    {
                        var registrationStatus = key.GetValue(REGISTRATION_KEY);
                        var appId = key.GetValue(APP_ID_KEY);
                        key.Close();

                        // Verify registration data
                        if (registrationStatus != null && registrationStatus.ToString() == "1")
                        {
                            // Additional check - ensure this is our app
                            if (appId == null || appId.ToString() == APP_ID_KEY)
                            {
                                // The registry counts only when the status text is exactly "1" and
                                // the app value is absent or equal to APP_ID_KEY's own text. For
                                // example, a status of "0", or an app value with any other text,
                                // falls through to the marker check.
                                return true;
                            }
                        }
                    }
                }

                // Fallback marker for systems where registry write is restricted.
                return File.Exists(GetRegistrationMarkerPath());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check registration status and force registration if not done
        /// </summary>
        public void EnsureRegistered()
        {
            // This path marks the software as registered without calling the server or writing the
            // businesses table, so registration state can exist with no business details stored.
            if (!IsRegistered())
            {
                MarkAsRegistered();
            }
        }

        /// <summary>
        /// Register software with business details
        /// </summary>
        public async Task<bool> RegisterSoftware(string businessName, string ownerName, string phone, string city)
        {
            // Exceptions from the early steps, such as Trim on a null argument, land in the catch
            // below and become OnRegistrationFailed plus false.
            try
            {
                // Already registered by registry or marker: the method returns true at once, with
                // no events, no network call and no database write.
                if (IsRegistered())
                {
                    return true;
                }

                OnRegistrationProgress?.Invoke("Saving registration data...");

                // The same device id is sent to the server and written locally as both device_uuid
                // and user_uuid. The device_uuid match is what lets SaveLocalRegistration find an
                // earlier row for this machine.
                var deviceId = Helpers.DeviceFingerprintHelper.GetDeviceId();

                // 1. Sync to Laravel server first (real registration)
                await SyncToLaravelAsync(new {
                    businessName = businessName.Trim(),
                    ownerName = ownerName.Trim(),
                    phone = phone.Trim(),
                    city = city.Trim(),
                    deviceId = deviceId,
                    softwareVersion = Services.LaravelDeviceApiService.GetSoftwareVersion(),
                    softwareType = "obrenex",
                    usageStatus = "active",
                    licenseStatus = "active"
                });

                // 2. Always save locally too
                SaveLocalRegistration(businessName, ownerName, phone, city, deviceId);

                // 3. Mark as registered
                MarkAsRegistered();

                // The server post and the local save each swallow their own exceptions, so success
                // is reported whenever MarkAsRegistered is reached. Only failures outside them
                // produce OnRegistrationFailed.
                OnRegistrationSuccess?.Invoke("Registration saved locally and synced to server.");
                return true;
            }
            catch (Exception ex)
            {
                OnRegistrationFailed?.Invoke($"Registration failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Serializes the anonymous payload with its property names as written (businessName,
        /// deviceId and so on) and POSTs it to /api/obrenex/register under the resolved base URL.
        /// The response is discarded and any exception, including the 20-second timeout, is
        /// swallowed, so the caller cannot tell whether the server accepted it.
        /// </summary>
        private static async Task SyncToLaravelAsync(object payload)
        {
            try
            {
                // ResolveBaseUrl receives the configured API base URL together with a built-in
                // default and picks between them.
                var baseUrl = Helpers.ApiUrlResolver.ResolveBaseUrl(
                    Config.CloudSyncConfig.Instance.ApiBaseUrl,
                    "https://pos.vendor.example");
                // A new HttpClient is created for each call and disposed at the end; its 20-second
                // timeout bounds how long RegisterSoftware can wait here.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                var json = JsonSerializer.Serialize(payload);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                using (var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/obrenex/register"))
                {
                    request.Content = content;
                    // Awaited only to complete the round trip; a non-success status code does not
                    // throw and is ignored.
                    _ = await client.SendAsync(request);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Upserts this machine's row in the local businesses table: it first runs an UPDATE keyed
        /// on device_uuid, and runs an INSERT only when no row was affected. All failures,
        /// including a failed connection, are swallowed.
        /// </summary>
        private static void SaveLocalRegistration(string businessName, string ownerName, string phone, string city, string deviceId)
        {
            try
            {
                // The local row is always written with license type trial, while both status
                // columns are set to active.
                var licenseType = "trial";
                // The signature is computed over the trimmed business fields, with empty user id,
                // address and license key, and with the device id used as both device id and
                // machine id.
                var licenseSignature = OBRENEX.Services.LicenseKeyGenerator.ComputeBusinessRowSignature(
                    userUuid: string.Empty,
                    deviceUuid: deviceId,
                    name: businessName.Trim(),
                    ownerName: ownerName.Trim(),
                    phone: phone.Trim(),
                    city: city.Trim(),
                    address: string.Empty,
                    usageStatus: "active",
                    licenseStatus: "active",
                    licenseType: licenseType,
                    licenseKey: string.Empty,
                    machineId: deviceId);

                // The connection string comes from DatabaseConfig; the using declaration closes
                // the connection when the method leaves.
                using var connection = new MySqlConnection(DatabaseConfig.ConnectionString);
                connection.Open();

                // Try update existing by device_uuid first
                const string updateQuery = @"
                        UPDATE businesses
                        SET user_uuid = @uuid,
                            name = @name,
                            owner_name = @owner,
                            phone = @phone,
                            city = @city,
                            status = @status,
                            license_status = @licstatus,
                            license_type = @license_type,
                            license_signature = @license_signature,
                            software_version = @version,
                            last_active = @last,
                            synced_at = @synced
                        WHERE device_uuid = @device";

                // Parameters are bound by name, so the order of the AddWithValue calls does not
                // have to match their order in the SQL.
                using var cmd = new MySqlCommand(updateQuery, connection);
                // user_uuid is filled with the device id, not with a separate user id.
                cmd.Parameters.AddWithValue("@uuid", deviceId);
                cmd.Parameters.AddWithValue("@name", businessName.Trim());
                cmd.Parameters.AddWithValue("@owner", ownerName.Trim());
                cmd.Parameters.AddWithValue("@phone", phone.Trim());
                cmd.Parameters.AddWithValue("@city", city.Trim());
                cmd.Parameters.AddWithValue("@status", "active");
                cmd.Parameters.AddWithValue("@licstatus", "active");
                cmd.Parameters.AddWithValue("@license_type", licenseType);
                cmd.Parameters.AddWithValue("@license_signature", licenseSignature);
                cmd.Parameters.AddWithValue("@device", deviceId);
                cmd.Parameters.AddWithValue("@version", Services.LaravelDeviceApiService.GetSoftwareVersion());
                // Both timestamps are local time as fixed-layout text; for example, 2:05:09 PM
                // appears as 14:05:09 in the time part.
                cmd.Parameters.AddWithValue("@last", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("@synced", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                // ExecuteNonQuery returns the number of affected rows, and that count decides
                // whether an insert follows.
                var rows = cmd.ExecuteNonQuery();

                // Zero means no row has this device_uuid, so the same values are inserted. A new
                // command object is used, which is why every parameter is bound again.
                if (rows == 0)
                {
                    // No existing record — insert new
                    const string insertQuery = @"
                        INSERT INTO businesses 
                        (user_uuid, name, owner_name, phone, city, status, license_status, license_type, license_signature, device_uuid, software_version, last_active, synced_at)
                        VALUES (@uuid, @name, @owner, @phone, @city, @status, @licstatus, @license_type, @license_signature, @device, @version, @last, @synced)";

                    using var insCmd = new MySqlCommand(insertQuery, connection);
                    insCmd.Parameters.AddWithValue("@uuid", deviceId);
                    insCmd.Parameters.AddWithValue("@name", businessName.Trim());
                    insCmd.Parameters.AddWithValue("@owner", ownerName.Trim());
                    insCmd.Parameters.AddWithValue("@phone", phone.Trim());
                    insCmd.Parameters.AddWithValue("@city", city.Trim());
                    insCmd.Parameters.AddWithValue("@status", "active");
                    insCmd.Parameters.AddWithValue("@licstatus", "active");
                    insCmd.Parameters.AddWithValue("@license_type", licenseType);
                    insCmd.Parameters.AddWithValue("@license_signature", licenseSignature);
                    insCmd.Parameters.AddWithValue("@device", deviceId);
                    insCmd.Parameters.AddWithValue("@version", Services.LaravelDeviceApiService.GetSoftwareVersion());
                    insCmd.Parameters.AddWithValue("@last", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    insCmd.Parameters.AddWithValue("@synced", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                    insCmd.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Mark software as registered in registry
        /// </summary>
        public void MarkAsRegistered()
        {
            // Three writes run in sequence inside one try: the registry values, then the cloud
            // config flag, then the marker file.
            try
            {
                // Write to registry — set HKEY_CURRENT_USER\Software\OBRENEX\IsRegistered = 1
                using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_PATH))
                {
                    if (key != null)
                    {
                        // Stored as the string "1", which is the text that IsRegistered and
                        // GetRegistrationInfo compare against.
                        key.SetValue(REGISTRATION_KEY, "1");
                        // Uses the round-trip "O" format so that GetRegistrationInfo can parse it
                        // back with DateTime.Parse.
                        key.SetValue("RegistrationDate", DateTime.Now.ToString("O"));
                        key.Close();
                    }
                }

                // Also set cloud config flag
                var cloudConfig = CloudSyncConfig.Instance;
                // The flag is persisted through CloudSyncConfig's own Save.
                cloudConfig.IsRegistered = true;
                cloudConfig.Save();

                var markerPath = GetRegistrationMarkerPath();
                var markerDir = Path.GetDirectoryName(markerPath);
                // The marker is written only when the path has a directory part; paths from
                // GetRegistrationMarkerPath always end in an OBRENEX folder, so they have one.
                if (!string.IsNullOrWhiteSpace(markerDir))
                {
                    Directory.CreateDirectory(markerDir);
                    // The UTC timestamp is only informational, because IsRegistered checks only
                    // that the file exists.
                    File.WriteAllText(markerPath, DateTime.UtcNow.ToString("O"));
                }
            }
            catch (Exception)
            {
                // Silent fail - registry write may fail on some systems
            }
        }

        /// <summary>
        /// Takes the first non-blank folder among local application data, roaming application data,
        /// the executable's base directory (with no trailing separator) and the current directory.
        /// It then appends an OBRENEX folder and the marker name; for example, D:\Data gives
        /// D:\Data\OBRENEX\software_registration.marker.
        /// </summary>
        private string GetRegistrationMarkerPath()
        {
            var localDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localDataPath))
            {
                localDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }

            if (string.IsNullOrWhiteSpace(localDataPath))
            {
                localDataPath = AppDomain.CurrentDomain.BaseDirectory?.TrimEnd(Path.DirectorySeparatorChar);
            }

            if (string.IsNullOrWhiteSpace(localDataPath))
            {
                localDataPath = Environment.CurrentDirectory;
            }

            // The ?? matters only if every fallback above came back null.
            var basePath = Path.Combine(localDataPath ?? Environment.CurrentDirectory, "OBRENEX");
            return Path.Combine(basePath, REGISTRATION_MARKER_FILE);
        }

        /// <summary>
        /// Clear registration (for testing or reset)
        /// </summary>
        public void ResetRegistration()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_PATH, true))
                {
                    if (key != null)
                    {
                        // Only the status value is removed, and false means no error if it is
                        // already gone. RegistrationDate stays, and the cloud config flag is not
                        // changed here.
                        key.DeleteValue(REGISTRATION_KEY, false);
                        key.Close();
                    }
                }

                // The marker must be deleted as well, otherwise IsRegistered would still return
                // true through its file fallback.
                var markerPath = GetRegistrationMarkerPath();
                if (File.Exists(markerPath))
                {
                    File.Delete(markerPath);
                }
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        /// <summary>
        /// Get registration information
        /// </summary>
        public RegistrationInfo? GetRegistrationInfo()
        {
            // Reads only the registry, so a registration recorded solely by the marker file yields
            // null.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_PATH))
                {
                    if (key != null)
                    {
                        var status = key.GetValue(REGISTRATION_KEY);
                        var date = key.GetValue("RegistrationDate");
                        key.Close();

                        // A missing status value gives null rather than an object with
                        // IsRegistered false. A status present with any text other than "1" gives
                        // IsRegistered false.
                        if (status != null)
                        {
                            // The date is parsed from the text MarkAsRegistered wrote; text that
                            // fails to parse throws into the catch, which makes the whole result
                            // null.
                            return new RegistrationInfo
                            {
                                IsRegistered = status.ToString() == "1",
                                RegistrationDate = date != null ? DateTime.Parse(date.ToString()!) : null
                            };
                        }
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safety mode builds the instance only once, even when
        /// several threads read Instance at the same moment.
        /// </summary>
        private static readonly Lazy<SoftwareRegistrationService> _instance =
            new(() => new SoftwareRegistrationService());
    }

    /// <summary>
    /// Plain result holder returned by GetRegistrationInfo.
    /// </summary>
    public class RegistrationInfo
    {
        public bool IsRegistered { get; set; }
        /// <summary>
        /// Null when the RegistrationDate value is absent from the registry.
        /// </summary>
        public DateTime? RegistrationDate { get; set; }
    }
}
