using System.Security.Cryptography;
using System.Text;
using MelriVel.Data;

namespace MelriVel.Services
{
    public class SecurityHashing
    {
        private readonly string _pepper;
        private readonly int _iteration = 64;

        public SecurityHashing()
        {
            _pepper = "PEPPER_PLACEHOLDER";
        }

        public MelriVelSettings SetPassword(MelriVelSettings settings, string password)
        {
            // Each call makes a new salt, so the same password yields a different stored hash;
            // salt and hash must be persisted together.
            settings.UserPasswordSalt = GenerateSalt();
            settings.UserPassword = ComputeHash(password, settings.UserPasswordSalt, _pepper, _iteration);
            return settings;
        }

        public bool ComparePasswords(MelriVelSettings settings, string passwordCheck)
        {
            var storedBytes = Encoding.UTF8.GetBytes(settings.UserPassword ?? string.Empty);
            var computedBytes = Encoding.UTF8.GetBytes(ComputeHash(passwordCheck, settings.UserPasswordSalt, _pepper, _iteration));
            // Comparison time does not depend on where the bytes differ. A null stored hash
            // compares as empty.
            if (!CryptographicOperations.FixedTimeEquals(storedBytes, computedBytes))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each round hashes the previous base64 digest with salt and pepper appended, so 64 gives
        /// 64 SHA-256 passes. A count of zero or less returns the input unchanged.
        /// </summary>
        public string ComputeHash(string password, string salt, string pepper, int iteration)
        {
            if (iteration <= 0)
            {
                return password;
            }

            using var sha256 = SHA256.Create();
            var password_salt = password + salt + pepper;
            var password_salt_bytes = Encoding.UTF8.GetBytes(password_salt);
            var hashString = Convert.ToBase64String(sha256.ComputeHash(password_salt_bytes));
            return ComputeHash(hashString, salt, pepper, iteration - 1);
        }

        public string GenerateSalt()
        {
            using var rng = RandomNumberGenerator.Create();
            // 16 random bytes encode to a 24-character base64 salt.
            var randomNumber = new byte[16];
            rng.GetBytes(randomNumber);
            return Convert.ToBase64String(randomNumber);
        }
    }
}
