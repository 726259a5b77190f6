/*
 * Reads and writes rows of the Brands table, scoped to the signed-in user in CurrentUser.Instance.
 * Every method opens its own connection, passes the user's user_uuid (or an empty string) and
 * user_id (falling back to Id, then NULL) as parameters, and rethrows any error as an Exception
 * whose message names the operation. The two reads also return rows that have no uuid when their
 * user_id is NULL or matches, while update, delete and the Id lookup after an insert require an
 * exact uuid match. AddBrandIfNotExists chains GetBrandByName and AddBrand, and ReadBrand turns
 * each result row into a Brand.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using OBRENEX.Config;
using OBRENEX.Models;

namespace OBRENEX.Database
{
    public class BrandService
    {
        /// <summary>
        /// Get all brands
        /// </summary>
        public List<Brand> GetAllBrands()
        {
            var list = new List<Brand>();
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // A row is visible if the user has a non-empty uuid equal to the row's, or the
                    // user has an id equal to the row's user_id, or the row has no uuid and its
                    // user_id is NULL or matches. Example: with uuid "" and user_id 5, rows owned
                    // by id 5 and rows with no uuid and NULL user_id are returned; with no current
                    // user at all, only rows with no uuid and NULL user_id match, because
                    // comparing with NULL is never true.
                    var query = "SELECT * FROM Brands WHERE ((@user_uuid <> '' AND user_uuid = @user_uuid) OR (@user_id IS NOT NULL AND user_id = @user_id) OR (COALESCE(user_uuid, '') = '' AND (user_id = @user_id OR user_id IS NULL))) ORDER BY Name";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        // The id prefers user_id, then Id, and becomes DBNull when both are null
                        // or there is no current user, which switches off the id branches of the
                        // filter.
                        command.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? CurrentUser.Instance?.Id ?? (object)DBNull.Value);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                list.Add(ReadBrand(reader));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error retrieving brands: {ex.Message}");
            }
            return list;
        }

        public Brand? GetBrandByName(string name)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // Uses the same visibility filter as GetAllBrands plus a name match and reads
                    // only the first row, so a shared brand with the same name can be returned as
                    // well as the user's own.
                    var query = "SELECT * FROM Brands WHERE Name = @name AND ((@user_uuid <> '' AND user_uuid = @user_uuid) OR (@user_id IS NOT NULL AND user_id = @user_id) OR (COALESCE(user_uuid, '') = '' AND (user_id = @user_id OR user_id IS NULL)))";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@name", name ?? string.Empty);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? CurrentUser.Instance?.Id ?? (object)DBNull.Value);
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return ReadBrand(reader);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error retrieving brand: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Add new brand
        /// </summary>
        public int AddBrand(Brand brand)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // INSERT IGNORE turns errors such as a duplicate-key conflict into a skipped
                    // row with no exception, so the method carries on to the lookup below, which
                    // finds the matching row if one is visible to it.
                    var query = @"INSERT IGNORE INTO Brands (user_id, user_uuid, Name, Status, IsActive, CreatedDate)
                                     VALUES (@user_id, @user_uuid, @name, @status, @isActive, @createdDate);";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? DBNull.Value);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@name", brand.Name ?? string.Empty);
                        command.Parameters.AddWithValue("@status", brand.Status ?? "Active");
                        // Stored as 1 unless IsActive is exactly false.
                        command.Parameters.AddWithValue("@isActive", brand.IsActive != false ? 1 : 0);
                        // Stored as text in this fixed format; ReadBrand parses it back with
                        // DateTime.TryParse.
                        command.Parameters.AddWithValue("@createdDate", brand.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        command.ExecuteNonQuery();
                    }

                    // Looks the Id up by name rather than taking the last insert id, so a skipped
                    // insert still yields the existing row. The uuid must match exactly, and when
                    // it is empty the user_id must match too; with an empty uuid and NULL id no
                    // row can match.
                    using (var idCmd = new MySqlCommand("SELECT Id FROM Brands WHERE Name = @name AND user_uuid = @user_uuid AND (@user_uuid <> '' OR user_id = @user_id) LIMIT 1", connection))
                    {
                        idCmd.Parameters.AddWithValue("@name", brand.Name ?? string.Empty);
                        idCmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        idCmd.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? DBNull.Value);
                        // When no row matches, ExecuteScalar returns null and Convert.ToInt32
                        // turns that into 0, the same value AddBrandIfNotExists returns for a
                        // blank name.
                        return Convert.ToInt32(idCmd.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error adding brand: {ex.Message}");
            }
        }

        /// <summary>
        /// Update brand
        /// </summary>
        public void UpdateBrand(Brand brand)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // Also rewrites user_id and user_uuid with the current user's values. The
                    // WHERE clause limits the change to rows whose uuid equals the current one
                    // (and, for an empty uuid, whose user_id matches); an Id outside that scope
                    // changes nothing and raises no error, since the affected-row count is not
                    // checked.
                    var query = "UPDATE Brands SET Name = @name, Status = @status, IsActive = @isActive, user_id = @user_id, user_uuid = @user_uuid WHERE Id = @id AND user_uuid = @user_uuid AND (@user_uuid <> '' OR user_id = @user_id)";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@name", brand.Name ?? string.Empty);
                        command.Parameters.AddWithValue("@status", brand.Status ?? "Active");
                        command.Parameters.AddWithValue("@isActive", brand.IsActive != false ? 1 : 0);
                        command.Parameters.AddWithValue("@id", brand.Id);
                        command.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? DBNull.Value);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error updating brand: {ex.Message}");
            }
        }

        /// <summary>
        /// Delete brand
        /// </summary>
        public void DeleteBrand(int id)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // Same scope rule as UpdateBrand: a brand visible only through the shared-row
                    // branch of the read filter is not deleted, and nothing reports that no row
                    // was removed.
                    var query = "DELETE FROM Brands WHERE Id = @id AND user_uuid = @user_uuid AND (@user_uuid <> '' OR user_id = @user_id)";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@id", id);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? DBNull.Value);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error deleting brand: {ex.Message}");
            }
        }

        /// <summary>
        /// Helper: Add brand only if name is not empty and doesn't exist
        /// </summary>
        public int AddBrandIfNotExists(string name)
        {
            // Blank or whitespace-only names return 0 without touching the database.
            if (string.IsNullOrWhiteSpace(name)) return 0;

            // The lookup uses the wider read filter, so an existing shared brand with this name
            // returns its Id instead of creating a per-user copy; the trimmed name is used for
            // both lookup and insert.
            var existing = GetBrandByName(name.Trim());
            if (existing != null) return existing.Id;

            var newBrand = new Brand { Name = name.Trim(), Status = "Active", IsActive = true, CreatedDate = DateTime.Now };
            return AddBrand(newBrand);
        }

        /// <summary>
        /// DBNull.ToString() gives an empty string, so a NULL uuid or Status becomes "" rather than
        /// the "Active" fallback; a NULL user_id becomes null, a NULL IsActive becomes false, and
        /// an unparsable CreatedDate becomes the current time.
        /// </summary>
        private Brand ReadBrand(MySqlDataReader reader)
        {
            return new Brand
            {
                user_id = reader["user_id"] == DBNull.Value ? null : Convert.ToInt32(reader["user_id"]),
                user_uuid = reader["user_uuid"]?.ToString() ?? string.Empty,
                Id = Convert.ToInt32(reader["Id"]),
                Name = reader["Name"]?.ToString() ?? string.Empty,
                Status = reader["Status"]?.ToString() ?? "Active",
                IsActive = reader["IsActive"] != DBNull.Value && Convert.ToBoolean(reader["IsActive"]),
                CreatedDate = DateTime.TryParse(reader["CreatedDate"]?.ToString(), out var createdDate) ? createdDate : DateTime.Now
            };
        }
    }
}
