using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The half of FileLicenseProvider that FileLicenseProvider.cs leaves out: making a key (GetKey) and
/// verifying one (GetKeyData) against the license parameters that InitializeLicense loaded.
/// A key is the serial number (4 bytes), the license name (UTF-8) and a 16-bit check over the password
/// hash and both, encrypted with s_key/s_iv and written as Base32. It verifies only when parameters are
/// loaded, their design signature (KeyBytes, as EncryptLicenseData makes it) verifies with their RSA key
/// and the check matches.
/// </summary>
internal partial class FileLicenseProvider {
	static FileLicenseProvider() {
		// The product's own DES key and IV are hidden values that the code does not hold, and no literal
		// key is written in the code: each process makes its own, so a key text encrypted in one process
		// does not decrypt in another, and no key made with the original ones decrypts here.
		s_key = RandomNumberGenerator.GetBytes(8);
		s_iv = RandomNumberGenerator.GetBytes(8);
	}

	/// <summary>The first <paramref name="strength"/> bytes of the SHA-1 hash of the password.</summary>
	private static byte[] GetKeyBytes(string? password, int strength) {
		return SHA1.HashData(Encoding.UTF8.GetBytes(password ?? string.Empty))[..strength];
	}

	protected virtual string EncryptString(ConnectionSettings lic, byte[] keyBytes, byte[] text, int serialNumber) {
		byte[] body = [.. BitConverter.GetBytes(serialNumber), .. text];
		return EncryptBytesToString([.. body, .. Check(keyBytes, body)], BinaryTextEncoding.Base32);
	}

	protected virtual ProductLicense? GetKeyData(string? key, LicenseContext? context, Type? type) {
		string? licKeyName = null;
		return GetKeyData(key, context?.UsageMode ?? LicenseUsageMode.Runtime, false, ref licKeyName);
	}

	/// <summary>
	/// The license that the key holds, or null when it cannot be verified. With <paramref name="findKeyName"/>,
	/// <paramref name="licKeyName"/> is set to the license name in the key. The usage mode does not change the check.
	/// </summary>
	protected virtual ProductLicense? GetKeyData(string? key, LicenseUsageMode usageMode, bool findKeyName, ref string? licKeyName) {
		var settings = _current_license;
		if (string.IsNullOrWhiteSpace(key) || settings?.RsaProvider == null || settings.KeyBytes == null) {
			return null;
		}
		try {
			byte[] keyBytes = GetKeyBytes(settings.SecondaryText, settings.Priority);
			if (!CryptoHelper.VerifySha1(settings.RsaProvider, ExpandBytes(keyBytes), settings.KeyBytes)) {
				return null;
			}

			byte[] data = DecryptStringToBytes(key, BinaryTextEncoding.Base32);
			if (data.Length < 6 || !CryptoHelper.ByteArraysEqual(data[^2..], Check(keyBytes, data[..^2]))) {
				return null;
			}
			string name = Encoding.UTF8.GetString(data, 4, data.Length - 6);
			if (findKeyName) {
				licKeyName = name;
			}
			return new ProductLicense(key, BitConverter.ToInt32(data, 0), name);
		} catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException or IndexOutOfRangeException
										or DivideByZeroException or OverflowException) {
			return null;
		}
	}

	private static byte[] Check(byte[] keyBytes, byte[] body) {
		return BitConverter.GetBytes(CryptoHelper.ComputeHash16([.. keyBytes, .. body]));
	}
}
