/*
 * Backs up the MySQL database to Google Drive. Sign-in goes through the Google auth library, which
 * stores a token under UserId in a file store at TokenStorePath; IsAuthorized only checks that
 * such a token exists, so AuthorizeAsync must have succeeded once before PerformBackupAsync can. A
 * backup runs mysqldump into a temp file, opens a resumable upload session, sends the file, lists
 * the folder newest first and deletes the surplus, then records the outcome in
 * GoogleDriveBackupConfig. Drive calls are plain HTTP requests with a bearer token, most going
 * through SendAsync, which turns error statuses into exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using OBRENEX.Config;

namespace OBRENEX.Services
{
    /// <summary>
    /// Google Drive backup: browser sign-in with the OAuth client file at CredentialsPath (tokens kept in
    /// TokenStorePath), then a MySQL dump uploaded to the Drive folder through Drive's REST API, keeping
    /// the newest MaxBackupsToKeep files there.
    /// </summary>
    public class GoogleDriveBackupService
    {
        /// <summary>
        /// Key under which the token is saved and loaded; IsAuthorized, AuthorizeAsync and
        /// PerformBackupAsync must all use the same value.
        /// </summary>
        private const string UserId = "user";
        private const string DriveApi = "https://www.googleapis.com/drive/v3/files";
        private const string FolderMimeType = "application/vnd.google-apps.folder";
        /// <summary>
        /// The drive.file scope reaches only files and folders this app created or opened, so
        /// folder search and pruning see only those.
        /// </summary>
        private static readonly string[] Scopes = { "https://www.googleapis.com/auth/drive.file" };

        private static readonly Lazy<GoogleDriveBackupService> Lazy = new(() => new GoogleDriveBackupService());
        public static GoogleDriveBackupService Instance => Lazy.Value;

        /// <summary>
        /// True when the credentials file is there and a sign-in left a token in the token folder.
        /// The folder is not created here: IsReadyForBackup reads its existence as "signed in".
        /// </summary>
        public bool IsAuthorized()
        {
            try
            {
                if (!GoogleDriveBackupConfig.Instance.HasCredentialsFile() || !Directory.Exists(GoogleDriveBackupConfig.TokenStorePath))
                    return false;

                // The true flag makes FileDataStore use the path as given rather than under the
                // user's application data folder. Only the token's presence is checked, not
                // whether it is still valid.
                var token = new FileDataStore(GoogleDriveBackupConfig.TokenStorePath, true).GetAsync<TokenResponse>(UserId).GetAwaiter().GetResult();
                return token != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the browser for Google sign-in and stores the tokens; false without a credentials file.
        /// </summary>
        public async Task<bool> AuthorizeAsync()
        {
            if (!GoogleDriveBackupConfig.Instance.HasCredentialsFile())
                return false;

            // The broker reuses a stored token when there is one and otherwise opens the browser
            // and waits for sign-in to end; either way the token is kept in TokenStorePath.
            var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                GoogleClientSecrets.FromFile(GoogleDriveBackupConfig.CredentialsPath).Secrets,
                Scopes, UserId, CancellationToken.None,
                new FileDataStore(GoogleDriveBackupConfig.TokenStorePath, true));
            return credential != null;
        }

        /// <summary>
        /// Dumps the database, uploads it and prunes old copies. The outcome is also stored with
        /// UpdateLastBackupStatus, where the pages read it.
        /// </summary>
        public async Task<BackupResult> PerformBackupAsync()
        {
            var config = GoogleDriveBackupConfig.Instance;
            var result = new BackupResult { StartTime = DateTime.Now };
            string dumpPath = null;

            try
            {
                if (!config.HasCredentialsFile())
                    throw new FileNotFoundException("Credentials file missing: " + GoogleDriveBackupConfig.CredentialsPath);
                // Checked before any dump work, so a missing sign-in ends the backup with a
                // message that UpdateLastBackupStatus stores for the pages.
                if (!IsAuthorized())
                    throw new InvalidOperationException("Google account not connected. Click 'Connect Google Account'.");

                var secrets = GoogleClientSecrets.FromFile(GoogleDriveBackupConfig.CredentialsPath).Secrets;
                var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
                {
                    ClientSecrets = secrets,
                    Scopes = Scopes,
                    DataStore = new FileDataStore(GoogleDriveBackupConfig.TokenStorePath, true)
                });
                // The loaded token may be expired; UserCredential refreshes it through the flow
                // when an access token is requested below.
                var token = await flow.LoadTokenAsync(UserId, CancellationToken.None);
                var credential = new UserCredential(flow, UserId, token);

                // The dump is made the way the page's local backup makes one.
                string mysqlDumpPath = FindMysqlDumpExecutable();
                if (string.IsNullOrWhiteSpace(mysqlDumpPath))
                    throw new FileNotFoundException("MySQL dump utility was not found on this machine. Install MySQL tools.");

                // Time-stamped to the second; the same name is used for the temp file and the
                // Drive file.
                string fileName = $"OBRENEX_backup_{DateTime.Now:yyyyMMdd_HHmmss}.sql";
                dumpPath = Path.Combine(Path.GetTempPath(), fileName);
                // The dump is a blocking process call that can wait up to 120 seconds, so it runs
                // on a pool thread.
                await Task.Run(() => CreateMysqlDumpBackup(MySQLConfig.Instance, mysqlDumpPath, dumpPath));

                using (var http = new HttpClient())
                {
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
                        await credential.GetAccessTokenForRequestAsync());

                    string folderId = await GetOrCreateFolderAsync(http, string.IsNullOrWhiteSpace(config.DriveFolderName) ? "OBRENEX_Backups" : config.DriveFolderName);

                    // Resumable upload: the first request opens a session, the file goes up in one PUT to it.
                    var metadata = JsonSerializer.Serialize(new { name = fileName, parents = new[] { folderId } });
                    Uri session;
                    using (var start = await http.PostAsync("https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable",
                        new StringContent(metadata, Encoding.UTF8, "application/json")))
                    {
                        // Checked here rather than through SendAsync because the needed result,
                        // the session address, is in a header, not a JSON body.
                        if (!start.IsSuccessStatusCode)
                            throw new HttpRequestException($"Google Drive error {(int)start.StatusCode}: {await start.Content.ReadAsStringAsync()}");
                        session = start.Headers.Location;
                    }
                    using (var file = File.OpenRead(dumpPath))
                    {
                        await SendAsync(http, new HttpRequestMessage(HttpMethod.Put, session) { Content = new StreamContent(file) });
                    }

                    // Newest first; everything past MaxBackupsToKeep is deleted.
                    var files = await SendAsync(http, new HttpRequestMessage(HttpMethod.Get,
                        $"{DriveApi}?q={Uri.EscapeDataString($"'{folderId}' in parents and trashed=false")}&orderBy=createdTime%20desc&pageSize=1000&fields=files(id)"));
                    // Files come newest first, so Skip keeps the first MaxBackupsToKeep: with a
                    // limit of 5 and 7 files, the 6th and 7th are deleted. Every non-trashed file
                    // listed in the folder counts, the new upload included, and a limit of 0 or
                    // less deletes them all.
                    foreach (var old in files.GetProperty("files").EnumerateArray().Skip(config.MaxBackupsToKeep))
                    {
                        // DELETE on a Drive file removes it permanently rather than moving it to
                        // trash.
                        await SendAsync(http, new HttpRequestMessage(HttpMethod.Delete, $"{DriveApi}/{old.GetProperty("id").GetString()}"));
                    }
                }

                result.IsSuccess = true;
                result.EndTime = DateTime.Now;
                result.GoogleDriveFileName = fileName;
                // The size is read before the finally block deletes the temp file; after that
                // cleanup FileInfo.Length would throw.
                result.BackupSizeBytes = new FileInfo(dumpPath).Length;
                config.UpdateLastBackupStatus(true, "Backup uploaded: " + fileName);
            }
            catch (Exception ex)
            {
                // On failure IsSuccess stays false and EndTime stays null; the message is also
                // saved as the last status.
                result.ErrorMessage = ex.Message;
                config.UpdateLastBackupStatus(false, ex.Message);
            }
            finally
            {
                // Removes the temp dump whether or not the upload worked; a failed delete is
                // ignored.
                if (dumpPath != null && File.Exists(dumpPath))
                {
                    try { File.Delete(dumpPath); } catch { }
                }
            }

            return result;
        }

        private static async Task<string> GetOrCreateFolderAsync(HttpClient http, string folderName)
        {
            // Single quotes are backslash-escaped for Drive's query syntax, so A'B becomes A\'B.
            // The search has no parent filter, so a matching folder anywhere is used, and the
            // first one listed wins when there are several.
            string query = $"name='{folderName.Replace("'", "\\'")}' and mimeType='{FolderMimeType}' and trashed=false";
            var found = await SendAsync(http, new HttpRequestMessage(HttpMethod.Get, $"{DriveApi}?q={Uri.EscapeDataString(query)}&fields=files(id)"));
            var folders = found.GetProperty("files");
            if (folders.GetArrayLength() > 0)
                return folders[0].GetProperty("id").GetString();

            // Created with no parent, so the new folder is placed at the top of the Drive.
            var body = JsonSerializer.Serialize(new { name = folderName, mimeType = FolderMimeType });
            var created = await SendAsync(http, new HttpRequestMessage(HttpMethod.Post, DriveApi + "?fields=id")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            });
            return created.GetProperty("id").GetString();
        }

        /// <summary>
        /// Sends a Drive request; a non-success status throws with Drive's answer as the message.
        /// </summary>
        private static async Task<JsonElement> SendAsync(HttpClient http, HttpRequestMessage request)
        {
            // Disposing the request also disposes its content, including a file stream passed in.
            using (request)
            using (var response = await http.SendAsync(request))
            {
                string text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"Google Drive error {(int)response.StatusCode}: {text}");
                // An empty body, as a DELETE returns, gives a default JsonElement that must not be
                // read. Clone lets the element outlive the parsed document.
                return string.IsNullOrWhiteSpace(text) ? default : JsonDocument.Parse(text).RootElement.Clone();
            }
        }

        /// <summary>
        /// Finds mysqldump.exe on PATH or in the Laragon folders; null when nothing is found. The
        /// page's local backup uses it too.
        /// </summary>
        public static string FindMysqlDumpExecutable()
        {
            var candidatePaths = new List<string>();

            const string mysqlDumpExeName = "mysqldump.exe";
            string pathEnv = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // PATH is split on semicolons, the Windows separator, and its folders are tried before
            // any Laragon folder; the first existing candidate wins.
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
                // Every folder below the Laragon MySQL root, at any depth, adds its own bin
                // subfolder as a candidate, so a version folder V adds V\bin.
                foreach (var directory in Directory.GetDirectories(laragonMysqlRoot, "*", SearchOption.AllDirectories))
                {
                    candidatePaths.Add(Path.Combine(directory, "bin"));
                }
            }

            foreach (var folder in candidatePaths)
            {
                string candidate = Path.Combine(folder, mysqlDumpExeName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Dumps the configured database to outputPath; used by the page's local backup and by the
        /// Drive backup.
        /// </summary>
        public static void CreateMysqlDumpBackup(MySQLConfig mysqlConfig, string mysqlDumpPath, string outputPath)
        {
            if (mysqlConfig == null || !mysqlConfig.IsConfigValid())
            {
                throw new InvalidOperationException("MySQL configuration is invalid or missing.");
            }

            // Each ArgumentList entry is passed as its own argument, so values with spaces need no
            // quoting; the password goes in --password= form.
            var startInfo = new ProcessStartInfo
            {
                FileName = mysqlDumpPath,
                ArgumentList =
                {
                    "--host", $"{mysqlConfig.Host}",
                    "--port", $"{mysqlConfig.Port}",
                    "--user", $"{mysqlConfig.Username}",
                    $"--password={mysqlConfig.Password}",
                    $"{mysqlConfig.Database}",
                    "--result-file", $"{outputPath}"
                },
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    throw new InvalidOperationException("Unable to start MySQL dump process.");
                }

                // Both streams are read to their end before waiting, and the error text is kept
                // for the exception below.
                string stdErr = process.StandardError.ReadToEnd();
                string stdOut = process.StandardOutput.ReadToEnd();
                // If the process is still running after 120 seconds, reading ExitCode next throws
                // InvalidOperationException.
                process.WaitForExit(120000);

                if (process.ExitCode != 0)
                {
                    // stderr is used as the message; stdout is the fallback when stderr is empty.
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(stdErr) ? stdOut : stdErr);
                }

                // A zero exit code alone is not enough: the result file must also exist.
                if (!File.Exists(outputPath))
                {
                    throw new FileNotFoundException("MySQL dump completed but no backup file was created.", outputPath);
                }
            }
        }
    }
}
