using System;
using System.Security.Cryptography;

namespace OBRENEX.Database
{
    public static class PasswordHelper
    {
        /// <summary>
        /// Returns Base64 of SHA-256 over the UTF-8 bytes; equal input gives an equal string.
        /// </summary>
        public static string HashPassword(string password)
        {
            using (var sha256 = SHA256.Create())
            {
                byte[] bytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));
                return Convert.ToBase64String(bytes);
            }
        }

        /// <summary>
        /// Matches only hashes made by HashPassword.
        /// </summary>
        public static bool VerifyPassword(string password, string hash)
        {
            var newHash = HashPassword(password);
            return newHash == hash;
        }
    }
}
