using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace elvezo.License;

/// <summary>
/// RSA (PKCS#1 v1.5) with the product's licence key pair: licence keys are decrypted with it and
/// certificates are written with it. The key pair (.NET XML form) is not in the repository; the
/// placeholder below stands in its place, so loading fails and nothing decrypts or encrypts.
/// </summary>
public static class RSACrypto
{
    private const string KeyXml = "<licence-rsa-key>";

    private static RSA LoadKey()
    {
        RSA rsa = RSA.Create();
        try
        {
            rsa.FromXmlString(KeyXml);
            return rsa;
        }
        catch
        {
            rsa.Dispose();
            throw;
        }
    }

    /// <summary>Decrypts Base64 text made of one or more RSA blocks back to text.</summary>
    public static string Decrypt(string data)
    {
        byte[] cipher = Convert.FromBase64String(data.Trim());
        using (RSA rsa = LoadKey())
        {
            int block = rsa.KeySize / 8;
            if (cipher.Length == 0 || cipher.Length % block != 0)
                throw new CryptographicException("The data is not a whole number of RSA blocks.");
            var plain = new List<byte>();
            for (int i = 0; i < cipher.Length; i += block)
            {
                plain.AddRange(rsa.Decrypt(cipher.AsSpan(i, block).ToArray(), RSAEncryptionPadding.Pkcs1));
            }
            return Encoding.UTF8.GetString(plain.ToArray());
        }
    }

    /// <summary>Encrypts text into Base64 RSA blocks.</summary>
    public static string Encrypt(string text)
    {
        byte[] plain = Encoding.UTF8.GetBytes(text);
        using (RSA rsa = LoadKey())
        {
            int size = rsa.KeySize / 8 - 11;
            var cipher = new List<byte>();
            for (int i = 0; i < plain.Length; i += size)
            {
                cipher.AddRange(rsa.Encrypt(plain.AsSpan(i, Math.Min(size, plain.Length - i)).ToArray(), RSAEncryptionPadding.Pkcs1));
            }
            return Convert.ToBase64String(cipher.ToArray());
        }
    }
}
