/*
 * Exercises LAN discovery, MySQL diagnosis and MySQLSyncService against the shared test database,
 * all on loopback. Each test that changes the MySQLConfig singleton saves the values first and
 * restores them in finally, because the other tests read the same instance. The responder test
 * reserves a free UDP port, and the diagnosis test builds NetworkConnectivityService without
 * running its constructor. The sync tests call SyncDataAsync against a temporary master database,
 * against this computer's own database, or with invalid settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OBRENEX.Config;
using OBRENEX.Services;
using Xunit;

namespace OBRENEX.Tests
{
    /// <summary>
    /// LAN set-up on loopback only: nothing here broadcasts or starts the connectivity probe loop.
    /// </summary>
    [Collection("db")]
    public class LanTests
    {
        [Fact]
        public async Task Responder_AnswersWithThisMachinesDatabaseEndpoint()
        {
            var config = MySQLConfig.Instance;
            // Kept so the discovery port can be put back once the responder has started.
            var savedPort = config.LanDiscoveryPort;
            int port;
            // Binding to port 0 lets the OS pick a free port. Disposing the client frees that port
            // again for the responder.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
            // The setting is changed only around StartResponder and restored right after. The
            // request below still goes to this port, so the responder must bind it while it
            // starts.
            config.LanDiscoveryPort = port;
            try
            {
                LanDiscoveryService.Instance.StartResponder();
            }
            finally
            {
                config.LanDiscoveryPort = savedPort;
            }

            using (var client = new UdpClient())
            using (var cts = new CancellationTokenSource(5000))
            {
                var request = Encoding.UTF8.GetBytes("OBRENEX_DISCOVER");
                await client.SendAsync(request, request.Length, new IPEndPoint(IPAddress.Loopback, port));
                var answer = await client.ReceiveAsync(cts.Token);
                // The reply is JSON for LanServerInfo. The config keeps the port as a string, so
                // it is parsed before it is compared.
                var server = JsonSerializer.Deserialize<LanDiscoveryService.LanServerInfo>(answer.Buffer);
                Assert.Equal(config.Host, server.Host);
                Assert.Equal(int.Parse(config.Port), server.Port);
                Assert.Equal(Environment.MachineName, server.ServerName);
            }
        }

        [Fact]
        public async Task Diagnose_ReportsLoginWrongPasswordAndClosedPort()
        {
            // Made without its constructor, which would start the connectivity probe loop.
            var network = (NetworkConnectivityService)RuntimeHelpers.GetUninitializedObject(typeof(NetworkConnectivityService));
            var config = MySQLConfig.Instance;
            // Parsed once and used by all three diagnoses below.
            var port = int.Parse(config.Port);

            // First a diagnosis with the real credentials, which must show no errors and an
            // accessible database. Then the same call with a wrong password, which must map to the
            // friendly message.
            var ok = await network.DiagnoseMySqlServerAsync(config.Host, port, config.Database, config.Username, config.Password, 3000);
            Assert.Empty(ok.Errors);
            Assert.True(ok.DatabaseAccessible);

            var wrong = await network.DiagnoseMySqlServerAsync(config.Host, port, config.Database, config.Username, "wrong" + config.Password, 3000);
            Assert.Equal("MySQL username/password is incorrect.", wrong.GetUserFriendlyMessage());

            // Starting and stopping a listener on port 0 yields a port that was just free and now
            // has no listener, so it must read as closed.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var closed = await network.DiagnoseMySqlServerAsync("127.0.0.1", closedPort, config.Database, config.Username, config.Password, 3000);
            Assert.False(closed.PortOpen);
            // The plain reachability check must agree with the diagnosis on the same closed port.
            Assert.False(await network.CanReachMySQLServerAsync("127.0.0.1", closedPort, 3000));
        }

        [Fact]
        public async Task LanSetup_SavedMasterReceivesClientRows()
        {
            var config = MySQLConfig.Instance;
            // All ten settings are snapshotted so the finally block can write them back with one
            // UpdateAndSave.
            var saved = (config.Host, config.Port, config.UseLanDiscovery, config.IsLanServerMode, config.LanDiscoveryPort,
                config.Username, config.Password, config.Database, config.EnableSync, config.SyncIntervalMinutes);
            var master = TestDatabase.Unique("pos_master_");
            var name = TestDatabase.Unique("LanSupplier");
            // LAST_INSERT_ID returns the new local Id, which is compared at the end with the
            // master's LocalId column.
            var localId = Convert.ToInt32(TestDatabase.Scalar(
                "INSERT INTO Suppliers (Name, CreatedDate) VALUES (@n, NOW()); SELECT LAST_INSERT_ID();", ("@n", name)));
            // The master's table lacks a column at first, so the row fails there.
            TestDatabase.Scalar($"CREATE DATABASE `{master}`; CREATE TABLE `{master}`.Suppliers LIKE Suppliers; ALTER TABLE `{master}`.Suppliers DROP COLUMN TaxNumber;");
            // UpdateAndSave writes to a temporary folder, never to the real mysql_config.json.
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var folder = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            try
            {
                // Points sync at the temporary master on the same host with the same credentials:
                // discovery off, server mode off, sync on, every 5 minutes.
                config.UpdateAndSave(saved.Host, saved.Port, false, false, MySQLConfig.DefaultDiscoveryPort, saved.Username, saved.Password, master, true, 5);
                // Shows that the new database name reached the config file under the temporary
                // folder.
                Assert.Contains(master, File.ReadAllText(Path.Combine(folder, "OBRENEX", "mysql_config.json")));

                // The first sync must report success even though the Suppliers row cannot be
                // written to the master yet.
                var result = await MySQLSyncService.Instance.SyncDataAsync("pc-" + name, "Client PC");
                Assert.True(result.IsSuccess, result.ErrorMessage);

                // The failed row is sent again by the next sync, once the master has the column.
                TestDatabase.Scalar($"ALTER TABLE `{master}`.Suppliers ADD COLUMN TaxNumber TEXT");
                result = await MySQLSyncService.Instance.SyncDataAsync("pc-" + name, "Client PC");

                Assert.True(result.IsSuccess, result.ErrorMessage);
                // The master row is found by the unique name, and its LocalId must equal the Id
                // the row had locally.
                Assert.Equal(localId, Convert.ToInt32(TestDatabase.Scalar($"SELECT LocalId FROM `{master}`.Suppliers WHERE Name = @n", ("@n", name))));
            }
            finally
            {
                // Restoring runs before XDG_CONFIG_HOME is reset, so this save also lands in the
                // temporary folder.
                config.UpdateAndSave(saved.Host, saved.Port, saved.UseLanDiscovery, saved.IsLanServerMode, saved.LanDiscoveryPort,
                    saved.Username, saved.Password, saved.Database, saved.EnableSync, saved.SyncIntervalMinutes);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
                Directory.Delete(folder, true);
                TestDatabase.Scalar($"DROP DATABASE `{master}`");
            }
        }

        [Fact]
        public async Task SyncData_ToThisComputersOwnDatabaseCopiesNothing()
        {
            TestDatabase.Scalar("INSERT INTO Suppliers (Name, CreatedDate) VALUES (@n, NOW())", ("@n", TestDatabase.Unique("OwnSupplier")));
            // Row counts of six tables joined by commas, so a single string comparison covers
            // every table.
            string Counts() => string.Join(",", new[] { "Users", "Products", "Suppliers", "Sales", "SaleItems", "Purchases" }
                .Select(table => TestDatabase.Scalar($"SELECT COUNT(*) FROM {table}")));
            var before = Counts();

            // The expected result is zero records and the message below, with the table counts
            // unchanged.
            var result = await MySQLSyncService.Instance.SyncDataAsync("pc-own", "Master PC", null, true);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal((0, "The MySQL server holds this computer's own database: nothing to sync."), (result.RecordsSynced, result.ErrorMessage));
            Assert.Equal(before, Counts());
        }

        [Fact]
        public async Task SyncData_FailsWithoutValidMasterSettings()
        {
            var config = MySQLConfig.Instance;
            var database = config.Database;
            // The connection string is rebuilt after each change, so it follows the emptied name
            // and later the restored one.
            config.Database = "";
            config.BuildConnectionString();
            try
            {
                var result = await MySQLSyncService.Instance.SyncDataAsync("pc-invalid", "Client PC");
                Assert.False(result.IsSuccess);
                Assert.Equal("MySQL configuration is not valid. Please configure MySQL settings.", result.ErrorMessage);
            }
            finally
            {
                config.Database = database;
                config.BuildConnectionString();
            }
        }
    }
}
