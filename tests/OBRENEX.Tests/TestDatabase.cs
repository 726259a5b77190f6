using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using MySql.Data.MySqlClient;
using OBRENEX.Config;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;
using Xunit;

namespace OBRENEX.Tests
{
    /// <summary>
    /// Empties the database named in mysql_config.json once per run, builds the schema with the
    /// program's own initializers and signs in an owner, as a login would.
    /// </summary>
    public class TestDatabase
    {
        public TestDatabase()
        {
            // No test may reach a host but loopback: the cloud URLs point here and other requests go to a closed port.
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9", true);
            Environment.SetEnvironmentVariable("BOTTLEPOS_API_BASE_URL", "http://127.0.0.1:9");
            // The connectivity service is made without its constructor: its probe loop never starts and it reports offline.
            typeof(NetworkConnectivityService).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!
                .SetValue(null, RuntimeHelpers.GetUninitializedObject(typeof(NetworkConnectivityService)));
            var config = MySQLConfig.Instance;
            var server = $"Server={config.Host};Port={config.Port};Uid={config.Username};Pwd={config.Password};";
            using (var connection = new MySqlConnection(server))
            {
                connection.Open();
                new MySqlCommand($"DROP DATABASE IF EXISTS `{config.Database}`; CREATE DATABASE `{config.Database}`;", connection).ExecuteNonQuery();
            }

            DatabaseInitializer.InitializeDatabase();
            AdvancedDatabaseInitializer.InitializeAdvancedTables();
            Owner = SignInNewOwner();
        }

        public User Owner { get; }

        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>Creates an owner account and makes it the signed-in user.</summary>
        public static User SignInNewOwner()
        {
            var service = new UserService();
            var username = Unique("owner");
            service.CreateUser(new User
            {
                Username = username,
                FullName = "Test Owner",
                Role = "admin",
                is_owner = true,
                IsActive = true,
                user_uuid = Guid.NewGuid().ToString()
            }, "secret123");
            CurrentUser.Instance = service.GetUserByUsername(username);
            return CurrentUser.Instance!;
        }

        public static object? Scalar(string sql, params (string Name, object Value)[] parameters)
        {
            using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                connection.Open();
                var cmd = new MySqlCommand(sql, connection);
                foreach (var (name, value) in parameters)
                {
                    cmd.Parameters.AddWithValue(name, value);
                }
                return cmd.ExecuteScalar();
            }
        }
    }

    [CollectionDefinition("db")]
    public class DatabaseCollection : ICollectionFixture<TestDatabase>
    {
    }
}
