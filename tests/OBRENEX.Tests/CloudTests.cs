/*
 * CloudStub starts the cloud stub server as a child process on a free loopback port and waits
 * until it answers. It then points CloudSyncConfig and the BOTTLEPOS_API_BASE_URL variable at the
 * stub. Dispose stops the stub, restores the saved config values and deletes the temporary release
 * folder. Through IClassFixture, every test in CloudTests shares one stub and its in-memory state.
 * The tests cover licence registration against a refusing licence server, device registration with
 * token rotation, user and password-hash sync, telemetry, and the update manifest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OBRENEX.Config;
using OBRENEX.Database;
using OBRENEX.Helpers;
using OBRENEX.Models;
using OBRENEX.Services;
using Xunit;

namespace OBRENEX.Tests
{
    /// <summary>
    /// Starts stubs/CloudApi (built with the tests) on a free 127.0.0.1 port and points the program at it.
    /// </summary>
    public class CloudStub : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Field initialisers run before the constructor body, so these hold the values from before
        /// the config is pointed at the stub.
        /// </summary>
        private readonly string _savedUrl = CloudSyncConfig.Instance.ApiBaseUrl;
        private readonly string _savedDevice = CloudSyncConfig.Instance.DeviceId;
        public string Url { get; }
        /// <summary>
        /// The tests drop release files here. The folder is deleted recursively in Dispose.
        /// </summary>
        public string Releases { get; } = Directory.CreateTempSubdirectory("obrenex-releases").FullName;

        public CloudStub()
        {
            // Port 0 lets the operating system pick a free port. The listener is stopped so the
            // stub can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)); // bin/<Configuration>/net10.0
            // From bin/<Configuration>/net10.0 of the tests, five levels up reach the repository
            // root. bin.Parent.Name picks the stub's build of the same configuration.
            var dll = Path.Combine(bin.FullName, "../../../../../stubs/CloudApi/bin", bin.Parent!.Name, "net10.0/CloudApi.dll");
            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            foreach (var arg in new[] { dll, "--urls", Url, "--releases", Releases })
                start.ArgumentList.Add(arg);
            start.Environment["Logging__LogLevel__Default"] = "Warning";
            _process = Process.Start(start)!;

            using var http = new HttpClient();
            // Any HTTP reply counts as up, even the 404 given with no release, since GetAsync
            // throws only when no connection is made. After 51 failed tries, about ten seconds,
            // the exception escapes and the fixture fails.
            for (var i = 0; ; i++)
            {
                try { http.GetAsync(Url + "/api/updates/manifest").Wait(); break; }
                catch when (i < 50) { Thread.Sleep(200); }
            }

            // Left set after the run: later calls then go to the closed loopback port, never outside.
            Environment.SetEnvironmentVariable("BOTTLEPOS_API_BASE_URL", Url);
            CloudSyncConfig.Instance.ApiBaseUrl = Url; // the telemetry client reads only the config
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            CloudSyncConfig.Instance.ApiBaseUrl = _savedUrl;
            // The tests set ApiKey themselves, so it is cleared instead of restored.
            CloudSyncConfig.Instance.ApiKey = "";
            CloudSyncConfig.Instance.DeviceId = _savedDevice;
            CloudSyncConfig.ResetCloudRegistration();
            Directory.Delete(Releases, true);
        }
    }

    [Collection("db")]
    public class CloudTests : IClassFixture<CloudStub>
    {
        private readonly CloudStub _stub;

        public CloudTests(CloudStub stub)
        {
            _stub = stub;
        }

        [Fact]
        public async Task RegistrationKeepsSignedTrialWhenLicenceServerRefuses_EditedRowIsRefused()
        {
            var uuid = Guid.NewGuid().ToString();
            // The stub answers register with 403, so the result must be the offline trial checked
            // below.
            var result = await RegistrationSyncService.Instance.RegisterBottlePosAsync("Cloud Shop", "Owner", "0300000001", "City", TestDatabase.Unique("dev"), uuid);
            Assert.True(result.IsOfflineSync);
            Assert.Equal("trial", result.LicenseType);
            // The trial expiry must fall within the minute before now plus 7 days.
            Assert.InRange(DateTime.Parse(result.LicenseExpiry), DateTime.Now.AddDays(7).AddMinutes(-1), DateTime.Now.AddDays(7));

            // The licence server refuses the pull too; the local row stays as it was.
            await BottlePosDataSyncService.Instance.SyncBottlePosDataAsync();
            // The row is still unsynced (synced_at is NULL) and keeps the same key.
            Assert.Equal(result.LicenseKey, TestDatabase.Scalar("SELECT license_key FROM businesses WHERE user_uuid = @u AND synced_at IS NULL", ("@u", uuid)));
            var validator = new BottlePosLicenseValidator();
            var (isValid, message) = await validator.ValidateBottlePosForLoginAsync(null, uuid);
            Assert.True(isValid, message);

            // Changing the expiry directly in the row must make the validator report tampering.
            TestDatabase.Scalar("UPDATE businesses SET license_expiry = @e WHERE user_uuid = @u",
                ("@e", DateTime.Now.AddYears(1).ToString("yyyy-MM-dd HH:mm:ss")), ("@u", uuid));
            (isValid, message) = await validator.ValidateBottlePosForLoginAsync(null, uuid);
            Assert.False(isValid);
            Assert.Contains("tampered", message);
        }

        private static async Task<CloudSyncConfig> RegisterDeviceAsync()
        {
            var cfg = CloudSyncConfig.Instance;
            cfg.ApiKey = "test-device-key";
            cfg.DeviceId = TestDatabase.Unique("device");
            await DeviceRegistrationService.Instance.RegisterAsync(" Cloud Pharmacy ", "Owner", "0300000002", "City", "");
            return cfg;
        }

        [Fact]
        public async Task DeviceRegistrationStoresTheToken_NotWithoutApiKey()
        {
            CloudSyncConfig.Instance.ApiKey = "";
            // An empty ApiKey makes registration throw before any request.
            await Assert.ThrowsAsync<InvalidOperationException>(() => DeviceRegistrationService.Instance.RegisterAsync("P", "O", "1", "C", ""));

            var cfg = await RegisterDeviceAsync();
            Assert.True(cfg.IsRegistered);
            Assert.NotEmpty(cfg.DeviceToken);
            Assert.True(cfg.UserId > 0);
            Assert.Equal("Cloud Pharmacy", cfg.PharmacyName);
        }

        [Fact]
        public async Task HeartbeatAndDeviceSync_StaleTokenIsRefused()
        {
            var cfg = await RegisterDeviceAsync();
            Assert.True(await LaravelDeviceApiService.Instance.HeartbeatAsync());
            // DeviceCloudSyncService.RunCycleAsync names WPF timers, which do not load here; its two calls:
            await LaravelDeviceApiService.Instance.SyncDeviceAsync();

            // Registering again gives a new token; the old one is refused (the cycle would then queue a retry).
            var oldToken = cfg.DeviceToken;
            // The same DeviceId, so the stub keeps the device's pharmacy id and drops its old
            // token.
            await DeviceRegistrationService.Instance.RegisterAsync("Cloud Pharmacy", "Owner", "0300000002", "City", "");
            Assert.NotEqual(oldToken, cfg.DeviceToken);
            // The old token is put back to show that the heartbeat then returns false and the sync
            // throws.
            cfg.DeviceToken = oldToken;
            Assert.False(await LaravelDeviceApiService.Instance.HeartbeatAsync());
            await Assert.ThrowsAsync<InvalidOperationException>(() => LaravelDeviceApiService.Instance.SyncDeviceAsync());
        }

        [Fact]
        public async Task UsersPushedAndTheirRecoveryHashesPulledBack()
        {
            var user = new User { Username = TestDatabase.Unique("clerk"), FullName = "Clerk", Role = "user", IsActive = true, user_uuid = Guid.NewGuid().ToString() };
            var id = new UserService().CreateUser(user, "secret123");
            // The hash is read from the database so it can be compared after the pull.
            var hash = TestDatabase.Scalar("SELECT PasswordHash FROM Users WHERE Id = @id", ("@id", id));
            await UserSyncService.Instance.SyncLocalUsersToServerAsync(user.user_uuid);

            // The local hash is overwritten, so only the pull from the stub can bring the original
            // back.
            TestDatabase.Scalar("UPDATE Users SET PasswordHash = 'lost' WHERE Id = @id", ("@id", id));
            await UserSyncService.Instance.SyncPasswordRecoveryHashesFromServerAsync(new List<User> { user });
            Assert.Equal(hash, TestDatabase.Scalar("SELECT PasswordHash FROM Users WHERE Id = @id", ("@id", id)));

            // A server user attaches to a local row without a uuid through its username.
            TestDatabase.Scalar("UPDATE Users SET user_uuid = '' WHERE Id = @id", ("@id", id));
            var serverUuid = Guid.NewGuid().ToString();
            UserSyncService.Instance.ApplyUsersToLocalDatabase(new List<object> { new { user_uuid = serverUuid, username = user.Username, is_active = false, password_hash = "server-hash" } });
            // CONCAT_WS joins the uuid, the hash and IsActive with spaces. All three come from the
            // server entry, and is_active false is stored as 0.
            Assert.Equal(serverUuid + " server-hash 0", TestDatabase.Scalar("SELECT CONCAT_WS(' ', user_uuid, PasswordHash, IsActive) FROM Users WHERE Id = @id", ("@id", id)));
        }

        [Fact]
        public async Task TelemetrySendsTheFingerprintAndKeepsItLocally()
        {
            // The sync must report success and leave exactly one local row for this machine's
            // device id.
            Assert.True(await SystemTelemetryApiService.Instance.SyncAsync());
            Assert.Equal(1L, Convert.ToInt64(TestDatabase.Scalar("SELECT COUNT(*) FROM device_fingerprints WHERE device_id = @d",
                ("@d", DeviceFingerprintHelper.GetDeviceId()))));
        }

        /// <summary>
        /// AppUpdateService cannot be run here (its method names WPF types, which do not load on
        /// Linux), so its steps are followed: manifest at the resolved base URL, version compare, download.
        /// </summary>
        [Fact]
        public async Task UpdateCheckReadsTheManifestAndComparesVersions()
        {
            File.WriteAllText(Path.Combine(_stub.Releases, "OBRENEX-0.9.0.zip"), "old");
            // With only 0.9.0 released, no update is expected.
            Assert.False(await LaravelDeviceApiService.Instance.CheckVersionAsync());

            // The stub serves the highest version, so 9.0.0 wins over 0.9.0.
            File.WriteAllText(Path.Combine(_stub.Releases, "OBRENEX-9.0.0.zip"), "new");
            Assert.True(await LaravelDeviceApiService.Instance.CheckVersionAsync());
            using var http = new HttpClient();
            var root = AppUpdateService.ResolveBaseUrl(AppUpdateConfig.Instance.UpdateServerBaseUrl, CloudSyncConfig.Instance.ApiBaseUrl);
            var manifest = JsonSerializer.Deserialize<UpdateManifestDto>(await http.GetStringAsync(root + "/api/updates/manifest"))!;
            Assert.Equal("9.0.0", manifest.Version);
            // A .zip download URL is not counted as an installer.
            Assert.False(AppUpdateService.IsInstallerFile(manifest.DownloadUrl));
            // The download URL is served by the stub's files route and returns the file's text.
            Assert.Equal("new", await http.GetStringAsync(manifest.DownloadUrl));
        }
    }
}
