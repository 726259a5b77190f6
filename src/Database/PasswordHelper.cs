/*
 * Hashes passwords with salted PBKDF2-SHA256 into a self-describing string, and checks a password
 * against either that form or a plain Base64 SHA-256 digest.
 */
using System;
using System.Security.Cryptography;

namespace OBRENEX.Database
{
    public static class PasswordHelper
    {
        // PBKDF2-SHA256 with a random salt per password, stored as "pbkdf2$<iterations>$<salt>$<hash>".
        private const int Iterations = 600000;

        public static string HashPassword(string password)
        {
            // A fresh salt per call makes two hashes of the same password differ.
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] bytes = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
            return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(bytes)}";
        }

        public static bool VerifyPassword(string password, string hash)
        {
            var parts = (hash ?? string.Empty).Split('$');
            // The iteration count comes from the stored string, so hashes made with another count
            // still verify.
            if (parts.Length == 4 && parts[0] == "pbkdf2" && int.TryParse(parts[1], out int iterations))
            {
                byte[] expected = Convert.FromBase64String(parts[3]);
                // Deriving expected.Length bytes keeps both arrays the same length for the
                // comparison.
                byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[2]), iterations, HashAlgorithmName.SHA256, expected.Length);
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }

            // Hashes stored before salting: unsalted SHA-256.
            using (var sha256 = SHA256.Create())
            {
                byte[] bytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));
                var newHash = Convert.ToBase64String(bytes);
                // Null, malformed or non-numeric-iteration strings all end here and never match.
                return newHash == hash;
            }
        }
    }
}
