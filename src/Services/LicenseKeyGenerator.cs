using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace OBRENEX.Services
{
    /// <summary>
    /// Signs the local businesses row so that an edit of a signed field is found at login,
    /// and makes the 7-day trial key of an offline registration. It never makes a full licence.
    /// </summary>
    public static class LicenseKeyGenerator
    {
        private static readonly byte[] SigningKey = Encoding.UTF8.GetBytes("OBRENEX|businesses-row|v1");

        public class TrialLicense
        {
            public string Key { get; set; }
            public string Type { get; set; }
            public DateTime ExpiryDate { get; set; }
        }

        /// <summary>
        /// A trial key that expires after the given days.
        /// </summary>
        public static TrialLicense GenerateTrialLicense(int days)
        {
            var hex = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            return new TrialLicense
            {
                Key = $"TRIAL-{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}",
                Type = "trial",
                ExpiryDate = DateTime.Now.AddDays(days)
            };
        }

        /// <summary>
        /// The expiry in the form the login check reads it back ("yyyy-MM-dd HH:mm:ss");
        /// null when blank or not a date.
        /// </summary>
        public static string? NormalizeExpiry(string? expiry)
        {
            if (string.IsNullOrWhiteSpace(expiry))
                return null;

            return DateTime.TryParse(expiry.Trim(), out var parsed)
                ? parsed.ToString("yyyy-MM-dd HH:mm:ss")
                : null;
        }

        /// <summary>
        /// Signature of a businesses row as stored (user_id may be null, a number or a string).
        /// </summary>
        public static string ComputeBusinessRowSignatureForRecord(
            object? userId, string userUuid, string name, string ownerName, string phone, string city,
            string licenseKey, string status, string licenseStatus, string licenseType, string? licenseExpiry, string deviceUuid)
        {
            var userIdText = userId == null || userId == DBNull.Value
                ? string.Empty
                : Convert.ToString(userId, CultureInfo.InvariantCulture);

            return Sign("row", userIdText, userUuid, name, ownerName, phone, city,
                licenseKey, status, licenseStatus, licenseType, licenseExpiry, deviceUuid);
        }

        public static bool VerifyBusinessRowSignature(
            string signature, string userId, string userUuid, string name, string ownerName, string phone, string city,
            string licenseKey, string status, string licenseStatus, string licenseType, string licenseExpiry, string deviceUuid)
        {
            return Matches(signature, ComputeBusinessRowSignatureForRecord(userId, userUuid, name, ownerName, phone, city,
                licenseKey, status, licenseStatus, licenseType, licenseExpiry, deviceUuid));
        }

        /// <summary>
        /// Signature over the licence fields and the business details, without user_id.
        /// </summary>
        public static string ComputeBusinessRowSignature(
            string userUuid, string deviceUuid, string name, string ownerName, string phone, string city, string address,
            string usageStatus, string licenseStatus, string licenseType, string licenseKey, string machineId,
            string? licenseExpiry = null)
        {
            return Sign("license", licenseKey, usageStatus, licenseStatus, licenseType, licenseExpiry,
                deviceUuid, userUuid, name, ownerName, phone, city, address, machineId);
        }

        public static bool VerifyLicenseSignature(
            string signature, string licenseKey, string status, string licenseStatus, string licenseType, string licenseExpiry,
            string deviceUuid, string userUuid, string name, string ownerName, string phone, string city)
        {
            return Matches(signature, ComputeBusinessRowSignature(userUuid, deviceUuid, name, ownerName, phone, city,
                string.Empty, status, licenseStatus, licenseType, licenseKey, deviceUuid, licenseExpiry));
        }

        private static string Sign(params string?[] fields)
        {
            var text = string.Join("\u001f", Array.ConvertAll(fields, f => (f ?? string.Empty).Trim()));
            using (var hmac = new HMACSHA256(SigningKey))
            {
                return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
            }
        }

        private static bool Matches(string signature, string expected)
        {
            if (string.IsNullOrWhiteSpace(signature))
                return false;

            return CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(signature.Trim().ToLowerInvariant()),
                Encoding.UTF8.GetBytes(expected));
        }
    }
}
