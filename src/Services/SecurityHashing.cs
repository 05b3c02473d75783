/*
 * Sets and checks a user password kept on a MelriVelSettings object. SetPassword stores a fresh
 * salt and a prefixed PBKDF2 hash. ComparePasswords chooses the scheme from the stored value's
 * prefix, recomputes with the same salt and pepper, and compares the bytes in fixed time.
 */
using System.Security.Cryptography;
using System.Text;
using MelriVel.Data;

namespace MelriVel.Services
{
    public class SecurityHashing
    {
        private readonly string _pepper;
        private readonly int _iteration = 64;
        // New hashes are PBKDF2-HMAC-SHA256, marked by the prefix; a stored hash without it is the
        // older SHA-256 chain of _iteration rounds and still verifies.
        private const string KdfPrefix = "pbkdf2-sha256$";
        private const int KdfIterations = 600000;

        public SecurityHashing()
        {
            _pepper = "PEPPER_PLACEHOLDER";
        }

        public MelriVelSettings SetPassword(MelriVelSettings settings, string password)
        {
            // The salt is replaced before hashing so the stored salt and hash stay paired; the
            // settings object is changed in place and also returned.
            settings.UserPasswordSalt = GenerateSalt();
            settings.UserPassword = KdfPrefix + DeriveHash(password, settings.UserPasswordSalt, _pepper, KdfIterations);
            return settings;
        }

        public bool ComparePasswords(MelriVelSettings settings, string passwordCheck)
        {
            var stored = settings.UserPassword ?? string.Empty;
            // The prefix is added back so the recomputed string has the same form as the stored
            // one.
            var computed = stored.StartsWith(KdfPrefix, StringComparison.Ordinal)
                ? KdfPrefix + DeriveHash(passwordCheck, settings.UserPasswordSalt, _pepper, KdfIterations)
                : ComputeHash(passwordCheck, settings.UserPasswordSalt, _pepper, _iteration);
            var storedBytes = Encoding.UTF8.GetBytes(stored);
            var computedBytes = Encoding.UTF8.GetBytes(computed);
            // FixedTimeEquals also returns false when the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(storedBytes, computedBytes))
            {
                return false;
            }

            return true;
        }

        public string ComputeHash(string password, string salt, string pepper, int iteration)
        {
            // This is where the recursion stops: each round hashes the previous Base64 text plus
            // salt and pepper, and zero rounds return the input unchanged.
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

        public string DeriveHash(string password, string salt, string pepper, int iterations)
        {
            // The 32-byte output encodes to 44 Base64 characters.
            return Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password + pepper), Encoding.UTF8.GetBytes(salt), iterations, HashAlgorithmName.SHA256, 32));
        }

        public string GenerateSalt()
        {
            using var rng = RandomNumberGenerator.Create();
            // 16 bytes encode to a 24-character Base64 salt.
            var randomNumber = new byte[16];
            rng.GetBytes(randomNumber);
            return Convert.ToBase64String(randomNumber);
        }
    }
}
