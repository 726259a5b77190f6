/*
 * Offers newer client builds from an update server and installs them. Start wires three triggers,
 * each checking connectivity first: every switch to online, a one-off check five seconds after
 * start on a worker thread, and a one-shot timer twenty seconds after start. Each calls
 * TryCheckAndOfferUpdateAsync, which fetches a JSON manifest, compares versions, asks the user on
 * the UI thread and downloads the file. An installer file is launched and the app shuts down; an
 * archive is extracted to a staging folder and copied over the install directory by a batch script
 * after the app exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using OBRENEX.Config;

namespace OBRENEX.Services
{
    /// <summary>
    /// Checks the update server for a newer client build when online; prompts to download and apply it.
    /// </summary>
    public class AppUpdateService
    {
        /// <summary>
        /// Single shared instance created on first access; the private constructor leaves this as
        /// the only way to obtain one.
        /// </summary>
        private static readonly Lazy<AppUpdateService> Lazy = new(() => new AppUpdateService());
        public static AppUpdateService Instance => Lazy.Value;

        /// <summary>
        /// One client serves both the manifest request and the download; the five-minute timeout
        /// applies to each request, including the whole file transfer.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        /// <summary>
        /// Makes Start idempotent; _checkRunning below is set for the length of one check and
        /// cleared in its finally block so overlapping triggers return at once.
        /// </summary>
        private bool _started;
        private bool _checkRunning;

        private AppUpdateService()
        {
        }

        public void Start()
        {
            if (_started)
            {
                return;
            }

            _started = true;
            // Every transition to online starts a check without awaiting it.
            NetworkConnectivityService.Instance.NetworkStatusChanged += (_, e) =>
            {
                if (e.IsOnline)
                {
                    _ = TryCheckAndOfferUpdateAsync();
                }
            };

            // Runs on the thread pool; the check marshals its dialogs to the UI dispatcher, so it
            // does not need the UI thread.
            _ = Task.Run(async () =>
            {
                await Task.Delay(5000).ConfigureAwait(false);
                if (NetworkConnectivityService.Instance.IsOnline)
                {
                    await TryCheckAndOfferUpdateAsync().ConfigureAwait(false);
                }
            });

            // DispatcherTimer ticks on the UI thread; stopping it in the first tick makes it fire
            // once. If an earlier check is still running, this one returns immediately.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            timer.Tick += (_, __) =>
            {
                timer.Stop();
                if (NetworkConnectivityService.Instance.IsOnline)
                {
                    _ = TryCheckAndOfferUpdateAsync();
                }
            };
            timer.Start();
        }

        private static string GetLocalVersionString()
        {
            try
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v == null ? "0.0.0" : v.ToString(3);
            }
            catch { return "0.0.0"; }
        }

        /// <summary>
        /// Accepts anything Version.TryParse accepts after trimming; if that fails, a string of
        /// exactly two dot-separated integers becomes major.minor.0. Blank or other input returns
        /// false with v null.
        /// </summary>
        private static bool TryParseVersion(string? s, out Version? v)
        {
            v = null;
            if (string.IsNullOrWhiteSpace(s))
            {
                return false;
            }

            if (Version.TryParse(s.Trim(), out v))
            {
                return true;
            }

            var parts = s.Trim().Split('.');
            if (parts.Length == 2 && int.TryParse(parts[0], out int a) && int.TryParse(parts[1], out int b))
            {
                v = new Version(a, b, 0);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Delegates to the shared resolver and substitutes a built-in default address when it
        /// returns blank, so the result is never blank.
        /// </summary>
        public static string ResolveBaseUrl(string configuredUrl, string fallbackUrl)
        {
            var resolved = Helpers.ApiUrlResolver.ResolveBaseUrl(configuredUrl, fallbackUrl);
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                return resolved;
            }

            return "https://pos.vendor.example";
        }

        /// <summary>
        /// Decides by the extension at the end of the URL, case-insensitively: a link ending in
        /// Setup.MSI counts as an installer, a .zip link does not, and blank input returns false.
        /// </summary>
        public static bool IsInstallerFile(string? downloadUrl)
        {
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                return false;
            }

            var ext = Path.GetExtension(downloadUrl)?.Trim().ToLowerInvariant();
            return ext == ".exe" || ext == ".msi" || ext == ".msix" || ext == ".msixbundle";
        }

        /// <summary>
        /// Returns quietly when a precondition fails, the manifest request fails or the JSON is
        /// bad; errors after the user agrees to download, such as a non-success status or a file
        /// error, propagate out of the method.
        /// </summary>
        public async Task TryCheckAndOfferUpdateAsync()
        {
            if (_checkRunning)
            {
                return;
            }

            var cfg = AppUpdateConfig.Instance;
            var cloud = CloudSyncConfig.Instance;
            var baseUrl = ResolveBaseUrl(cfg.UpdateServerBaseUrl, cloud.ApiBaseUrl);
            if (!cfg.Enabled)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return;
            }

            if (!NetworkConnectivityService.Instance.IsOnline)
            {
                return;
            }

            _checkRunning = true;
            try
            {
                // All trailing slashes are trimmed so the manifest path is appended with exactly
                // one separator.
                var root = baseUrl.Trim().TrimEnd('/');
                var url = root + "/api/updates/manifest";
                string json;
                try
                {
                    json = await _http.GetStringAsync(url).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }

                UpdateManifestDto? manifest;
                try
                {
                    // Property names match case-insensitively, so camel-case JSON keys bind to the
                    // DTO's properties.
                    manifest = JsonSerializer.Deserialize<UpdateManifestDto>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                }
                catch
                {
                    return;
                }

                if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
                {
                    return;
                }

                if (!TryParseVersion(manifest.Version, out var remote))
                {
                    return;
                }

                // An unreadable local version counts as 0.0.0, so any parsable remote version is
                // treated as newer.
                if (!TryParseVersion(GetLocalVersionString(), out var local))
                {
                    local = new Version(0, 0, 0);
                }

                // Only a strictly newer remote version proceeds; remote is non-null here because
                // TryParseVersion returned true.
                if (remote! <= local)
                {
                    return;
                }

                // A version the user declined before is not offered again; the comparison uses the
                // raw manifest string, so "1.2" and "1.2.0" count as different.
                if (string.Equals(cfg.LastSkippedRemoteVersion, manifest.Version, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(manifest.DownloadUrl))
                {
                    return;
                }

                bool download = false;
                // After ConfigureAwait(false) the code may be on a pool thread, so the dialog runs
                // through the dispatcher; awaiting InvokeAsync ensures download holds the answer
                // before it is read.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var msg = "A new version of OBRENEX is available.\n\n" +
                              $"Server version: {manifest.Version}\nYour version: {GetLocalVersionString()}\n\n";
                    if (!string.IsNullOrWhiteSpace(manifest.ReleaseNotes))
                    {
                        msg += manifest.ReleaseNotes + "\n\n";
                    }

                    msg += "Download and install the update? (Internet required.)";

                    var r = MessageBox.Show(msg, "Software update", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    download = r == MessageBoxResult.Yes;
                    if (!download)
                    {
                        // Declining stores this version as skipped and saves the config.
                        cfg.LastSkippedRemoteVersion = manifest.Version;
                        cfg.Save();
                    }
                });

                if (!download)
                {
                    return;
                }

                // Falls back through roaming app data, local app data, the app's base directory,
                // the working directory and the TEMP variable or a fixed temp path until a
                // non-empty path is found.
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (string.IsNullOrEmpty(appData))
                {
                    appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                }

                if (string.IsNullOrEmpty(appData))
                {
                    appData = AppDomain.CurrentDomain.BaseDirectory?.TrimEnd(Path.DirectorySeparatorChar);
                }

                if (string.IsNullOrEmpty(appData))
                {
                    appData = Environment.CurrentDirectory;
                }

                if (string.IsNullOrEmpty(appData))
                {
                    appData = Environment.GetEnvironmentVariable("TEMP") ?? "C:\\Temp";
                }

                if (string.IsNullOrEmpty(appData))
                {
                    throw new InvalidOperationException("Unable to determine application data path for updates.");
                }

                var updatesRoot = Path.Combine(appData, "OBRENEX", "updates");
                var zipPath = Path.Combine(updatesRoot, "pending_update.zip");
                var installerPath = Path.Combine(updatesRoot, "pending_update.exe");
                var staging = Path.Combine(updatesRoot, "staging");

                // Staging is emptied and recreated because extracting the archive fails when a
                // file it would write already exists.
                Directory.CreateDirectory(updatesRoot);
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, true);
                }

                Directory.CreateDirectory(staging);

                string downloadPath;
                using (var resp = await _http.GetAsync(manifest.DownloadUrl).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    // The target name depends on the URL's extension, and File.Create overwrites a
                    // file left by an earlier attempt.
                    downloadPath = IsInstallerFile(manifest.DownloadUrl) ? installerPath : zipPath;
                    using var fs = File.Create(downloadPath);
                    await resp.Content.CopyToAsync(fs).ConfigureAwait(false);
                }

                if (IsInstallerFile(manifest.DownloadUrl))
                {
                    // The installer is started through the shell, and the app shuts down only when
                    // starting succeeds so the installer can replace its files.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = installerPath,
                                UseShellExecute = true,
                                WorkingDirectory = updatesRoot
                            });
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Could not start installer: " + ex.Message, "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        Application.Current.Shutdown();
                    });
                    return;
                }

                ZipFile.ExtractToDirectory(zipPath, staging);

                // Both separator kinds are trimmed so the batch script gets a directory without a
                // trailing separator before it appends its own.
                var installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var exePath = Path.Combine(installDir, "OBRENEX.exe");
                // If the fixed executable name is absent, the running process path is used so the
                // script can still relaunch the app.
                if (!File.Exists(exePath))
                {
                    exePath = Process.GetCurrentProcess().MainModule?.FileName ?? exePath;
                }

                var batchPath = Path.Combine(updatesRoot, "apply_update.bat");
                // Arguments are staging folder, install folder and executable; the five-second
                // wait lets the app exit before xcopy overwrites its files, then the executable is
                // restarted if present.
                var bat = @"@echo off
set ""STAGING=%~1""
set ""TARGET=%~2""
set ""EXE=%~3""
timeout /t 5 /nobreak >nul
xcopy /Y /E /I ""%STAGING%\*"" ""%TARGET%\""
if exist ""%EXE%"" start """" ""%EXE%""
";
                // Written fresh on each update, replacing any earlier copy.
                File.WriteAllText(batchPath, bat);

                bool restart = false;
                // Cancel leaves the extracted files in staging and the app running; nothing is
                // copied.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var r = MessageBox.Show(
                        "Update downloaded. The application will close and restart to apply files.\n\n" +
                        "If Windows asks for permission, allow it. Do not turn off the PC until the app opens again.",
                        "Restart to update",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Information);
                    restart = r == MessageBoxResult.OK;
                });

                if (!restart)
                {
                    return;
                }

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // cmd.exe runs the script without a window; ArgumentList quotes each path,
                        // so folders with spaces survive. The process handle is disposed at once
                        // because the app does not wait for the script.
                        using (Process.Start(new ProcessStartInfo
                        {
                            FileName = "cmd.exe",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WorkingDirectory = installDir,
                            ArgumentList = { "/c", "call", batchPath, staging, installDir, exePath }
                        }))
                        {
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Could not start updater: " + ex.Message, "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // Shutdown comes only after the script started, ending this process so its
                    // files are free during the script's wait.
                    Application.Current.Shutdown();
                });
            }
            finally
            {
                // Cleared on every exit path, including early returns and exceptions, so later
                // triggers can check again.
                _checkRunning = false;
            }
        }
    }
}
