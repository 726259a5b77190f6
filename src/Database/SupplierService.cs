/*
 * Reads and writes supplier rows in MySQL for the signed-in user. Each public method opens its own
 * connection, binds the caller's identity from CurrentUser.Instance, runs one statement and
 * rethrows any failure as a plain Exception with an operation prefix. The list and the count
 * filter through the shared Visible clause, while update and delete match on user_uuid alone, so a
 * row can be listed without being changeable. Insert and update bind the same supplier values
 * through AddFields, and ReadSupplier maps listed rows back.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using OBRENEX.Config;
using OBRENEX.Models;

namespace OBRENEX.Database
{
    public class SupplierService
    {
        private const string Visible = "(user_uuid = @user_uuid OR (@user_id IS NOT NULL AND user_id = @user_id) OR (COALESCE(user_uuid, '') = '' AND (user_id = @user_id OR user_id IS NULL)))";

        /// <summary>
        /// Get all suppliers
        /// </summary>
        public List<Supplier> GetAllSuppliers()
        {
            var list = new List<Supplier>();
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // The same visibility rule as BrandService: the user's own rows and unowned rows.
                    var query = "SELECT * FROM Suppliers WHERE " + Visible + " ORDER BY Name";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        AddUser(command);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Rows arrive sorted by Name; if mapping any row throws, the whole
                                // call fails and no partial list is returned.
                                list.Add(ReadSupplier(reader));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The new exception carries only the prefix plus the original message; the
                // original exception is not attached as its inner exception.
                throw new Exception($"Error retrieving suppliers: {ex.Message}");
            }
            return list;
        }

        /// <summary>
        /// Count active suppliers
        /// </summary>
        public int GetActiveSupplierCount()
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    var query = "SELECT COUNT(*) FROM Suppliers WHERE IsActive = 1 AND " + Visible;
                    using (var command = new MySqlCommand(query, connection))
                    {
                        AddUser(command);
                        // Convert.ToInt32 turns the driver's scalar result into an int; no
                        // matching rows gives 0.
                        return Convert.ToInt32(command.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error counting suppliers: {ex.Message}");
            }
        }

        /// <summary>
        /// Add new supplier
        /// </summary>
        public void AddSupplier(Supplier supplier)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    var query = @"INSERT INTO Suppliers (user_id, user_uuid, Name, ContactPerson, Phone, Email, Address, City, TaxNumber, CreditLimit, CurrentPayable, PaymentTerms, IsActive, CreatedDate)
                                     VALUES (@user_id, @user_uuid, @name, @contactPerson, @phone, @email, @address, @city, @taxNumber, @creditLimit, @currentPayable, @paymentTerms, @isActive, @createdDate)";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        // The new row is stamped with the caller's uuid and id; with no signed-in
                        // user these become an empty string and NULL.
                        AddUser(command);
                        AddFields(command, supplier);
                        // CreatedDate is bound as local-time text in yyyy-MM-dd HH:mm:ss form, and
                        // ReadSupplier reads it back with DateTime.TryParse.
                        command.Parameters.AddWithValue("@createdDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error adding supplier: {ex.Message}");
            }
        }

        /// <summary>
        /// Update supplier
        /// </summary>
        public void UpdateSupplier(Supplier supplier)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // Only the caller's own rows change, as in BrandService.
                    var query = @"UPDATE Suppliers SET Name = @name, ContactPerson = @contactPerson, Phone = @phone, Email = @email, Address = @address, City = @city,
                                     TaxNumber = @taxNumber, CreditLimit = @creditLimit, CurrentPayable = @currentPayable, PaymentTerms = @paymentTerms, IsActive = @isActive
                                     WHERE Id = @id AND user_uuid = @user_uuid";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        AddUser(command);
                        AddFields(command, supplier);
                        command.Parameters.AddWithValue("@id", supplier.Id);
                        // The affected-row count is not read, so an id that does not exist or has
                        // another uuid completes without error and changes nothing.
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error updating supplier: {ex.Message}");
            }
        }

        /// <summary>
        /// Delete supplier
        /// </summary>
        public void DeleteSupplier(int id)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    var query = "DELETE FROM Suppliers WHERE Id = @id AND user_uuid = @user_uuid";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@id", id);
                        // Bound here instead of through AddUser because this statement has no
                        // @user_id; with no user, the empty string matches rows whose uuid is an
                        // empty string, not NULL ones.
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error deleting supplier: {ex.Message}");
            }
        }

        private static void AddUser(MySqlCommand command)
        {
            command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
            command.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? CurrentUser.Instance?.Id ?? (object)DBNull.Value);
        }

        /// <summary>
        /// Shared by insert and update, so both statements must use these parameter names. Null
        /// strings are stored as empty strings and IsActive as 1 or 0.
        /// </summary>
        private static void AddFields(MySqlCommand command, Supplier supplier)
        {
            command.Parameters.AddWithValue("@name", supplier.Name ?? string.Empty);
            command.Parameters.AddWithValue("@contactPerson", supplier.ContactPerson ?? string.Empty);
            command.Parameters.AddWithValue("@phone", supplier.Phone ?? string.Empty);
            command.Parameters.AddWithValue("@email", supplier.Email ?? string.Empty);
            command.Parameters.AddWithValue("@address", supplier.Address ?? string.Empty);
            command.Parameters.AddWithValue("@city", supplier.City ?? string.Empty);
            command.Parameters.AddWithValue("@taxNumber", supplier.TaxNumber ?? string.Empty);
            command.Parameters.AddWithValue("@creditLimit", supplier.CreditLimit);
            command.Parameters.AddWithValue("@currentPayable", supplier.CurrentPayable);
            command.Parameters.AddWithValue("@paymentTerms", supplier.PaymentTerms ?? string.Empty);
            command.Parameters.AddWithValue("@isActive", supplier.IsActive ? 1 : 0);
        }

        /// <summary>
        /// SQL NULL arrives as DBNull, whose ToString is empty, so NULL text columns map to empty
        /// strings; NULL money columns become 0 and NULL IsActive becomes false. A CreatedDate that
        /// is NULL or does not parse becomes the current local time.
        /// </summary>
        private Supplier ReadSupplier(MySqlDataReader reader)
        {
            return new Supplier
            {
                Id = Convert.ToInt32(reader["Id"]),
                Name = reader["Name"]?.ToString() ?? string.Empty,
                ContactPerson = reader["ContactPerson"]?.ToString() ?? string.Empty,
                Phone = reader["Phone"]?.ToString() ?? string.Empty,
                Email = reader["Email"]?.ToString() ?? string.Empty,
                Address = reader["Address"]?.ToString() ?? string.Empty,
                City = reader["City"]?.ToString() ?? string.Empty,
                TaxNumber = reader["TaxNumber"]?.ToString() ?? string.Empty,
                CreditLimit = reader["CreditLimit"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["CreditLimit"]),
                CurrentPayable = reader["CurrentPayable"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["CurrentPayable"]),
                PaymentTerms = reader["PaymentTerms"]?.ToString() ?? string.Empty,
                IsActive = reader["IsActive"] != DBNull.Value && Convert.ToBoolean(reader["IsActive"]),
                CreatedDate = DateTime.TryParse(reader["CreatedDate"]?.ToString(), out var createdDate) ? createdDate : DateTime.Now
            };
        }
    }
}
