using Autofac;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

internal class TrialLicenseService : LicenseDataProvider
{
	private readonly FileLicenseProvider _licenseDecoder;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly string _provider_name = "ManicTime";
	public TrialLicenseService(FileLicenseProvider licenseDecoder, GlobalAppSettings globalAppSettings) 
	{
		_licenseDecoder = licenseDecoder;
		_globalAppSettings = globalAppSettings;
	}

	public LicenseEntitlement? GetLicenseStatus(string companyName, string licenseKey) 
	{
		var dateNow = _globalAppSettings.GetSnapshot().Get<DateOnly>("dateNow");
		var key = _licenseDecoder.LoadLicenseFor(_provider_name, licenseKey);
		if (key == null) 
		{
			return null;
		}
		var info = new LicenseToken(key.LicenseName);

		var isLicenseCompanyValid = info.Hash == CryptoHelper.ComputeBucketKey(companyName).PadLeft(3, '0');
		if (!isLicenseCompanyValid) 
		{
			return null;
		}

		return new LicenseEntitlement(info.ExpiryDate < dateNow, info.ExpiryDate, info.OptionalCode, LicenseKeyHashGenerator.GenerateHash(licenseKey));
	}
	private class LicenseToken 
	{
		public string Hash { get; }
		public DateOnly ExpiryDate { get; }
		public int? OptionalCode { get; }
		public LicenseToken(string customInfo) {
			Hash = customInfo.Substring(0, 3);
			ExpiryDate = new DateOnly(2000, 1, 1).AddDays(DescrambleDateNumber(customInfo.Substring(3, 3)));
			OptionalCode = customInfo.Length != 10 ? null : DescrambleAmountNumber(customInfo.Substring(6, 4));
		}
		private static int DescrambleDateNumber(string text) {
			var bytes = Scrambler.FromText(text);
			return bytes[0] * 26 * 26 + bytes[1] * 26 + bytes[2];
		}
		private static int DescrambleAmountNumber(string text) {
			var bytes = Scrambler.FromText(text);
			return bytes[0] * 26 * 26 * 26 + bytes[1] * 26 * 26 + bytes[2] * 26 + bytes[3];
		}
	}
}

class LicensingModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<FileLicenseProvider>().SingleInstance();
		builder.RegisterType<TrialLicenseService>().As<LicenseDataProvider>().SingleInstance();
	}
}
