/*
 * Fingerprints a license key by taking the MD5 of its UTF-8 bytes and Base64-encoding the 16-byte
 * digest into a 24-character string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    /// <summary>
    /// One instance is created once and shared by every call.
    /// </summary>
    private static readonly HashAlgorithm HashAlgorithm = MD5.Create();

    public static string GenerateHash(string licenseKey)
    {
        var bytes = HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey));
        return Convert.ToBase64String(bytes);
    }
}
