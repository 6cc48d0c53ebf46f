/*
 * Provides static helpers for a licensing component. It converts bytes to and from hex, a custom
 * base32 alphabet and base64 XML elements. It saves and loads RSA keys as XML, signs and verifies
 * with RSA over SHA-1, wraps a symmetric key and IV under RSA, and encrypts hashtables and strings
 * with a symmetric algorithm. It also deletes files, traces messages and resolves directories.
 * Pairs of methods share a format: WriteRsaKey/ReadRsaKey share element names, and
 * ExportEncryptedKey/ImportEncryptedKey share a length-prefixed layout. Two static flags hold
 * shared state: TraceFileErrors controls DeleteFileSafely and SkipDefaultRsa controls
 * CreateRsaProvider.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Collections;
using System.Globalization;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;  

internal static class CryptoHelper
{
    /// <summary>
    /// When true, DeleteFileSafely catches deletion failures and passes them to TraceMessage; when
    /// false it rethrows them.
    /// </summary>
    public static bool TraceFileErrors { get; set; } = true;
    
    /// <summary>
    /// When true, CreateRsaProvider skips the default constructor and goes straight to the machine
    /// key store path, which only works on Windows.
    /// </summary>
    public static bool SkipDefaultRsa { get; set; } = false;



    /// <summary>
    /// Computes a bucket key for any given string
    /// </summary>
    public static string ComputeBucketKey(String buffer)
    {
        // A null input lands in bucket "0", the same bucket as any string whose hash remainder is
        // zero.
        if (buffer == null)
            return (0).ToString();
        int Checksum = ComputeStringHash(buffer);
        // The hash may be negative after overflow, and C# remainder keeps the dividend's sign, so
        // Abs folds it back: -37 % 10 is -7, giving bucket 7.
        Checksum = Math.Abs(Checksum % IntConstants.yyt(25));
        return Checksum.ToString(CultureInfo.InvariantCulture);
    }






    /// <summary>
    /// Below operations are operation with special meaning
    /// for XmlReader/XmlWriter and has been added here
    /// to Be able to quickly change impelmentation in the future
    /// </summary>
    public static byte[] ReadBase64Element(XmlReader reader)
    {
        // ReadElementString returns the text and moves past the end tag, so ReadRsaKey's loop
        // resumes on the next sibling.
        string result = reader.ReadElementString();
        // Characters from the StringTable set are stripped first, so any of them inside the
        // element text do not reach Convert.FromBase64String.
        byte[] bytes = Convert.FromBase64String(RemoveCharacters(result, StringTable.yyn(14344)));
        return bytes;
    }


    /// <summary>
    /// Unlike the overload above, this one also requires the current element to carry the given
    /// name; otherwise XmlReader throws.
    /// </summary>
    public static byte[] ReadBase64Element(XmlReader reader, String name)
    {
        string result = reader.ReadElementString(name);
        byte[] bytes = Convert.FromBase64String(RemoveCharacters(result, StringTable.yyn(14357)));
        return bytes;
    }
    /// <summary>
    /// Writes the bytes as a single base64 element with no line breaks; ReadBase64Element is the
    /// matching reader.
    /// </summary>
    public static void WriteBase64Element(XmlWriter writer, String name, byte[] bytes)
    {
        string base64 = Convert.ToBase64String(bytes);
        writer.WriteElementString(name, base64);
    }

    /// <summary>
    /// Converts cryptographic parameters to xml node
    /// and writes it using writer
    /// </summary>
    public static void WriteRsaKey(RSACryptoServiceProvider rsa, XmlWriter writer, string xmlname, bool indludePrivateParams)
    {
        // Exporting with true requires the key pair to hold an exportable private key; otherwise
        // ExportParameters throws.
        RSAParameters rsaparams = rsa.ExportParameters(indludePrivateParams);
        writer.WriteStartElement(xmlname);

        // These element names must match the cases in ReadRsaKey; the order does not matter
        // because the reader switches on each name.
        WriteBase64Element(writer, "Modulus".Trim(), rsaparams.Modulus);
        WriteBase64Element(writer, "Exponent".Trim(), rsaparams.Exponent);
        if (indludePrivateParams)
        {
            WriteBase64Element(writer, "P".Trim(), rsaparams.P);
            WriteBase64Element(writer, "Q".Trim(), rsaparams.Q);
            WriteBase64Element(writer, "DP".Trim(), rsaparams.DP);
            WriteBase64Element(writer, "DQ".Trim(), rsaparams.DQ);
            WriteBase64Element(writer, "InverseQ".Trim(), rsaparams.InverseQ);
            WriteBase64Element(writer, "D".Trim(), rsaparams.D);
        }
        writer.WriteEndElement();
    }

    /// <summary>
    /// Reads RSA parameters from xml and initializes crypto provider
    /// with them
    /// </summary>
    public static void ReadRsaKey(RSACryptoServiceProvider rsa, XmlReader reader, string xmlname)
    {
        // Elements absent from the XML leave their fields null, so a public-only key imports just
        // Modulus and Exponent.
        RSAParameters rsaparams = new RSAParameters();
        reader.ReadStartElement(xmlname);
        // IsStartElement skips whitespace and stops the loop at the closing tag of xmlname.
        while (reader.IsStartElement())
        {
            string nodename = reader.Name;

            switch (nodename)
            {
                case "Modulus": rsaparams.Modulus = ReadBase64Element(reader); break;
                case "Exponent": rsaparams.Exponent = ReadBase64Element(reader); break;
                case "D": rsaparams.D = ReadBase64Element(reader); break;
                case "P": rsaparams.P = ReadBase64Element(reader); break;
                case "Q": rsaparams.Q = ReadBase64Element(reader); break;
                case "DP": rsaparams.DP = ReadBase64Element(reader); break;
                case "DQ": rsaparams.DQ = ReadBase64Element(reader); break;
                case "InverseQ": rsaparams.InverseQ = ReadBase64Element(reader); break;
                // Any unexpected child aborts the read before ImportParameters, so rsa is left
                // unchanged.
                default: throw new InvalidOperationException(String.Format(StringTable.yyn(14424), reader.Name));
            }
        }
        reader.ReadEndElement();
        rsa.ImportParameters(rsaparams);
    }

    /// <summary>
    /// Encodes byte array to String in accordance with 'hex' encoding
    /// </summary>
    public static string ToHexString(byte[] value)
    {
        StringBuilder builder = new StringBuilder();
        for (int i = 0; i < value.Length; ++i)
        {
            // A dash is inserted before every even index, so {0x0A,0x1B,0x2C} becomes "0a1b-2c";
            // an empty array gives "".
            if (i > 0 && (i % 2 == 0))
            {
                builder.Append("-".Trim());
            }

            builder.Append(value[i].ToString("x2", CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }
    
    /// <summary>
    /// Decodes 'hex' encoded string into byte array
    /// </summary>
    public static byte[] FromHexString(string value)
    {
        // A null value passes through RemoveCharacters as null and is rejected here, as is an odd
        // digit count.
        string clean = RemoveCharacters(value, StringTable.yyn(14521));
        if (clean == null || clean.Length % 2 != 0)
            throw new FormatException(StringTable.yyn(14471));

        byte[] bytes = new byte[PassThrough(clean.Length / 2)];
        for (int i = 0, n = 0; i < clean.Length; i += 2, n++)
        {
            // AllowHexSpecifier accepts both letter cases, so "0A1B" yields {0x0A, 0x1B}; a
            // non-hex pair throws FormatException.
            bytes[n] = byte.Parse(clean.Substring(i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture)  ;
        }
        return bytes;
    }
    
    static readonly string base32chars =    "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>
    /// Encodes byte array with 'Base32' encoding, in groups of four characters
    /// </summary>
    public static string ToBase32String(byte[] value)
    {
        StringBuilder builder = new StringBuilder();
        // Separator inserted between groups of four symbols; FromBase32String strips its own
        // StringTable set before decoding.
        char separator = (char)IntConstants.yyt(33);
        int i = 0;
        // size is the bit offset of the next 5-bit group within the current byte plus 5. Bits are
        // taken least significant first: values above 8 mean the group spans into the next byte, 8
        // means it ends exactly at the byte's top, and below 8 means it lies inside the byte.
        int size = 5;

        while (i < value.Length)
        {
            byte b;
            if (size > 8)
            {
                // Spanning case: the top bits of this byte form the low part, and the next byte's
                // low bits are shifted up to fill the rest. For the single byte 0xFF, the first
                // symbol is 31 ('Z'), then 0xFF >> 5 = 7 ('9'), so the output is "Z9".
                b = (byte)(value[i] >> (size - 5));
                ++i;
                if (i != value.Length)
                    b = (byte)(((byte)(value[i] << (16 - size)) >> 3) | b);
                size -= 3;
            }
            else if (size == 8)
            {
                b = (byte)(value[i] >> 3);
                ++i;
                size -= 3;
            }
            else
            {
                b = (byte)((byte)(value[i] << (8 - size)) >> 3);
                size += 5;
            }
            builder.Append(base32chars[b]);

            // After the fourth symbol the length is 4, so 4+1 is divisible by 5 and a separator
            // follows; later groups end at lengths 9, 14 and so on.
            int groupLength = builder.Length + 1;
            if (groupLength > 0 && groupLength % 5 == 0)
                builder.Append(separator);
        }
        // When the symbol count is a multiple of four, a separator was appended last and is
        // dropped here.
        if (builder.Length > 0 && builder[builder.Length - 1] == separator)
            builder.Remove(builder.Length - 1, 1);
        return builder.ToString();
    }

    /// <summary>
    /// Compares two byte arrays by content
    /// </summary>
    internal static bool ByteArraysEqual(byte[] input_bits, byte[] key_bits)
    {
        // The same reference, including both null, counts as equal; a single null counts as
        // unequal.
        if (input_bits == key_bits) return true;

        if (input_bits == null || key_bits == null) return false;

        if (input_bits.Length != key_bits.Length) return false;

        for (int i = 0; i < input_bits.Length; i++)
        {
            if (input_bits[i] != key_bits[i])
            { 
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Decodes incoming string from 'Base32' encoding into Byte Array
    /// </summary>
    public static byte[] FromBase32String(string value)
    {
        value = RemoveCharacters(value, StringTable.yyn(14587));
        value = value.ToUpper();
        // The output length is floor(symbols*5/8), so leftover bits from the last symbol are
        // discarded: two symbols give one byte.
        byte[] output = new byte[value.Length * 5 / 8];

        if (value.Length < 3)
        {
            // Two-symbol case: "Z9" gives 31 | 7<<5 = 255, restoring the byte 0xFF produced by
            // ToBase32String.
            output[0] = (byte)(base32chars.IndexOf(value[0]) | base32chars.IndexOf(value[1]) << 5);
            return output;
        }

        // buffer collects 5-bit values least significant first, and bits counts how many are
        // valid. Each output step takes the low 8 bits, shifts them out, and refills 5 bits at a
        // time until at least 8 are held or the input ends.
        int buffer = base32chars.IndexOf(value[0]) | base32chars.IndexOf(value[1]) << 5;
        int bits = 10;
        int i = 2;
        for (int n = 0; n < output.Length; n++)
        {
            output[n] = (byte)buffer;
            buffer = buffer >> 8;
            bits -= 8;
            for (; bits < 8 && i < value.Length; bits += 5)
            {
                buffer = buffer | base32chars.IndexOf(value[i++]) << bits;
            }
        }
        return output;
    }
    
    /// <summary>
    /// Encodes Byte Array to either 'Base32' or 'hex'
    /// encoding, as defined by 'encoding' parameter
    /// </summary>
    public static string EncodeBytes (byte[] value, BinaryTextEncoding encoding)
    {
        // Any encoding value other than Base32 falls through to hex, and DecodeText follows the
        // same rule.
        if (encoding == BinaryTextEncoding.Base32)
            return ToBase32String(value);
        return ToHexString(value);
    }
    
    /// <summary>
    /// Decodes either 'Base32' or 'hex' encoded text
    /// into a byte array, as defined by 'encoding' parameter
    /// </summary>
    public static byte[] DecodeText(string value, BinaryTextEncoding encoding)
    {
        if (encoding == BinaryTextEncoding.Base32)
            return FromBase32String(value);
        return FromHexString(value);
    }
    
    /// <summary>
    /// Creates crypto service, falling back to the machine key store
    /// when the default provider cannot be created
    /// </summary>
    public static RSACryptoServiceProvider CreateRsaProvider()
    {
        RSACryptoServiceProvider cspcl = null;

        if (!SkipDefaultRsa)
        {
            try
            {
                // Any failure of the default 1024-bit provider is swallowed so the machine-store
                // fallback below can try instead.
                cspcl = new RSACryptoServiceProvider(1024);
            }
            catch { }
        }

        if (cspcl == null)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The machine key store requires CspParameters, which only Windows supports, so
                // other platforms fail here with a StringTable message.
                throw new InvalidOperationException(StringTable.yyn(14626));
            }

            CspParameters par = new CspParameters();
            par.Flags = CspProviderFlags.UseMachineKeyStore;
            // If this constructor also fails, its exception reaches the caller.
            cspcl = new RSACryptoServiceProvider(1024,par);
        }
        return cspcl;
    }
    
    
    /// <summary>
    /// Signs data with SHA1 along RSA crypto with parameters inside 'rsa'
    /// </summary>
    public static byte[] SignSha1(RSACryptoServiceProvider rsa, byte[] data)
    {
        SHA1 sha1 = SHA1.Create();
        byte[] hash = sha1.ComputeHash(data);
        // The signature covers the SHA-1 digest with a null algorithm argument; VerifySha1
        // recomputes the digest and passes the same null, so the two must change together.
        return rsa.SignHash(hash, null);
    }
    
    
    /// <summary>
    /// Verifies integrity of the data against
    /// signature using RSA and SHA1
    /// </summary> 
    public static bool VerifySha1(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
    {
        SHA1 sha1 = SHA1.Create();
        byte[] hash = sha1.ComputeHash(data);
        return rsa.VerifyHash(hash, null, signature);
    }
    
    /// <summary>
    /// Encrypts key and IV of the symmetric algorithm
    /// with RSA
    /// </summary>
    public static string ExportEncryptedKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm symalgo)
    {
        MemoryStream ms = new MemoryStream();
        // false selects PKCS#1 v1.5 padding rather than OAEP; ImportEncryptedKey decrypts with the
        // same flag.
        byte[] enc_key = rsa.Encrypt(symalgo.Key, false);
        byte[] enc_iv = rsa.Encrypt(symalgo.IV, false);

        int keyLength = enc_key.Length;
        // Layout: 4-byte length, encrypted key, 4-byte length, encrypted IV, with lengths in the
        // machine's byte order. With a 1024-bit RSA key each ciphertext is 128 bytes, giving 264
        // bytes and 352 base64 characters.
        ms.Write(BitConverter.GetBytes(keyLength), 0, 4);
        ms.Write(enc_key, 0, enc_key.Length);
        int ivLength = enc_iv.Length;
        ms.Write(BitConverter.GetBytes(ivLength), 0, 4);
        ms.Write(enc_iv, 0, enc_iv.Length);
        ms.Flush();

        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Decrypts key and IV of the symmetric algorithm with RSA
    /// </summary>
    public static void ImportEncryptedKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm symalgo, string raw)
    {
        byte[] bytes = Convert.FromBase64String(raw);
        MemoryStream ms = new MemoryStream(bytes);

        byte[] skek = new byte[4];

        ms.Read(skek, 0, 4);

        // Reads the lengths in the order ExportEncryptedKey writes them, so the two layouts must
        // stay in step.
        int keklen = BitConverter.ToInt32(skek, 0);

        byte[] enc_kek = new byte[keklen];

        ms.Read(enc_kek, 0, keklen);

        ms.Read(skek, 0, 4);

        int IVLen = BitConverter.ToInt32(skek, 0);

        byte[] enc_iv = new byte[IVLen];

        ms.Read(enc_iv, 0, enc_iv.Length);


        // Setting Key throws if the decrypted length is not a valid key size for symalgo.
        symalgo.Key = rsa.Decrypt(enc_kek, false);

        symalgo.IV = rsa.Decrypt(enc_iv, false);
    }
    
    /// <summary>
    /// Converts the hashtable to XML and encrypts it
    /// with the given symmetric algorithm
    /// </summary>
    public static byte[] EncryptHashtable(SymmetricAlgorithm symalgo, Hashtable rhotable)
    {
        MemoryStream ms = new MemoryStream();
        // The XML is written straight through the encryptor, so the plain text never sits in ms.
        CryptoStream cs = new CryptoStream(ms, symalgo.CreateEncryptor(), CryptoStreamMode.Write);
        XmlTextWriter xml = new XmlTextWriter(cs, System.Text.Encoding.UTF8);

        xml.WriteStartElement(StringTable.yyn(14614));

        foreach (DictionaryEntry i in rhotable)
            xml.WriteElementString(i.Key.ToString(), i.Value.ToString());

        xml.WriteEndElement();
        // Closing the writer and the CryptoStream writes the final padded block into ms; ToArray
        // is read only afterwards, and it still works on a closed MemoryStream.
        xml.Close();
        cs.Close();
        ms.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Decrypts data with the given symmetric algorithm and
    /// parses the XML into a hashtable
    /// </summary>
    public static Hashtable DecryptHashtable(SymmetricAlgorithm symalgo, byte[] bst)
    {
        Hashtable q = new Hashtable();
        using (MemoryStream ms = new MemoryStream(bst))
        using (CryptoStream dec = new CryptoStream(ms, symalgo.CreateDecryptor(), CryptoStreamMode.Read))
        using (XmlTextReader xml = new XmlTextReader(dec, XmlNodeType.Element, null))
        {
            // Any DTD in the decrypted XML makes the reader throw instead of processing it.
            xml.DtdProcessing = DtdProcessing.Prohibit;
            xml.ReadStartElement(StringTable.yyn(14621));
            while (xml.IsStartElement())
            {
                // A repeated element name overwrites the earlier value, so the last occurrence
                // wins.
                q[xml.Name] = xml.ReadElementString();
            }
            xml.ReadEndElement();
        }
        return q;
    }
    
    
    /// <summary>
    /// Encrypts string with a given symmetric algorithm 
    /// </summary>
    public static byte[] EncryptString(SymmetricAlgorithm symalgo, string text)
    {
        byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
        // TransformFinalBlock pads and encrypts in one call; DecryptString needs the same key, IV,
        // mode and padding to reverse it.
        return (symalgo.CreateEncryptor()).TransformFinalBlock(data, 0, data.Length);
    }
    
    /// <summary>
    /// Decrypts string with a given symmetric algorithm
    /// </summary>
    public static string DecryptString(SymmetricAlgorithm symalgo, byte[] data)
    {
        byte[] b =(symalgo.CreateDecryptor()).TransformFinalBlock(data, 0, data.Length);
        return System.Text.Encoding.UTF8.GetString(b) ;
    }

    /// <summary>
    /// Finds the string resource whose key starts with the full name of the type
    /// </summary>
    [Obsolete("BinaryFormatter is obsolete on .net 5")]
    internal static string FindResourceForType(Assembly containingAssembly, Type type)
    {
        string rn = containingAssembly.GetName().Name;
        // The resource name is the assembly's simple name plus one of two StringTable suffixes,
        // tried in turn.
        string assres = rn + StringTable.yyn(14692);
        Stream s = containingAssembly.GetManifestResourceStream(assres);
        if (s == null)
        {
            assres = rn + StringTable.yyn(14698);
            s = containingAssembly.GetManifestResourceStream(assres);
        }
        string rt = null;
        if (s != null)
        {
            IFormatter formatter = new BinaryFormatter();
            object[] outp = formatter.Deserialize(s) as object[];
            if (outp != null)
            {
                // Only the second element of the deserialized array is read, and only if it is a
                // Hashtable.
                Hashtable reshash = outp[1] as Hashtable;
                if (reshash != null)
                {
                    foreach (DictionaryEntry entry in reshash)
                    {
                        string key;
                        key = entry.Key as string;

                        if (key == null) continue;

                        key = key.Trim();

                        // The first entry whose trimmed key starts with the type's full name is
                        // chosen. Hashtable order is unspecified, so if several keys match, which
                        // one is chosen is not defined; null is returned when none matches.
                        if (key.IndexOf(type.FullName) == 0)
                        {
                            {
                                rt = entry.Value as string;
                                break;
                            }
                        }
                    }
                }
            }
            s.Close();
        }
        return rt;
    }

    /// <summary>
    /// Safe file deletion (with exception catching)
    /// </summary>
    internal static void DeleteFileSafely(string filename)
    {
        try
        {
            // A missing file is not an error; nothing is deleted.
            if (File.Exists(filename) != false)
                File.Delete(filename);
        }
        catch (Exception exc)
        {
            if (TraceFileErrors == false)
            {
                // A bare throw keeps the original stack trace.
                throw;
            }
            else
            {
                // StatusMessage receives the exception text as argument 0 and the file name as
                // argument 1.
                string txtAssert = String.Format(LicenseMessages.StatusMessage, exc.Message, filename);
                TraceMessage(LicenseMessages.LicenseHeader, txtAssert);
            }

        }
    }

    /// <summary>
    /// Outputs trace message when not running interactively
    /// </summary>
    internal static void TraceMessage(string title, string exceptionMessage)
    {
        // Interactive processes get no output, so with TraceFileErrors set, a failed deletion
        // there passes silently.
        if (Environment.UserInteractive == false)
        {
            System.Diagnostics.Trace.WriteLine(title + ": " + exceptionMessage);
        }
    }

/// <summary>
/// Calculates the folder of containingType, using the
/// LicenseContext when available, else the assembly location
/// or the application base directory
/// </summary>
    internal static string ResolveLicenseDirectory (LicenseContext context, Type containingType)
    {
        string f = null;
        if (context != null)
        {
            if (containingType != null)
            {
                // The context's type resolution service takes priority. If it returns no path,
                // GetDirectoryName yields null and the fallback below applies.
                ITypeResolutionService TRS = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
                if (TRS != null)
                {
                    f = TRS.GetPathOfAssembly(containingType.Assembly.GetName());
                    f = Path.GetDirectoryName(f);
                }
            }
        }
        if (f == null)
        {
            if (containingType == null)
            {
                // Without a type there is no assembly to ask, so the application base directory is
                // used.
                f = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                f = Path.GetDirectoryName(containingType.Assembly.Location);
            }
        }
        return f;
    }



    /// <summary>
    /// Gets size of byte array for Hex 
    /// </summary>
    internal static int PassThrough(int size)
    {
        // Returns size unchanged; FromHexString uses it to size its buffer.
        return size ;
    }

    /// <summary>
    /// Computes a 16 bit hash of a byte array
    /// </summary>
    internal static ushort ComputeHash16(byte[] data)
    {
        // (hash << 5) + hash is hash * 33, then XOR with each byte, wrapping on int overflow. The
        // remainder is cast to ushort, so a negative remainder such as -3 comes out as 65533.
        int hash = IntConstants.yyt(35);
        for (int i = 0; i < data.Length; i++)
        {
            int b = data[i];
            hash = ((hash << 5) + hash) ^ b;
        }
        hash %= IntConstants.yyt(10);
        return (ushort)hash;
    }

    /// <summary>
    /// Computes a hash of a string
    /// </summary>
    private static int ComputeStringHash(string text)
    {
        // Uses the same seed and step as ComputeHash16 but over UTF-16 characters and with no
        // remainder; ComputeBucketKey reduces the result.
        int hash = IntConstants.yyt(35);
        for (int i = 0; i < text.Length; i++)
        {
            int c = text[i];
            hash = ((hash << 5) + hash) ^ c;
        }
        return hash;
    }
    
    
    
    
    /// <summary>
    /// Removes all characters that are supplied in chars parameter
    /// </summary>
    public static string RemoveCharacters(string s, string chars)
    {
        // A null source gives null, which FromHexString then rejects; characters are kept in
        // order, so ("ab-cd", "-") gives "abcd".
        if (s == null)
            return null;
        StringBuilder builder = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (chars.IndexOf(c, 0) < 0)
                builder.Append(c);
        }
        return builder.ToString();
    }
    
    
    
    
    
    /// <summary>
    /// Initializes default settings
    /// </summary>
    static CryptoHelper()
    {
        // The property initializers have already set these same values before this constructor
        // runs.
        TraceFileErrors = true;
        SkipDefaultRsa = false;
    }
}
