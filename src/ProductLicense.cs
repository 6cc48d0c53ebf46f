/*
 * A System.ComponentModel.License subclass that holds the license key, seat quantity and license
 * name passed at construction; the key is exposed through the overridden LicenseKey, and Dispose
 * releases nothing.
 */
using System.ComponentModel;
using System.Security.Cryptography;

internal class ProductLicense : License
{
    private string _key;
    private int _quantity;
    private string _licenseName;

    public ProductLicense(string licenseKey, int quantity, string licenseName)
    {
        this._key = licenseKey;
        this._quantity = quantity;
        this._licenseName = licenseName;
    }

    public override string LicenseKey
    {
        get { return _key; }
    }

    public string LicenseName
    {
        get { return _licenseName; }
    }

    public int Quantity
    {
        get { return _quantity; }
    }

    public override void Dispose()
    {
    }
}
