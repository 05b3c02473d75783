/*
 * Encrypts and decrypts strings with AES in CBC mode and PKCS7 padding. Each result is Base64 of a
 * random 16-byte IV followed by the ciphertext. Encrypt and Decrypt get a per-user key from
 * DeriveKey, which mixes the user identifier, the shared secret and a salt hashed from the email.
 * EncryptWithKey and DecryptWithKey instead hash a caller-supplied string with SHA-256. Text must
 * be decrypted by the partner of the method that encrypted it, with the same inputs.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MelriVel.Services;

/// <summary>
/// Provides AES-256-CBC encryption and decryption for data protection.
/// </summary>
public static class AesEncryptionService
{
    // The shared secret is the MELRIVEL_SHARED_SECRET setting, not part of the program, so the key
    // cannot be worked out from the binary and a user's identifier and email.
    private static string SharedSecret => Environment.GetEnvironmentVariable("MELRIVEL_SHARED_SECRET") is { Length: > 0 } secret
        ? secret
        : throw new InvalidOperationException("MELRIVEL_SHARED_SECRET is not set.");
    private const int KEY_ITERATIONS = 577;
    private const int KEY_SIZE_BYTES = 32; // 256 bits
    private const int IV_SIZE_BYTES = 16;

    /// <summary>
    /// Uses the identifier concatenated with the shared secret as the PBKDF2 password and a SHA-256
    /// hash of the email as the salt, returning a 32-byte key for AES-256; callers here use only
    /// Key.
    /// </summary>
    private static (byte[] Key, byte[] Salt) DeriveKey(string userUID, string userEmail)
    {
        byte[] salt;
        using (SHA256 sha256 = SHA256.Create())
        {
            salt = sha256.ComputeHash(Encoding.UTF8.GetBytes(userEmail.Trim().ToLower()));
        }

        // Throws InvalidOperationException here if the shared secret is unset or empty.
        using var derived = new Rfc2898DeriveBytes(
            userUID + SharedSecret,
            salt,
            KEY_ITERATIONS,
            HashAlgorithmName.SHA256);

        return (derived.GetBytes(KEY_SIZE_BYTES), salt);
    }

    public static string Decrypt(string base64Cipher, string userUID, string userEmail)
    {
        // Input shorter than 16 bytes makes the ciphertext length negative, so the array
        // allocation below throws.
        byte[] combined = Convert.FromBase64String(base64Cipher);
        byte[] key = DeriveKey(userUID, userEmail).Key;

        byte[] iv = new byte[IV_SIZE_BYTES];
        byte[] ciphertext = new byte[combined.Length - IV_SIZE_BYTES];
        Buffer.BlockCopy(combined, 0, iv, 0, IV_SIZE_BYTES);
        Buffer.BlockCopy(combined, IV_SIZE_BYTES, ciphertext, 0, ciphertext.Length);

        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var decryptor = aes.CreateDecryptor();
        // A wrong key or altered data usually fails the PKCS7 padding check with a
        // CryptographicException, but it can instead return garbled text.
        byte[] plaintext = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
        return Encoding.UTF8.GetString(plaintext);
    }
    public static string Encrypt(string plainText, string userUID, string userEmail)
    {
        byte[] key = DeriveKey(userUID, userEmail).Key;

        using var aes = Aes.Create();
        aes.Key = key;
        // A new random IV per call means encrypting the same text twice gives different output.
        aes.GenerateIV();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var encryptor = aes.CreateEncryptor();
        byte[] plaintext = Encoding.UTF8.GetBytes(plainText);
        byte[] ciphertext = encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);

        // Layout is IV then ciphertext; a 5-byte UTF-8 text pads to 16 ciphertext bytes, giving 32
        // bytes, or 44 Base64 characters.
        var combined = new byte[aes.IV.Length + ciphertext.Length];
        Buffer.BlockCopy(aes.IV, 0, combined, 0, aes.IV.Length);
        Buffer.BlockCopy(ciphertext, 0, combined, aes.IV.Length, ciphertext.Length);

        return Convert.ToBase64String(combined);
    }

    public static string EncryptWithKey(string plainText, string encryptionKey)
    {
        byte[] key;
        using (SHA256 sha256 = SHA256.Create())
        {
            // The 32-byte SHA-256 digest of the string is used directly as the AES-256 key, with
            // no salt or iterations.
            key = sha256.ComputeHash(Encoding.UTF8.GetBytes(encryptionKey));
        }

        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var encryptor = aes.CreateEncryptor();
        byte[] plaintext = Encoding.UTF8.GetBytes(plainText);
        byte[] ciphertext = encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);

        var combined = new byte[aes.IV.Length + ciphertext.Length];
        Buffer.BlockCopy(aes.IV, 0, combined, 0, aes.IV.Length);
        Buffer.BlockCopy(ciphertext, 0, combined, aes.IV.Length, ciphertext.Length);

        return Convert.ToBase64String(combined);
    }

    public static string DecryptWithKey(string base64Cipher, string encryptionKey)
    {
        byte[] key;
        using (SHA256 sha256 = SHA256.Create())
        {
            key = sha256.ComputeHash(Encoding.UTF8.GetBytes(encryptionKey));
        }

        // Expects the same IV-then-ciphertext layout that EncryptWithKey produces.
        byte[] combined = Convert.FromBase64String(base64Cipher);
        byte[] iv = new byte[IV_SIZE_BYTES];
        byte[] ciphertext = new byte[combined.Length - IV_SIZE_BYTES];
        Buffer.BlockCopy(combined, 0, iv, 0, IV_SIZE_BYTES);
        Buffer.BlockCopy(combined, IV_SIZE_BYTES, ciphertext, 0, ciphertext.Length);

        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var decryptor = aes.CreateDecryptor();
        byte[] plaintext = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
        return Encoding.UTF8.GetString(plaintext);
    }
}
