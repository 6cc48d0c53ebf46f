/*
 * Loads the key and IV used by TripleDesHelper and XmlEncryptionHelper from environment variables.
 * LoadKey and LoadIv each set one half, and TripleDesHelper.Encrypt and Decrypt throw until both
 * have run. The Triple DES values are read as text and converted to one byte per character, while
 * the XML encryption values are base64.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class KeyBootstrap
{
    internal static void LoadKey()
    {
        var keyText = ConfiguredKey("Server_TripleDesKey");

        // Each char is cast to a byte, which keeps only its low 8 bits, so the variable's length
        // in characters becomes the key length in bytes.
        TripleDesHelper.SetKeyBytes(keyText.Select(x => (byte)x).ToArray());
        XmlEncryptionHelper.SetKey(Convert.FromBase64String(ConfiguredKey("Server_XmlEncryptionKey")));
    }

    internal static void LoadIv()
    {
        var ivText = ConfiguredKey("Server_TripleDesIv");

        TripleDesHelper.SetIvBytes(ivText.Select(x => (byte)x).ToArray());
        XmlEncryptionHelper.SetIv(Convert.FromBase64String(ConfiguredKey("Server_XmlEncryptionIv")));
    }

    /// <summary>The keys are not in the code: each is read from its environment variable.</summary>
    private static string ConfiguredKey(string name) =>
        Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException("The environment variable " + name + " is not set.");
}

internal static class TripleDesHelper
{
    internal static void SetKeyBytes(byte[] key)
    {
        // The delegate returns this same array, so later changes to the caller's array change the
        // key in use.
        GetEncryptionKey = () => key;
    }

    internal static void SetIvBytes(byte[] iv)
    {
        GetInitializationVector = () => iv;
    }

    internal static string Encrypt(string unsecureText)
    {
        // Both the key and the IV must have been set; having only one of them still throws.
        EncryptionCheck();
        using var tripleDES = TripleDES.Create();
        using var encryptor = tripleDES.CreateEncryptor(GetEncryptionKey(), GetInitializationVector());
        var encrypted = Encoding.UTF8.GetBytes(unsecureText);
        // The output is base64 of the cipher text, which is the form Decrypt expects.
        return Convert.ToBase64String(encryptor.TransformFinalBlock(encrypted, 0, encrypted.Length));
    }

    internal static string Decrypt(string secureText)
    {
        EncryptionCheck();
        using var tripleDES = TripleDES.Create();
        using var decryptor = tripleDES.CreateDecryptor(GetEncryptionKey(), GetInitializationVector());
        // Text that is not base64 throws FormatException here, before any decryption.
        var decrypted = Convert.FromBase64String(secureText);
        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(decrypted, 0, decrypted.Length));
    }

    private static void EncryptionCheck()
    {
        if (GetEncryptionKey == null || GetInitializationVector == null)
        {
            throw new InvalidOperationException($"Encryption functions are not set. Call '{nameof(SetKeyBytes)}' method at least once in static constructor of your serializeable dto class");
        }
    }

    /// <summary>
    /// Null until SetKeyBytes runs. The field is static, so the value is shared by every caller in
    /// the process.
    /// </summary>
    private static Func<byte[]> GetEncryptionKey;
    private static Func<byte[]> GetInitializationVector;
}
