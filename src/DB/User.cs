using System;
using System.Security.Cryptography;

namespace SolmeRo.DB
{
    /// <summary>
    /// One row of the users table; the Allow flags are stored as 1 and 0.
    /// </summary>
    public class User
    {
        /// <summary>
        /// administrator is 5, the priority InitDB gives the first account.
        /// </summary>
        public enum Priorities
        {
            user = 1,
            administrator = 5,
        }

        public int Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Priority { get; set; }
        public bool AllowDiscovery { get; set; }
        public bool AllowUpgrade { get; set; }
        public bool AllowProvision { get; set; }
        public bool AllowReboot { get; set; }
        public bool AllowDelLog { get; set; }
        public bool AllowDelDev { get; set; }
        public bool AllowGridEdit { get; set; }
        public bool AllowSync { get; set; }
        public bool AllowReprovision { get; set; }
        public bool AllowPermissionEdit { get; set; }

        /// <summary>
        /// A password is stored as "$", a random salt, "$" and the PBKDF2 key of the password, both
        /// in Base64: 38 characters, which the users table's CHAR(40) column holds.
        /// </summary>
        public static string HashPassword(string password)
        {
            byte[] salt = new byte[12];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(salt);
            return HashPassword(password, salt);
        }

        private static string HashPassword(string password, byte[] salt)
        {
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, salt, 10000))
                return "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(key.GetBytes(15));
        }

        public static bool IsHashed(string stored)
        {
            string[] parts = (stored ?? "").Split('$');
            return parts.Length == 3 && parts[0].Length == 0 && parts[1].Length == 16 && parts[2].Length == 20;
        }

        /// <summary>
        /// Whether password hashes to the stored Password.
        /// </summary>
        public bool CheckPassword(string password)
        {
            return IsHashed(Password) && HashPassword(password, Convert.FromBase64String(Password.Split('$')[1])) == Password;
        }
    }
}
