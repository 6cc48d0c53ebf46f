using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

/// <summary>
/// License provider that keeps encrypted license keys in files on the local computer.
/// </summary>
internal partial class FileLicenseProvider : LicenseProvider {
	private readonly ILogger _logger;
	private const string c_key = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
	private static byte[] s_key;
	private static byte[] s_iv;
	private static ConnectionSettings _current_license;

	public FileLicenseProvider(ILoggerFactory loggerFactory) {
		_logger = loggerFactory.CreateLogger(nameof(FileLicenseProvider));
	}

	/// <summary>
	/// Loads the license settings and makes them the current license.
	/// </summary>
	/// <param name="licenseData"></param>
	public static void InitializeLicense(string licenseData) {
		var settings = new ConnectionSettings();
		settings.LoadXml(licenseData);
		_current_license = settings;
	}

	public static ConnectionSettings CurrentLicense {
		get => _current_license;
		set => _current_license = value;
	}

	/// <summary>
	/// Create an encrypted key for the specified license settings.
	/// </summary>
	public virtual string GetKey(ConnectionSettings lic, string context, int d) {
		if (lic is null) {
			throw new ArgumentNullException(nameof(lic));
		}
		if (lic.SecondaryText == null) {
			throw new InvalidOperationException("Need to identify what LicenseType is being requested by the Test instance");
		}
		if (context is null) {
			context = "";
		}

		byte[] key_bytes = GetKeyBytes(lic.SecondaryText, lic.Priority);
		byte[] test_bytes = System.Text.Encoding.UTF8.GetBytes(context);
		return EncryptString(lic, key_bytes, test_bytes, d);
	}

	/// <summary>
	/// Decrypts a key in design-time mode and returns the license key name found for it
	/// </summary>
	public virtual string LoadLicenseKey(string key) {
		string? licKeyName = null;
		GetKeyData(key, LicenseUsageMode.Designtime, true, ref licKeyName);
		return licKeyName;
	}

	/// <summary>
	/// Stores the license key for the given type in its license file
	/// </summary>
	public virtual void SaveLicense(Type type, ProductLicense test_license) {
		if (test_license is null) {
			throw new ArgumentNullException(nameof(test_license));
		}
		string licKeyName = GetKeyTypeName(LicenseManager.CurrentContext, type);
		StoreKey2(licKeyName, test_license.LicenseKey);
	}

	/// <summary>
	/// Decrypts the key and, if it is valid, stores it for the given type
	/// </summary>
	public virtual ProductLicense? LoadLicense(Type type, string key) 
	{
		ProductLicense? lic = ResolveLicense(key);
		if (lic != null) {
			SaveLicense(type, lic);
		}
		return lic;
	}

	/// <summary>
	/// Stores the license key in the named file of the license directory
	/// </summary>
	/// <param name="fileName"></param>
	/// <param name="lic"></param>
	public virtual void SaveLicenseToPath(string fileName, ProductLicense lic) {
		if (lic is null) {
			throw new ArgumentNullException(nameof(lic));
		}
		string licDirectory = GetSavedLicenseName(LicenseManager.CurrentContext, null);
		string regKeyName = Path.Combine(licDirectory, fileName);
		StoreKey2(regKeyName, lic.LicenseKey);
	}

	/// <summary>
	/// Decrypts the key and, if it is valid, stores it in the named file
	/// </summary>
	/// <param name="fileName"></param>
	/// <param name="key"></param>
	public virtual ProductLicense? LoadLicenseFromPath(string fileName, string key) 
	{
		ProductLicense? lic = ResolveLicense(key);
		if (lic != null) {
			SaveLicenseToPath(fileName, lic);
		}
		return lic;
	}

	/// <summary>
	/// Deletes the license file stored for the given type
	/// </summary>
	public virtual void DeleteLicense(Type type) {
		string licKeyName = GetKeyTypeName(LicenseManager.CurrentContext, type);
		CryptoHelper.DeleteFileSafely(licKeyName);
	}

	/// <summary>
	/// Deletes the named file from the license directory
	/// </summary>
	public virtual void DeleteLicenseFile(string fileName) {
		string licDirectory = GetSavedLicenseName(LicenseManager.CurrentContext, null);
		string regKeyName = Path.Combine(licDirectory, fileName);
		CryptoHelper.DeleteFileSafely(regKeyName);
	}

	/// <summary>
	/// Decrypts a key using the current usage mode
	/// </summary>
	public ProductLicense? ResolveLicense(string key) {
		string? licKeyName = null;
		return GetKeyData(key, LicenseManager.CurrentContext.UsageMode, false, ref licKeyName);
	}

	public ProductLicense? LoadLicenseFor(string licenseData, string key) {
		InitializeLicense(licenseData);
		return ResolveLicense(key);
	}

	/// <summary>
	/// Reads the key from the named file of the license directory and decrypts it
	/// </summary>
	public virtual ProductLicense? GetLicense(string fileName) {
		string licDirectory = GetSavedLicenseName(LicenseManager.CurrentContext, null);
		string regKeyName = Path.Combine(licDirectory, fileName);
		string? key = ReadLicenseFile(regKeyName);
		return ResolveLicense(key);
	}

	public ProductLicense? LoadLicenseWithKey(string licenseData, string fileName) {
		InitializeLicense(licenseData);
		return GetLicense(fileName);
	}

	/// <summary>
	/// Returns the license for the type, taken from the context's saved key or else from the local license file
	/// </summary>
	public override License? GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
		ProductLicense? lic = null;
		if (context.UsageMode != LicenseUsageMode.Designtime) {
			try {
				// get key saved in the license context
				string? key = context.GetSavedLicenseKey(type, null);
				lic = GetKeyData(key, context, type);
			} catch {
			}
		}
		if (lic == null) {
			// read the key from the license file stored on the local computer
			string? key = ReadLicenseFile(GetKeyTypeName(context, type));
			lic = GetKeyData(key, context, type);
		}
		if (lic == null && allowExceptions) {
			throw new LicenseException(type, instance, "You don't have a valid license to run this program.");
		}
		return lic;
	}

	/// <summary>
	/// Reads the key from the assembly's resource for the type and decrypts it
	/// </summary>
	[Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
	public virtual ProductLicense? GetLicense(LicenseContext context, Assembly appAssembly, Type? type) {
		if (appAssembly == null) {
			return null;
		}
		string? key = CryptoHelper.FindResourceForType(appAssembly, type);
		return GetKeyData(key, context, type);
	}

	#region Encryption Functions

	protected internal virtual string EncryptBytesToString(byte[] data, BinaryTextEncoding encoding) {
		byte[] encrypted;
		DES des = DES.Create();
		des.Key = s_key;
		des.IV = s_iv;
		encrypted = des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
		return CryptoHelper.EncodeBytes(encrypted, encoding);
	}

	////////////////////////////////////////////////////////////////
	//This function uses DES to decrypt a string. This is the reverse
	//of EncryptBytesToString
	////////////////////////////////////////////////////////////////
	protected internal virtual byte[] DecryptStringToBytes(string s, BinaryTextEncoding encoding) {
		byte[] bytData = CryptoHelper.DecodeText(s, encoding);
		DES des = DES.Create();
		des.Key = s_key;
		des.IV = s_iv;
		return des.CreateDecryptor().TransformFinalBlock(bytData, 0, bytData.Length);
	}

	static byte[] ExpandBytes(byte[] inBytes) {
		if (inBytes.Length == 7) {
			var outBytes = new byte[CryptoHelper.PassThrough(8)];
			Array.Copy(inBytes, 0, outBytes, 0, inBytes.Length);
			return outBytes;
		}
		return inBytes;
	}

	internal static void EncryptLicenseData(ConnectionSettings settings) {
		byte[] seed = ExpandBytes(GetKeyBytes(settings.SecondaryText, settings.Priority));
		settings.KeyBytes = CryptoHelper.SignSha1(settings.RsaProvider, seed);
		byte[] iv = new byte[CryptoHelper.PassThrough(8)];
		Array.Copy(seed, 0, iv, 0, 7);
		var des = DES.Create();
		des.Key = s_key;
		des.IV = iv;
		var encrypted_seed = des.CreateEncryptor().TransformFinalBlock(seed, 0, seed.Length);
		var key = new byte[CryptoHelper.PassThrough(settings.Priority)];
		Array.Copy(encrypted_seed, 0, key, 0, settings.Priority);
		key = ExpandBytes(key);
		settings.IvBytes = CryptoHelper.SignSha1(settings.RsaProvider, key);
	}

	#endregion

	protected virtual string? ReadLicenseFile(string keyName) {
		string? key = null;
		try {
			if (File.Exists(keyName)) {
				Stream stream = new FileStream(keyName, FileMode.Open, FileAccess.Read, FileShare.Read);
				StreamReader reader = new StreamReader(stream);
				key = reader.ReadLine();
				reader.Close();
			}
		} catch (Exception e) {
			if (!CryptoHelper.TraceFileErrors) throw;
			string message = string.Format(LicenseMessages.ReadErrorFormat, e.Message, keyName);
			ReportError(LicenseMessages.ReadErrorTitle, message);
		}
		return key;
	}

	protected virtual void StoreKey2(string keyName, string key) {
		try {
			string? Path2 = Path.GetDirectoryName(keyName);
			if (!Directory.Exists(Path2))
				Directory.CreateDirectory(Path2);
			using Stream stream = new FileStream(keyName, FileMode.Create, FileAccess.Write, FileShare.None);
			using StreamWriter writer = new StreamWriter(stream);
			writer.WriteLine(key);
			writer.Close();
		} catch (Exception e) {
			if (!CryptoHelper.TraceFileErrors) throw;
			string message = string.Format(LicenseMessages.WriteErrorFormat, e.Message, keyName);
			ReportError(LicenseMessages.WriteErrorTitle, message);
		}
	}

	protected virtual string GetSavedLicenseName(LicenseContext context, Type? type) {
		return CryptoHelper.ResolveLicenseDirectory(context, type);
	}

	protected virtual string GetKeyTypeName(LicenseContext context, Type type) {
		string? typeName = GetSavedLicenseName(context, type);
		return string.Format("LicenseKey[{0}][{1}]", typeName, type.FullName);
	}

	protected virtual void ReportError(string message, string details) {
		// Use the product name of the current license when one is loaded.
		string productName = (_current_license != null) ? _current_license.PrimaryText : LicenseMessages.DefaultProductName;
		CryptoHelper.TraceMessage(string.Format(message, productName), details);
	}
}
