/*
 * Manages a customer loyalty program kept in the MySQL tables LoyaltyMembers and RewardCoupons.
 * Each database method opens its own connection from DatabaseConfig.ConnectionString and runs
 * parameterized SQL. Any failure is rethrown as a plain Exception that carries only a prefixed
 * copy of the original message. A purchase goes through AddPointsAndUpdateStats, which reads the
 * member's current total through GetMemberById, picks a tier with GetMembershipTier and writes
 * points, spend and tier in one UPDATE. RedeemPoints and ValidateAndUseCoupon guard their changes
 * with conditional WHERE clauses. GetLoyaltyReport formats any member list, such as the one
 * GetMembersOnThreshold returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using OBRENEX.Config;
using OBRENEX.Models;

namespace OBRENEX.Services
{
    public class CustomerLoyaltyService
    {
        private const int BronzeThreshold = 1000;
        /// <summary>
        /// Inclusive lower bounds on cumulative TotalSpent, tested from the highest down by
        /// GetMembershipTier; for example 4999.99 is Bronze and exactly 5000 is Silver.
        /// GetMembersOnThreshold also binds the Silver and Gold values.
        /// </summary>
        private const int SilverThreshold = 5000;
        private const int GoldThreshold = 15000;
        private const int PlatinumThreshold = 50000;
        private const decimal PointsPerRupee = 0.1m; // 1 point per 10 rupees

        /// <summary>
        /// Inserts a new member with zero points, spend and purchases, tier Bronze and active flag
        /// 1. A null email is stored as an empty string. Nothing here checks whether a member with
        /// the same phone already exists.
        /// </summary>
        public void RegisterMember(string name, string phone, string? email)
        {
            try
            {
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    string query = @"
                        INSERT INTO LoyaltyMembers (Name, Phone, Email, LoyaltyPoints, TotalSpent, 
                        TotalPurchases, MembershipTier, JoinDate, IsActive)
                        VALUES (@name, @phone, @email, 0, 0, 0, 'Bronze', @joinDate, 1);";

                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@name", name);
                        cmd.Parameters.AddWithValue("@phone", phone);
                        cmd.Parameters.AddWithValue("@email", email ?? "");
                        // The join time is sent as text from the local clock; GetMemberByPhone
                        // later reads it back with DateTime.Parse.
                        cmd.Parameters.AddWithValue("@joinDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.ExecuteNonQuery();
                    }
                    // The using block disposes the connection even when an exception skips this
                    // Close.
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // Only the message survives; the original exception type and stack trace are not
                // attached as an InnerException.
                throw new Exception($"Error registering member: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the first row the reader yields for this phone, or null when none matches. The
        /// query has no ORDER BY, so if several rows share a phone, which one comes back is not
        /// fixed.
        /// </summary>
        public LoyaltyMember GetMemberByPhone(string phone)
        {
            try
            {
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    string query = "SELECT * FROM LoyaltyMembers WHERE Phone = @phone";
                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@phone", phone);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // A NULL Email becomes an empty string, because DBNull.ToString
                                // returns "". JoinDate goes through its string form and is parsed
                                // with the current culture, and IsActive is true for any nonzero
                                // value.
                                return new LoyaltyMember
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    Name = reader["Name"].ToString(),
                                    Phone = reader["Phone"].ToString(),
                                    Email = reader["Email"].ToString(),
                                    LoyaltyPoints = Convert.ToInt32(reader["LoyaltyPoints"]),
                                    TotalSpent = Convert.ToDecimal(reader["TotalSpent"]),
                                    TotalPurchases = Convert.ToInt32(reader["TotalPurchases"]),
                                    MembershipTier = reader["MembershipTier"].ToString(),
                                    JoinDate = DateTime.Parse(reader["JoinDate"].ToString()),
                                    IsActive = Convert.ToBoolean(reader["IsActive"])
                                };
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error getting member: {ex.Message}");
            }
            // Reached only when the reader found no row; returning inside the using block above
            // also disposes the connection.
            return null;
        }

        /// <summary>
        /// Adds earned points, the amount and one purchase to the member's totals, and rewrites the
        /// tier from the new total.
        /// </summary>
        public void AddPointsAndUpdateStats(int memberId, decimal purchaseAmount)
        {
            try
            {
                // The cast truncates toward zero: 1234.56 rupees gives 123.456, which becomes 123
                // points, and 9.99 rupees earns 0.
                int pointsEarned = (int)(purchaseAmount * PointsPerRupee);

                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    string query = @"
                        UPDATE LoyaltyMembers 
                        SET LoyaltyPoints = LoyaltyPoints + @points,
                            TotalSpent = TotalSpent + @amount,
                            TotalPurchases = TotalPurchases + 1,
                            LastPurchaseDate = @lastPurchaseDate,
                            MembershipTier = @tier
                        WHERE Id = @memberId;";

                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        // GetMemberById opens a second connection. If no member has this id it
                        // returns null, so reading TotalSpent throws; the catch below reports that
                        // as "Error updating member points". Example: a stored total of 4800 plus
                        // a purchase of 300 gives 5100, which makes the tier Silver. The tier
                        // comes from the total as read here, while TotalSpent itself is
                        // incremented inside the UPDATE.
                        decimal newTotal = GetMemberById(memberId).TotalSpent + purchaseAmount;
                        string newTier = GetMembershipTier(newTotal);

                        cmd.Parameters.AddWithValue("@points", pointsEarned);
                        cmd.Parameters.AddWithValue("@amount", purchaseAmount);
                        cmd.Parameters.AddWithValue("@lastPurchaseDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@tier", newTier);
                        cmd.Parameters.AddWithValue("@memberId", memberId);
                        cmd.ExecuteNonQuery();
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error updating member points: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the rupee value of the redeemed points only after the database decrement
        /// succeeds. Every exception raised in the method, its own "Insufficient loyalty points"
        /// included, reaches the caller prefixed with "Error redeeming points: ".
        /// </summary>
        public decimal RedeemPoints(int memberId, int points)
        {
            try
            {
                var member = GetMemberById(memberId);
                // The decrement below only applies while the balance still covers the points, so
                // concurrent redemptions cannot drive the balance below zero. A zero or negative
                // points value passes this check.
                if (member == null || member.LoyaltyPoints < points)
                    throw new Exception("Insufficient loyalty points");

                // For example 250 points gives a discount of 250.00.
                decimal discountValue = points * 1.0m; // 1 point = 1 rupee discount

                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    string query = @"
                        UPDATE LoyaltyMembers 
                        SET LoyaltyPoints = LoyaltyPoints - @points
                        WHERE Id = @memberId AND LoyaltyPoints >= @points;";

                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@points", points);
                        cmd.Parameters.AddWithValue("@memberId", memberId);
                        // Zero affected rows means the row is missing or its balance has fallen
                        // below the requested points since the read above. The same message is
                        // raised in both cases.
                        if (cmd.ExecuteNonQuery() == 0)
                            throw new Exception("Insufficient loyalty points");
                    }
                    conn.Close();
                }
                return discountValue;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error redeeming points: {ex.Message}");
            }
        }

        /// <summary>
        /// Stores a new unused coupon for the member. The discount value and type are saved as
        /// given and are not interpreted here.
        /// </summary>
        public void IssueCoupon(int memberId, decimal discountValue, string discountType, int validDays, string description)
        {
            try
            {
                // The code is generated before any connection opens, and its uniqueness rests on
                // the GUID fragment it contains.
                string couponCode = GenerateCouponCode();

                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    string query = @"
                        INSERT INTO RewardCoupons (MemberId, CouponCode, Description, DiscountValue, 
                        DiscountType, ExpiryDate, IsUsed, CreatedDate)
                        VALUES (@memberId, @couponCode, @description, @discountValue, 
                        @discountType, @expiryDate, 0, @createdDate);";

                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@memberId", memberId);
                        cmd.Parameters.AddWithValue("@couponCode", couponCode);
                        cmd.Parameters.AddWithValue("@description", description);
                        cmd.Parameters.AddWithValue("@discountValue", discountValue);
                        cmd.Parameters.AddWithValue("@discountType", discountType);
                        // The expiry has no time part: validDays 0 expires today, which
                        // ValidateAndUseCoupon still accepts until the day ends, and a negative
                        // value gives an already expired coupon.
                        cmd.Parameters.AddWithValue("@expiryDate", DateTime.Now.AddDays(validDays).ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("@createdDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.ExecuteNonQuery();
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error issuing coupon: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true after marking a found coupon as used and false when no coupon has this
        /// code. A used or expired coupon throws instead, and the message is wrapped by the catch
        /// below.
        /// </summary>
        public bool ValidateAndUseCoupon(string couponCode)
        {
            try
            {
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    string query = "SELECT * FROM RewardCoupons WHERE CouponCode = @code";
                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@code", couponCode);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                DateTime expiryDate = DateTime.Parse(reader["ExpiryDate"].ToString());
                                if (Convert.ToBoolean(reader["IsUsed"]))
                                    throw new Exception("Coupon already used");
                                // Compared by date, so a coupon is good through its expiry day.
                                if (expiryDate.Date < DateTime.Today)
                                    throw new Exception("Coupon expired");

                                // The reader must be closed before another command runs on the
                                // same connection, because MySqlConnection allows only one open
                                // reader at a time.
                                reader.Close();

                                // Mark as used
                                using (var updateCmd = new MySqlCommand("UPDATE RewardCoupons SET IsUsed = 1 WHERE CouponCode = @code AND IsUsed = 0", conn))
                                {
                                    updateCmd.Parameters.AddWithValue("@code", couponCode);
                                    // The IsUsed = 0 condition means that if another call marks
                                    // the coupon used between the read and this update, no row
                                    // changes and this call reports it as already used, so each
                                    // coupon is consumed at most once.
                                    if (updateCmd.ExecuteNonQuery() == 0)
                                        throw new Exception("Coupon already used");
                                }
                                return true;
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error validating coupon: {ex.Message}");
            }
            // Reached only when no coupon row matched the code.
            return false;
        }

        /// <summary>
        /// Returns active members ordered by TotalSpent, highest first. Email, JoinDate and
        /// IsActive are not read here, so they keep the default values of LoyaltyMember.
        /// </summary>
        public List<LoyaltyMember> GetMembersOnThreshold()
        {
            try
            {
                List<LoyaltyMember> members = new();
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    // The Gold condition is covered by the Silver one, so the filter is in effect
                    // TotalSpent >= 5000.
                    string query = @"
                        SELECT * FROM LoyaltyMembers 
                        WHERE (TotalSpent >= @goldThreshold OR TotalSpent >= @silverThreshold) 
                        AND IsActive = 1
                        ORDER BY TotalSpent DESC";

                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@goldThreshold", GoldThreshold);
                        cmd.Parameters.AddWithValue("@silverThreshold", SilverThreshold);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                members.Add(new LoyaltyMember
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    Name = reader["Name"].ToString(),
                                    Phone = reader["Phone"].ToString(),
                                    TotalSpent = Convert.ToDecimal(reader["TotalSpent"]),
                                    LoyaltyPoints = Convert.ToInt32(reader["LoyaltyPoints"]),
                                    TotalPurchases = Convert.ToInt32(reader["TotalPurchases"]),
                                    MembershipTier = reader["MembershipTier"].ToString()
                                });
                            }
                        }
                    }
                    conn.Close();
                }
                return members;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error getting members on threshold: {ex.Message}");
            }
        }

        /// <summary>
        /// Same mapping as GetMemberByPhone, except that JoinDate and IsActive are not set; returns
        /// null when no row has this id. Its errors are wrapped here and again by the caller,
        /// giving messages such as "Error updating member points: Error getting member: ...".
        /// </summary>
        private LoyaltyMember GetMemberById(int memberId)
        {
            try
            {
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    string query = "SELECT * FROM LoyaltyMembers WHERE Id = @id";
                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@id", memberId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return new LoyaltyMember
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    Name = reader["Name"].ToString(),
                                    Phone = reader["Phone"].ToString(),
                                    Email = reader["Email"].ToString(),
                                    LoyaltyPoints = Convert.ToInt32(reader["LoyaltyPoints"]),
                                    TotalSpent = Convert.ToDecimal(reader["TotalSpent"]),
                                    TotalPurchases = Convert.ToInt32(reader["TotalPurchases"]),
                                    MembershipTier = reader["MembershipTier"].ToString()
                                };
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error getting member: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// The first bound that matches wins: 15000 and 49999.99 give Gold, 50000 gives Platinum,
        /// and zero or negative totals give Bronze.
        /// </summary>
        private string GetMembershipTier(decimal totalSpent)
        {
            if (totalSpent >= PlatinumThreshold) return "Platinum";
            if (totalSpent >= GoldThreshold) return "Gold";
            if (totalSpent >= SilverThreshold) return "Silver";
            return "Bronze";
        }

        /// <summary>
        /// Builds the code from the local date as yyMMdd and the first six characters of a new GUID
        /// in default format, which are hex digits, uppercased.
        /// </summary>
        private string GenerateCouponCode()
        {
            return $"COUP-{DateTime.Now:yyMMdd}-{Guid.NewGuid().ToString().Substring(0, 6).ToUpper()}";
        }

        /// <summary>
        /// Builds the report from whatever list is passed in.
        /// </summary>
        public string GetLoyaltyReport(List<LoyaltyMember> members)
        {
            // Tier counts use exact string matches, so a member with any other tier string counts
            // in Total Members but in no tier line. Average throws on an empty sequence, so an
            // empty list shows 0.00 instead, and the Generated time comes from the local clock.
            string report = $@"
╔═══════════════════════════════════════════════╗
║       CUSTOMER LOYALTY PROGRAM REPORT         ║
║       Generated: {DateTime.Now:dd/MM/yyyy HH:mm}       ║
╚═══════════════════════════════════════════════╝

MEMBERSHIP STATISTICS
─────────────────────────────────────────────────
Total Members:          {members.Count}
Bronze Members:         {members.Count(m => m.MembershipTier == "Bronze")}
Silver Members:         {members.Count(m => m.MembershipTier == "Silver")}
Gold Members:           {members.Count(m => m.MembershipTier == "Gold")}
Platinum Members:       {members.Count(m => m.MembershipTier == "Platinum")}

SPENDING STATISTICS
─────────────────────────────────────────────────
Total Revenue (Members): PKR {members.Sum(m => m.TotalSpent):F2}
Average Member Value:   PKR {(members.Count > 0 ? members.Average(m => m.TotalSpent) : 0):F2}
Total Loyalty Points:   {members.Sum(m => m.LoyaltyPoints)}

TOP SPENDING MEMBERS
─────────────────────────────────────────────────
";
            int rank = 1;
            // The list is re-sorted here regardless of input order; ties keep their input order
            // because OrderByDescending is stable, and fewer than ten members are all listed,
            // ranked from 1.
            foreach (var member in members.OrderByDescending(m => m.TotalSpent).Take(10))
            {
                report += $"{rank}. {member.Name} ({member.MembershipTier})\n";
                report += $"   Spent: PKR {member.TotalSpent:F2} | Points: {member.LoyaltyPoints} | Purchases: {member.TotalPurchases}\n";
                rank++;
            }

            return report;
        }
    }
}
