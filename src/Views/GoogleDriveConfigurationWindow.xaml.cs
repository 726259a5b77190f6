/*
 * Lets the user review and edit the Google Drive backup settings, supply a credentials file,
 * connect a Google account and run a backup on demand. Settings are read from and written to the
 * shared GoogleDriveBackupConfig.Instance, while sign-in and backups go through
 * GoogleDriveBackupService.Instance and AutoBackupManager.Instance. The constructor fills the form
 * and the two status blocks once, and each action refreshes the status text from the config after
 * it changes something. Save checks the two numeric fields, stores everything in one UpdateAndSave
 * call, restarts automatic backup and closes with DialogResult true. Cancel closes with false and
 * saves nothing.
 */
using System;
using System.Windows;
using OBRENEX.Config;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class GoogleDriveConfigurationWindow : Window
    {
        public GoogleDriveConfigurationWindow()
        {
            InitializeComponent();
            // This has to follow InitializeComponent because it writes straight into the named
            // controls.
            LoadCurrentConfig();
        }

        private void LoadCurrentConfig()
        {
            try
            {
                var config = GoogleDriveBackupConfig.Instance;

                // CredentialsPath is static and is not read from the loaded instance, so the box
                // shows the expected file location whether or not a file is there.
                CredentialsPathTextBox.Text = GoogleDriveBackupConfig.CredentialsPath;
                EnableBackupCheckBox.IsChecked = config.EnableBackup;
                BackupIntervalTextBox.Text = config.BackupIntervalMinutes.ToString();
                // A null folder name shows "OBRENEX_Backups" in the box, and Save then stores
                // whatever the box holds.
                DriveFolderTextBox.Text = config.DriveFolderName ?? "OBRENEX_Backups";
                MaxBackupsTextBox.Text = config.MaxBackupsToKeep.ToString();

                // Both status refreshes sit inside the try, so a failure in either one shows the
                // message below instead of escaping the constructor.
                UpdateAuthStatus();
                UpdateBackupStatus();
            }
            catch (Exception ex)
            {
                // Fields filled before the failure keep their loaded values and the rest keep
                // their XAML defaults, and the window still opens.
                MessageBox.Show($"Error loading configuration: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A missing credentials file takes precedence, so IsAuthorized is only called once the
        /// file exists.
        /// </summary>
        private void UpdateAuthStatus()
        {
            if (!GoogleDriveBackupConfig.Instance.HasCredentialsFile())
            {
                AuthStatusTextBlock.Text = "⚠ Credentials file missing. Download from Google Cloud Console and select it.";
                AuthStatusTextBlock.Foreground = System.Windows.Media.Brushes.OrangeRed;
                return;
            }

            if (GoogleDriveBackupService.Instance.IsAuthorized())
            {
                AuthStatusTextBlock.Text = "✓ Google account connected.";
                AuthStatusTextBlock.Foreground = System.Windows.Media.Brushes.Green;
            }
            else
            {
                AuthStatusTextBlock.Text = "⚠ Google account not connected yet. Click 'Connect Google Account'.";
                AuthStatusTextBlock.Foreground = System.Windows.Media.Brushes.OrangeRed;
            }
        }

        private void UpdateBackupStatus()
        {
            var config = GoogleDriveBackupConfig.Instance;

            if (config.LastBackupTime.HasValue)
            {
                BackupStatusTextBlock.Text =
                    $"Last backup: {config.LastBackupTime:yyyy-MM-dd HH:mm:ss}\n" +
                    $"Status: {config.LastBackupStatus}";

                // A run with an empty error gets two lines of text, and a run that recorded an
                // error gets a third.
                if (!string.IsNullOrEmpty(config.LastBackupError))
                {
                    BackupStatusTextBlock.Text += $"\nError: {config.LastBackupError}";
                }
            }
            else
            {
                BackupStatusTextBlock.Text = "No backup run yet.";
            }
        }

        private void BrowseCredentialsButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select google_credentials.json",
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The chosen file is copied over the fixed CredentialsPath, replacing any
                    // existing file. Its original location is not kept, so the box always shows
                    // the destination.
                    System.IO.File.Copy(dialog.FileName, GoogleDriveBackupConfig.CredentialsPath, true);
                    CredentialsPathTextBox.Text = GoogleDriveBackupConfig.CredentialsPath;
                    // HasCredentialsFile can now be true, so the status may move from "missing" to
                    // "not connected" or "connected".
                    UpdateAuthStatus();
                    MessageBox.Show("Credentials file copied successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Could not copy credentials file:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// This is an async void handler, so nothing awaits it and the catch below is the only
        /// place where AuthorizeAsync failures are handled.
        /// </summary>
        private async void ConnectGoogleButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!GoogleDriveBackupConfig.Instance.HasCredentialsFile())
                {
                    MessageBox.Show(
                        $"Please select google_credentials.json first.\n\nPath:\n{GoogleDriveBackupConfig.CredentialsPath}",
                        "Credentials Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The button stays disabled while sign-in is awaited so a second request cannot
                // start. The finally block turns it back on for every outcome.
                ConnectGoogleButton.IsEnabled = false;
                AuthStatusTextBlock.Text = "Opening browser for Google sign-in...";
                AuthStatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;

                var success = await GoogleDriveBackupService.Instance.AuthorizeAsync();

                // A false result shows no message, and UpdateAuthStatus then replaces the "Opening
                // browser" text.
                if (success)
                {
                    MessageBox.Show("Google account connected successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                UpdateAuthStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Google authorization failed:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateAuthStatus();
            }
            finally
            {
                ConnectGoogleButton.IsEnabled = true;
            }
        }

        private async void BackupNowButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The check comes before the button is disabled, so an early return leaves the
                // window as it was.
                if (!NetworkConnectivityService.Instance.IsOnline)
                {
                    MessageBox.Show("Internet connection required for Google Drive backup.", "Offline", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                BackupNowButton.IsEnabled = false;
                BackupStatusTextBlock.Text = "Creating backup and uploading to Google Drive...";
                BackupStatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;

                var success = await AutoBackupManager.Instance.PerformBackupAsync(force: true);

                // The status text is refreshed from the config before either message box, so it is
                // already current when the user reads the result.
                UpdateBackupStatus();

                if (success)
                {
                    MessageBox.Show("Backup uploaded to Google Drive successfully!", "Backup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    var config = GoogleDriveBackupConfig.Instance;
                    // The reason comes from the config's LastBackupError. If that is empty, the
                    // message ends after "Backup failed."
                    MessageBox.Show($"Backup failed.\n\n{config.LastBackupError}", "Backup Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Backup error:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BackupNowButton.IsEnabled = true;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // For example "3" is rejected, "5" passes, and "abc" or an empty box fail TryParse
                // and are rejected. No upper limit is enforced.
                if (!int.TryParse(BackupIntervalTextBox.Text, out int interval) || interval < 5)
                {
                    MessageBox.Show("Backup interval must be at least 5 minutes.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Any whole number of 10 or more passes, so "9" or "ten" is rejected before
                // anything is saved.
                if (!int.TryParse(MaxBackupsTextBox.Text, out int maxBackups) || maxBackups < 10)
                {
                    MessageBox.Show("Max backups must be at least 10.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The folder name is passed as typed, with no trimming and no check for an empty
                // value.
                GoogleDriveBackupConfig.Instance.UpdateAndSave(
                    enableBackup: EnableBackupCheckBox.IsChecked == true,
                    backupIntervalMinutes: interval,
                    driveFolderName: DriveFolderTextBox.Text,
                    maxBackupsToKeep: maxBackups
                );

                // This runs only after UpdateAndSave returned without throwing. If it throws, the
                // new settings are already stored and the window stays open with the error.
                AutoBackupManager.Instance.RestartAutoBackup();

                MessageBox.Show("Backup settings saved successfully!",
                    "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                // When the window was opened with ShowDialog, setting DialogResult already closes
                // it and the caller receives true.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving configuration: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
