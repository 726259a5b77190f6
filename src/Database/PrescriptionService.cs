/*
 * Stores prescriptions in the MySQL Prescriptions table, lists the current user's unprepared ones
 * and marks them prepared. CreatePrescription first gets a unique Rx number from
 * GeneratePrescriptionNumber on its own connection, then inserts the row and returns its id.
 * GetPendingPrescriptions maps rows through ReadPrescriptionFromReader. Each method opens its own
 * connection, and failures in the public methods are rethrown as a plain Exception with a message
 * prefix.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using OBRENEX.Models;

using OBRENEX.Config;

namespace OBRENEX.Database
{
    public class PrescriptionService
    {
        /// <summary>
        /// Returns the new row id from LAST_INSERT_ID. PrescriptionNumber and CreatedDate are set
        /// on the caller's object before the insert, so they stay set even if the insert fails.
        /// </summary>
        public int CreatePrescription(Prescription prescription)
        {
            try
            {
                // Rx numbers use the full date plus four hex characters from a new GUID. This
                // gives 65536 possible suffixes per day, and a number already stored is
                // regenerated.
                prescription.PrescriptionNumber = GeneratePrescriptionNumber();
                prescription.CreatedDate = DateTime.Now;

                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    // Like invoices, the prescription insert writes the user_uuid of the current user.
                    string query = @"
                        INSERT INTO Prescriptions (PrescriptionNumber, DoctorName, PatientName, PatientPhone, 
                        PrescriptionDate, ProductDetails, DaysSupply, TotalCost, IsPrepared, CreatedDate, user_uuid)
                        VALUES (@prescriptionNumber, @doctorName, @patientName, @patientPhone, 
                        @prescriptionDate, @ProductDetails, @daysSupply, @totalCost, @isPrepared, @createdDate, @user_uuid);
                        SELECT LAST_INSERT_ID();";

                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@prescriptionNumber", prescription.PrescriptionNumber);
                        cmd.Parameters.AddWithValue("@doctorName", prescription.DoctorName);
                        cmd.Parameters.AddWithValue("@patientName", prescription.PatientName);
                        cmd.Parameters.AddWithValue("@patientPhone", prescription.PatientPhone ?? "");
                        // Only the date part is stored; the yyyy-MM-dd format drops any time of
                        // day on PrescriptionDate.
                        cmd.Parameters.AddWithValue("@prescriptionDate", prescription.PrescriptionDate.ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("@ProductDetails", prescription.ProductDetails);
                        cmd.Parameters.AddWithValue("@daysSupply", prescription.DaysSupply);
                        cmd.Parameters.AddWithValue("@totalCost", prescription.TotalCost);
                        // The bool is sent as 1 or 0, the same values GetPendingPrescriptions
                        // filters on and MarkPrescriptionAsComplete writes.
                        cmd.Parameters.AddWithValue("@isPrepared", prescription.IsPrepared ? 1 : 0);
                        cmd.Parameters.AddWithValue("@createdDate", prescription.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");

                        return Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error creating prescription: {ex.Message}");
            }
        }

        /// <summary>
        /// Repeats until the COUNT query finds no stored row with the candidate, reusing one open
        /// connection for every try. Unlike invoice numbers, the check spans the whole table rather
        /// than one user_uuid, so Rx numbers are unique across all users.
        /// </summary>
        private string GeneratePrescriptionNumber()
        {
            string number;
            using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                conn.Open();
                while (true)
                {
                    // The first four characters of a GUID's default string form are hex digits,
                    // and ToUpper turns them into capitals, giving the shape RX-yyyyMMdd-XXXX.
                    number = "RX-" + DateTime.Now.ToString("yyyyMMdd") + "-" + Guid.NewGuid().ToString().Substring(0, 4).ToUpper();
                    using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM Prescriptions WHERE PrescriptionNumber = @n", conn))
                    {
                        cmd.Parameters.AddWithValue("@n", number);
                        if (Convert.ToInt64(cmd.ExecuteScalar()) == 0) break;
                    }
                }
            }
            return number;
        }

        /// <summary>
        /// Lists unprepared prescriptions of the current account, filtered by user_uuid, matching
        /// the filter used by MarkPrescriptionAsComplete.
        /// </summary>
        public List<Prescription> GetPendingPrescriptions()
        {
            var prescriptions = new List<Prescription>();
            try
            {
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    // Newest PrescriptionDate first; rows with equal dates have no fixed order.
                    string query = "SELECT * FROM Prescriptions WHERE IsPrepared = 0 AND user_uuid = @user_uuid ORDER BY PrescriptionDate DESC";
                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                prescriptions.Add(ReadPrescriptionFromReader(reader));
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error retrieving prescriptions: {ex.Message}");
            }
            return prescriptions;
        }

        /// <summary>
        /// Sets IsPrepared to 1 only on a row with this id owned by the current user. An unknown id
        /// or another user's row changes nothing and raises no error, because the affected-row
        /// count is not checked.
        /// </summary>
        public void MarkPrescriptionAsComplete(int prescriptionId)
        {
            try
            {
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    string query = "UPDATE Prescriptions SET IsPrepared = 1 WHERE Id = @id AND user_uuid = @user_uuid";
                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@id", prescriptionId);
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        cmd.ExecuteNonQuery();
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error updating prescription: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps the current row. NULL DaysSupply and TotalCost become 0, and NULL text becomes an
        /// empty string through ToString. IsPrepared is read with Convert.ToBoolean, so any nonzero
        /// value is true. CreatedDate is not read, so it keeps the model default.
        /// </summary>
        private Prescription ReadPrescriptionFromReader(MySqlDataReader reader)
        {
            return new Prescription
            {
                Id = Convert.ToInt32(reader["Id"]),
                PrescriptionNumber = reader["PrescriptionNumber"].ToString(),
                DoctorName = reader["DoctorName"].ToString(),
                PatientName = reader["PatientName"].ToString(),
                PatientPhone = reader["PatientPhone"].ToString(),
                PrescriptionDate = DateTime.Parse(reader["PrescriptionDate"].ToString()),
                ProductDetails = reader["ProductDetails"].ToString(),
                DaysSupply = reader["DaysSupply"] != DBNull.Value ? Convert.ToInt32(reader["DaysSupply"]) : 0,
                TotalCost = reader["TotalCost"] != DBNull.Value ? Convert.ToDecimal(reader["TotalCost"]) : 0,
                IsPrepared = Convert.ToBoolean(reader["IsPrepared"])
            };
        }
    }
}
