/*
 * Reads and writes rows of the MySQL UnitTypes table, scoped to the user held in
 * CurrentUser.Instance. Each method opens its own connection from DatabaseConfig.ConnectionString.
 * The current user's user_uuid is the main owner key, and user_id (falling back to Id, then to
 * DBNull) is the secondary key. Reads also include rows with no uuid that are either unowned or
 * belong to the same user_id, while update and delete only touch rows the user owns.
 * AddUnitTypeIfNotExists chains GetUnitTypeByName and AddUnitType into a get-or-create, and
 * ReadUnitType maps reader rows for both read methods.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using OBRENEX.Config;
using OBRENEX.Models;

namespace OBRENEX.Database
{
    public class UnitTypeService
    {
        public List<UnitType> GetAllUnitTypes()
        {
            var unitTypes = new List<UnitType>();
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // A row is visible if any of three conditions holds. Its uuid matches a
                    // non-empty current uuid. Or its user_id matches a non-null current id. Or it
                    // has an empty or null uuid and either the same user_id or no user_id. For
                    // example, with uuid "u1" and id 5, the query returns rows owned by "u1", rows
                    // with user_id 5, and rows with no uuid and a null user_id.
                    string query = "SELECT * FROM UnitTypes WHERE ((@user_uuid <> '' AND user_uuid = @user_uuid) OR (@user_id IS NOT NULL AND user_id = @user_id) OR (COALESCE(user_uuid, '') = '' AND (user_id = @user_id OR user_id IS NULL))) ORDER BY Name";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        // user_id is preferred, then Id. When there is no current user, DBNull
                        // makes every "= @user_id" comparison false in SQL.
                        command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? DBNull.Value);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                unitTypes.Add(ReadUnitType(reader));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving unit types: " + ex.Message);
            }
            // The list is empty, not null, when no rows match.
            return unitTypes;
        }

        public UnitType? GetUnitTypeByName(string name)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // The owner filter is the same as in GetAllUnitTypes, with an exact name match
                    // added. Only the first returned row is used.
                    string query = "SELECT * FROM UnitTypes WHERE Name = @name AND ((@user_uuid <> '' AND user_uuid = @user_uuid) OR (@user_id IS NOT NULL AND user_id = @user_id) OR (COALESCE(user_uuid, '') = '' AND (user_id = @user_id OR user_id IS NULL)))";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@name", name ?? string.Empty);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? DBNull.Value);
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                                return ReadUnitType(reader);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving unit type: " + ex.Message);
            }
            // Returns null when no visible row has this name.
            return null;
        }

        public int AddUnitType(UnitType unitType)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // With INSERT IGNORE, MySQL skips an insert that would break a unique key
                    // instead of raising an error. The lookup below then returns the existing
                    // row's Id.
                    string query = @"INSERT IGNORE INTO UnitTypes (user_id, user_uuid, Name, ShortCode, Category, BaseUnit, ConversionFactor, Status, IsActive, CreatedDate)
                                     VALUES (@user_id, @user_uuid, @name, @shortCode, @category, @baseUnit, @conversionFactor, @status, @isActive, @createdDate);";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? DBNull.Value);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@name", unitType.Name ?? string.Empty);
                        command.Parameters.AddWithValue("@shortCode", unitType.ShortCode ?? string.Empty);
                        command.Parameters.AddWithValue("@category", unitType.Category ?? string.Empty);
                        command.Parameters.AddWithValue("@baseUnit", unitType.BaseUnit ?? string.Empty);
                        command.Parameters.AddWithValue("@conversionFactor", unitType.ConversionFactor);
                        command.Parameters.AddWithValue("@status", unitType.Status ?? "Active");
                        command.Parameters.AddWithValue("@isActive", unitType.IsActive ? 1 : 0);
                        // CreatedDate is sent as a formatted text timestamp rather than a DateTime
                        // parameter.
                        command.Parameters.AddWithValue("@createdDate", unitType.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        command.ExecuteNonQuery();
                    }

                    // The Id is looked up by name instead of by last insert id, so it also works
                    // when the insert was ignored. The row's uuid must equal the current uuid;
                    // when that uuid is empty, user_id must match as well. ExecuteScalar returns
                    // null when nothing matches, and Convert.ToInt32 turns that into 0.
                    using (var idCmd = new MySqlCommand("SELECT Id FROM UnitTypes WHERE Name = @name AND user_uuid = @user_uuid AND (@user_uuid <> '' OR user_id = @user_id) LIMIT 1", connection))
                    {
                        idCmd.Parameters.AddWithValue("@name", unitType.Name ?? string.Empty);
                        idCmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        idCmd.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? DBNull.Value);
                        return Convert.ToInt32(idCmd.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error adding unit type: " + ex.Message);
            }
        }

        public void UpdateUnitType(UnitType unitType)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // Only rows owned by uuid or by user_id match the WHERE clause, so shared rows
                    // with no owner are not changed. The SET clause also stamps the current user's
                    // user_id and uuid onto the row. No error is raised when zero rows are
                    // affected.
                    string query = "UPDATE UnitTypes SET Name = @name, ShortCode = @shortCode, Category = @category, BaseUnit = @baseUnit, ConversionFactor = @conversionFactor, Status = @status, IsActive = @isActive, user_id = @user_id, user_uuid = @user_uuid WHERE Id = @id AND ((@user_uuid <> '' AND user_uuid = @user_uuid) OR (@user_id IS NOT NULL AND user_id = @user_id))";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@name", unitType.Name ?? string.Empty);
                        command.Parameters.AddWithValue("@shortCode", unitType.ShortCode ?? string.Empty);
                        command.Parameters.AddWithValue("@category", unitType.Category ?? string.Empty);
                        command.Parameters.AddWithValue("@baseUnit", unitType.BaseUnit ?? string.Empty);
                        command.Parameters.AddWithValue("@conversionFactor", unitType.ConversionFactor);
                        command.Parameters.AddWithValue("@status", unitType.Status ?? "Active");
                        command.Parameters.AddWithValue("@isActive", unitType.IsActive ? 1 : 0);
                        command.Parameters.AddWithValue("@id", unitType.Id);
                        command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? DBNull.Value);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error updating unit type: " + ex.Message);
            }
        }

        public void DeleteUnitType(int id)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // Deletion needs an exact uuid match. When the current uuid is empty, user_id
                    // must also match, so a row whose user_id is null can never be deleted here.
                    string query = "DELETE FROM UnitTypes WHERE Id = @id AND user_uuid = @user_uuid AND (@user_uuid <> '' OR user_id = @user_id)";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@id", id);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? DBNull.Value);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error deleting unit type: " + ex.Message);
            }
        }

        public int AddUnitTypeIfNotExists(string name)
        {
            // Returns 0 for a null or blank name, without touching the database.
            if (string.IsNullOrWhiteSpace(name)) return 0;
            // The trimmed name is used for both the lookup and the insert, so " Box " and "Box"
            // resolve to the same row.
            var existing = GetUnitTypeByName(name.Trim());
            if (existing != null) return existing.Id;

            var unit = new UnitType
            {
                Name = name.Trim(),
                Status = "Active",
                IsActive = true,
                CreatedDate = DateTime.Now
            };
            return AddUnitType(unit);
        }

        private UnitType ReadUnitType(MySqlDataReader reader)
        {
            // ShortCode, Category, BaseUnit and ConversionFactor are read only when the result set
            // has those columns; otherwise they become empty strings and 1. A null IsActive reads
            // as false, and a CreatedDate that does not parse falls back to the current time.
            return new UnitType
            {
                user_id = reader["user_id"] != DBNull.Value ? Convert.ToInt32(reader["user_id"]) : (int?)null,
                user_uuid = reader["user_uuid"]?.ToString() ?? string.Empty,
                Id = Convert.ToInt32(reader["Id"]),
                Name = reader["Name"]?.ToString() ?? string.Empty,
                ShortCode = ReaderHasColumn(reader, "ShortCode") ? (reader["ShortCode"]?.ToString() ?? string.Empty) : string.Empty,
                Category = ReaderHasColumn(reader, "Category") ? (reader["Category"]?.ToString() ?? string.Empty) : string.Empty,
                BaseUnit = ReaderHasColumn(reader, "BaseUnit") ? (reader["BaseUnit"]?.ToString() ?? string.Empty) : string.Empty,
                ConversionFactor = ReaderHasColumn(reader, "ConversionFactor") && reader["ConversionFactor"] != DBNull.Value ? Convert.ToInt32(reader["ConversionFactor"]) : 1,
                Status = reader["Status"]?.ToString() ?? "Active",
                IsActive = reader["IsActive"] != DBNull.Value && Convert.ToBoolean(reader["IsActive"]),
                CreatedDate = DateTime.TryParse(reader["CreatedDate"]?.ToString(), out var created) ? created : DateTime.Now
            };
        }

        /// <summary>
        /// Looks up the column name with a case-insensitive linear scan of the reader's columns,
        /// and ReadUnitType runs it again for each optional column on every row.
        /// </summary>
        private bool ReaderHasColumn(MySqlDataReader reader, string columnName)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.GetName(i).Equals(columnName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
