/*
 * On non-Windows hosts, sets up ASP.NET Core data protection to keep its key ring as XML files in
 * a directory under the app's data dir. The framework's own XML encryption is turned off, and
 * XmlEncryptionHelper AES-encrypts each whole file instead. DirectoryXmlRepository is resolved
 * from the Autofac container. It writes each key element to "<friendlyName>.xml" through
 * EncryptXml and reads every top-level .xml file back through DecryptXml. Key and IV are static
 * process-wide state, so SetKey and SetIv must both run before any key is stored or read. A file
 * that cannot be read is moved to a backup subfolder and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Autofac;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

internal static class DataProtectionRegistration
{
    public static void RegisterDataProtection(this IServiceCollection services, IContainer c)
    {
        // On Windows nothing is registered here, so data protection keeps whatever setup it has
        // apart from this method.
        if (OperatingSystem.IsWindows()) return;
        services.AddDataProtection().AddKeyManagementOptions(a =>
        {
            // NullXmlEncryptor hands key XML to the repository unencrypted, because the repository
            // encrypts each file itself.
            a.XmlEncryptor = new NullXmlEncryptor();
            a.XmlRepository = c.Resolve<DirectoryXmlRepository>();
        });
    }
}

internal static class XmlEncryptionHelper
{
    /// <summary>
    /// Both delegates stay null until set, and EncryptXml and DecryptXml check for that null to
    /// detect missing setup.
    /// </summary>
    private static Func<byte[]> Key, SecretIV;

    internal static void SetKey(byte[] key)
    {
        Key = () => key;
    }

    internal static void SetIv(byte[] secretIV)
    {
        SecretIV = () => secretIV;
    }

    public static byte[] EncryptXml(XElement element)
    {
        if (Key is null || SecretIV is null) throw new InvalidOperationException("You need to call SetKey and SetSecretIV before Encrypt");
        using var aes = Aes.Create();
        // Aes.Create defaults to CBC with PKCS7 padding, so the key must be 16, 24 or 32 bytes and
        // the IV 16 bytes. The same IV is used for every file.
        using var encryptor = aes.CreateEncryptor(Key(), SecretIV());
        using var encryptedStream = new MemoryStream();
        using (var cryptoStream = new CryptoStream(encryptedStream, encryptor, CryptoStreamMode.Write))
        {
            element.Save(cryptoStream);
            // FlushFinalBlock writes the padded last block into encryptedStream, and ToArray needs
            // it to return the complete ciphertext.
            cryptoStream.FlushFinalBlock();
            encryptedStream.Position = 0;
            return encryptedStream.ToArray();
        }
    }

    public static XElement DecryptXml(byte[] encryptedData)
    {
        if (Key is null || SecretIV is null) throw new InvalidOperationException("You need to call SetKey and SetSecretIV before Decrypt");
        using var aes = Aes.Create();
        using var decryptor = aes.CreateDecryptor(Key(), SecretIV());
        using var decryptedStream = new MemoryStream();
        // Ciphertext is pushed through a write-mode CryptoStream into decryptedStream.
        // FlushFinalBlock removes the padding and usually throws on a wrong key or IV; the stream
        // is then rewound so the XML can be parsed.
        using var cryptoStream = new CryptoStream(decryptedStream, decryptor, CryptoStreamMode.Write);
        cryptoStream.Write(encryptedData);
        cryptoStream.FlushFinalBlock();
        decryptedStream.Position = 0;
        return XElement.Load(decryptedStream);
    }
}

internal class DirectoryXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _globalAppSettingsSnapshot;
    private readonly ILogger _logger;

    public DirectoryXmlRepository(IGlobalAppSettingsSnapshot globalAppSettingsSnapshot, ILoggerFactory loggerFactory)
    {
        _globalAppSettingsSnapshot = globalAppSettingsSnapshot;
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var dir = DataDirectory();
        // When the directory is missing, an empty collection is returned and nothing is created.
        if (!dir.Exists) return Array.Empty<XElement>();
        // Only top-level *.xml files are read. Unreadable ones come back null and are filtered
        // out, and Cast restores the element type.
        return dir.EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
            .Select(ReadElementFromFile)
            .Where(a => a != null)
            .Cast<XElement>()
            .ToArray();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element == null) throw new ArgumentNullException(nameof(element));
        // Only ASCII letters, digits, '-' and '_' are allowed, so the name cannot add separators
        // or "..". For example, "key-1a2b" passes and "../x" is rejected.
        if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(a => char.IsAsciiLetterOrDigit(a) || a == '-' || a == '_'))
            throw new InvalidOperationException("Bad friendly name '" + friendlyName + "'. The '-' is healthy, but unexpected chars may tamper file system");
        var dataDirectory = DataDirectory();
        var fileName = Path.Combine(dataDirectory.FullName, friendlyName + ".xml");
        dataDirectory.Create();
        _logger.LogInformation("(Re)cycling authentication key '" + friendlyName + "' in file '" + fileName);
        // An existing file with the same friendly name is overwritten.
        File.WriteAllBytes(fileName, XmlEncryptionHelper.EncryptXml(element));
    }

    private XElement ReadElement(string filePath)
    {
        try
        {
            return XmlEncryptionHelper.DecryptXml(File.ReadAllBytes(filePath));
        }
        catch (Exception e)
        {
            // Any exception, whether from reading, decrypting or parsing, ends up here.
            _logger.LogError(e,
                "Failed to read key file '{0}'. Since the .xml file is only internal file that is about to rotate (160 days by default) I have put it to backup folder and hope next rotation will be better. In case it is not, please contact support and attach the .xml file",
                filePath);
            // An unreadable key file is moved to the backup folder beside it, so it can be recovered.
            var backupDirectory = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(filePath)!, "backup"));
            // The overwrite flag replaces an earlier backup of the same name. Returning null makes
            // GetAllElements skip this file.
            File.Move(filePath, Path.Combine(backupDirectory.FullName, Path.GetFileName(filePath)), true);
            return null;
        }
    }

    private DirectoryInfo DataDirectory()
    {
        // The path is rebuilt from the current settings on every call.
        return new DirectoryInfo(Path.Combine(_globalAppSettingsSnapshot.DataDir(), "ManicTimeServerDataProtectionKeys"));
    }

    private XElement ReadElementFromFile(FileSystemInfo file)
    {
        return ReadElement(file.FullName);
    }
}
