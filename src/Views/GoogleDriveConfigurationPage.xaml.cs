/*
 * Drives a settings page with three tabbed panels: Google Drive backup, local backup and database
 * restore. Settings are read from and written to the shared GoogleDriveBackupConfig.Instance, and
 * Google uploads are handed to the backup services. The Google Drive fields are filled when the
 * page is built, but the local fields are filled only when the local tab button is clicked, and
 * that click also starts the local timer. A single DispatcherTimer runs scheduled local copies on
 * the UI thread. A local backup copies the SQLite file when it exists and otherwise writes a MySQL
 * dump. A restore picks its method by file extension and then starts a new instance of the
 * application before shutting this one down.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using OBRENEX.Services;
using OBRENEX.Config;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace OBRENEX.Views
{
    public partial class GoogleDriveConfigurationPage : Page
    {
        /// <summary>
        /// Created once in the constructor and reused on every start. Its interval is set only by
        /// StartLocalAutoBackup, and its Tick makes a silent local backup.
        /// </summary>
        private DispatcherTimer _localBackupTimer;

        public GoogleDriveConfigurationPage()
        {
            // Must run first so the named controls exist before any of the calls below touch them.
            InitializeComponent();
            // Builds the timer before any path can reach StartLocalAutoBackup, which calls
            // _localBackupTimer.Stop() without a null check.
            InitializeLocalBackupTimer();
            SetActiveTab("GoogleDrive");
            // Fills only the Google Drive fields. The local backup fields stay empty until
            // LocalBackupTabButton_Click fills them.
            LoadCurrentConfig();
        }

        /// <summary>
        /// Copies the saved Google Drive settings into the controls and then refreshes both status
        /// lines. If any step throws, the remaining fields are left as they were and the error is
        /// shown in a message box.
        /// </summary>
        private void LoadCurrentConfig()
        {
            try
            {
                var config = GoogleDriveBackupConfig.Instance;

                // This is the fixed location the credentials are copied to by
                // BrowseCredentialsButton_Click, not the file the user originally picked.
                CredentialsPathTextBox.Text = GoogleDriveBackupConfig.CredentialsPath;
                EnableBackupCheckBox.IsChecked = config.EnableBackup;
                BackupIntervalTextBox.Text = config.BackupIntervalMinutes.ToString();
                // A null folder name shows the default folder text, so saving without edits writes
                // that default back.
                DriveFolderTextBox.Text = config.DriveFolderName ?? "OBRENEX_Backups";
                MaxBackupsTextBox.Text = config.MaxBackupsToKeep.ToString();

                UpdateAuthStatus();
                UpdateBackupStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading configuration: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows exactly one panel for "GoogleDrive", "Local" or "Restore", restyles the three tab
        /// buttons to match and rebuilds the instructions text. Any other name collapses all three
        /// panels, styles every button as unselected and leaves the instructions unchanged.
        /// </summary>
        private void SetActiveTab(string tabName)
        {
            bool showGoogle = tabName == "GoogleDrive";
            bool showLocal = tabName == "Local";
            bool showRestore = tabName == "Restore";

            GoogleDriveBackupPanel.Visibility = showGoogle ? Visibility.Visible : Visibility.Collapsed;
            LocalBackupPanel.Visibility = showLocal ? Visibility.Visible : Visibility.Collapsed;
            RestoreDatabasePanel.Visibility = showRestore ? Visibility.Visible : Visibility.Collapsed;

            // The selected tab gets a blue fill and white text. The others get a white fill, black
            // text and a light gray border.
            GoogleDriveTabButton.Background = showGoogle ? Brushes.DodgerBlue : Brushes.White;
            GoogleDriveTabButton.Foreground = showGoogle ? Brushes.White : Brushes.Black;
            GoogleDriveTabButton.BorderBrush = showGoogle ? Brushes.DodgerBlue : Brushes.LightGray;

            LocalBackupTabButton.Background = showLocal ? Brushes.DodgerBlue : Brushes.White;
            LocalBackupTabButton.Foreground = showLocal ? Brushes.White : Brushes.Black;
            LocalBackupTabButton.BorderBrush = showLocal ? Brushes.DodgerBlue : Brushes.LightGray;

            RestoreDatabaseTabButton.Background = showRestore ? Brushes.DodgerBlue : Brushes.White;
            RestoreDatabaseTabButton.Foreground = showRestore ? Brushes.White : Brushes.Black;
            RestoreDatabaseTabButton.BorderBrush = showRestore ? Brushes.DodgerBlue : Brushes.LightGray;

            if (showGoogle)
            {
                InstructionsTitleTextBlock.Text = "How to set up Google Drive backup";
                // Clearing before each rebuild keeps repeated tab switches from appending the
                // steps again.
                InstructionsTextBlock.Inlines.Clear();
                InstructionsTextBlock.Inlines.Add(new Run("1. Open Google Cloud Console and create a project."));
                InstructionsTextBlock.Inlines.Add(new LineBreak());
                InstructionsTextBlock.Inlines.Add(new Run("2. Enable Google Drive API for that project."));
                InstructionsTextBlock.Inlines.Add(new LineBreak());
                InstructionsTextBlock.Inlines.Add(new Run("3. Create an OAuth client ID of type Desktop app and download its JSON file."));
                InstructionsTextBlock.Inlines.Add(new LineBreak());
                InstructionsTextBlock.Inlines.Add(new Run("4. Use the 'Select google_credentials.json' button to choose the downloaded file."));
                InstructionsTextBlock.Inlines.Add(new LineBreak());
                InstructionsTextBlock.Inlines.Add(new Run("5. Click 'Connect Google Account' and sign in with the Google account you want to use."));
                InstructionsTextBlock.Inlines.Add(new LineBreak());
                InstructionsTextBlock.Inlines.Add(new Run("6. Save the settings and click 'Backup Now' to test the upload."));
                InstructionsTipTextBlock.Text = "Tip: The JSON file is usually named google_credentials.json and should be downloaded from Google Cloud Console under APIs & Services > Credentials > OAuth 2.0 Client IDs (Desktop app).";
            }
            else if (showLocal)
            {
                InstructionsTitleTextBlock.Text = "How local backup works";
                InstructionsTextBlock.Inlines.Clear();
                InstructionsTextBlock.Inlines.Add(new Run("1. Choose the destination folder for local database copies."));
                InstructionsTextBlock.Inlines.Add(new LineBreak());
                InstructionsTextBlock.Inlines.Add(new Run("2. Set a backup interval based on your update schedule."));
                InstructionsTextBlock.Inlines.Add(new LineBreak());
                InstructionsTextBlock.Inlines.Add(new Run("3. Click 'Backup Now' to create an immediate backup."));
                InstructionsTextBlock.Inlines.Add(new LineBreak());
                InstructionsTextBlock.Inlines.Add(new Run("4. Keep the backup folder on a separate drive for safer recovery."));
                InstructionsTipTextBlock.Text = "Tip: Local backup is useful when you need a quick restore without internet access.";
            }
            else if (showRestore)
            {
                InstructionsTitleTextBlock.Text = "How to restore database";
                InstructionsTextBlock.Inlines.Clear();
                InstructionsTextBlock.Inlines.Add(new Run("1. Select a backup file (.db or .sql) from your backup folder."));
                InstructionsTextBlock.Inlines.Add(new LineBreak());
                InstructionsTextBlock.Inlines.Add(new Run("2. Check the confirmation box to proceed with restoration."));
                InstructionsTextBlock.Inlines.Add(new LineBreak());
                InstructionsTextBlock.Inlines.Add(new Run("3. Click 'Restore Database' to restore from the selected backup."));
                InstructionsTextBlock.Inlines.Add(new LineBreak());
                InstructionsTextBlock.Inlines.Add(new Run("4. The application will be restarted to apply the changes."));
                InstructionsTipTextBlock.Text = "⚠\uFE0F Warning: Restoring a backup will overwrite your current database with the selected backup. Make sure you have a recent backup before proceeding.";
            }
        }

        private void GoogleDriveTabButton_Click(object sender, RoutedEventArgs e)
        {
            SetActiveTab("GoogleDrive");
        }

        /// <summary>
        /// Reloads the local fields from config on every click, so unsaved edits on this tab are
        /// overwritten. A non-positive interval shows "5" and a non-positive keep count shows "10".
        /// For example, with a stored interval of 0 and the box checked, the text becomes "5", and
        /// StartLocalAutoBackup then runs the timer every 5 minutes and saves 5 back to config.
        /// </summary>
        private void LocalBackupTabButton_Click(object sender, RoutedEventArgs e)
        {
            var config = GoogleDriveBackupConfig.Instance;
            // A blank stored folder falls back to the static default LocalBackupPath.
            LocalBackupFolderTextBox.Text = !string.IsNullOrWhiteSpace(config.LocalBackupFolderPath)
                ? config.LocalBackupFolderPath
                : GoogleDriveBackupConfig.LocalBackupPath;
            LocalBackupIntervalTextBox.Text = config.LocalBackupIntervalMinutes > 0 ? config.LocalBackupIntervalMinutes.ToString() : "5";
            LocalMaxBackupsTextBox.Text = config.LocalBackupMaxBackupsToKeep > 0 ? config.LocalBackupMaxBackupsToKeep.ToString() : "10";
            LocalAutoBackupCheckBox.IsChecked = config.LocalAutoBackupEnabled;
            // Must come after the fields above, because StartLocalAutoBackup reads the checkbox
            // and text boxes rather than config alone.
            StartLocalAutoBackup();
            SetActiveTab("Local");
        }

        /// <summary>
        /// Clears the previous file choice, confirmation and status each time, so a restore always
        /// starts from a fresh selection and a fresh confirmation.
        /// </summary>
        private void RestoreDatabaseTabButton_Click(object sender, RoutedEventArgs e)
        {
            ConfirmRestoreCheckBox.IsChecked = false;
            RestoreBackupFileTextBox.Text = string.Empty;
            RestoreDatabaseStatusTextBlock.Text = string.Empty;
            SetActiveTab("Restore");
        }

        /// <summary>
        /// The credentials file is checked first, so the service's authorization state is queried
        /// only when the file is present.
        /// </summary>
        private void UpdateAuthStatus()
        {
            if (!GoogleDriveBackupConfig.Instance.HasCredentialsFile())
            {
                AuthStatusTextBlock.Text = "⚠ Credentials file missing. Download from Google Cloud Console and select it.";
                AuthStatusTextBlock.Foreground = Brushes.OrangeRed;
                return;
            }

            if (GoogleDriveBackupService.Instance.IsAuthorized())
            {
                AuthStatusTextBlock.Text = "✓ Google account connected.";
                AuthStatusTextBlock.Foreground = Brushes.Green;
            }
            else
            {
                AuthStatusTextBlock.Text = "⚠ Google account not connected yet. Click 'Connect Google Account'.";
                AuthStatusTextBlock.Foreground = Brushes.OrangeRed;
            }
        }

        /// <summary>
        /// Builds the status text from the result stored in config. An error line is added only
        /// when LastBackupError is non-empty. The text color is not changed here.
        /// </summary>
        private void UpdateBackupStatus()
        {
            var config = GoogleDriveBackupConfig.Instance;

            if (config.LastBackupTime.HasValue)
            {
                BackupStatusTextBlock.Text = $"Last backup: {config.LastBackupTime:yyyy-MM-dd HH:mm:ss}\n" +
                    $"Status: {config.LastBackupStatus}";

                if (!string.IsNullOrEmpty(config.LastBackupError))
                {
                    BackupStatusTextBlock.Text += "\nError: " + config.LastBackupError;
                }
            }
            else
            {
                BackupStatusTextBlock.Text = "No backup run yet.";
            }
        }

        /// <summary>
        /// Copies the chosen JSON over the fixed credentials path, replacing any earlier file, then
        /// shows that destination path. Cancelling the dialog does nothing.
        /// </summary>
        private void BrowseCredentialsButton_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "Select google_credentials.json",
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    File.Copy(openFileDialog.FileName, GoogleDriveBackupConfig.CredentialsPath, overwrite: true);
                    CredentialsPathTextBox.Text = GoogleDriveBackupConfig.CredentialsPath;
                    UpdateAuthStatus();

                    MessageBox.Show("Credentials file copied successfully.",
                        "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not copy credentials file:\n" + ex.Message,
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Disables the button while the sign-in is awaited so a second click cannot start another
        /// authorization. The finally block also runs on the early return above, before the button
        /// was ever disabled, which simply leaves it enabled.
        /// </summary>
        private async void ConnectGoogleButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!GoogleDriveBackupConfig.Instance.HasCredentialsFile())
                {
                    MessageBox.Show("Please select google_credentials.json first.\n\nPath:\n" +
                        GoogleDriveBackupConfig.CredentialsPath,
                        "Credentials Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                ConnectGoogleButton.IsEnabled = false;
                AuthStatusTextBlock.Text = "Opening browser for Google sign-in...";
                AuthStatusTextBlock.Foreground = Brushes.Orange;

                // The await resumes on the UI thread, so the control updates after it are allowed.
                bool result = await GoogleDriveBackupService.Instance.AuthorizeAsync();

                // A false result shows no message. The UpdateAuthStatus call below then shows the
                // not-connected text.
                if (result)
                {
                    MessageBox.Show("Google account connected successfully!", "Success",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }

                UpdateAuthStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Google authorization failed:\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateAuthStatus();
            }
            finally
            {
                ConnectGoogleButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The online check returns before the button is disabled. The finally block still runs and
        /// leaves the button enabled.
        /// </summary>
        private async void BackupNowButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!NetworkConnectivityService.Instance.IsOnline)
                {
                    MessageBox.Show("Internet connection required for Google Drive backup.",
                        "Offline", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                BackupNowButton.IsEnabled = false;
                BackupStatusTextBlock.Text = "Creating backup and uploading to Google Drive...";
                BackupStatusTextBlock.Foreground = Brushes.Orange;

                // force: true asks for a backup whatever the schedule says. The outcome is
                // read back from config by UpdateBackupStatus.
                bool success = await AutoBackupManager.Instance.PerformBackupAsync(force: true);
                // Refreshes the status before the message box so the page already shows the
                // outcome while the box is open. This replaces the orange progress text but keeps
                // its color.
                UpdateBackupStatus();

                if (success)
                {
                    MessageBox.Show("Backup uploaded to Google Drive successfully!",
                        "Backup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    var config = GoogleDriveBackupConfig.Instance;
                    // The failure text comes from LastBackupError in config, so it is empty if
                    // nothing was recorded there.
                    MessageBox.Show("Backup failed.\n\n" + config.LastBackupError,
                        "Backup Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Backup error:\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BackupNowButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Validates before saving. The interval must parse and be at least 5, and the keep count
        /// must parse and be at least 10. For example, "3" and "abc" are both rejected by the same
        /// check. The local folder is passed through from config unchanged, so this save does not
        /// alter local settings.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!int.TryParse(BackupIntervalTextBox.Text, out int interval) || interval < 5)
                {
                    MessageBox.Show("Backup interval must be at least 5 minutes.",
                        "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!int.TryParse(MaxBackupsTextBox.Text, out int maxBackups) || maxBackups < 10)
                {
                    MessageBox.Show("Max backups must be at least 10.",
                        "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                GoogleDriveBackupConfig.Instance.UpdateAndSave(
                    enableBackup: EnableBackupCheckBox.IsChecked == true,
                    backupIntervalMinutes: interval,
                    driveFolderName: DriveFolderTextBox.Text,
                    maxBackupsToKeep: maxBackups,
                    localBackupFolderPath: GoogleDriveBackupConfig.Instance.LocalBackupFolderPath
                );

                // Restarts the scheduler after saving so the new interval and enable flag take
                // effect without an application restart.
                AutoBackupManager.Instance.RestartAutoBackup();

                MessageBox.Show("Backup settings saved successfully!",
                    "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving configuration: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns to the previous page when navigation history exists. Otherwise it stays on this
        /// page and says so.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService != null && NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
            else
            {
                MessageBox.Show("No previous screen to return to.",
                    "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Sets no interval here. The handler is attached exactly once, so later starts and stops
        /// never add duplicate Tick handlers.
        /// </summary>
        private void InitializeLocalBackupTimer()
        {
            _localBackupTimer = new DispatcherTimer();
            _localBackupTimer.Tick += LocalBackupTimer_Tick;
        }

        /// <summary>
        /// Decides from the checkbox and the interval text whether to run the timer. A positive
        /// whole number in the text box overrides the stored interval. If the box is unchecked, or
        /// no valid interval results, the timer is stopped. Otherwise the timer is restarted and
        /// the settings are persisted. Any error is swallowed, so a failed start leaves no visible
        /// message.
        /// </summary>
        private void StartLocalAutoBackup()
        {
            try
            {
                var config = GoogleDriveBackupConfig.Instance;
                // The null-conditional operators let this run even if the controls are not yet
                // available, and treat that case as disabled.
                bool enabled = LocalAutoBackupCheckBox?.IsChecked == true;

                int interval = config.LocalBackupIntervalMinutes;
                // For example, "15" gives 15 minutes, while "0" or "x" keeps the stored value. If
                // that stored value is below 1, the timer is stopped.
                if (LocalBackupIntervalTextBox != null && int.TryParse(LocalBackupIntervalTextBox.Text, out int parsedInterval) && parsedInterval > 0)
                {
                    interval = parsedInterval;
                }

                if (!enabled || interval < 1)
                {
                    StopLocalAutoBackup();
                    return;
                }

                // Stopping before setting the interval and starting again makes the countdown
                // begin from now with the new interval.
                _localBackupTimer.Stop();
                _localBackupTimer.Interval = TimeSpan.FromMinutes(interval);
                _localBackupTimer.Start();

                // Updates the in-memory values and then persists them through
                // UpdateLocalBackupSettings. An unparsable keep count keeps the stored one.
                config.LocalAutoBackupEnabled = true;
                config.LocalBackupIntervalMinutes = interval;
                config.UpdateLocalBackupSettings(
                    enabled: true,
                    intervalMinutes: interval,
                    folderPath: LocalBackupFolderTextBox.Text,
                    maxBackupsToKeep: int.TryParse(LocalMaxBackupsTextBox.Text, out int maxBackups) ? maxBackups : config.LocalBackupMaxBackupsToKeep
                );
            }
            catch (Exception)
            {
                // Silently ignore local backup auto-start errors
            }
        }

        /// <summary>
        /// Guards against the field not being created yet. Stopping only pauses the timer, and the
        /// Tick handler stays attached.
        /// </summary>
        private void StopLocalAutoBackup()
        {
            if (_localBackupTimer != null)
            {
                _localBackupTimer.Stop();
            }
        }

        /// <summary>
        /// Checks the checkbox again on every tick, so unchecking it halts scheduled copies at the
        /// next tick even before the settings are saved. Timed backups never show a message box.
        /// </summary>
        private void LocalBackupTimer_Tick(object sender, EventArgs e)
        {
            if (LocalAutoBackupCheckBox != null && LocalAutoBackupCheckBox.IsChecked == true)
            {
                CreateLocalBackup(showAlert: false);
            }
        }

        private void LocalBackupNowButton_Click(object sender, RoutedEventArgs e)
        {
            CreateLocalBackup(showAlert: true);
        }

        /// <summary>
        /// Makes one backup into the folder from the text box, or into the default folder if the
        /// box is blank, creating that folder if needed. When the SQLite file at DatabasePath
        /// exists it is copied. Otherwise a MySQL dump is written if the MySQL configuration is
        /// valid. Otherwise the method throws. Every failure ends in the red status line, and
        /// showAlert only controls whether message boxes also appear.
        /// </summary>
        private void CreateLocalBackup(bool showAlert)
        {
            try
            {
                string backupFolder = string.IsNullOrWhiteSpace(LocalBackupFolderTextBox.Text)
                    ? GoogleDriveBackupConfig.LocalBackupPath
                    : LocalBackupFolderTextBox.Text.Trim();

                Directory.CreateDirectory(backupFolder);

                string databasePath = DatabaseConfig.DatabasePath;
                // The name has a timestamp down to the second, so two backups in the same second
                // get the same name, and overwrite: true below lets the second one replace the
                // first.
                string backupPath = Path.Combine(backupFolder, $"local_backup_{DateTime.Now:yyyyMMdd_HHmmss}.db");

                if (File.Exists(databasePath))
                {
                    File.Copy(databasePath, backupPath, overwrite: true);
                    // Cleanup runs after the new file exists, so the kept count includes it.
                    CleanupLocalBackupFiles(backupFolder, GetMaxLocalBackupCount());
                    RefreshRecentBackups();
                    LocalBackupStatusTextBlock.Text = "Backup created: " + backupPath;
                    LocalBackupStatusTextBlock.Foreground = Brushes.Green;
                    if (showAlert)
                    {
                        MessageBox.Show("Local backup created successfully.", "Local Backup",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    var mysqlConfig = MySQLConfig.Instance;
                    if (mysqlConfig != null && mysqlConfig.IsConfigValid())
                    {
                        // A null or blank result means no dump utility was found. The
                        // FileNotFoundException thrown below is reported by the catch block.
                        string mysqlDumpPath = GoogleDriveBackupService.FindMysqlDumpExecutable();
                        if (string.IsNullOrWhiteSpace(mysqlDumpPath))
                        {
                            throw new FileNotFoundException(
                                "MySQL dump utility was not found on this machine. Install MySQL tools or use a valid SQLite database file for local backup.",
                                databasePath);
                        }

                        // Uses the same timestamp pattern as the file copy above, but with a .sql
                        // extension, so both kinds are matched by the cleanup and list filters.
                        string mysqlBackupPath = Path.Combine(backupFolder, $"local_backup_{DateTime.Now:yyyyMMdd_HHmmss}.sql");
                        GoogleDriveBackupService.CreateMysqlDumpBackup(mysqlConfig, mysqlDumpPath, mysqlBackupPath);
                        CleanupLocalBackupFiles(backupFolder, GetMaxLocalBackupCount());
                        RefreshRecentBackups();
                        LocalBackupStatusTextBlock.Text = "MySQL backup created: " + mysqlBackupPath;
                        LocalBackupStatusTextBlock.Foreground = Brushes.Green;
                        if (showAlert)
                        {
                            MessageBox.Show("Local database backup created successfully.", "Local Backup",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                    else
                    {
                        // Reached when there is neither a database file nor a usable MySQL
                        // configuration.
                        throw new FileNotFoundException("Database file not found.", databasePath);
                    }
                }
            }
            catch (Exception ex)
            {
                LocalBackupStatusTextBlock.Text = ex.Message;
                LocalBackupStatusTextBlock.Foreground = Brushes.Red;
                if (showAlert)
                {
                    MessageBox.Show("Local backup failed: " + ex.Message,
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Returns the keep count in this order of preference: a positive number from the text box,
        /// then a positive stored value, then 10. For example, a blank box with a stored 0 gives
        /// 10.
        /// </summary>
        private int GetMaxLocalBackupCount()
        {
            var config = GoogleDriveBackupConfig.Instance;
            if (int.TryParse(LocalMaxBackupsTextBox?.Text, out int parsed) && parsed > 0)
            {
                return parsed;
            }

            return config.LocalBackupMaxBackupsToKeep > 0 ? config.LocalBackupMaxBackupsToKeep : 10;
        }

        /// <summary>
        /// Deletes every .db or .sql file in the folder beyond the newest maxToKeep, ordered by
        /// creation time. This includes such files that this page did not create. For example, with
        /// 12 matching files and a maxToKeep of 10, the 2 oldest are deleted. A failure to delete
        /// one file is ignored, so the remaining files are still tried.
        /// </summary>
        private void CleanupLocalBackupFiles(string backupDir, int maxToKeep)
        {
            try
            {
                var backupFiles = Directory.GetFiles(backupDir)
                    .Where(f => f.EndsWith(".db", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.CreationTimeUtc)
                    .Skip(maxToKeep);

                // ToList fixes the set of files before any deletion starts.
                foreach (var file in backupFiles.ToList())
                {
                    try { file.Delete(); } catch { }
                }
            }
            catch (Exception)
            {
                // Silent cleanup failure.
            }
        }

        /// <summary>
        /// Uses the Windows Forms folder dialog, opening at the current text or the default folder.
        /// It only fills the text box. Nothing is saved until Save is clicked.
        /// </summary>
        private void BrowseLocalBackupFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "Select backup folder",
                    SelectedPath = !string.IsNullOrWhiteSpace(LocalBackupFolderTextBox.Text)
                        ? LocalBackupFolderTextBox.Text
                        : GoogleDriveBackupConfig.LocalBackupPath
                };

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    LocalBackupFolderTextBox.Text = dialog.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open folder browser: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Validates before saving. The interval must be at least 1, the keep count must be at
        /// least 1, and the folder must not be blank. Creating the folder before
        /// UpdateLocalBackupSettings means an unusable path throws first and leaves config
        /// unchanged.
        /// </summary>
        private void SaveLocalBackupButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!int.TryParse(LocalBackupIntervalTextBox.Text, out int interval) || interval < 1)
                {
                    MessageBox.Show("Backup interval must be at least 1 minute.",
                        "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!int.TryParse(LocalMaxBackupsTextBox.Text, out int maxBackups) || maxBackups < 1)
                {
                    MessageBox.Show("Max backups to keep must be at least 1.",
                        "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var folderPath = LocalBackupFolderTextBox.Text?.Trim();
                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    MessageBox.Show("Please choose a backup folder path.",
                        "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                Directory.CreateDirectory(folderPath);

                GoogleDriveBackupConfig.Instance.UpdateLocalBackupSettings(
                    enabled: LocalAutoBackupCheckBox.IsChecked == true,
                    intervalMinutes: interval,
                    folderPath: folderPath,
                    maxBackupsToKeep: maxBackups
                );

                // Writes the trimmed path back so the box matches what was saved.
                LocalBackupFolderTextBox.Text = folderPath;
                LocalBackupStatusTextBlock.Text = $"Local backup settings saved. Folder: {folderPath} | Interval: {interval} minutes. | Keep: {maxBackups}.";
                LocalBackupStatusTextBlock.Foreground = Brushes.Green;

                // Applies the new state. A checked box restarts the timer with the new interval
                // and saves the settings once more. An unchecked box stops the timer.
                StartLocalAutoBackup();
                RefreshRecentBackups();

                MessageBox.Show("Local backup settings saved successfully.", "Saved",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save local backup settings: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lists the five newest .db and .sql files in the chosen or default folder, using the same
        /// filter and order as the cleanup. A missing folder or an empty result shows a single
        /// placeholder line, and any error shows a different placeholder.
        /// </summary>
        private void RefreshRecentBackups()
        {
            try
            {
                string folder = string.IsNullOrWhiteSpace(LocalBackupFolderTextBox.Text)
                    ? GoogleDriveBackupConfig.LocalBackupPath
                    : LocalBackupFolderTextBox.Text.Trim();

                if (!Directory.Exists(folder))
                {
                    RecentLocalBackupsListBox.ItemsSource = new[] { "No backups found." };
                    return;
                }

                // Shows the five newest .db and .sql files in local time.
                var recentFiles = Directory.GetFiles(folder)
                    .Where(file => file.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
                        || file.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                    .Select(file => new FileInfo(file))
                    .OrderByDescending(file => file.CreationTimeUtc)
                    .Take(5)
                    .Select(file => $"{file.CreationTime:yyyy-MM-dd HH:mm:ss}  {Path.GetFileName(file.FullName)}")
                    .ToList();

                RecentLocalBackupsListBox.ItemsSource = recentFiles.Count > 0 ? recentFiles : new[] { "No backups found." };
            }
            catch (Exception)
            {
                RecentLocalBackupsListBox.ItemsSource = new[] { "Unable to load backups." };
            }
        }

        /// <summary>
        /// Uses the same navigation check as CancelButton_Click, but falls back to the Google Drive
        /// tab instead of showing a message.
        /// </summary>
        private void LocalCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Go back to the previous page
            if (NavigationService != null && NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
            else
            {
                // Fallback - return to GoogleDrive tab if no navigation history
                SetActiveTab("GoogleDrive");
            }
        }

        /// <summary>
        /// CheckFileExists makes the dialog reject nonexistent names. The "All files" filter still
        /// allows other extensions, and those are rejected only when the restore runs.
        /// </summary>
        private void BrowseRestoreBackupButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var openFileDialog = new OpenFileDialog
                {
                    Title = "Select Database Backup File",
                    Filter = "Database backups (*.db;*.sql)|*.db;*.sql|SQLite Database (*.db)|*.db|SQL Script (*.sql)|*.sql|All files (*.*)|*.*",
                    CheckFileExists = true
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    RestoreBackupFileTextBox.Text = openFileDialog.FileName;
                    RestoreDatabaseStatusTextBlock.Text = $"Selected: {Path.GetFileName(openFileDialog.FileName)}";
                    RestoreDatabaseStatusTextBlock.Foreground = Brushes.Green;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error selecting backup file: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs four guards in order before anything is changed: a path is set, the checkbox is
        /// confirmed, the file still exists, and the user answers Yes. The file is then restored by
        /// extension. On success the application starts a new copy of itself and shuts down. Any
        /// exception leaves the app running with a red status line and an error box.
        /// </summary>
        private void RestoreDatabaseNowButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(RestoreBackupFileTextBox.Text))
                {
                    MessageBox.Show("Please select a backup file first.",
                        "No File Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (ConfirmRestoreCheckBox.IsChecked != true)
                {
                    MessageBox.Show("Please confirm that you understand this will overwrite the current database.",
                        "Confirmation Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string backupFilePath = RestoreBackupFileTextBox.Text;
                
                if (!File.Exists(backupFilePath))
                {
                    MessageBox.Show("Backup file not found. Please select a valid backup file.",
                        "File Not Found", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Clears the stale path so the user must pick a file again.
                    RestoreBackupFileTextBox.Text = string.Empty;
                    return;
                }

                var result = MessageBox.Show(
                    "Are you sure you want to restore the database from this backup?\n\nThis action will overwrite your current database and cannot be undone.\n\nThe application will restart after restoration.",
                    "Confirm Database Restore", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes)
                    return;

                RestoreDatabaseNowButton.IsEnabled = false;
                RestoreDatabaseStatusTextBlock.Text = "Restoring database...";
                RestoreDatabaseStatusTextBlock.Foreground = Brushes.Orange;

                // The extension match ignores case, so ".DB" and ".SQL" are accepted. Any other
                // extension throws into the catch block below.
                if (backupFilePath.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                {
                    RestoreSqliteDatabase(backupFilePath);
                }
                else if (backupFilePath.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                {
                    RestoreMySQLDatabase(backupFilePath);
                }
                else
                {
                    throw new InvalidOperationException("Unsupported backup file format. Only .db and .sql files are supported.");
                }

                RestoreDatabaseStatusTextBlock.Text = "✓ Database restored successfully! The application will restart now.";
                RestoreDatabaseStatusTextBlock.Foreground = Brushes.Green;

                MessageBox.Show("Database restored successfully! The application will restart to apply the changes.",
                    "Restore Complete", MessageBoxButton.OK, MessageBoxImage.Information);

                // Restart the application
                System.Diagnostics.Process.Start(Environment.ProcessPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                RestoreDatabaseStatusTextBlock.Text = "✗ Restore failed: " + ex.Message;
                RestoreDatabaseStatusTextBlock.Foreground = Brushes.Red;
                MessageBox.Show("Database restore failed:\n" + ex.Message,
                    "Restore Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                RestoreDatabaseNowButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// First copies the current file to the same path with ".pre_restore_backup" appended,
        /// replacing any earlier such copy. It then copies the backup over the database. For
        /// example, "data.db" is first saved as "data.db.pre_restore_backup". Any error is rethrown
        /// with a SQLite prefix and the original as the inner exception.
        /// </summary>
        private void RestoreSqliteDatabase(string backupFilePath)
        {
            try
            {
                string databasePath = DatabaseConfig.DatabasePath;
                
                if (string.IsNullOrWhiteSpace(databasePath))
                {
                    throw new InvalidOperationException("Database path is not configured.");
                }

                // Backup current database before restore
                string preRestoreBackupPath = databasePath + ".pre_restore_backup";
                if (File.Exists(databasePath))
                {
                    File.Copy(databasePath, preRestoreBackupPath, overwrite: true);
                }

                // Copy the backup over the current database
                File.Copy(backupFilePath, databasePath, overwrite: true);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to restore SQLite database: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Requires a valid MySQL configuration, a mysql executable and an existing file. It then
        /// reads the whole script into memory, writes it to the client's standard input and waits.
        /// A nonzero exit code throws with the standard error text, or with the standard output
        /// when that text is blank.
        /// </summary>
        private void RestoreMySQLDatabase(string backupFilePath)
        {
            try
            {
                var mysqlConfig = MySQLConfig.Instance;
                if (mysqlConfig == null || !mysqlConfig.IsConfigValid())
                {
                    throw new InvalidOperationException("MySQL configuration is not valid.");
                }

                string mysqlPath = FindMysqlExecutable();
                if (string.IsNullOrWhiteSpace(mysqlPath))
                {
                    throw new FileNotFoundException("MySQL executable not found. Please ensure MySQL is installed and configured properly.");
                }

                if (!File.Exists(backupFilePath))
                {
                    throw new FileNotFoundException("Backup SQL file not found: " + backupFilePath);
                }

                // Read the SQL file
                string sqlContent = File.ReadAllText(backupFilePath);

                // Execute the SQL against the database
                var startInfo = new ProcessStartInfo
                {
                    FileName = mysqlPath,
                    ArgumentList =
                    {
                        "--host", $"{mysqlConfig.Host}",
                        "--port", $"{mysqlConfig.Port}",
                        "--user", $"{mysqlConfig.Username}",
                        $"--password={mysqlConfig.Password}",
                        $"{mysqlConfig.Database}"
                    },
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        throw new InvalidOperationException("Unable to start MySQL process.");
                    }

                    // Write SQL content to stdin
                    process.StandardInput.Write(sqlContent);
                    // Closing standard input marks the end of the script, so the client can finish
                    // and exit. Without it, the reads below would keep waiting.
                    process.StandardInput.Close();

                    // Both streams are read to the end before the wait, so their text is available
                    // for the exit code check below.
                    string error = process.StandardError.ReadToEnd();
                    string output = process.StandardOutput.ReadToEnd();
                    // 300000 milliseconds is 5 minutes.
                    process.WaitForExit(300000); // 5 minutes timeout for restore

                    if (process.ExitCode != 0)
                    {
                        throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? "MySQL restore failed. Output: " + output : "MySQL restore error: " + error);
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is wrapped again, so the user sees it nested, such as "Failed to
                // restore MySQL database: MySQL restore error: ...".
                throw new InvalidOperationException("Failed to restore MySQL database: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Collects candidate folders: first each non-blank PATH entry split on ';', then a "bin"
        /// folder under every nested directory of a fixed tools folder on the C: drive. It returns
        /// the first folder that contains mysql.exe, so PATH entries win. It returns null when none
        /// do. For example, a PATH of "C:\a;;C:\b" yields C:\a and C:\b, and the empty entry is
        /// skipped.
        /// </summary>
        private static string FindMysqlExecutable()
        {
            var candidatePaths = new List<string>();

            const string mysqlExeName = "mysql.exe";
            string pathEnv = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            foreach (string path in pathEnv.Split(';'))
            {
                if (!string.IsNullOrWhiteSpace(path))
                {
                    candidatePaths.Add(path);
                }
            }

            string laragonMysqlRoot = Path.Combine("C:\\", "laragon", "bin", "mysql");
            if (Directory.Exists(laragonMysqlRoot))
            {
                // AllDirectories walks every depth, so "bin" is appended to nested folders as
                // well. Candidates that do not exist simply fail the File.Exists check below.
                foreach (var directory in Directory.GetDirectories(laragonMysqlRoot, "*", SearchOption.AllDirectories))
                {
                    candidatePaths.Add(Path.Combine(directory, "bin"));
                }
            }

            foreach (var folder in candidatePaths)
            {
                string candidate = Path.Combine(folder, mysqlExeName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }
    }
}
