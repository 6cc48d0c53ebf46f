/*
 * Exercises the license endpoints on a running test server, and the licensing helpers directly.
 * The server tests check that posted licenses are stored in the global client settings and survive
 * a restart. They also check what the check endpoint answers for an admin and for a user without
 * settings rights. The direct tests cover token parsing and printing, a pinned key hash, license
 * files on disk, and the crypto helper's key transfer and string round-trip.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class LicensingTests
{
    /// <summary>
    /// Check body for a caller who may not edit settings: every field is null.
    /// </summary>
    private const string Empty = "{\"errorMessage\":null,\"freeUpgradeExpirationDate\":null,\"quantity\":null}";
    /// <summary>
    /// Check body for a name and key that fail validation.
    /// </summary>
    private const string Invalid = "{\"errorMessage\":\"Invalid\",\"freeUpgradeExpirationDate\":null,\"quantity\":null}";

    /// <summary>
    /// Reads the license straight from the persisted global client settings, not through the API;
    /// it is null when the settings or their licensing part are absent.
    /// </summary>
    private static string Stored(TestServer server) =>
        server.Resolve<GlobalAppSettings>().GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal()?.Licensing?.License;

    /// <summary>
    /// Name and key left null are sent as JSON nulls.
    /// </summary>
    private static Task<HttpResponseMessage> PostAsync(HttpClient client, string type, string name = null, string key = null) =>
        client.PostAsync("ui-api/license", JsonContent.Create(new { licenseType = type, licenseName = name, licenseKey = key }));

    private static async Task<HttpStatusCode> GetAsync(HttpClient client) => (await client.GetAsync("ui-api/license")).StatusCode;

    [Fact]
    public async Task PostedLicensesAreStoredAndKeptButNoneReadsBackAsALicense()
    {
        using var server = new TestServer();
        var admin = await server.SignInAsync();
        // The padded name and key are stored trimmed and joined by one colon.
        Assert.True((await PostAsync(admin, "license", " Acme Ltd ", " ABCD-EFGH ")).IsSuccessStatusCode);
        Assert.Equal("Acme Ltd:ABCD-EFGH", Stored(server));

        // A license type other than "license" is accepted, yet the stored value stays the same
        // before and after the restart.
        Assert.True((await PostAsync(admin, "other", "X", "Y")).IsSuccessStatusCode);
        server.Restart();
        Assert.Equal("Acme Ltd:ABCD-EFGH", Stored(server));
        // GET answers NoContent although a license string is stored, since the stored value does
        // not read back as a license.
        Assert.Equal(HttpStatusCode.NoContent, await GetAsync(await server.SignInAsync()));
    }

    [Fact]
    public async Task CheckFindsMadeUpAndEmptyKeysInvalid()
    {
        using var server = new TestServer();
        var admin = await server.SignInAsync();
        // Both a made-up pair and an empty pair get the Invalid answer.
        foreach (var query in new[] { "licenseName=Acme&licenseKey=ABCD-EFGH", "licenseName=&licenseKey=" })
            Assert.Equal(Invalid, await admin.GetStringAsync("ui-api/license/check?" + query));
    }

    [Fact]
    public async Task WithoutEditSettingsCheckIsEmptyAndPostIsRefused()
    {
        using var server = new TestServer();
        // The user is written straight into the database with a hashed password and given a role
        // whose only operation is ViewUsers.
        var user = await server.Resolve<IUserDatabase>().SaveAsync(new ServerUser
        {
            UserType = "ManicTime", UserKey = "viewer", Username = "viewer", Password = server.Resolve<PasswordHasher>().HashPassword("pw"),
        }, default);
        await server.Resolve<ServerRoleDatabase>().SaveAsync(new ServerRole { Name = "r", Operations = [Operation.ViewUsers], UserIds = [user.UserId] }, default);
        var viewer = await server.SignInAsync("viewer", "pw");

        // Without settings rights, the check answers with the Empty body rather than a refusal.
        Assert.Equal(Empty, await viewer.GetStringAsync("ui-api/license/check?licenseName=Acme&licenseKey=ABCD"));
        Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync(viewer, "license", "Acme", "ABCD")).StatusCode);
        // Nothing was stored, and in a fresh server the stored license reads as an empty string,
        // not null.
        Assert.Equal("", Stored(server));
    }

    [Fact]
    public void TokensParseAndPrintAndKeyHashesAreFixed()
    {
        Assert.Null(LicenseToken.Parse(null));
        // The text is split at colons: the first part is the name with its spaces trimmed, the
        // second is the edition, and the third is ignored.
        var token = LicenseToken.Parse(" Acme :ABCD:rest");
        Assert.Equal((LicenseType.Encrypted, "Acme", "ABCD"), (token.Kind, token.Name, token.Edition));
        Assert.Equal("Acme:ABCD", token.ToKeyString());
        // A blank edition prints as an empty key string, not as a name with a colon.
        Assert.Equal("", LicenseToken.Create("Acme", " ").ToKeyString());

        // Pins the hash output, so any change to how key hashes are made fails this assertion.
        Assert.Equal("4cBA6Sj+jEJOeF5YuDxscg==", LicenseKeyHashGenerator.GenerateHash("ABCD-EFGH-JKLM"));
    }

    [Fact]
    public void LicenseFilesAreWrittenReadAndDeleted()
    {
        var folder = Directory.CreateTempSubdirectory("license-files").FullName;
        var provider = new FileLicenseProvider(NullLoggerFactory.Instance);
        var file = Path.Combine(folder, "license.key");
        // The written file holds the key alone; the count and name are not in it.
        provider.SaveLicenseToPath(file, new ProductLicense("ABCD-EFGH", 3, "Acme"));
        Assert.Equal("ABCD-EFGH", File.ReadAllText(file).Trim());
        provider.DeleteLicenseFile(file);
        Assert.False(File.Exists(file));

        // A type's file is named after the binary's folder and the type, relative to the current folder.
        var current = Environment.CurrentDirectory;
        // The current directory is process-wide, so other tests running at the same time see the
        // change until finally restores it.
        Environment.CurrentDirectory = folder;
        try
        {
            var type = typeof(LicensingTests);
            provider.SaveLicense(type, new ProductLicense("ABCD-EFGH", 3, "Acme"));
            // Exactly one file appears anywhere under the folder, and its path ends with the
            // type's full name in square brackets.
            Assert.EndsWith("][" + type.FullName + "]", Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Single());
            provider.DeleteLicense(type);
            Assert.Empty(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
        }
        finally
        {
            Environment.CurrentDirectory = current;
        }
    }

    [Fact]
    public void CryptoHelperKeysStringsBytesAndFiles()
    {
        using var rsa = CryptoHelper.CreateRsaProvider();
        using var aes = Aes.Create();
        using var copy = Aes.Create();
        // The AES key and IV are exported wrapped with the RSA key and imported into a second Aes
        // instance.
        CryptoHelper.ImportEncryptedKey(rsa, copy, CryptoHelper.ExportEncryptedKey(rsa, aes));
        Assert.Equal(aes.Key, copy.Key);
        Assert.Equal(aes.IV, copy.IV);
        // A non-ASCII string survives encryption with one instance and decryption with the other.
        Assert.Equal("Grüße", CryptoHelper.DecryptString(copy, CryptoHelper.EncryptString(aes, "Grüße")));

        Assert.True(CryptoHelper.ByteArraysEqual([1, 2], [1, 2]));
        Assert.False(CryptoHelper.ByteArraysEqual([1, 2], [1, 3]));
        // A null array compares unequal instead of throwing.
        Assert.False(CryptoHelper.ByteArraysEqual([1], null));

        var file = Path.GetTempFileName();
        CryptoHelper.DeleteFileSafely(file);
        // The second delete finds no file and does not throw.
        CryptoHelper.DeleteFileSafely(file);
        Assert.False(File.Exists(file));
    }
}
