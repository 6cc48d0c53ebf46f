using System.ComponentModel;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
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
    private const string Empty = "{\"errorMessage\":null,\"freeUpgradeExpirationDate\":null,\"quantity\":null}";
    private const string Invalid = "{\"errorMessage\":\"Invalid\",\"freeUpgradeExpirationDate\":null,\"quantity\":null}";

    private static string Stored(TestServer server) =>
        server.Resolve<GlobalAppSettings>().GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal()?.Licensing?.License;

    private static Task<HttpResponseMessage> PostAsync(HttpClient client, string type, string name = null, string key = null) =>
        client.PostAsync("ui-api/license", JsonContent.Create(new { licenseType = type, licenseName = name, licenseKey = key }));

    private static async Task<HttpStatusCode> GetAsync(HttpClient client) => (await client.GetAsync("ui-api/license")).StatusCode;

    [Fact]
    public async Task PostedLicensesAreStoredAndKeptButNoneReadsBackAsALicense()
    {
        using var server = new TestServer();
        var admin = await server.SignInAsync();
        Assert.Equal(HttpStatusCode.NoContent, await GetAsync(admin));

        // "trial" stores the no-license marker: the string-table stand-in makes it "", which reads back as none.
        Assert.True((await PostAsync(admin, "trial")).IsSuccessStatusCode);
        Assert.Equal("", Stored(server));
        Assert.Equal(HttpStatusCode.NoContent, await GetAsync(admin));

        Assert.True((await PostAsync(admin, "license", " Acme Ltd ", " ABCD-EFGH ")).IsSuccessStatusCode);
        Assert.Equal("Acme Ltd:ABCD-EFGH", Stored(server));
        Assert.Equal(HttpStatusCode.NoContent, await GetAsync(admin));
        Assert.Null(server.Resolve<LicenseStatusProvider>().Evaluate());

        Assert.True((await PostAsync(admin, "other", "X", "Y")).IsSuccessStatusCode);
        Assert.Equal("Acme Ltd:ABCD-EFGH", Stored(server));

        server.Restart();
        Assert.Equal("Acme Ltd:ABCD-EFGH", Stored(server));
        Assert.Equal(HttpStatusCode.NoContent, await GetAsync(await server.SignInAsync()));
    }

    [Fact]
    public async Task CheckFindsMadeUpEmptyAndPaddedKeysInvalid()
    {
        using var server = new TestServer();
        var admin = await server.SignInAsync();
        foreach (var query in new[] { "licenseName=Acme&licenseKey=ABCD-EFGH", "licenseName=&licenseKey=", "", "licenseName=%20Acme%20&licenseKey=%20ABCD-EFGH%20" })
            Assert.Equal(Invalid, await admin.GetStringAsync("ui-api/license/check?" + query));
    }

    [Fact]
    public async Task WithoutEditSettingsGetIsNullCheckIsEmptyAndPostIsRefused()
    {
        using var server = new TestServer();
        var user = await server.Resolve<IUserDatabase>().SaveAsync(new ServerUser
        {
            UserType = "ManicTime", UserKey = "viewer", Username = "viewer", Password = server.Resolve<PasswordHasher>().HashPassword("pw"),
        }, default);
        await server.Resolve<ServerRoleDatabase>().SaveAsync(new ServerRole { Name = "r", Operations = [Operation.ViewUsers], UserIds = [user.UserId] }, default);
        var viewer = await server.SignInAsync("viewer", "pw");

        Assert.Equal(HttpStatusCode.NoContent, await GetAsync(viewer));
        Assert.Equal(Empty, await viewer.GetStringAsync("ui-api/license/check?licenseName=Acme&licenseKey=ABCD"));
        Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync(viewer, "license", "Acme", "ABCD")).StatusCode);
        Assert.Equal("", Stored(server));
    }

    [Fact]
    public void TokensParseAndPrintAndKeyHashesAndLettersAreFixed()
    {
        Assert.Null(LicenseToken.Parse(null));
        Assert.Null(LicenseToken.Parse(" "));
        var token = LicenseToken.Parse(" Acme :ABCD:rest");
        Assert.Equal((LicenseType.Encrypted, "Acme", "ABCD"), (token.Kind, token.Name, token.Edition));
        Assert.Equal("Acme:ABCD", token.ToKeyString());
        Assert.Throws<IndexOutOfRangeException>(() => LicenseToken.Parse("no colon"));
        Assert.Equal("", LicenseToken.Create("Acme", " ").ToKeyString());
        Assert.Equal(LicenseType.None, LicenseSnapshot.None.LicenseKey.Kind);

        Assert.Equal("4cQT2Ju+lXRJgR6JsWmptg==", LicenseKeyHashGenerator.GenerateHash("ABCD-EFGH-JKLM"));
        Assert.Equal([0, 25, 2], Scrambler.FromText("AzC"));
        Assert.Throws<FormatException>(() => Scrambler.FromText("A1"));
    }

    [Fact]
    public void LicenseFilesAreWrittenReadAndDeletedButTheirKeysDoNotVerify()
    {
        var folder = Directory.CreateTempSubdirectory("license-files").FullName;
        var provider = new FileLicenseProvider(NullLoggerFactory.Instance);
        FileLicenseProvider.InitializeLicense("ManicTime");
        var file = Path.Combine(folder, "license.key");
        provider.SaveLicenseToPath(file, new ProductLicense("ABCD-EFGH", 3, "Acme"));
        Assert.Equal("ABCD-EFGH", File.ReadAllText(file).Trim());
        Assert.Null(provider.GetLicense(file));
        Assert.Null(provider.LoadLicenseWithKey("ManicTime", file));
        Assert.Null(provider.LoadLicenseFromPath(Path.Combine(folder, "other.key"), "ABCD-EFGH"));
        Assert.False(File.Exists(Path.Combine(folder, "other.key")));
        Assert.Null(provider.LoadLicenseKey("ABCD-EFGH"));
        provider.DeleteLicenseFile(file);
        Assert.False(File.Exists(file));

        // A type's file is named after the binary's folder and the type, relative to the current folder.
        var current = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        try
        {
            var type = typeof(LicensingTests);
            provider.SaveLicense(type, new ProductLicense("ABCD-EFGH", 3, "Acme"));
            Assert.EndsWith("][" + type.FullName + "]", Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Single());
            Assert.Null(provider.LoadLicense(type, "ABCD-EFGH"));
            Assert.Null(provider.GetLicense(LicenseManager.CurrentContext, type, null, false));
            Assert.Throws<LicenseException>(() => provider.GetLicense(LicenseManager.CurrentContext, type, null, true));
            provider.DeleteLicense(type);
            Assert.Empty(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
        }
        finally
        {
            Environment.CurrentDirectory = current;
        }
    }

    [Fact]
    public void ParametersAreReadOnlyFromTheirXmlAndEvenSignedOnesVerifyNoMadeUpKey()
    {
        var settings = new ConnectionSettings();
        settings.LoadXml("ManicTime");
        Assert.Null(settings.RsaProvider);

        using var rsa = CryptoHelper.CreateRsaProvider();
        var xml = new StringBuilder();
        using (var writer = XmlWriter.Create(xml))
        {
            writer.WriteStartElement(ConnectionSettings.RootElement);
            writer.WriteElementString("PrimaryText", "Product");
            writer.WriteElementString("SecondaryText", "password");
            writer.WriteElementString("Priority", "7");
            CryptoHelper.WriteRsaKey(rsa, writer, ConnectionSettings.RsaKeyElement, true);
            writer.WriteEndElement();
        }
        settings.LoadXml(xml.ToString());
        Assert.Equal(("Product", "password", 7), (settings.PrimaryText, settings.SecondaryText, settings.Priority));
        Assert.Equal(rsa.ExportParameters(true).D, settings.RsaProvider.ExportParameters(true).D);

        FileLicenseProvider.EncryptLicenseData(settings);
        Assert.True(CryptoHelper.VerifySha1(rsa, [.. SHA1.HashData("password"u8)[..7], 0], settings.KeyBytes));
        FileLicenseProvider.CurrentLicense = settings;
        try
        {
            Assert.Null(new FileLicenseProvider(NullLoggerFactory.Instance).ResolveLicense("ABCD-EFGH-JKLM-NPQR"));
        }
        finally
        {
            FileLicenseProvider.InitializeLicense("ManicTime");
        }
    }

    [Fact]
    public void CryptoHelperKeysStringsBytesAndFiles()
    {
        using var rsa = CryptoHelper.CreateRsaProvider();
        using var aes = Aes.Create();
        using var copy = Aes.Create();
        CryptoHelper.ImportEncryptedKey(rsa, copy, CryptoHelper.ExportEncryptedKey(rsa, aes));
        Assert.Equal(aes.Key, copy.Key);
        Assert.Equal(aes.IV, copy.IV);
        Assert.Equal("Grüße", CryptoHelper.DecryptString(copy, CryptoHelper.EncryptString(aes, "Grüße")));

        Assert.True(CryptoHelper.ByteArraysEqual([1, 2], [1, 2]));
        Assert.False(CryptoHelper.ByteArraysEqual([1, 2], [1, 3]));
        Assert.False(CryptoHelper.ByteArraysEqual([1], null));

        var file = Path.GetTempFileName();
        CryptoHelper.DeleteFileSafely(file);
        CryptoHelper.DeleteFileSafely(file);
        Assert.False(File.Exists(file));
    }
}
