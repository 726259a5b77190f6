/*
 * Two backup tests. The first writes a unique category, dumps the database with the same dump
 * routine the backup uses, and creates an empty database. It pipes the dump through the mysql
 * client and checks that the category arrived. The second checks that the Drive backup service
 * refuses twice before contacting Google: first with no credentials file, then with a dummy
 * credentials file but no stored sign-in. Both tests undo what they create in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using OBRENEX.Config;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;
using Xunit;

namespace OBRENEX.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one after another, so these don't interleave with other
    /// "db" tests on the shared database and singletons.
    /// </summary>
    [Collection("db")]
    public class BackupTests
    {
        /// <summary>The dump a backup uploads (made as the local backup makes it) restores, as the page restores, into an empty database.</summary>
        [Fact]
        public void BackupDumpRestoresIntoAnEmptyDatabase()
        {
            // The unique name makes the count in the copy exactly 1, whatever other categories
            // exist.
            var name = TestDatabase.Unique("bkcat");
            new CategoryService().AddCategory(new Category { Name = name, IsActive = true, CreatedDate = DateTime.Now });
            var config = MySQLConfig.Instance;
            var copy = TestDatabase.Unique("bk_restore_");
            var dump = Path.Combine(Path.GetTempPath(), copy + ".sql");
            try
            {
                // The tool paths are fixed under /usr/bin, so this test needs the MySQL client
                // tools installed there.
                GoogleDriveBackupService.CreateMysqlDumpBackup(config, "/usr/bin/mysqldump", dump);
                TestDatabase.Scalar($"CREATE DATABASE `{copy}`");

                var mysql = Process.Start(new ProcessStartInfo("/usr/bin/mysql")
                {
                    ArgumentList = { "--host", config.Host, "--port", config.Port, "--user", config.Username, $"--password={config.Password}", copy },
                    RedirectStandardInput = true,
                    RedirectStandardError = true
                })!;
                // The whole dump goes to standard input, which is then closed so mysql sees end of
                // input. Standard error is read to the end before WaitForExit, so a full pipe
                // cannot stall the process.
                mysql.StandardInput.Write(File.ReadAllText(dump));
                mysql.StandardInput.Close();
                var error = mysql.StandardError.ReadToEnd();
                mysql.WaitForExit();
                // On failure, mysql's error output becomes the assertion message.
                Assert.True(mysql.ExitCode == 0, error);

                Assert.Equal(1L, Convert.ToInt64(TestDatabase.Scalar($"SELECT COUNT(*) FROM `{copy}`.Categories WHERE Name = @n", ("@n", name))));
            }
            finally
            {
                // IF EXISTS covers a failure before CREATE DATABASE ran.
                TestDatabase.Scalar($"DROP DATABASE IF EXISTS `{copy}`");
                File.Delete(dump);
            }
        }

        /// <summary>Without a credentials file, then with one but no sign-in, the service refuses before any call to Google.</summary>
        [Fact]
        public async System.Threading.Tasks.Task ServiceRefusesWithoutCredentialsOrSignIn()
        {
            var credentials = GoogleDriveBackupConfig.CredentialsPath;
            var settings = Path.Combine(GoogleDriveBackupConfig.PharmacyDataPath, "google_drive_backup_config.json");
            var saved = new[] { credentials, settings, GoogleDriveBackupConfig.TokenStorePath };
            // The finally block deletes the credentials file, so the test refuses to run when a
            // real one or a token store is present.
            Assert.False(File.Exists(credentials) || Directory.Exists(GoogleDriveBackupConfig.TokenStorePath), "a real Google sign-in is present");
            // The failed backup records its status, which may rewrite this settings file. Its
            // earlier text is put back in finally, or the file is removed if it did not exist.
            var settingsText = File.Exists(settings) ? File.ReadAllText(settings) : null;
            var service = GoogleDriveBackupService.Instance;
            try
            {
                Assert.False(service.IsAuthorized());
                Assert.False(await service.AuthorizeAsync());
                var result = await service.PerformBackupAsync();
                Assert.False(result.IsSuccess);
                // An early refusal leaves EndTime unset.
                Assert.Null(result.EndTime);
                Assert.Contains("Credentials file missing", result.ErrorMessage);
                Assert.Equal("Failed", GoogleDriveBackupConfig.Instance.LastBackupStatus);

                // Dummy client values in the installed-app shape. They are enough for the file to
                // exist, but no sign-in token exists.
                File.WriteAllText(credentials, "{\"installed\":{\"client_id\":\"id.apps.googleusercontent.com\",\"client_secret\":\"s\"," +
                    "\"auth_uri\":\"https://accounts.google.com/o/oauth2/auth\",\"token_uri\":\"https://oauth2.googleapis.com/token\",\"redirect_uris\":[\"http://localhost\"]}}");
                Assert.False(service.IsAuthorized());
                result = await service.PerformBackupAsync();
                Assert.False(result.IsSuccess);
                Assert.Contains("not connected", result.ErrorMessage);
                // No token store appears, so no sign-in was started.
                Assert.False(Directory.Exists(GoogleDriveBackupConfig.TokenStorePath));
            }
            finally
            {
                File.Delete(credentials);
                if (settingsText == null) File.Delete(settings); else File.WriteAllText(settings, settingsText);
            }
        }
    }
}
