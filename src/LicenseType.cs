/// <summary>
/// Tells a no-license token apart from one that carries a name and an edition.
/// </summary>
internal enum LicenseType
{
    None,
    Encrypted
}
