// Stand-in for the obfuscator's hidden string table (README.md, "Stand-ins"). It decodes
// nothing: every entry is the empty string, so what rests on the real strings cannot give its original result.
internal static class StringTable
{
    public static string yyn(int index) => string.Empty;
}
