/*
 * Registers the first admin owner account for a pharmacy. The constructor fixes the pharmacy UUID
 * from its argument, else the registry, else a collected device UUID. The create button then
 * validates the form, stores the user through UserService, copies its details to the current
 * user's registry key, and posts it to a central sync endpoint. Each step uses the same
 * _pharmacyUuid, read once at construction, as both the local user_uuid and the key in the server
 * payload. A failed server sync still closes the dialog with DialogResult true after a pause; only
 * an exception that reaches the handler keeps the window open and re-enables the button.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Linq;
using System.Windows.Input;
using Microsoft.Win32;
using MySql.Data.MySqlClient;

namespace OBRENEX.Views
{
    public partial class UserRegistrationWindow : Window
    {
        /// <summary>
        /// Set once in the constructor and never null, because both sources fall back to an empty
        /// string, which SyncUserToServer rejects before sending anything.
        /// </summary>
        private readonly string _pharmacyUuid;

        /// <summary>
        /// A null, empty or whitespace argument counts as absent and falls through to the registry
        /// lookup.
        /// </summary>
        public UserRegistrationWindow(string UserUuid)
        {
            InitializeComponent();
            
            // Get pharmacy UUID from parameter or registry
            if (!string.IsNullOrWhiteSpace(UserUuid))
            {
                _pharmacyUuid = UserUuid;
            }
            else
            {
                _pharmacyUuid = GetPharmacyUuidFromRegistry();
            }
        }

        /// <summary>
        /// Reads UserUuid under HKCU Software\OBRENEX; when that is missing or blank, uses the
        /// device UUID from the sync-info collector, and returns an empty string if that is null or
        /// any call throws.
        /// </summary>
        private string GetPharmacyUuidFromRegistry()
        {
            try
            {
                // OpenSubKey returns null when the key does not exist, hence the null-conditional
                // reads below.
                var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\OBRENEX");
                var uuid = key?.GetValue("UserUuid")?.ToString();
                if (!string.IsNullOrWhiteSpace(uuid))
                    return uuid;
                
                // Fallback to device UUID
                return Models.ObrenexSyncInfo.CollectObrenexInfo()?.DeviceUUID ?? "";
            }
            catch
            {
                return "";
            }
        }

        private void PhoneTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled keeps a non-digit character from reaching the phone box.
            e.Handled = !char.IsDigit(e.Text, 0);
        }

        /// <summary>
        /// Validation stops at the first failing check and shows it in red, so the user sees one
        /// problem at a time, in the order username, phone, password length, password match.
        /// </summary>
        private async void CreateUserButton_Click(object sender, RoutedEventArgs e)
        {
            // Validate fields
            if (string.IsNullOrWhiteSpace(UsernameTextBox.Text))
            {
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                StatusTextBlock.Text = "Username is required";
                return;
            }

            // The length is counted on the raw text, so ten or more characters pass; for example
            // "1234567890" (10) passes and "123456789" (9) fails.
            if (string.IsNullOrWhiteSpace(PhoneTextBox.Text) || PhoneTextBox.Text.Length < 10)
            {
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                StatusTextBlock.Text = "Enter a valid phone number";
                return;
            }

            if (PasswordBox.Password.Length < 6)
            {
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                StatusTextBlock.Text = "Password must be at least 6 characters";
                return;
            }

            if (PasswordBox.Password != ConfirmPasswordBox.Password)
            {
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                StatusTextBlock.Text = "Passwords do not match";
                return;
            }

            // Disable button and show loading
            CreateUserButton.IsEnabled = false;
            // The button stays disabled on both the success and the sync-failure path because the
            // window closes; only the catch block re-enables it.
            StatusTextBlock.Foreground = System.Windows.Media.Brushes.Blue;
            StatusTextBlock.Text = "Registering account...";

            // The local row is written before anything is sent, so the account exists locally even
            // when the server cannot be reached; the password goes to CreateUser separately from
            // the User object.
            try
            {
                // 1. Save locally immediately
                new Database.UserService().CreateUser(new Models.User
                {
                    user_uuid = _pharmacyUuid,
                    Username = UsernameTextBox.Text.Trim(),
                    PhoneNumber = PhoneTextBox.Text.Trim(),
                    Role = "admin",
                    is_owner = true,
                    IsActive = true
                }, PasswordBox.Password);
                // Swallows its own errors, so a registry failure never stops the sync step.
                SaveAdminUserLocally();

                // 2. Sync to server
                var (ok, msg, assignedId) = await SyncUserToServer();
                // Success shows green for 1.5 s before closing; a sync failure shows the orange
                // message for 3 s, and the dialog still reports true.
                if (ok)
                {
                    // Back-fill user_id from server response
                    if (assignedId.HasValue) UpdateLocalUserPharmacyId(assignedId.Value);
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.Green;
                    StatusTextBlock.Text = "Account registered successfully!";
                    await System.Threading.Tasks.Task.Delay(1500);
                    DialogResult = true;
                    Close();
                }
                else
                {
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
                    StatusTextBlock.Text = $"Sync failed: {msg}";
                    await System.Threading.Tasks.Task.Delay(3000);
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                StatusTextBlock.Text = $"Error: {ex.Message}";
                CreateUserButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Creates the key if absent and writes the trimmed username and phone, the role, the owner
        /// flag, the pharmacy UUID and a round-trip ("O") local timestamp; any exception is
        /// ignored.
        /// </summary>
        private void SaveAdminUserLocally()
        {
            try
            {
                var key = Registry.CurrentUser.CreateSubKey(@"Software\OBRENEX");
                if (key != null)
                {
                    key.SetValue("AdminUsername", UsernameTextBox.Text.Trim());
                    key.SetValue("AdminPhone", PhoneTextBox.Text.Trim());
                    key.SetValue("AdminRole", "admin");
                    key.SetValue("is_owner", 1);
                    key.SetValue("AdminPharmacyUuid", _pharmacyUuid ?? "");
                    key.SetValue("AdminCreatedAt", DateTime.Now.ToString("O"));
                    key.Close();
                }
            }
            catch (Exception)
            {
                // Don't stop the process
            }
        }

        /// <summary>
        /// Posts the admin user to the cloud sync endpoint. Returns
        /// (success, message, assignedUserId).
        /// </summary>
        private async System.Threading.Tasks.Task<(bool Success, string Message, int? AssignedUserId)> SyncUserToServer()
        {
            // Every exception, including the HttpClient timeout after 15 s, becomes a "Connection
            // error" result instead of propagating, so network failures never reach the caller's
            // catch block.
            try
            {
                // A blank UUID is refused up front, so the server never receives a user without a
                // pharmacy key.
                if (string.IsNullOrWhiteSpace(_pharmacyUuid))
                    return (false, "Pharmacy UUID not found. Please register pharmacy again.", null);

                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);

                // Resolve the central API base URL
                string centralBase = OBRENEX.Helpers.ApiUrlResolver.ResolveBaseUrl(OBRENEX.Config.CloudSyncConfig.Instance.ApiBaseUrl, "https://pos.example");
                // The top-level uuid is the pharmacy key, and users holds exactly one entry in
                // which the username also serves as full_name.
                var payload = new
                {
                    uuid = string.IsNullOrWhiteSpace(_pharmacyUuid)
                        ? (!string.IsNullOrWhiteSpace(OBRENEX.Config.CloudSyncConfig.Instance.DeviceId) ? OBRENEX.Config.CloudSyncConfig.Instance.DeviceId : string.Empty)
                        : _pharmacyUuid,
                    users = new[]
                    {
                        new
                        {
                            uuid = _pharmacyUuid,
                            username = UsernameTextBox.Text.Trim(),
                            full_name = UsernameTextBox.Text.Trim(),
                            email = string.Empty,
                            phone = PhoneTextBox.Text.Trim(),
                            role = "admin",
                            is_owner = true,
                            is_admin = true,
                            password = string.Empty
                        }
                    }
                };

                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                // The endpoint path is appended to the base URL resolved from the cloud sync
                // config.
                var response = await client.PostAsync($"{centralBase}/api/obrenex/sync-users", content);

                var responseText = await response.Content.ReadAsStringAsync();
                // Any 2xx status counts as success; for any other status the raw response body is
                // put into the message that the caller shows in orange.
                if (response.IsSuccessStatusCode)
                    return (true, "Success", null);
                return (false, $"Server error: {responseText}", null);
            }
            catch (Exception ex)
            {
                return (false, $"Connection error: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Sets user_id on the local row matching both the trimmed username and the pharmacy UUID;
        /// errors are ignored, leaving the row unchanged.
        /// </summary>
        private void UpdateLocalUserPharmacyId(int UserId)
        {
            try
            {
                using var conn = new MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString);
                conn.Open();
                using (var cmd = new MySqlCommand(
                    "UPDATE Users SET user_id = @user_id WHERE Username = @username AND user_uuid = @user_uuid", conn))
                {
                    cmd.Parameters.AddWithValue("@user_id", UserId);
                    cmd.Parameters.AddWithValue("@username", UsernameTextBox.Text.Trim());
                    cmd.Parameters.AddWithValue("@user_uuid", _pharmacyUuid);
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
