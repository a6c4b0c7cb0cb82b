using System.Text;

namespace PelvaVan.Services.Licensing;

/// <summary>
/// Code checking, in the order tried: PC code -&gt; lifetime code -&gt; year code.
/// </summary>
/// <remarks>Must stay byte-for-byte compatible with the issued codes.</remarks>
public static class LegacyCodes
{
    private static readonly int[] Eleven = new[] { 31, 9, 7, 5, 3, 2, 29, 23, 19, 17, 13 };
    private static readonly int[] ElevenAlt = new[] { 3, 9, 7, 5, 3, 2, 29, 23, 19, 17, 13 };
    private static readonly int[] Ten = new[] { 2, 3, 5, 7, 11, 13, 17, 19, 23, 29 };

    // the UDISE used as the validation key must be 11 numeric characters
    public static bool ValidUdise(string? udise)
        => udise is { Length: 11 } && udise.All(char.IsAsciiDigit);

    /// <summary>
    /// Assumes digit characters; any other char adds its offset from '0', so Check validates the
    /// UDISE first.
    /// </summary>
    public static int DigitSum(string s) => s.Sum(c => c - '0');

    // '-' and any whitespace are removed and the rest upper-cased before compare/format
    public static string Normalize(string? code)
        => new string((code ?? "").Where(c => c is not '-' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    public static string Yearly(string udise, int yearId) => GenCode(udise, Enumerable.Repeat(48, 11).ToArray(), DigitSum(udise) * 2 + yearId, Eleven);
    public static string Yearly2(string udise) => GenCode(udise, [.. udise.Select(c => (int)c)], DigitSum(udise), ElevenAlt);
    public static string Yearly3(string udise) => GenCode(udise, Enumerable.Repeat(48, 11).ToArray(), DigitSum(udise) * 2, Eleven);

    // the arithmetic is the legacy (quirky) design; do not "fix" it
    private static string GenCode(string udise, int[] first, int salt, int[] mults)
    {
        int j = udise.Length;
        // Takes the last five characters as a number; this throws if they are not digits.
        long number = long.Parse(udise.Substring(j - 5, j - (j - 5)));
        var ch = new char[20];
        int idx = 1; int q = 0;
        while (idx <= 10)
        {
            // idx runs 1 to 10, so index 0 of first and mults is never read.
            long m = first[idx] * (mults[idx] * number + salt);
            var t = m.ToString();
            // Only the last two decimal digits count; a one-digit product supplies the same digit
            // for both characters.
            if (t.Length > 2) { int k = t.Length; int start = k - 2; t = t.Substring(start, k - start); }
            int first2 = t[0] - '0';
            int last2 = t[^1] - '0';
            ch[(idx - 1) * 2] = Ch(first2 + q);
            // q grows by 10 per pair and the second char adds 100, all reduced mod 26; e.g. digit
            // 3 with q 20 gives 'X'.
            ch[((idx - 1) * 2) + 1] = Ch(last2 + q + 100);
            idx++; q += 10;
        }
        return new string(ch);
    }
    private static char Ch(int i) => (char)('A' + (i % 26));

    public static string Lifetime(string udise)
    {
        int sum = DigitSum(udise);
        // Uses the character code of udise[i+1], not its digit value, so '7' counts as 55.
        long F(int i) => ((udise[i + 1]) * Ten[i]) + sum;
        return Arrange(F, leadingDigits: false);
    }

    public static string ForPc(string pcId, string udise)
    {
        string p = Normalize(pcId);
        if (p.Length < 15) return string.Empty;
        int sum = DigitSum(udise);
        // Reads p[5..14] and udise[1..10]; the length check above guarantees p has those
        // positions.
        long F(int i) => ((p[i + 5] + udise[i + 1]) * sum) * Ten[i];
        return Arrange(F, leadingDigits: true);
    }

    private static string Arrange(Func<int, long> r, bool leadingDigits)
    {
        var ch1 = new char[5]; var ch2 = new char[5]; var ch3 = new char[5];
        var digs = new int[5];
        for (int i = 0; i < 10; i++)
        {
            long res = r(i);
            int lsd = (int)(res % 10);
            int sec = (int)((res % 100) / 10);
            // The first five products give a letter A-J and a digit; the last five give letters
            // Q-Z and E-N.
            if (i < 5) { ch1[i] = (char)(lsd + 65); digs[i] = sec; }
            else { ch2[i - 5] = (char)(lsd + 81); ch3[i - 5] = (char)(sec + 69); }
        }
        var s = new StringBuilder();
        for (int i = 0; i < 5; i++) s.Append(ch1[i]).Append(ch2[i]).Append(ch3[i]);
        string digits = string.Concat(digs);
        // The result is 20 characters: 15 interleaved letters plus 5 digits, leading only for PC
        // codes; Check routes on this placement.
        return leadingDigits ? digits + s : s + digits;
    }

    /// <summary>Classify a typed code against the current institution/year/computer.</summary>
    public static Kind Check(string? code, string? udise, int yearId, string? pcId)
    {
        string c = Normalize(code);
        // At least 10 characters keeps the five-character prefix and suffix ranges below in
        // bounds.
        if (c.Length < 10) return Kind.None;
        if (!ValidUdise(udise)) return Kind.None;          // legacy: without a valid UDISE no code calc runs at all

        // A numeric prefix can only be a PC code (digits first, letters after)
        if (c[..5].All(char.IsAsciiDigit))
            return pcId != null && ForPc(pcId, udise!) == c ? Kind.Pc : Kind.None;
        // Digits at the end -> lifetime (it has its own arrangement)
        if (c[^5..].All(char.IsAsciiDigit))
            return Lifetime(udise!) == c ? Kind.Lifetime : Kind.None;
        // Then the yearly tiers in order: full, legacy, compat
        if (Yearly(udise!, yearId) == c) return Kind.Yearly;
        // "compat" tiers, kept so existing users are not broken
        if (yearId == 3 && Yearly3(udise!) == c) return Kind.Yearly;
        // Each compat tier applies only to its own year id; yearly codes are all letters, so the
        // digit routes above never catch them.
        if (yearId == 2 && Yearly2(udise!) == c) return Kind.Yearly;
        return Kind.None;
    }

    public enum Kind { None, Yearly, Lifetime, Pc }
}
