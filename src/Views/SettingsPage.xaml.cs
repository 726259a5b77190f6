/*
 * Lets the user view and save a business name, address and phone number kept in a MySQL
 * AppSettings table, matched to the current user. The constructor starts the load without awaiting
 * it. The load reads on a background thread and then fills the text boxes. Saving runs on the UI
 * thread: it deletes this user's rows and inserts one new row. Both paths first make sure the
 * table and its user columns exist, and both resolve the user the same way so they match the same
 * rows.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OBRENEX.Config;
using OBRENEX.Services;
using MySql.Data.MySqlClient;

namespace OBRENEX.Views
{
    public partial class SettingsPage : Page
    {
        public SettingsPage()
        {
            // Must run before the load starts, because the load writes into the text boxes that
            // this call creates.
            InitializeComponent();
            OBRENEX.Services.DemoMode.ProtectUpdateButton(SaveSettingsButton);
            // Load settings asynchronously
            LoadSettingsAsync();
        }
private async Task LoadSettingsAsync()
{
    using (LoadingService.BeginScope("Loading Business Settings..."))
    {
        try
        {
            // Task.Run keeps the blocking connection and query off the UI thread; after the await,
            // WPF resumes on the UI thread, so setting Text below is allowed.
            var (businessName, address, phone) = await Task.Run(() => LoadSettingsFromDatabase());

            BusinessNameBox.Text = businessName;
            AddressBox.Text = address;
            PhoneNumberBox.Text = phone;
        }
        catch (Exception ex)
        {
            // Any failure, including a connection error, shows this dialog and leaves the boxes
            // with whatever they held before.
            MessageBox.Show($"Error loading settings: {ex.Message}",
                            "Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
        }
    }
}

private object ResolveCurrentUserId()
{
    var user = CurrentUser.Instance;
    if (user == null)
        return DBNull.Value;

    if (user.user_id != null && user.user_id.Value > 0)
        return user.user_id.Value;

    if (user.Id > 0)
        return user.Id;

    return DBNull.Value;
}

private string ResolveCurrentUserUuid()
{
    // An empty string stands for no user or no uuid, so queries then match rows whose user_uuid is
    // ''.
    return CurrentUser.Instance?.user_uuid ?? string.Empty;
}

private void EnsureAppSettingsTable(MySqlConnection connection)
{
    // Creates the table on first use so the reads and writes below never hit a missing table.
    using (var createCmd = new MySqlCommand(@"
                CREATE TABLE IF NOT EXISTS AppSettings (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    BusinessName TEXT,
                    Address TEXT,
                    PhoneNumber TEXT,
                    user_id INTEGER,
                    user_uuid TEXT,
                    CreatedDate TEXT
                )", connection))
    {
        createCmd.ExecuteNonQuery();
    }

    // Adds the user columns to tables created without them; once a column exists the ALTER throws,
    // and the empty catch swallows that and any other error.
    try
    {
        using (var alter = new MySqlCommand("ALTER TABLE AppSettings ADD COLUMN user_id INTEGER", connection))
            alter.ExecuteNonQuery();
    }
    catch { }

    try
    {
        using (var alter = new MySqlCommand("ALTER TABLE AppSettings ADD COLUMN user_uuid TEXT", connection))
            alter.ExecuteNonQuery();
    }
    catch { }
}

private (string businessName, string address, string phone) LoadSettingsFromDatabase()
{
    using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
    {
        connection.Open();
        EnsureAppSettingsTable(connection);

        // Returns the newest row, by highest Id, owned by this user id, this uuid, or by no user
        // id, so a newer row with a null user_id can win over the user's own row.
        using (var command = new MySqlCommand(@"
                        SELECT BusinessName, Address, PhoneNumber
                        FROM AppSettings
                        WHERE (user_id = @user_id OR user_uuid = @user_uuid OR user_id IS NULL)
                        ORDER BY Id DESC LIMIT 1", connection))
        {
            command.Parameters.AddWithValue("@user_id", ResolveCurrentUserId());
            command.Parameters.AddWithValue("@user_uuid", ResolveCurrentUserUuid());

            using (var reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    // A NULL column arrives as DBNull, whose ToString is empty, so each field is
                    // at worst an empty string.
                    return (
                        reader["BusinessName"]?.ToString() ?? string.Empty,
                        reader["Address"]?.ToString() ?? string.Empty,
                        reader["PhoneNumber"]?.ToString() ?? string.Empty
                    );
                }
            }
        }
    }

    // With no matching row the page shows three empty boxes.
    return (string.Empty, string.Empty, string.Empty);
}

        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    EnsureAppSettingsTable(connection);

                    // Clears this user's rows and fully ownerless rows, so the row inserted next
                    // is the newest one the load query can match for this user; rows with a null
                    // user_id but a non-empty uuid are kept.
                    using (var deleteCommand = new MySqlCommand(@"
                        DELETE FROM AppSettings
                        WHERE user_id = @user_id OR user_uuid = @user_uuid OR (user_id IS NULL AND (user_uuid IS NULL OR user_uuid = ''))", connection))
                    {
                        deleteCommand.Parameters.AddWithValue("@user_id", ResolveCurrentUserId());
                        deleteCommand.Parameters.AddWithValue("@user_uuid", ResolveCurrentUserUuid());
                        deleteCommand.ExecuteNonQuery();
                    }

                    using (var command = new MySqlCommand(@"
                        INSERT INTO AppSettings (BusinessName, Address, PhoneNumber, user_id, user_uuid, CreatedDate)
                        VALUES (@businessName, @address, @phoneNumber, @user_id, @user_uuid, @createdDate)", connection))
                    {
                        // Values are trimmed but not validated, so blank fields are saved as empty
                        // strings.
                        command.Parameters.AddWithValue("@businessName", BusinessNameBox.Text.Trim());
                        command.Parameters.AddWithValue("@address", AddressBox.Text.Trim());
                        command.Parameters.AddWithValue("@phoneNumber", PhoneNumberBox.Text.Trim());
                        command.Parameters.AddWithValue("@user_id", ResolveCurrentUserId());
                        command.Parameters.AddWithValue("@user_uuid", ResolveCurrentUserUuid());
                        // CreatedDate is stored as local time in a text format that sorts
                        // correctly as a string.
                        command.Parameters.AddWithValue("@createdDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        command.ExecuteNonQuery();
                    }

                    connection.Close();
                }

                MessageBox.Show("Settings saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
