/*
 * Drives startup for the WPF application. It first decides whether a LAN connection dialog or a
 * registration dialog must run before login, then shows the login window and moves database set-up
 * and the start of the background sync services onto a thread-pool task. Shutdown mode is held at
 * explicit while those dialogs run and switched to last-window-close once login is visible. When
 * the network comes back online, a heartbeat check gates one pass through the sync services, and
 * its progress goes to the main window's sync status. A tray icon can restore or exit the app, and
 * global handlers write errors to a startup log file.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using OBRENEX.Config;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;
using OBRENEX.Views;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace OBRENEX
{
    public partial class App : System.Windows.Application
    {
		/// <summary>
		/// Read by Application_Startup after the registration dialog closes. When set, the app
		/// shuts down instead of going on to login.
		/// </summary>
		private static bool _restartAfterRegistration;
		/// <summary>
		/// Holds the log folder so the path helper runs only once. An empty result is looked up
		/// again on the next access.
		/// </summary>
		private static string _logDirectoryCache;
		/// <summary>
		/// Set by the delayed initial user sync task just before it does its work. A second run of
		/// that body in the same process returns early.
		/// </summary>
		private static bool _initialUserSyncTriggered;
		/// <summary>
		/// Created by InitializeTrayIcon and disposed by ExitFromTray or OnExit.
		/// </summary>
		private NotifyIcon _trayIcon;
		
		// Lower the spacing so queue batches land faster right after a reconnect.
		private const int ReconnectSyncSpacingMs = 450;

		/// <summary>
		/// Only records the request; nothing restarts here. Startup checks the flag after the
		/// registration dialog returns and ends this instance.
		/// </summary>
		public static void RequestRegistrationRestart()
		{
			_restartAfterRegistration = true;
		}
		
		private static string LogDirectory
		{
			get
			{
				if (!string.IsNullOrEmpty(_logDirectoryCache))
					return _logDirectoryCache;
				
				// Use centralized path helper
				_logDirectoryCache = OBRENEX.Helpers.PathHelper.GetSafeAppDataPath("OBRENEX");
				return _logDirectoryCache;
			}
		}

		/// <summary>
		/// Every Log call appends to this one file inside LogDirectory.
		/// </summary>
		private static string LogFilePath
		{
			get { return System.IO.Path.Combine(LogDirectory, "startup_debug.log"); }
		}

		/// <summary>
		/// The handlers are attached here so they are in place before Application_Startup runs and
		/// can log errors raised during startup.
		/// </summary>
		public App()
		{
			// Global exception handlers to catch startup errors
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
			// The handler marks dispatcher exceptions as handled, so the UI keeps running after
			// them.
			DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
			// Unobserved task faults are logged and then marked observed.
			System.Threading.Tasks.TaskScheduler.UnobservedTaskException += new EventHandler<System.Threading.Tasks.UnobservedTaskExceptionEventArgs>(TaskScheduler_UnobservedTaskException);
		}

		private void Application_Startup(object sender, StartupEventArgs e)
		{
			Log("Application startup begin");
			// The set-up and registration dialogs below may close while no other window exists;
			// under the default OnLastWindowClose that would end the application before login.
			ShutdownMode = ShutdownMode.OnExplicitShutdown;

			// Create a stable installation identity on first launch of EXE.
			OBRENEX.Services.SoftwareRegistrationService.Instance.EnsureRegistered();

			// Load database configuration (fast, no UI)
			var mysqlConfig = OBRENEX.Config.MySQLConfig.Instance;
			bool isLanClient = IsLanClientMachine(mysqlConfig);
			bool hasValidConfig = mysqlConfig != null && mysqlConfig.IsConfigValid();

			// Remote LAN clients must join a valid MySQL endpoint before login because
			// discovery and authentication depend on reaching the master over LAN.
			if (isLanClient && !hasValidConfig)
			{
				var cfgWindow = new Views.MySQLConfigurationWindow();
				cfgWindow.Title = "LAN Connection Setup";
				cfgWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
				MainWindow = cfgWindow;
				cfgWindow.ShowDialog();
				// The dialog may close without producing a valid config. The shutdown mode is
				// explicit at this point, so an explicit Shutdown is needed to end the app.
				if (!mysqlConfig.IsConfigValid())
				{
					Shutdown();
					return;
				}
			}
			else
			{
				// Checked only when the machine is not a LAN client lacking config. It shows the
				// dialog only when the database has no user.
				if (IsRegistrationRequired())
				{
					var regWindow = new Views.RegistrationWindow();
					regWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
					MainWindow = regWindow;
					regWindow.ShowDialog();

					if (_restartAfterRegistration)
					{
						Log("Registration flow requested a restart; stopping current application instance.");
						Shutdown();
						return;
					}

					// Checked again after the dialog closes. If there is still no user, nobody
					// could sign in, so the app stops.
					if (IsRegistrationRequired())
					{
						Shutdown();
						return;
					}
				}
			}

			var login = new LoginWindow();
			MainWindow = login;
			login.WindowState = WindowState.Normal;
			login.Show();
			// Switched only after login is visible. From now on, closing the last window ends the
			// process.
			ShutdownMode = ShutdownMode.OnLastWindowClose;
			InitializeTrayIcon();
			login.Activate();
			// Setting Topmost and then clearing it brings the window to the front without leaving
			// it pinned above other windows.
			login.Topmost = true;
			login.Topmost = false;
			Log("Login window shown successfully");

			// Run all database/network operations AFTER the window is visible.
			System.Threading.Tasks.Task.Run(() =>
			{
				// Runs on a thread-pool thread, so UI objects are touched only through
				// Dispatcher.Invoke. Any exception from discovery up to starting the services
				// lands in the catch below and skips the remaining steps.
				try
				{
					var startupConfig = OBRENEX.Config.MySQLConfig.Instance;
					// A successful discovery may replace Host and Port. On failure the saved
					// values stay in use.
					if (startupConfig.UseLanDiscovery)
					{
						if (startupConfig.TryResolveLanServer())
							Log($"LAN MySQL server resolved to {startupConfig.Host}:{startupConfig.Port}");
						else
							Log($"LAN MySQL server discovery failed. Using saved config: {startupConfig.Host}:{startupConfig.Port}");
					}

					// Keep the MySQL endpoint aligned with the saved/discovered config before startup work.
					Config.DatabaseConfig.RefreshConnectionString();

					// Database set-up comes before any sync service is started. If it throws, none
					// of the services below start.
					DatabaseInitializer.InitializeDatabase();
					AdvancedDatabaseInitializer.InitializeAdvancedTables();

					CloudSyncConfig.EnsureConfigFileExists();
					CloudSyncConfig.Instance.NormalizeRegistrationState();
					
					// Attach network status observer and other listeners
					NetworkConnectivityService.Instance.NetworkStatusChanged += async (_, evt) =>
					{
						// Only a change to online starts a pass. HandleNetworkReconnectAsync
						// catches its own exceptions, so none escape this async handler.
						if (evt.IsOnline)
							await HandleNetworkReconnectAsync().ConfigureAwait(false);
					};

					// Start online update watcher in the background. The services' DispatcherTimers
					// must be made on the UI thread, whose dispatcher runs; their work stays in the background.
					Dispatcher.Invoke(() => AppUpdateService.Instance.Start());
					// The responder runs only on the machine in LAN server mode.
					if (MySQLConfig.Instance.IsLanServerMode)
					{
						LanDiscoveryService.Instance.StartResponder();
					}
					BottlePosDataSyncService.Instance.Start();
					RegistrationSyncService.Instance.SyncPendingRegistrationsAsync();
					BottlePosInfoSyncManager.Instance.Start();
					Dispatcher.Invoke(() => SystemTelemetrySyncService.Instance.Start());
				Dispatcher.Invoke(() => DeviceCloudSyncService.Instance.Start());
				// Touch the sync manager singleton so it starts on app launch
				_ = Dispatcher.Invoke(() => BottlePosLicenseSyncManager.Instance);
					
					// trigger an initial user sync for any cached accounts
					System.Threading.Tasks.Task.Run(async () =>
					{
						// The delays stagger the startup tasks: users are pulled after 2 s,
						// telemetry after 3 s and this body after 5 s, while license sync starts
						// at once.
						await System.Threading.Tasks.Task.Delay(5000).ConfigureAwait(false);
						try
						{
							if (_initialUserSyncTriggered)
								return;
							_initialUserSyncTriggered = true;
							
							await UserSyncService.Instance.SyncPendingQueuedUsersAsync().ConfigureAwait(false);
							var userService = new OBRENEX.Database.UserService();
							var users = userService.GetAllUsers();
							// Recovery hashes are requested only when at least one local user
							// exists.
							if (users != null && users.Count > 0)
							{
								await UserSyncService.Instance.SyncPasswordRecoveryHashesFromServerAsync(users).ConfigureAwait(false);
							}
							if (users != null && users.Count > 0)
							{
								foreach (var u in users)
								{
									// The uuid is preferred and the username is the fallback. A
									// user with both blank is skipped.
									var identifier = !string.IsNullOrWhiteSpace(u.user_uuid) ? u.user_uuid : u.Username;
									if (!string.IsNullOrWhiteSpace(identifier))
										await UserSyncService.Instance.SyncUsersFromServerAsync(identifier).ConfigureAwait(false);
								}
								// The push to the server is keyed by the first user. Here `??`
								// falls back only on a null uuid, so an empty uuid string is
								// passed unchanged, unlike the check in the loop above.
								var first = users[0];
								await UserSyncService.Instance.SyncLocalUsersToServerAsync(first.user_uuid ?? first.Username).ConfigureAwait(false);
							}
						}
						catch (Exception) { }
					});

					// fire telemetry sync shortly after startup
					System.Threading.Tasks.Task.Run(async () =>
					{
						await System.Threading.Tasks.Task.Delay(3000).ConfigureAwait(false);
						await SystemTelemetrySyncService.Instance.RunSyncAsync().ConfigureAwait(false);
					});
				
				// offline-first license sync
				System.Threading.Tasks.Task.Run(async () =>
				{
					// Unlike the user tasks, this one logs its errors instead of dropping them
					// silently.
					try
					{
						Log("Starting offline-first license sync at app startup");
						await OfflineFirstLicenseSyncService.Instance.SyncAllPharmaciesAsync().ConfigureAwait(false);
						Log("Offline-first license sync completed at startup");
					}
					catch (Exception ex)
					{
						Log($"Offline-first license sync error: {ex.Message}");
					}
				});
					
					// Pull users from the server shortly after startup
					System.Threading.Tasks.Task.Run(async () =>
					{
						try
						{
							// The delay sits inside the try, so the whole body is covered by the
							// empty catch.
							await System.Threading.Tasks.Task.Delay(2000).ConfigureAwait(false);
							var userService = new OBRENEX.Database.UserService();
							var users = userService.GetAllUsers();
							if (users != null && users.Count > 0)
							{
								foreach (var u in users)
								{
									var identifier = !string.IsNullOrWhiteSpace(u.user_uuid) ? u.user_uuid : u.Username;
									if (!string.IsNullOrWhiteSpace(identifier))
										await UserSyncService.Instance.SyncUsersFromServerAsync(identifier).ConfigureAwait(false);
								}
							}
						}
						catch (Exception) { }
					});

					// If registration became required after load completes,
					// show the registration dialog again.
					if (IsRegistrationRequired())
					{
						// Runs on the UI thread and blocks this background task until the dialog
						// closes. Login is hidden meanwhile and shown again whatever the dialog's
						// outcome.
						Dispatcher.Invoke(() =>
						{
							login.Hide();
							var regWindow = new Views.RegistrationWindow();
							regWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
							regWindow.ShowDialog();
							login.Show();
							login.Activate();
						});
					}
				}
				catch (Exception ex)
				{
					Log($"Startup background initialization error: {ex}");
					// IsRegistrationRequired returns false when the database cannot be read. An
					// unreachable database therefore leads to the error message branch below, not
					// the dialog.
					if (IsRegistrationRequired())
					{
						Dispatcher.Invoke(() =>
						{
							login.Hide();
							var regWindow = new Views.RegistrationWindow();
							regWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
							regWindow.ShowDialog();
							login.Show();
							login.Activate();
						});
					}
					else
					{
						var errorMsg = ex.Message;
						var startupConfig = OBRENEX.Config.MySQLConfig.Instance;
						// A port that does not parse falls back to 3306, e.g. "" gives 3306.
						int port = int.TryParse(startupConfig.Port, out int p) ? p : 3306;
						
						// Get comprehensive diagnostics
						var diagnostics = NetworkConnectivityService.Instance.DiagnoseMySqlServerAsync(
							startupConfig.Host, port, startupConfig.Database, 
							startupConfig.Username, startupConfig.Password, 5000).GetAwaiter().GetResult();
						
						// The diagnostics above block this thread, with 5000 passed as a timeout,
						// before a message is picked. A message containing "path", "Path" or
						// "null" wins over the diagnostics. If the diagnostics find no errors, the
						// raw exception message is kept.
						if (errorMsg.Contains("path") || errorMsg.Contains("Path") || errorMsg.Contains("null"))
						{
							errorMsg = $"Failed to initialize application storage: {errorMsg}\n\nPlease ensure you have write permissions to:\n- AppData folder\n- Application installation directory\n\nOr try running as Administrator.";
						}
						else if (diagnostics.Errors.Count > 0)
						{
							var friendlyMessage = diagnostics.GetUserFriendlyMessage();
							errorMsg = $"Database startup failed. {friendlyMessage}\n\nHost: {startupConfig.Host}\nPort: {startupConfig.Port}\nDatabase: {startupConfig.Database}\nUsername: {startupConfig.Username}";
						}
						
						Dispatcher.Invoke(() =>
						{
							// Passing login as the owner keeps the message box over the login
							// window.
							System.Windows.MessageBox.Show(login, $"Startup error: {errorMsg}", "OBRENEX (OBRENEX)", 
								System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
						});
					}
				}
			});
		}

		/// <summary>
		/// A second call returns without creating another icon.
		/// </summary>
		private void InitializeTrayIcon()
		{
			if (_trayIcon != null)
				return;

			// The icon comes from the running executable's own file.
			_trayIcon = new NotifyIcon
			{
				Icon = System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName),
				Text = "GardaTor",
				Visible = true
			};

			var menu = new ContextMenuStrip();
			// Both this menu item and a double-click on the icon go to RestoreMainWindow.
			menu.Items.Add("Open GardaTor", null, (_, __) => RestoreMainWindow());
			menu.Items.Add(new ToolStripSeparator());
			menu.Items.Add("Exit", null, (_, __) => ExitFromTray());

			_trayIcon.ContextMenuStrip = menu;
			_trayIcon.DoubleClick += (_, __) => RestoreMainWindow();
		}

		private void RestoreMainWindow()
		{
			// Queued to the dispatcher instead of running inline. It acts on whatever MainWindow
			// is when it runs, which may be login or a later window.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				if (MainWindow == null)
					return;

				if (MainWindow.WindowState == WindowState.Minimized)
					MainWindow.WindowState = WindowState.Normal;

				MainWindow.Show();
				MainWindow.Activate();
				MainWindow.Topmost = true;
				MainWindow.Topmost = false;
				MainWindow.Focus();
			}));
		}

		/// <summary>
		/// The icon is disposed before Shutdown so it is removed at once. OnExit disposes it too,
		/// and the null reset makes that second call do nothing.
		/// </summary>
		private void ExitFromTray()
		{
			_trayIcon?.Dispose();
			_trayIcon = null;
			Shutdown();
		}

		/// <summary>
		/// The exception is only logged. Setting Handled keeps the process alive.
		/// </summary>
		private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			Log($"DispatcherUnhandledException: {e.Exception}");
			e.Handled = true; // Keep showing errors in-app instead of closing.
		}

		/// <summary>
		/// The continuation runs only on fault. A context, when given, is put in parentheses, e.g.
		/// "Observed background task exception (sync): …".
		/// </summary>
		private static void ObserveTaskException(System.Threading.Tasks.Task task, string context = null)
		{
			if (task == null)
				return;

			task.ContinueWith(t =>
			{
				if (t.Exception != null)
					Log($"Observed background task exception{(context != null ? " (" + context + ")" : string.Empty)}: {t.Exception.Flatten()}");
			}, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
		}

		// Pushes any data that accumulated while the device was offline (sales, adjustments,
		// registrations, etc.) to the server as soon as connectivity is restored.
		private async System.Threading.Tasks.Task SyncAllPendingAfterReconnectAsync()
		{
			// The seven steps run one after another, each awaited, with ReconnectSyncSpacingMs
			// between them: six gaps, 2.7 s in total. The first exception skips the remaining
			// steps and goes to the catch.
			try
			{
				Log("Network reconnected: starting pending sync pass");
				UpdateMainWindowSyncStatus("Network restored. Syncing pending data...", false);
				await Services.RegistrationSyncService.Instance.SyncPendingRegistrationsAsync().ConfigureAwait(false);
				await System.Threading.Tasks.Task.Delay(ReconnectSyncSpacingMs).ConfigureAwait(false);

				await Services.BottlePosDataSyncService.Instance.SyncBottlePosDataAsync().ConfigureAwait(false);
				await System.Threading.Tasks.Task.Delay(ReconnectSyncSpacingMs).ConfigureAwait(false);

				await Services.UserSyncService.Instance.SyncPendingQueuedUsersAsync().ConfigureAwait(false);
				await System.Threading.Tasks.Task.Delay(ReconnectSyncSpacingMs).ConfigureAwait(false);

				await Services.OfflineFirstLicenseSyncService.Instance.SyncAllPharmaciesAsync().ConfigureAwait(false);
				await System.Threading.Tasks.Task.Delay(ReconnectSyncSpacingMs).ConfigureAwait(false);

				await Services.SystemTelemetrySyncService.Instance.RunSyncAsync().ConfigureAwait(false);
				await System.Threading.Tasks.Task.Delay(ReconnectSyncSpacingMs).ConfigureAwait(false);

				await BottlePosInfoSyncManager.Instance.ForceSyncNow().ConfigureAwait(false);
				await System.Threading.Tasks.Task.Delay(ReconnectSyncSpacingMs).ConfigureAwait(false);

				await Services.DeviceCloudSyncService.Instance.RunCycleAsync().ConfigureAwait(false);
				Log("Pending sync pass completed after reconnect");
				UpdateMainWindowSyncStatus("Sync complete", true);
			}
			catch (Exception ex)
			{
				Log($"Pending sync pass failed after reconnect: {ex}");
				UpdateMainWindowSyncStatus($"Sync failed: {ex.Message}", false);
			}
		}

		/// <summary>
		/// IsOnline is checked again because the status may have changed before this runs. A failed
		/// heartbeat skips the pass until the next reconnect event.
		/// </summary>
		private async System.Threading.Tasks.Task HandleNetworkReconnectAsync()
		{
			try
			{
				if (!Services.NetworkConnectivityService.Instance.IsOnline)
					return;

				Log("Network reconnected: verifying server availability before full sync");
				UpdateMainWindowSyncStatus("Checking sync server availability...", false);

				var serverAvailable = await VerifyCloudServerAvailabilityAsync().ConfigureAwait(false);
				if (!serverAvailable)
				{
					Log("Reconnect verification failed: cloud server unavailable");
					UpdateMainWindowSyncStatus("Server unavailable after reconnect, retrying later", false);
					return;
				}

				await SyncAllPendingAfterReconnectAsync().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Log($"Reconnect handler failed: {ex}");
				UpdateMainWindowSyncStatus($"Reconnect sync failed: {ex.Message}", false);
			}
		}

		/// <summary>
		/// Returns true when cloud sync is disabled or the device is not registered, so the pending
		/// pass still runs. Any exception returns false.
		/// </summary>
		private async System.Threading.Tasks.Task<bool> VerifyCloudServerAvailabilityAsync()
		{
			try
			{
				if (!Config.CloudSyncConfig.Instance.Enabled || !Config.CloudSyncConfig.Instance.IsRegistered)
					return true;

				var sw = Stopwatch.StartNew();
				var ok = await Services.LaravelDeviceApiService.Instance.HeartbeatAsync().ConfigureAwait(false);
				sw.Stop();
				Log($"Reconnect server verification completed in {sw.ElapsedMilliseconds} ms, healthy={ok}");
				return ok;
			}
			catch (Exception ex)
			{
				Log($"Reconnect server verification failed: {ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// Invoke blocks the caller until the UI update finishes. Nothing is shown unless
		/// MainWindow is a MainWindow, e.g. not while login is the main window. Errors are dropped.
		/// </summary>
		private void UpdateMainWindowSyncStatus(string text, bool success)
		{
			try
			{
				System.Windows.Application.Current?.Dispatcher.Invoke(() =>
				{
					var main = System.Windows.Application.Current?.MainWindow as MainWindow;
					main?.SetSyncStatus(text, success);
				});
			}
			catch { }
		}

		/// <summary>
		/// An exception object that is not an Exception is logged through its string form.
		/// </summary>
		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			if (e.ExceptionObject is Exception ex)
			{
				Log($"CurrentDomain.UnhandledException: {ex}");
				return;
			}

			Log($"CurrentDomain.UnhandledException: {e.ExceptionObject}");
		}

		/// <summary>
		/// SetObserved stops the fault from being raised any further after it is logged.
		/// </summary>
		private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
		{
			Log($"TaskScheduler.UnobservedTaskException: {e.Exception}");
			e.SetObserved();
		}
		
		/// <summary>
		/// Checks run in order: null gives false, server mode gives false, discovery gives true,
		/// and otherwise the result depends on whether the host is non-loopback. The host compare
		/// ignores case, so "LOCALHOST" gives false. Any exception gives false.
		/// </summary>
		private static bool IsLanClientMachine(MySQLConfig mysqlConfig)
		{
			try
			{
				if (mysqlConfig == null)
					return false;

				// LAN Server means this machine IS the master. Never force configuration UI here.
				if (mysqlConfig.IsLanServerMode)
					return false;

				// Auto-discovery means this machine is acting as a LAN client.
				if (mysqlConfig.UseLanDiscovery)
					return true;

				// Any non-loopback host implies we're pointing at a remote DB.
				var host = mysqlConfig.Host ?? string.Empty;
				return !string.IsNullOrWhiteSpace(host)
					&& !host.Equals("localhost", System.StringComparison.OrdinalIgnoreCase)
					&& !host.Equals("127.0.0.1", System.StringComparison.OrdinalIgnoreCase)
					&& !host.Equals("::1", System.StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}

		private static bool IsRegistrationRequired()
		{
			// Registration is optional now because startup generates a stable SID locally; only a
			// database without any user needs the wizard, since nobody could sign in. An unreachable
			// or not yet initialized database counts as not required.
			try
			{
				// Only a user count of zero requires registration. Any exception, such as an
				// unreachable database, gives false and lets login proceed.
				return new OBRENEX.Database.UserService().GetAllUsers().Count == 0;
			}
			catch
			{
				return false;
			}
		}

		private static void Log(string message)
		{
			try
			{
				// The folder is created on every call. The "O" round-trip timestamp prefixes each
				// line, and any failure is swallowed so logging never throws into the caller.
				Directory.CreateDirectory(LogDirectory);
				File.AppendAllText(LogFilePath, $"[{DateTime.Now:O}] {message}{Environment.NewLine}");
			}
			catch
			{
				// Ignore logging errors for startup diagnostics.
			}
		}

		protected override void OnExit(ExitEventArgs e)
		{
			_trayIcon?.Dispose();
			_trayIcon = null;
			// Auto backup is stopped with its errors ignored, so base.OnExit always runs.
			try { Services.AutoBackupManager.Instance.StopAutoBackup(); } catch { }
			base.OnExit(e);
		}
    }
}
