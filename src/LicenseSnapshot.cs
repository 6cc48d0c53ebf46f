/// <summary>
/// The stored license token with what its verified key grants. None is the explicit no-license marker.
/// </summary>
internal record LicenseSnapshot(LicenseToken LicenseKey, LicenseEntitlement Quota)
{
    public static LicenseSnapshot None { get; } = new(LicenseToken.Empty, new LicenseEntitlement(false, null, null, null));
}
