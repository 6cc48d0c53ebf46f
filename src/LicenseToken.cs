/*
 * Value record for a stored license reference, which is either the no-license marker or a name and
 * edition pair. Parse turns stored text into a token, and ToKeyString turns a token back into
 * text.
 */
using System;

internal record LicenseToken(LicenseType Kind, string? Name, string? Edition)
{
    /// <summary>
    /// Parse compares the whole input against this sentinel exactly, with no trimming.
    /// </summary>
    private static readonly string NoLicenseString = StringTable.yyn(13173);
    private static readonly string NoLicenseKeyString = StringTable.yyn(13165);

    /// <summary>
    /// Hides the positional property so stored values are trimmed, e.g. " acme " becomes "acme",
    /// and equality compares trimmed values.
    /// </summary>
    public string? Name { get; } = Name?.Trim();

    public string? Edition { get; } = Edition?.Trim();

    public static LicenseToken Create(string? name, string? edition)
    {
        return new LicenseToken(LicenseType.Encrypted, name, edition);
    }

    public string ToKeyString()
    {
        if (Kind == LicenseType.None)
            return NoLicenseKeyString;

        // Name "acme" and Edition "pro" give "acme:pro", while a missing part falls through to an
        // empty string.
        if (Kind == LicenseType.Encrypted && !String.IsNullOrEmpty(Name) && !String.IsNullOrEmpty(Edition))
            return Name + ":" + Edition;

        return String.Empty;
    }

    public static LicenseToken? Parse(string? encryptedLicense)
    {
        if (String.IsNullOrWhiteSpace(encryptedLicense))
            return null;
        
        if (encryptedLicense == NoLicenseString)
            return new LicenseToken(LicenseType.None, null, null);
        
        // Only the first two segments are used, e.g. "a:b:c" gives Name "a" and Edition "b".
        var parts = encryptedLicense.Split(":", StringSplitOptions.None);
        return new LicenseToken(LicenseType.Encrypted, parts[0], parts[1]);
    }
    
    /// <summary>
    /// Equal by value to the token Parse returns for the no-license sentinel.
    /// </summary>
    public static readonly LicenseToken Empty = new(LicenseType.None, null, null);
}
