/*
 * Converts bytes to and from base-32 text through a bit buffer: encoding emits one symbol per 5
 * bits, decoding emits one byte per 8 bits.
 */
namespace PelvaVan.Services.Licensing;

/// <summary>Base-32 (A-Z, 2-7), unpadded, case-insensitive; 0, 1 and 8 are read as O, I and B. Used for signed-code keys.</summary>
public static class Base32
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(byte[] data)
    {
        var sb = new System.Text.StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte b in data)
        {
            buffer = (buffer << 8) | b; bits += 8;
            while (bits >= 5) { sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
            // Keeps only unused bits so the buffer never grows past 12 bits.
            buffer &= (1 << bits) - 1;
        }
        // Leftover bits are zero-padded on the right; one byte gives 8 bits, so two characters.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    public static byte[] Decode(string text)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char raw in text.ToUpperInvariant())
        {
            char c = raw == '0' ? 'O' : raw == '1' ? 'I' : raw == '8' ? 'B' : raw;
            int v = Alphabet.IndexOf(c);
            if (v < 0) throw new FormatException("drarinix-bad-code-character");
            buffer = (buffer << 5) | v; bits += 5;
            // Fewer than 8 trailing bits are dropped, so two characters (10 bits) decode back to
            // one byte.
            if (bits >= 8) { bytes.Add((byte)(buffer >> (bits - 8))); bits -= 8; buffer &= (1 << bits) - 1; }
        }
        return [.. bytes];
    }
}
