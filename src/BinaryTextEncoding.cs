/// <summary>How bytes are written as text: Base32 in groups, or hex.</summary>
internal enum BinaryTextEncoding
{
    Base32,
    Hex
}
