using System;
using System.Security.Cryptography;
using System.Text;

namespace elvezo.LLS.Security;

/// <summary>
/// Stored hashes have the format "base64(salt).base64(hash)". Changing SaltSize, KeySize or
/// Iterations makes existing hashes fail to verify.
/// </summary>
public static class PasswordHelper
{
    private const int SaltSize = 16; // 128 bits
    private const int KeySize = 32;  // 256 bits
    private const int Iterations = 10000;

    /// <summary>
    /// Creates a password hash using Rfc2898DeriveBytes with SHA256
    /// </summary>
    public static string HashPassword(string password)
    {
        // An empty password throws rather than being hashed.
        if (string.IsNullOrEmpty(password))
            throw new ArgumentNullException(nameof(password));

        // Generate a random salt
        byte[] salt = new byte[SaltSize];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(salt);
        }

        // Hash the password with the salt
        byte[] hash = HashPasswordWithSalt(password, salt);

        // Combine salt and hash for storage: salt.hash (base64 encoded)
        return Convert.ToBase64String(salt) + "." + Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Verifies a password against a stored hash
    /// </summary>
    public static bool VerifyPassword(string password, string storedHash)
    {
        // Malformed input, including bad base64, returns false instead of throwing.
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(storedHash))
            return false;

        try
        {
            // Split the stored hash into salt and hash
            string[] parts = storedHash.Split('.');
            if (parts.Length != 2)
                return false; // Invalid format

            byte[] salt = Convert.FromBase64String(parts[0]);
            byte[] hash = Convert.FromBase64String(parts[1]);

            // Hash the provided password with the stored salt
            byte[] computedHash = HashPasswordWithSalt(password, salt);

            // Compare the hashes in constant time to prevent timing attacks
            return ConstantTimeEquals(hash, computedHash);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Generates a new session token
    /// </summary>
    public static string GenerateSessionToken()
    {
        // Random GUID in the "D" format, which has 36 characters.
        return Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Hashes a password with a given salt using Rfc2898DeriveBytes
    /// </summary>
    private static byte[] HashPasswordWithSalt(string password, byte[] salt)
    {
        // Use Rfc2898DeriveBytes (PBKDF2) with SHA256
        using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256))
        {
            return pbkdf2.GetBytes(KeySize);
        }
    }

    /// <summary>
    /// Compares two byte arrays in constant time to prevent timing attacks
    /// </summary>
    private static bool ConstantTimeEquals(byte[] a, byte[] b)
    {
        // Returning early on a length mismatch reveals only the length, not the content.
        if (a.Length != b.Length)
        {
            return false;
        }

        int result = 0;
        for (int i = 0; i < a.Length; i++)
        {
            result |= a[i] ^ b[i];
        }

        return result == 0;
    }

    /// <summary>
    /// Hashes a string (for MAC addresses and IPs) using SHA256
    /// </summary>
    public static string HashString(string input)
    {
        // Empty input gives an empty string, not the hash of an empty string.
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] hashedBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            return Convert.ToBase64String(hashedBytes);
        }
    }
}
