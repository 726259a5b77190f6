/*
 * Backs a navigation page that edits the MySQL connection and sync settings held by the shared
 * MySQLConfig instance. The constructor copies the current settings into the controls. The test
 * button checks the form and runs a server diagnostic on the entered values without saving
 * anything. The save button checks the form again, writes every field back through UpdateAndSave,
 * then starts or stops AutoSyncManager to match. Cancel leaves through the host's navigation
 * journal, so edits are kept only if Save succeeded first.
 */
using System;
using System.Windows;
using OBRENEX.Config;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class MySQLConfigurationPage : System.Windows.Controls.Page
    {
        public MySQLConfigurationPage()
        {
            // The named controls exist only after InitializeComponent, so loading the settings
            // must come after it.
            InitializeComponent();
            LoadCurrentConfig();
        }

        private void LoadCurrentConfig()
        {
            try
            {
                // Null settings are swapped for defaults in the controls only; nothing is written
                // back until Save. If an exception is thrown part way through, the controls not
                // yet reached keep their XAML values.
                var config = MySQLConfig.Instance;

                HostTextBox.Text = config.Host ?? "localhost";
                PortTextBox.Text = config.Port ?? "3306";
                UseLanDiscoveryCheckBox.IsChecked = config.UseLanDiscovery;
                LanServerModeCheckBox.IsChecked = config.IsLanServerMode;
                // A stored discovery port of 0 or below is shown as DefaultDiscoveryPort, so a
                // stored 0 never appears in the box.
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
                // The button stays disabled while the diagnostic is awaited, so a second click
                // cannot start an overlapping test. The finally block re-enables it on every exit,
                // including the early return for missing fields.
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

                // Text such as "abc" makes int.Parse throw a FormatException, and the catch below
                // turns that into a red "✗ Error:" status.
                int port = int.Parse(PortTextBox.Text);

                var diagnostics = await NetworkConnectivityService.Instance.DiagnoseMySqlServerAsync(
                    HostTextBox.Text,
                    port,
                    DatabaseTextBox.Text,
                    UsernameTextBox.Text,
                    PasswordBox.Password,
                    5000);

                // An empty Errors list is the only sign of success. One or more errors switch to
                // the friendly failure text.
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
                // For example, "3306" passes, "0" and "70000" fail the range check, and "abc"
                // fails parsing. Each failure returns before anything is saved.
                if (!int.TryParse(PortTextBox.Text, out port) || port < 1 || port > 65535)
                {
                    MessageBox.Show("Port must be a valid number between 1 and 65535", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                int syncInterval;
                // Values below 5 are rejected, so "4" fails and "5" passes. Empty or non-numeric
                // text fails TryParse.
                if (!int.TryParse(SyncIntervalTextBox.Text, out syncInterval) || syncInterval < 5)
                {
                    MessageBox.Show("Sync interval must be at least 5 minutes", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Update configuration
                var config = MySQLConfig.Instance;
                // The port is passed as the original text, not the parsed int. A null checkbox
                // state counts as unchecked. A discovery port that isn't an integer falls back to
                // DefaultDiscoveryPort, so "abc" saves the default while "0" parses and is saved
                // as 0.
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
                // This reads EnableSync back from the config after UpdateAndSave rather than from
                // the checkbox, so the sync manager follows the saved value.
                if (config.EnableSync)
                {
                    autoSyncManager.StartAutoSync();
                }
                else
                {
                    autoSyncManager.StopAutoSync();
                }

                // This is reached only if saving and the sync start or stop returned without
                // throwing. Any exception goes to the error box instead, and the form keeps its
                // edits.
                MessageBox.Show("Configuration saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving configuration: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // NavigationService is null when the page is not hosted in a navigation container, and
            // CanGoBack is false when the back journal is empty. In either case the page stays
            // open and only shows a notice.
            if (NavigationService != null && NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
                return;
            }
            MessageBox.Show("No previous screen to return to.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
