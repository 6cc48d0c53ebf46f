/*
 * Parses a product's license parameters from XML into one ConnectionSettings object, all or
 * nothing. LoadXml reads each known child element into locals and hands the RsaKey element to
 * CryptoHelper to fill a new RSA provider. Only after the whole document has been read does it
 * assign all six properties at once. On a handled parse failure every local is reset and the
 * provider is disposed, so the properties get their defaults rather than a half-filled set.
 */
using System.Security.Cryptography;
using System.Xml;

/// <summary>
/// The license parameters of a product, read from XML:
/// <c>&lt;ConnectionSettings&gt;&lt;PrimaryText&gt;product name&lt;/PrimaryText&gt;&lt;SecondaryText&gt;password&lt;/SecondaryText&gt;
/// &lt;Priority&gt;key strength in bytes&lt;/Priority&gt;&lt;RsaKey&gt;(as CryptoHelper.WriteRsaKey writes it)&lt;/RsaKey&gt;
/// &lt;KeyBytes&gt;design signature, base64&lt;/KeyBytes&gt;&lt;IvBytes&gt;runtime signature, base64&lt;/IvBytes&gt;&lt;/ConnectionSettings&gt;</c>.
/// Text that is not this XML gives no parameters (RsaProvider stays null).
/// </summary>
internal class ConnectionSettings
{
    public const string RootElement = "ConnectionSettings";
    public const string RsaKeyElement = "RsaKey";

    public string PrimaryText { get; set; } = string.Empty;
    public string? SecondaryText { get; set; }
    public int Priority { get; set; }
    public RSACryptoServiceProvider? RsaProvider { get; set; }
    public byte[]? KeyBytes { get; set; }
    public byte[]? IvBytes { get; set; }

    public void LoadXml(string parametersXml)
    {
        string primary = string.Empty;
        string? secondary = null;
        int priority = 0;
        RSACryptoServiceProvider? rsa = null;
        byte[]? keyBytes = null, ivBytes = null;
        try
        {
            // A null argument is read as empty text, which fails at ReadStartElement with an
            // XmlException and so gives the empty result. DTDs are refused, and whitespace and
            // comments are dropped so that IsStartElement sees only elements.
            using var reader = XmlReader.Create(new StringReader(parametersXml ?? string.Empty),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, IgnoreWhitespace = true, IgnoreComments = true });
            reader.MoveToContent();
            reader.ReadStartElement(RootElement);
            // Children may come in any order and unknown ones are skipped. A repeated element
            // overwrites the earlier value, and each RsaKey occurrence replaces the local with a
            // new provider.
            while (reader.IsStartElement())
            {
                switch (reader.Name)
                {
                    case "PrimaryText": primary = reader.ReadElementString(); break;
                    case "SecondaryText": secondary = reader.ReadElementString(); break;
                    // Text that is not a number throws FormatException, and a number beyond int
                    // range throws OverflowException; both are caught below.
                    case "Priority": priority = int.Parse(reader.ReadElementString(), System.Globalization.CultureInfo.InvariantCulture); break;
                    case RsaKeyElement:
                        rsa = CryptoHelper.CreateRsaProvider();
                        CryptoHelper.ReadRsaKey(rsa, reader, RsaKeyElement);
                        break;
                    case "KeyBytes": keyBytes = CryptoHelper.ReadBase64Element(reader); break;
                    case "IvBytes": ivBytes = CryptoHelper.ReadBase64Element(reader); break;
                    default: reader.Skip(); break;
                }
            }
            // The closing root tag must follow the last child; anything else there throws and
            // discards everything read so far.
            reader.ReadEndElement();
        }
        catch (Exception e) when (e is XmlException or FormatException or OverflowException or CryptographicException or InvalidOperationException)
        {
            // The provider may already exist when a later element fails, so it is disposed before
            // the locals are cleared. Exceptions of other types pass through and leave the
            // properties as they were.
            rsa?.Dispose();
            (primary, secondary, priority, rsa, keyBytes, ivBytes) = (string.Empty, null, 0, null, null, null);
        }
        (PrimaryText, SecondaryText, Priority, RsaProvider, KeyBytes, IvBytes) = (primary, secondary, priority, rsa, keyBytes, ivBytes);
    }
}
