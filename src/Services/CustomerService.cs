/*
 * Reads and writes rows of the Customers table, scoped to the signed-in user through
 * CurrentUser.Instance. Every query either filters on that user's user_uuid or stamps it onto the
 * row. Each method opens its own connection and lets database exceptions reach the caller
 * unwrapped. Deletion only clears IsActive, and both read methods filter on IsActive = 1, so
 * deleted customers drop out of lists and counts. Credit and balance changes are applied as deltas
 * inside SQL instead of as values the caller computed.
 */
using System;
using System.Collections.Generic;
using OBRENEX.Config;
using OBRENEX.Models;
using MySql.Data.MySqlClient;

namespace OBRENEX.Services
{
    public class CustomerService
    {
        public int GetActiveCustomerCount()
        {
            // With no current user the empty string is bound instead, so only rows whose user_uuid
            // is empty are counted.
            string uuid = CurrentUser.Instance?.user_uuid ?? "";
            using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                conn.Open();
                // Multi-user filter: only count customers belonging to this user
                using var cmd = new MySqlCommand("SELECT COUNT(*) FROM Customers WHERE IsActive = 1 AND user_uuid = @user_uuid", conn);
                cmd.Parameters.AddWithValue("@user_uuid", uuid);
                // COUNT(*) comes back from ExecuteScalar as a 64-bit integer, so it is converted
                // to int here.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Loads every active customer of the current user. The user_id and LastPurchaseDate
        /// columns are checked for DBNull, while CurrentCredit, RemainingBalance and CreatedDate
        /// must not be NULL, because Convert throws on DBNull.
        /// </summary>
        public List<Customer> GetAllCustomers()
        {
            List<Customer> customers = new();
            string uuid = CurrentUser.Instance?.user_uuid ?? "";

            using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                conn.Open();
                // Multi-user filter: only load customers belonging to this user
                using var cmd = new MySqlCommand(
                    "SELECT * FROM Customers WHERE IsActive = 1 AND user_uuid = @user_uuid", conn);
                cmd.Parameters.AddWithValue("@user_uuid", uuid);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        customers.Add(new Customer
                        {
                            Id = Convert.ToInt32(reader["Id"]),
                            user_id = reader["user_id"] == System.DBNull.Value
                                ? (int?)null
                                : Convert.ToInt32(reader["user_id"]),
                            user_uuid = reader["user_uuid"]?.ToString(),
                            Name = reader["Name"].ToString(),
                            PhoneNumber = reader["PhoneNumber"].ToString(),
                            Email = reader["Email"].ToString(),
                            Address = reader["Address"].ToString(),
                            City = reader["City"].ToString(),
                            LicenseNumber = reader["LicenseNumber"]?.ToString() ?? "",
                            CurrentCredit = Convert.ToDecimal(reader["CurrentCredit"]),
                            RemainingBalance = Convert.ToDecimal(reader["RemainingBalance"]),
                            CreatedDate = Convert.ToDateTime(reader["CreatedDate"]),
                            LastPurchaseDate = reader["LastPurchaseDate"] == System.DBNull.Value
                                ? (DateTime?)null
                                : Convert.ToDateTime(reader["LastPurchaseDate"]),
                            IsActive = Convert.ToBoolean(reader["IsActive"])
                        });
                    }
                }
                conn.Close();
            }
            return customers;
        }

        /// <summary>
        /// Inserts the customer under the current user, ignoring any user_id or user_uuid already
        /// on the object. Null optional text fields are stored as empty strings, and the new Id is
        /// not written back to the customer.
        /// </summary>
        public void AddCustomer(Customer customer)
        {
            using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                conn.Open();
                string query = @"
                    INSERT INTO Customers (user_id, user_uuid, Name, PhoneNumber, Email, Address, City, LicenseNumber, CurrentCredit, RemainingBalance, CreatedDate, IsActive)
                    VALUES (@user_id, @user_uuid, @name, @phone, @email, @address, @city, @licenseNumber, @currentCredit, @remainingBalance, @createdDate, @isActive)";

                using var cmd = new MySqlCommand(query, conn);
                // Multi-user: stamp with current user's ID and UUID
                cmd.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? CurrentUser.Instance?.Id ?? (object)System.DBNull.Value);
                cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                cmd.Parameters.AddWithValue("@name", customer.Name);
                cmd.Parameters.AddWithValue("@phone", customer.PhoneNumber);
                cmd.Parameters.AddWithValue("@email", customer.Email ?? "");
                cmd.Parameters.AddWithValue("@address", customer.Address ?? "");
                cmd.Parameters.AddWithValue("@city", customer.City ?? "");
                cmd.Parameters.AddWithValue("@licenseNumber", customer.LicenseNumber ?? "");
                cmd.Parameters.AddWithValue("@currentCredit", customer.CurrentCredit);
                cmd.Parameters.AddWithValue("@remainingBalance", customer.RemainingBalance);
                cmd.Parameters.AddWithValue("@createdDate", customer.CreatedDate);
                cmd.Parameters.AddWithValue("@isActive", customer.IsActive);
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// The WHERE clause matches only a row that already belongs to the current user's
        /// user_uuid, so a customer of another user is left untouched and no error is raised.
        /// CreatedDate, IsActive and LastPurchaseDate are not changed.
        /// </summary>
        public void UpdateCustomer(Customer customer)
        {
            using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                conn.Open();
                string query = @"
                    UPDATE Customers 
                    SET Name = @name, 
                        PhoneNumber = @phone, 
                        Email = @email, 
                        Address = @address, 
                        City = @city, 
                        LicenseNumber = @licenseNumber,
                        CurrentCredit = @currentCredit,
                        RemainingBalance = @remainingBalance,
                        user_id = @user_id,
                        user_uuid = @user_uuid
                    WHERE Id = @id AND user_uuid = @user_uuid";

                using var cmd = new MySqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@name", customer.Name);
                cmd.Parameters.AddWithValue("@phone", customer.PhoneNumber);
                cmd.Parameters.AddWithValue("@email", customer.Email ?? "");
                cmd.Parameters.AddWithValue("@address", customer.Address ?? "");
                cmd.Parameters.AddWithValue("@city", customer.City ?? "");
                cmd.Parameters.AddWithValue("@licenseNumber", customer.LicenseNumber ?? "");
                cmd.Parameters.AddWithValue("@currentCredit", customer.CurrentCredit);
                cmd.Parameters.AddWithValue("@remainingBalance", customer.RemainingBalance);
                cmd.Parameters.AddWithValue("@id", customer.Id);
                // user_id is rewritten with the same fallback chain that AddCustomer uses.
                cmd.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? CurrentUser.Instance?.Id ?? (object)System.DBNull.Value);
                cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Soft delete: the row stays in the table with IsActive set to 0, and nothing happens for
        /// a customer of another user.
        /// </summary>
        public void DeleteCustomer(int customerId)
        {
            using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                conn.Open();
                using var cmd = new MySqlCommand("UPDATE Customers SET IsActive = 0 WHERE Id = @id AND user_uuid = @user_uuid", conn);
                cmd.Parameters.AddWithValue("@id", customerId);
                cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Adds a delta in SQL, so callers never read and write back a stale total. Example: a
        /// credit of 500 plus 250 becomes 750, and a negative value lowers the credit with no lower
        /// bound checked.
        /// </summary>
        public void UpdateCustomerCredit(int customerId, decimal additionalCredit)
        {
            using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                conn.Open();
                using var cmd = new MySqlCommand("UPDATE Customers SET CurrentCredit = CurrentCredit + @additionalCredit WHERE Id = @id AND user_uuid = @user_uuid", conn);
                cmd.Parameters.AddWithValue("@additionalCredit", additionalCredit);
                cmd.Parameters.AddWithValue("@id", customerId);
                cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Works like UpdateCustomerCredit on RemainingBalance: a balance of 1200 with -200 becomes
        /// 1000.
        /// </summary>
        public void UpdateRemainingBalance(int customerId, decimal additionalBalance)
        {
            using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                conn.Open();
                using var cmd = new MySqlCommand(
                    "UPDATE Customers SET RemainingBalance = RemainingBalance + @additionalBalance WHERE Id = @id AND user_uuid = @user_uuid", conn);
                cmd.Parameters.AddWithValue("@additionalBalance", additionalBalance);
                cmd.Parameters.AddWithValue("@id", customerId);
                cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }
    }
}
