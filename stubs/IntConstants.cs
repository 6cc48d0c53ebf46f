// Stand-in for the obfuscator's hidden integer table (README.md, "Stand-ins"). It decodes
// nothing: every entry is 0, so what rests on the real numbers cannot give its original result.
internal static class IntConstants
{
    public static int yyt(int index) => 0;
}
