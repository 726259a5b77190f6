using System;
using MySql.Data.MySqlClient;
using OBRENEX.Config;
using OBRENEX.Database;
using OBRENEX.Models;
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
            var id = service.CreateUser(new User
            {
                Username = Unique("owner"),
                FullName = "Test Owner",
                Role = "admin",
                is_owner = true,
                IsActive = true,
                user_uuid = Guid.NewGuid().ToString()
            }, "secret123");
            CurrentUser.Instance = service.GetUserById(id);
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
