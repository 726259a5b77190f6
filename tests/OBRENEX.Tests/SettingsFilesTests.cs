/*
 * Tests three sources of settings: per-account discount and tax defaults in the
 * DiscountTaxSettings table, the mysql_config.json file behind the MySQLConfig singleton, and the
 * API base URL chosen by ApiUrlResolver. The config test clears the singleton's private _instance
 * field through reflection, so each read of Instance loads the file again. It puts the original
 * file text and the live instance back in a finally block. The URL test likewise restores the
 * environment variable it changes.
 */
using System;
using System.IO;
using System.Reflection;
using OBRENEX.Config;
using OBRENEX.Helpers;
using OBRENEX.Models;
using OBRENEX.Services;
using Xunit;

namespace OBRENEX.Tests
{
    [Collection("db")]
    public class SettingsFilesTests
    {
        /// <summary>MainWindow's discount and tax dialog: one row per account, read back and overwritten.</summary>
        [Fact]
        public void DiscountAndTaxDefaultsAreSavedPerAccountAndOverwritten()
        {
            var uuid = Guid.NewGuid().ToString();
            // A uuid with no saved row gets the defaults: Fixed, 0 and 0.
            var fresh = DiscountTaxSettingsService.GetSettingsByPharmacy(uuid, 5);
            Assert.Equal(("Fixed", 0m, 0m), (fresh.DiscountType, fresh.DiscountValue, fresh.TaxPercent));

            Assert.True(DiscountTaxSettingsService.SaveSettings(new DiscountTaxSetting { UserUuid = uuid, UserId = 5, DiscountType = "Percentage", DiscountValue = 5m, TaxPercent = 17m }));
            // Saving the same uuid twice overwrites rather than adding, leaving one row that holds
            // the second save's values.
            Assert.True(DiscountTaxSettingsService.SaveSettings(new DiscountTaxSetting { UserUuid = uuid, UserId = 5, DiscountType = "Fixed", DiscountValue = 50m, TaxPercent = 16m }));
            var saved = DiscountTaxSettingsService.GetSettingsByPharmacy(uuid, 5);
            Assert.Equal(("Fixed", 50m, 16m, 5), (saved.DiscountType, saved.DiscountValue, saved.TaxPercent, saved.UserId));
            Assert.NotNull(saved.UpdatedDate);
            Assert.Equal(1L, Convert.ToInt64(TestDatabase.Scalar("SELECT COUNT(*) FROM DiscountTaxSettings WHERE user_uuid = @u", ("@u", uuid))));

            // With an empty uuid the settings are looked up by user id. A random large id keeps
            // this row apart from rows written by earlier runs.
            var userId = new Random().Next(100000, int.MaxValue);
            Assert.True(DiscountTaxSettingsService.SaveSettings(new DiscountTaxSetting { UserUuid = "", UserId = userId, DiscountType = "Percentage", DiscountValue = 2m }));
            Assert.Equal(2m, DiscountTaxSettingsService.GetSettingsByPharmacy("", userId).DiscountValue);
            // A uuid made only of whitespace, with no user id, is refused.
            Assert.False(DiscountTaxSettingsService.SaveSettings(new DiscountTaxSetting { UserUuid = " " }));
        }

        /// <summary>A broken or incomplete mysql_config.json is replaced by the defaults; UpdateAndSave is read back on the next start.</summary>
        [Fact]
        public void MySqlConfigFileIsRepairedAndSavedSettingsAreReadBack()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBRENEX", "mysql_config.json");
            // Setting _instance to null makes the next MySQLConfig.Instance read load the file
            // again.
            var instance = typeof(MySQLConfig).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static);
            var live = MySQLConfig.Instance;
            var text = File.ReadAllText(path);
            try
            {
                // Text that isn't JSON and an object with no fields are both expected to be
                // replaced: the defaults are loaded and written back to the file.
                foreach (var broken in new[] { "{ not json", "{}" })
                {
                    File.WriteAllText(path, broken);
                    instance.SetValue(null, null);
                    var defaults = MySQLConfig.Instance;
                    Assert.Equal(("db.example", "3306", "pos_db", "pos_user"), (defaults.Host, defaults.Port, defaults.Database, defaults.Username));
                    Assert.Contains("\"Host\": \"db.example\"", File.ReadAllText(path));
                }

                // Going by the checks below, the arguments are the host, port, LAN discovery flag,
                // LAN server mode, discovery port, user, password, database, sync flag and sync
                // interval.
                MySQLConfig.Instance.UpdateAndSave("server.example", "3307", true, false, 40300, "clerk", "pw", "shop", false, 9);
                instance.SetValue(null, null);
                var read = MySQLConfig.Instance;
                Assert.Equal(("server.example", "3307", true, false, 40300, "shop", false, 9), (read.Host, read.Port, read.UseLanDiscovery, read.IsLanServerMode, read.LanDiscoveryPort, read.Database, read.EnableSync, read.SyncIntervalMinutes));
                // The connection string is built from the saved host, port, database, user and
                // password, in that order.
                Assert.StartsWith("Server=server.example;Port=3307;Database=shop;Uid=clerk;Pwd=pw;", read.ConnectionString);

                // A LAN client waiting for discovery has no Host yet; its settings are kept.
                read.UpdateAndSave("", "3307", true, false, 40300, "clerk", "p;w=1", "shop", false, 9);
                instance.SetValue(null, null);
                var lan = MySQLConfig.Instance;
                Assert.Equal(("", true, "shop"), (lan.Host, lan.UseLanDiscovery, lan.Database));
                // A password containing ';' and '=' must come back whole when the connection
                // string is parsed again, so it has to be quoted or escaped inside the string.
                Assert.Equal("p;w=1", new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(lan.ConnectionString).Password);
            }
            finally
            {
                // The original file text and singleton are restored, so the rest of the suite
                // keeps the live connection settings.
                File.WriteAllText(path, text);
                instance.SetValue(null, live);
            }
        }

        [Fact]
        public void ApiUrlResolverPrefersTheEnvironmentThenConfigThenFallbackAndTrimsApiSuffixes()
        {
            var saved = Environment.GetEnvironmentVariable("BOTTLEPOS_API_BASE_URL");
            try
            {
                Environment.SetEnvironmentVariable("BOTTLEPOS_API_BASE_URL", null);
                // With the variable unset, the config value wins after being trimmed of spaces and
                // a trailing /api/.
                Assert.Equal("https://cfg.example", ApiUrlResolver.ResolveBaseUrl(" https://cfg.example/api/ ", "https://fb.example"));
                // A blank config value falls through to the fallback, which loses its /public/api
                // ending.
                Assert.Equal("https://fb.example", ApiUrlResolver.ResolveBaseUrl(" ", "https://fb.example/public/api"));
                // With nothing given, the result is an empty string.
                Assert.Equal(string.Empty, ApiUrlResolver.ResolveBaseUrl());
                Environment.SetEnvironmentVariable("BOTTLEPOS_API_BASE_URL", "http://127.0.0.1:5000//api");
                // Once set, the environment variable wins over both arguments, and its doubled
                // slash before api is removed along with the suffix.
                Assert.Equal("http://127.0.0.1:5000", ApiUrlResolver.ResolveBaseUrl("https://cfg.example", "https://fb.example"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("BOTTLEPOS_API_BASE_URL", saved);
            }
        }
    }
}
