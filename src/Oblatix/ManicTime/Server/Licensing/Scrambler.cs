namespace Oblatix.ManicTime.Server.Licensing;

/// <summary>Reads the letters of a license name as base-26 digits: A (or a) is 0, Z is 25.</summary>
public static class Scrambler
{
    public static byte[] FromText(string text)
    {
        var digits = new byte[text.Length];
        for (var i = 0; i < text.Length; i++)
        {
            var letter = char.ToUpperInvariant(text[i]);
            if (letter is < 'A' or > 'Z')
                throw new FormatException("'" + text[i] + "' is not a letter from A to Z.");
            digits[i] = (byte)(letter - 'A');
        }
        return digits;
    }
}
