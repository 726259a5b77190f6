/*
 * Reads, upserts and deletes a pharmacy's discount and tax settings in the MySQL table
 * DiscountTaxSettings, opening a fresh connection for each call. Rows are matched by user_uuid
 * when one is given and by user_id otherwise. Failures never reach the caller: the read falls back
 * to a "Fixed" discount of 0 with 0% tax, and the write and delete return false.
 */
using System;
using OBRENEX.Config;
using OBRENEX.Models;

namespace OBRENEX.Services
{
    public class DiscountTaxSettingsService
    {
        /// <summary>
        /// Returns the row with the highest Id for the caller's key, or a default setting when no
        /// key is usable, no row matches or anything throws, so the result is never null despite
        /// the nullable return type.
        /// </summary>
        public static DiscountTaxSetting? GetSettingsByPharmacy(string? UserUuid, int? UserId = null)
        {
            try
            {
                using (var connection = new MySql.Data.MySqlClient.MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    string sql;
                    // A non-blank UUID wins even when a positive UserId is also passed. For
                    // example, UserUuid "" with UserId 7 queries by user_id 7, while a UserId of 0
                    // or null falls through to the default.
                    if (!string.IsNullOrWhiteSpace(UserUuid))
                        sql = @"SELECT * FROM DiscountTaxSettings WHERE user_uuid = @user_uuid ORDER BY Id DESC LIMIT 1";
                    else if (UserId.HasValue && UserId.Value > 0)
                        sql = @"SELECT * FROM DiscountTaxSettings WHERE user_id = @user_id ORDER BY Id DESC LIMIT 1";
                    else
                        return new DiscountTaxSetting
                        {
                            UserUuid = UserUuid ?? string.Empty,
                            UserId = UserId ?? 0,
                            DiscountType = "Fixed",
                            DiscountValue = 0,
                            TaxPercent = 0,
                            CreatedDate = DateTime.Now
                        };

                    using (var command = new MySql.Data.MySqlClient.MySqlCommand(sql, connection))
                    {
                        if (!string.IsNullOrWhiteSpace(UserUuid))
                            command.Parameters.AddWithValue("@user_uuid", UserUuid);
                        else
                            command.Parameters.AddWithValue("@user_id", UserId!.Value);
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return new DiscountTaxSetting
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    UserId = reader["user_id"] != DBNull.Value ? Convert.ToInt32(reader["user_id"]) : 0,
                                    UserUuid = reader["user_uuid"]?.ToString() ?? string.Empty,
                                    DiscountType = reader["DiscountType"]?.ToString() ?? "Fixed",
                                    DiscountValue = Convert.ToDecimal(reader["DiscountValue"]),
                                    TaxPercent = Convert.ToDecimal(reader["TaxPercent"]),
                                    CreatedDate = reader["CreatedDate"] != DBNull.Value ? Convert.ToDateTime(reader["CreatedDate"]) : DateTime.Now,
                                    UpdatedDate = reader["UpdatedDate"] != DBNull.Value ? Convert.ToDateTime(reader["UpdatedDate"]) : null
                                };
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception)
            {
            }

            // Shared fallback for a missing row and for any exception, including a failed
            // connection.
            return new DiscountTaxSetting
            {
                UserUuid = UserUuid ?? "",
                UserId = UserId ?? 0,
                DiscountType = "Fixed",
                DiscountValue = 0,
                TaxPercent = 0,
                CreatedDate = DateTime.Now
            };
        }

        /// <summary>
        /// Returns false without touching the database when neither a non-blank UUID nor a positive
        /// UserId is set. Otherwise it counts the matching rows and either updates them or inserts
        /// one, returning false on any exception.
        /// </summary>
        public static bool SaveSettings(DiscountTaxSetting settings)
        {
            try
            {
                var hasUuid = !string.IsNullOrWhiteSpace(settings.UserUuid);
                var hasUserId = settings.UserId > 0;
                if (!hasUuid && !hasUserId)
                    return false;

                var uuidStr = settings.UserUuid ?? string.Empty;
                using (var connection = new MySql.Data.MySqlClient.MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // The existence check uses the same key as the later write; if several rows
                    // share that key, the update changes all of them, and reads take the one with
                    // the highest Id.
                    var existsSql = hasUuid
                        ? "SELECT COUNT(*) FROM DiscountTaxSettings WHERE user_uuid = @user_uuid"
                        : "SELECT COUNT(*) FROM DiscountTaxSettings WHERE user_id = @user_id";

                    using (var checkCommand = new MySql.Data.MySqlClient.MySqlCommand(existsSql, connection))
                    {
                        if (hasUuid)
                            checkCommand.Parameters.AddWithValue("@user_uuid", uuidStr);
                        else
                            checkCommand.Parameters.AddWithValue("@user_id", settings.UserId);
                        // MySQL returns COUNT(*) as a 64-bit value, so Convert is used rather than
                        // a direct cast to int.
                        var count = Convert.ToInt32(checkCommand.ExecuteScalar());

                        if (count > 0)
                        {
                            // An update leaves user_id, user_uuid and CreatedDate as stored and
                            // only stamps UpdatedDate.
                            var updateSql = hasUuid
                                ? @"
                                UPDATE DiscountTaxSettings 
                                SET DiscountType = @discountType, 
                                    DiscountValue = @discountValue, 
                                    TaxPercent = @taxPercent,
                                    UpdatedDate = @updatedDate
                                WHERE user_uuid = @user_uuid"
                                : @"
                                UPDATE DiscountTaxSettings 
                                SET DiscountType = @discountType, 
                                    DiscountValue = @discountValue, 
                                    TaxPercent = @taxPercent,
                                    UpdatedDate = @updatedDate
                                WHERE user_id = @user_id";

                            using (var updateCommand = new MySql.Data.MySqlClient.MySqlCommand(updateSql, connection))
                            {
                                // A null DiscountType is stored as "Fixed", the same value the
                                // read path defaults to.
                                updateCommand.Parameters.AddWithValue("@discountType", settings.DiscountType ?? "Fixed");
                                updateCommand.Parameters.AddWithValue("@discountValue", settings.DiscountValue);
                                updateCommand.Parameters.AddWithValue("@taxPercent", settings.TaxPercent);
                                updateCommand.Parameters.AddWithValue("@updatedDate", DateTime.Now);
                                if (hasUuid)
                                    updateCommand.Parameters.AddWithValue("@user_uuid", uuidStr);
                                else
                                    updateCommand.Parameters.AddWithValue("@user_id", settings.UserId);
                                updateCommand.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            // An insert stores both keys, with an empty string for user_uuid when
                            // matching is by user_id, and does not set UpdatedDate.
                            var insertSql = @"
                                INSERT INTO DiscountTaxSettings 
                                (user_id, user_uuid, DiscountType, DiscountValue, TaxPercent, CreatedDate) 
                                VALUES (@user_id, @user_uuid, @discountType, @discountValue, @taxPercent, @createdDate)";

                            using (var insertCommand = new MySql.Data.MySqlClient.MySqlCommand(insertSql, connection))
                            {
                                insertCommand.Parameters.AddWithValue("@user_id", settings.UserId);
                                insertCommand.Parameters.AddWithValue("@user_uuid", uuidStr);
                                insertCommand.Parameters.AddWithValue("@discountType", settings.DiscountType ?? "Fixed");
                                insertCommand.Parameters.AddWithValue("@discountValue", settings.DiscountValue);
                                insertCommand.Parameters.AddWithValue("@taxPercent", settings.TaxPercent);
                                insertCommand.Parameters.AddWithValue("@createdDate", DateTime.Now);
                                insertCommand.ExecuteNonQuery();
                            }
                        }
                    }
                    connection.Close();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes every row with this UUID and returns true even when none matched; rows keyed
        /// only by user_id are not reached.
        /// </summary>
        public static bool DeleteSettings(string UserUuid)
        {
            try
            {
                using (var connection = new MySql.Data.MySqlClient.MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    var sql = @"DELETE FROM DiscountTaxSettings WHERE user_uuid = @user_uuid";

                    using (var command = new MySql.Data.MySqlClient.MySqlCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", UserUuid);
                        command.ExecuteNonQuery();
                    }

                    connection.Close();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
