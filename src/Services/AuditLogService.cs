/*
 * Writes and reads rows of the AuditLogs MySQL table, opening a fresh connection per call from
 * DatabaseConfig.ConnectionString. Each write stamps the row with the session's CurrentUser
 * identifiers. Most reads, and the delete, filter on the current user_uuid, so callers see only
 * rows tagged with the signed-in account. GetOwnerAuditLogs instead gates on an owner-admin check
 * and matches rows by uuid or numeric id. GetAuditReport builds on GetAuditLogs to produce a
 * plain-text summary. Database failures are rethrown as a new Exception with a prefixed message,
 * except in TryLogAction, which swallows them.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using OBRENEX.Config;

namespace OBRENEX.Services
{
    public class AuditLogService
    {
        /// <summary>
        /// Takes the same arguments and defaults as LogAction. Any exception, including the
        /// rewrapped one LogAction throws, is written to debug output and dropped, so a failed
        /// audit write never reaches the caller.
        /// </summary>
        public void TryLogAction(int userId, string userName, string action, string entityType, int entityId, string details = "", string oldValue = "", string newValue = "", string ipAddress = "", string result = "Success")
        {
            try
            {
                LogAction(userId, userName, action, entityType, entityId, details, oldValue, newValue, ipAddress, result);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"AuditLogService.TryLogAction ignored: {ex.Message}");
            }
        }

        /// <summary>
        /// Inserts one audit row. It writes two identifier sets: user_id and user_uuid come from
        /// CurrentUser, while UserId comes from the userId argument. Null details, values and
        /// address become empty text and a null userName becomes Unknown. Action, entityType and
        /// result are passed as given.
        /// </summary>
        public void LogAction(int userId, string userName, string action, string entityType, int entityId,
            string details = "", string oldValue = "", string newValue = "", string ipAddress = "", string result = "Success")
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    string query = @"
                        INSERT INTO AuditLogs (user_id, user_uuid, UserId, UserName, Action, EntityType, EntityId, Details, 
                        OldValue, NewValue, ActionDate, IpAddress, Result, CreatedDate)
                        VALUES (@user_id, @user_uuid, @userId, @userName, @action, @entityType, @entityId, @details, 
                        @oldValue, @newValue, @actionDate, @ipAddress, @result, @createdDate);";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        // UserId is stored as NULL when the session user is an employee or when
                        // userId is zero or negative. For example, userId 7 from a non-employee
                        // stores 7, while userId 0 stores NULL. With no CurrentUser, IsEmployee
                        // counts as false.
                        object storedUserId = (CurrentUser.Instance?.IsEmployee ?? false) || userId <= 0 ? DBNull.Value : userId;
                        // Falls back to NULL when there is no CurrentUser or when its user_id is
                        // null.
                        command.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@userId", storedUserId);
                        command.Parameters.AddWithValue("@userName", userName ?? "Unknown");
                        command.Parameters.AddWithValue("@action", action);
                        command.Parameters.AddWithValue("@entityType", entityType);
                        command.Parameters.AddWithValue("@entityId", entityId);
                        command.Parameters.AddWithValue("@details", details ?? "");
                        command.Parameters.AddWithValue("@oldValue", oldValue ?? "");
                        command.Parameters.AddWithValue("@newValue", newValue ?? "");
                        // Dates are sent as local-time text in yyyy-MM-dd HH:mm:ss. ActionDate and
                        // CreatedDate each read the clock separately, so they can differ by a
                        // second at a boundary.
                        command.Parameters.AddWithValue("@actionDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        command.Parameters.AddWithValue("@ipAddress", ipAddress ?? "");
                        command.Parameters.AddWithValue("@result", result);
                        command.Parameters.AddWithValue("@createdDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                        command.ExecuteNonQuery();
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Only the message of the original exception is carried into the new one.
                throw new Exception("Error logging audit action: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns rows for the current user_uuid whose ActionDate lies between startDate and
        /// endDate, both ends inclusive, newest first. The bounds are sent as seconds-precision
        /// text, so an endDate at midnight leaves out the rest of that day. With no CurrentUser,
        /// the uuid filter uses an empty string.
        /// </summary>
        public List<AuditLog> GetAuditLogs(DateTime startDate, DateTime endDate)
        {
            List<AuditLog> logs = new List<AuditLog>();

            try
            {
                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    string query = @"
                        SELECT * FROM AuditLogs 
                        WHERE user_uuid = @user_uuid
                        AND ActionDate >= @startDate AND ActionDate <= @endDate
                        ORDER BY ActionDate DESC";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@startDate", startDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        command.Parameters.AddWithValue("@endDate", endDate.ToString("yyyy-MM-dd HH:mm:ss"));

                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A NULL UserId or EntityId maps to 0 and a NULL ActionDate maps
                                // to the current time. DateTime.Parse uses the current culture and
                                // throws on a value it cannot read, which surfaces as the
                                // rewrapped exception below.
                                logs.Add(new AuditLog
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    UserId = reader["UserId"] != DBNull.Value ? Convert.ToInt32(reader["UserId"]) : 0,
                                    UserName = reader["UserName"]?.ToString() ?? "",
                                    Action = reader["Action"]?.ToString() ?? "",
                                    EntityType = reader["EntityType"]?.ToString() ?? "",
                                    EntityId = reader["EntityId"] != DBNull.Value ? Convert.ToInt32(reader["EntityId"]) : 0,
                                    Details = reader["Details"]?.ToString() ?? "",
                                    OldValue = reader["OldValue"]?.ToString() ?? "",
                                    NewValue = reader["NewValue"]?.ToString() ?? "",
                                    ActionDate = reader["ActionDate"] != DBNull.Value ? DateTime.Parse(reader["ActionDate"].ToString()) : DateTime.Now,
                                    IpAddress = reader["IpAddress"]?.ToString() ?? "",
                                    Result = reader["Result"]?.ToString() ?? "Success"
                                });
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving audit logs: " + ex.Message);
            }

            return logs;
        }

        /// <summary>
        /// Returns an empty list without touching the database unless there is a CurrentUser who is
        /// an owner and whose Role equals admin, ignoring case.
        /// </summary>
        public List<AuditLog> GetOwnerAuditLogs(DateTime startDate, DateTime endDate)
        {
            List<AuditLog> logs = new List<AuditLog>();
            Models.User currentUser = CurrentUser.Instance;
            if (currentUser == null
                || !currentUser.is_owner
                || !string.Equals(currentUser.Role, "admin", StringComparison.OrdinalIgnoreCase))
            {
                return logs;
            }

            try
            {
                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // Rows match either the owner's uuid or the owner's numeric id, so rows
                    // written with only one of the two still appear. Ties on ActionDate are broken
                    // by Id, newest first.
                    string query = @"
                        SELECT Id, UserId, UserName, Action, EntityType, EntityId, Details,
                               OldValue, NewValue, ActionDate, IpAddress, Result
                        FROM AuditLogs
                        WHERE (user_uuid = @ownerUuid OR user_id = @ownerId)
                          AND ActionDate >= @startDate AND ActionDate <= @endDate
                        ORDER BY ActionDate DESC, Id DESC";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@ownerUuid", currentUser.user_uuid ?? string.Empty);
                        // Uses user_id when it has a value and the user's Id when it is null.
                        command.Parameters.AddWithValue("@ownerId", currentUser.user_id ?? currentUser.Id);
                        // Unlike the other reads, the bounds are passed as DateTime values rather
                        // than formatted text.
                        command.Parameters.AddWithValue("@startDate", startDate);
                        command.Parameters.AddWithValue("@endDate", endDate);

                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Rows go through MapAuditLog, which tolerates an ActionDate it
                                // cannot parse.
                                logs.Add(MapAuditLog(reader));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving owner audit logs: " + ex.Message);
            }

            return logs;
        }

        /// <summary>
        /// Converts the reader's current row into an AuditLog and expects all twelve columns named
        /// in GetOwnerAuditLogs' SELECT. A NULL or unparseable ActionDate becomes DateTime.MinValue
        /// instead of throwing, and NULL numeric columns become 0.
        /// </summary>
        private AuditLog MapAuditLog(MySqlDataReader reader)
        {
            return new AuditLog
            {
                Id = Convert.ToInt32(reader["Id"]),
                UserId = reader["UserId"] != DBNull.Value ? Convert.ToInt32(reader["UserId"]) : 0,
                UserName = reader["UserName"]?.ToString() ?? string.Empty,
                Action = reader["Action"]?.ToString() ?? string.Empty,
                EntityType = reader["EntityType"]?.ToString() ?? string.Empty,
                EntityId = reader["EntityId"] != DBNull.Value ? Convert.ToInt32(reader["EntityId"]) : 0,
                Details = reader["Details"]?.ToString() ?? string.Empty,
                OldValue = reader["OldValue"]?.ToString() ?? string.Empty,
                NewValue = reader["NewValue"]?.ToString() ?? string.Empty,
                ActionDate = reader["ActionDate"] != DBNull.Value && DateTime.TryParse(reader["ActionDate"].ToString(), out DateTime actionDate)
                    ? actionDate
                    : DateTime.MinValue,
                IpAddress = reader["IpAddress"]?.ToString() ?? string.Empty,
                Result = reader["Result"]?.ToString() ?? "Success"
            };
        }

        /// <summary>
        /// Works like GetAuditLogs, with an extra filter on the stored UserId column.
        /// </summary>
        public List<AuditLog> GetUserAuditLogs(int userId, DateTime startDate, DateTime endDate)
        {
            List<AuditLog> logs = new List<AuditLog>();

            try
            {
                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    string query = @"
                        SELECT * FROM AuditLogs 
                        WHERE user_uuid = @user_uuid
                        AND UserId = @userId AND ActionDate >= @startDate AND ActionDate <= @endDate
                        ORDER BY ActionDate DESC";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@userId", userId);
                        command.Parameters.AddWithValue("@startDate", startDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        command.Parameters.AddWithValue("@endDate", endDate.ToString("yyyy-MM-dd HH:mm:ss"));

                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // UserId is converted without a NULL check because the UserId =
                                // @userId condition cannot match a NULL column.
                                logs.Add(new AuditLog
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    UserId = Convert.ToInt32(reader["UserId"]),
                                    UserName = reader["UserName"]?.ToString() ?? "",
                                    Action = reader["Action"]?.ToString() ?? "",
                                    EntityType = reader["EntityType"]?.ToString() ?? "",
                                    EntityId = reader["EntityId"] != DBNull.Value ? Convert.ToInt32(reader["EntityId"]) : 0,
                                    Details = reader["Details"]?.ToString() ?? "",
                                    OldValue = reader["OldValue"]?.ToString() ?? "",
                                    NewValue = reader["NewValue"]?.ToString() ?? "",
                                    ActionDate = reader["ActionDate"] != DBNull.Value ? DateTime.Parse(reader["ActionDate"].ToString()) : DateTime.Now,
                                    IpAddress = reader["IpAddress"]?.ToString() ?? "",
                                    Result = reader["Result"]?.ToString() ?? "Success"
                                });
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving user audit logs: " + ex.Message);
            }

            return logs;
        }

        /// <summary>
        /// Returns every row of the current user_uuid for one entity type and id, newest first,
        /// with no date filter.
        /// </summary>
        public List<AuditLog> GetEntityAuditLogs(string entityType, int entityId)
        {
            List<AuditLog> logs = new List<AuditLog>();

            try
            {
                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    string query = @"
                        SELECT * FROM AuditLogs 
                        WHERE user_uuid = @user_uuid
                        AND EntityType = @entityType AND EntityId = @entityId
                        ORDER BY ActionDate DESC";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@entityType", entityType);
                        command.Parameters.AddWithValue("@entityId", entityId);

                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // This mapping reads no IpAddress or Result column, so those two
                                // properties are not set here.
                                logs.Add(new AuditLog
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    UserId = reader["UserId"] != DBNull.Value ? Convert.ToInt32(reader["UserId"]) : 0,
                                    UserName = reader["UserName"]?.ToString() ?? "",
                                    Action = reader["Action"]?.ToString() ?? "",
                                    EntityType = reader["EntityType"]?.ToString() ?? "",
                                    EntityId = reader["EntityId"] != DBNull.Value ? Convert.ToInt32(reader["EntityId"]) : 0,
                                    Details = reader["Details"]?.ToString() ?? "",
                                    OldValue = reader["OldValue"]?.ToString() ?? "",
                                    NewValue = reader["NewValue"]?.ToString() ?? "",
                                    ActionDate = reader["ActionDate"] != DBNull.Value ? DateTime.Parse(reader["ActionDate"].ToString()) : DateTime.Now
                                });
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving entity audit logs: " + ex.Message);
            }

            return logs;
        }

        // Delete old logs
        public void ClearOldLogs(int daysToKeep)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // Deletes the current user_uuid's rows whose ActionDate is earlier than the
                    // server's NOW() minus daysToKeep days. For example, 30 keeps the last 30
                    // days, 0 removes everything older than the present moment, and a negative
                    // value moves the cutoff into the future.
                    string query = @"
                        DELETE FROM AuditLogs 
                        WHERE user_uuid = @user_uuid
                        AND ActionDate < DATE_SUB(NOW(), INTERVAL @days DAY)";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@days", daysToKeep);
                        command.ExecuteNonQuery();
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error clearing old audit logs: " + ex.Message);
            }
        }

        // Generate audit report
        public string GetAuditReport(DateTime startDate, DateTime endDate)
        {
            // The report covers exactly the rows GetAuditLogs returns, so it is limited to the
            // current user_uuid and throws the same rewrapped exceptions.
            List<AuditLog> logs = GetAuditLogs(startDate, endDate);
            // The header formats dates as dd/MM/yyyy, and the verbatim string begins with a line
            // break.
            string report = $@"
AUDIT LOG REPORT
Generated: {DateTime.Now:dd/MM/yyyy HH:mm}
Period: {startDate:dd/MM/yyyy} to {endDate:dd/MM/yyyy}

Total Actions: {logs.Count}
";

            // Group by action
            var actionGroups = new Dictionary<string, int>();
            foreach (var log in logs)
            {
                // Mapping never leaves Action null, so it is always a usable dictionary key. For
                // example, the actions Create, Create, Delete yield the lines Create: 2 and
                // Delete: 1.
                if (!actionGroups.ContainsKey(log.Action))
                    actionGroups[log.Action] = 0;
                actionGroups[log.Action]++;
            }

            report += "\n=== ACTIONS SUMMARY ===\n";
            foreach (var group in actionGroups)
            {
                report += $"{group.Key}: {group.Value}\n";
            }

            // Group by entity type
            var entityGroups = new Dictionary<string, int>();
            foreach (var log in logs)
            {
                // Counts the same way as the action summary, keyed by EntityType, which mapping
                // also never leaves null.
                if (!entityGroups.ContainsKey(log.EntityType))
                    entityGroups[log.EntityType] = 0;
                entityGroups[log.EntityType]++;
            }

            report += "\n=== ENTITY TYPES SUMMARY ===\n";
            foreach (var group in entityGroups)
            {
                report += $"{group.Key}: {group.Value}\n";
            }

            return report;
        }
    }
}
