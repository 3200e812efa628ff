using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace elvezo.Helper
{
    /// <summary>
    /// Data encryption of the paths and settings the program writes and reads back. A value is
    /// encrypted with AES under a key derived from the caller's key string; the same text and key
    /// always give the same result, so an encrypted name can be computed again to find a file.
    /// Encrypted paths carry the "Encrypted - " prefix that tells them from plain ones.
    /// </summary>
    public static class Encryption
    {
        public const string Prefix = "Encrypted - ";

        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("elvezo.Helper.Encryption");

        /// <summary>
        /// Encrypts clearText with key. With withPrefix the result starts with "Encrypted - ".
        /// The text part is URL- and file-name-safe Base64.
        /// </summary>
        public static string Encrypt(string clearText, string key, bool withPrefix = false)
        {
            if (string.IsNullOrEmpty(clearText))
            {
                return clearText;
            }

            using (Aes aes = CreateAes(key))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                // The text is preceded by its length and a checksum, so that a wrong key is told
                // from the right one instead of giving garbage.
                byte[] clearBytes = Encoding.UTF8.GetBytes(clearText);
                byte[] data = new byte[clearBytes.Length + 8];
                Buffer.BlockCopy(clearBytes, 0, data, 8, clearBytes.Length);
                BitConverter.GetBytes(clearBytes.Length).CopyTo(data, 0);
                BitConverter.GetBytes(Check(data, 8)).CopyTo(data, 4);
                byte[] cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                string text = ToSafeBase64(cipher);
                return withPrefix ? Prefix + text : text;
            }
        }

        /// <summary>
        /// Encrypts clearText with key and marks it with the "Encrypted - " prefix.
        /// </summary>
        public static string EncryptWithEncryptedString(string clearText, string key)
        {
            return Encrypt(clearText, key, true);
        }

        /// <summary>
        /// Decrypts a value written by Encrypt with the same key. A value that is not encrypted
        /// (no prefix) is returned as it is; a value that does not decrypt with this key gives "".
        /// </summary>
        public static string Decrypt(string cipherText, string key)
        {
            if (!IsEncrypt(cipherText))
            {
                return cipherText;
            }
            return DecryptWithoutPrefix(cipherText.Substring(Prefix.Length).TrimStart(), key);
        }

        /// <summary>
        /// Decrypts a value that was encrypted without the prefix. Gives "" when the value does not
        /// decrypt with this key.
        /// </summary>
        public static string DecryptWithoutPrefix(string cipherText, string key)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return cipherText;
            }
            return TryDecrypt(cipherText, key, out string clearText) ? clearText : string.Empty;
        }

        /// <summary>
        /// Decrypts a prefixed value with the first key of this machine that opens it (the keys
        /// EncryptWithEncryptedString is given: the machine's MAC addresses). Gives "" when none does.
        /// </summary>
        public static string DecryptWithAvailableKey(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return cipherText;
            }

            string text = IsEncrypt(cipherText) ? cipherText.Substring(Prefix.Length).TrimStart() : cipherText;
            foreach (string key in AvailableKeys())
            {
                if (TryDecrypt(text, key, out string clearText))
                {
                    return clearText;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// True when the value carries the "Encrypted - " prefix.
        /// </summary>
        public static bool IsEncrypt(string text)
        {
            return text != null && text.StartsWith(Prefix.TrimEnd(), StringComparison.Ordinal);
        }

        /// <summary>
        /// True when the value is a web address (http or https) rather than a local path.
        /// </summary>
        public static bool IsHttpFile(string path)
        {
            return path != null && (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                    || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text as lower-case hex: the same text always gives the same hash.
        /// </summary>
        public static string GetHashData(string data)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(data ?? string.Empty));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        public static T ToEnum<T>(string value) where T : struct
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }

        private static IEnumerable<string> AvailableKeys()
        {
            var keys = new List<string> { Utils.GetMACAddress() };
            foreach (string mac in Utils.GetMACAddresses())
            {
                if (!keys.Contains(mac))
                {
                    keys.Add(mac);
                }
            }
            return keys;
        }

        private static bool TryDecrypt(string cipherText, string key, out string clearText)
        {
            clearText = null;
            try
            {
                byte[] cipher = FromSafeBase64(cipherText);
                using (Aes aes = CreateAes(key))
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] data = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                    int n = BitConverter.ToInt32(data, 0);
                    if (n != data.Length - 8 || BitConverter.ToUInt32(data, 4) != Check(data, 8))
                    {
                        return false;
                    }
                    clearText = Encoding.UTF8.GetString(data, 8, n);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static Aes CreateAes(string key)
        {
            byte[] bytes = Rfc2898DeriveBytes.Pbkdf2(key ?? string.Empty, Salt, 1000, HashAlgorithmName.SHA256, 48);
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = bytes[..32];
            aes.IV = bytes[32..];
            return aes;
        }

        private static uint Check(byte[] data, int offset)
        {
            uint h = 2166136261;
            for (int i = offset; i < data.Length; i++)
            {
                h = (h ^ data[i]) * 16777619;
            }
            return h;
        }

        private static string ToSafeBase64(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromSafeBase64(string text)
        {
            string s = text.Trim().Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
