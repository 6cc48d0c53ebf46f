// Stand-in for Infralution.SHA1EncryptionNotSupportedException from the commercial Infralution
// licensing library, which no registry serves. Only its type is needed: LicenseController catches it.
namespace Infralution;

public class SHA1EncryptionNotSupportedException : Exception;
