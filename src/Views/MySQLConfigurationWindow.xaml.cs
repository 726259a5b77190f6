/*
 * Backs a dialog window for the same MySQL connection and sync settings in the shared MySQLConfig
 * instance, with the same load, test and save steps as the page version. The difference is in how
 * it ends. A successful Save and Cancel both set DialogResult and close the window, so a caller of
 * ShowDialog gets true only when the settings were written. A failed save leaves the window open
 * with its edits.
 */
using System;
using System.Windows;
using OBRENEX.Config;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class MySQLConfigurationWindow : Window
    {
        public MySQLConfigurationWindow()
        {
            // Loading needs the controls that InitializeComponent creates, so it must run after
            // it.
            InitializeComponent();
            LoadCurrentConfig();
        }

        private void LoadCurrentConfig()
        {
            try
            {
                // The ?? fallbacks affect only what the controls show. A null Host, for instance,
                // displays "localhost" but stays null in the config until Save.
                var config = MySQLConfig.Instance;

                HostTextBox.Text = config.Host ?? "localhost";
                PortTextBox.Text = config.Port ?? "3306";
                UseLanDiscoveryCheckBox.IsChecked = config.UseLanDiscovery;
                LanServerModeCheckBox.IsChecked = config.IsLanServerMode;
                // Any stored discovery port of 0 or below is replaced in the box by
                // DefaultDiscoveryPort.
                DiscoveryPortTextBox.Text = config.LanDiscoveryPort > 0 ? config.LanDiscoveryPort.ToString() : MySQLConfig.DefaultDiscoveryPort.ToString();
                UsernameTextBox.Text = config.Username ?? "obrenex_user";
                PasswordBox.Password = config.Password ?? "";
                DatabaseTextBox.Text = config.Database ?? "obrenex";
                EnableSyncCheckBox.IsChecked = config.EnableSync;
                SyncIntervalTextBox.Text = config.SyncIntervalMinutes.ToString();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading configuration: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void TestConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabling the button during the await stops a second click from starting an
                // overlapping test. The finally block turns it back on after success, failure, an
                // exception or the early return below.
                TestConnectionButton.IsEnabled = false;
                ConnectionStatusTextBlock.Text = "Testing connection...";
                ConnectionStatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;

                if (string.IsNullOrWhiteSpace(HostTextBox.Text) ||
                    string.IsNullOrWhiteSpace(PortTextBox.Text) ||
                    string.IsNullOrWhiteSpace(UsernameTextBox.Text) ||
                    string.IsNullOrWhiteSpace(DatabaseTextBox.Text))
                {
                    ConnectionStatusTextBlock.Text = "Please fill in all required fields";
                    ConnectionStatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                    return;
                }

                // A non-numeric port throws here, and the catch shows the exception's message in
                // red.
                int port = int.Parse(PortTextBox.Text);

                var diagnostics = await NetworkConnectivityService.Instance.DiagnoseMySqlServerAsync(
                    HostTextBox.Text,
                    port,
                    DatabaseTextBox.Text,
                    UsernameTextBox.Text,
                    PasswordBox.Password,
                    5000);

                // Success means an empty Errors list. The summary is appended to the success text,
                // and otherwise the friendly message explains the failure.
                if (diagnostics.Errors.Count == 0)
                {
                    ConnectionStatusTextBlock.Text = "✓ Connection successful! " + diagnostics.Summary;
                    ConnectionStatusTextBlock.Foreground = System.Windows.Media.Brushes.Green;
                }
                else
                {
                    ConnectionStatusTextBlock.Text = "✗ Connection failed: " + diagnostics.GetUserFriendlyMessage();
                    ConnectionStatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                }
            }
            catch (Exception ex)
            {
                ConnectionStatusTextBlock.Text = "✗ Error: " + ex.Message;
                ConnectionStatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
            }
            finally
            {
                TestConnectionButton.IsEnabled = true;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validate inputs
                if (string.IsNullOrWhiteSpace(HostTextBox.Text) ||
                    string.IsNullOrWhiteSpace(PortTextBox.Text) ||
                    string.IsNullOrWhiteSpace(UsernameTextBox.Text) ||
                    string.IsNullOrWhiteSpace(DatabaseTextBox.Text))
                {
                    MessageBox.Show("Please fill in all required fields", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                int port;
                // The port must parse and lie in 1–65535: "65535" passes, "65536" does not.
                if (!int.TryParse(PortTextBox.Text, out port) || port < 1 || port > 65535)
                {
                    MessageBox.Show("Port must be a valid number between 1 and 65535", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                int syncInterval;
                // The minimum interval is 5, so "4" is refused. Blank text fails TryParse and is
                // refused too.
                if (!int.TryParse(SyncIntervalTextBox.Text, out syncInterval) || syncInterval < 5)
                {
                    MessageBox.Show("Sync interval must be at least 5 minutes", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Update configuration
                var config = MySQLConfig.Instance;
                // The port is saved as the text typed, not the parsed number. Unchecked and
                // indeterminate checkboxes both save false. A discovery port that won't parse
                // saves DefaultDiscoveryPort.
                config.UpdateAndSave(
                    host: HostTextBox.Text,
                    port: PortTextBox.Text,
                    useLanDiscovery: UseLanDiscoveryCheckBox.IsChecked ?? false,
                    isLanServerMode: LanServerModeCheckBox.IsChecked ?? false,
                    lanDiscoveryPort: int.TryParse(DiscoveryPortTextBox.Text, out int discPort) ? discPort : MySQLConfig.DefaultDiscoveryPort,
                    username: UsernameTextBox.Text,
                    password: PasswordBox.Password,
                    database: DatabaseTextBox.Text,
                    enableSync: EnableSyncCheckBox.IsChecked ?? false,
                    syncInterval: syncInterval
                );

                // Update auto-sync manager
                var autoSyncManager = AutoSyncManager.Instance;
                // The choice between start and stop follows the config's EnableSync after saving,
                // not the checkbox directly.
                if (config.EnableSync)
                {
                    autoSyncManager.StartAutoSync();
                }
                else
                {
                    autoSyncManager.StopAutoSync();
                }

                MessageBox.Show("Configuration saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                // This value is what ShowDialog returns to the caller, so true signals that the
                // settings were saved. If an exception is thrown earlier, this is skipped and the
                // window stays open.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving configuration: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // This makes ShowDialog return false, so the caller can tell that nothing was saved.
            DialogResult = false;
            Close();
        }
    }
}
