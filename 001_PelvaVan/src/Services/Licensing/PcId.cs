using System.Management;

namespace PelvaVan.Services.Licensing;

/// <summary>
/// Computer identity built from three hardware values.
/// </summary>
/// <remarks>Load-bearing: any change alters every existing computer id.</remarks>
public static class PcId
{
    private static string? cached;
    /// <summary>
    /// Built once per process; hardware changes are not seen until restart.
    /// </summary>
    public static string Current => cached ??= Build();

    private static string Build()
    {
        string baseboard = "", processor = "", drive = "";
        // A failed query leaves the value empty, and Make then substitutes its fixed fallback.
        try { baseboard = Wmi("FJGBSDKSD7987798SDF", "DJGSKGJSGDKH96987HGJHJ054865322"); } catch { }
        try { processor = Wmi("GDHHJGHDUDD6654ERRWE", "543NMCVCVMMQDASFDAASGSGDGFDSHFD"); } catch { }
        try { drive = Wmi("TTRHRTHSDFSFSRTERERTTHSFSDE", "323BHRYTUYTGGTREWQ6413HGJSJJS788779SSDFSDFSD").Split('.')[0]; } catch { }
        return Make(baseboard, processor, drive);
    }

    // when several objects are returned, the last one's value wins
    private static string Wmi(string query, string property)
    {
        // Off Windows all three values are empty, so every such machine gets the same fallback id.
        if (!OperatingSystem.IsWindows()) return "";
        using var s = new ManagementObjectSearcher(query);
        string result = "";
        foreach (ManagementBaseObject mo in s.Get()) result = mo[property]?.ToString()?.Trim() ?? "";
        return result;
    }

    // Arithmetic and per-character rules are the legacy ones
    public static string Make(string bsn, string pid, string rid)
    {
        if (bsn.Length < 6) bsn = "CCEBOARD2011";
        if (pid.Length < 6) pid = "NOEXAMCPU2011";
        // rid needs 12 leading digits because n() parses two-digit pairs from positions 3 through
        // 12.
        if (rid.Length < 12 || !rid[..12].All(char.IsAsciiDigit)) rid = "627418650692";

        string P(string s) => s.Replace("O", "7").Replace("I", "3").Replace("l", "+");
        bsn = P(bsn); pid = P(pid);
        int n(int o) => int.Parse(rid.Substring(o - 1, 2));

        int a0 = n(3), b0 = n(5), c0 = n(7), d0 = n(9), e0 = n(11);
        // Pairs run 00-99, so letters can pass 'Z'; c3 uses offset 22 above 25, e.g. 30 becomes
        // '4'.
        char c1 = (char)(a0 + 65), c2 = (char)(b0 + 65), c3 = (char)(c0 + (c0 > 25 ? 22 : 65)), c5 = (char)(d0 + 65), c6 = (char)((e0 / 4) + 65);
        // Five letters, then the last five of pid and bsn: 17 characters, 15 once dashes are
        // removed.
        string code = $"{c1}{c2}{c3}{c5}{c6}-{pid[^5..]}-{bsn[^5..]}";
        return code;
    }

    /// <summary>10-char machine key embedded in signed computer codes (normalized id minus its first 5 chars).</summary>
    public static string MachineKey(string pcId)
    {
        var n = LegacyCodes.Normalize(pcId);
        // The 10 characters after the first 5 are the pid and bsn tails; shorter ids are returned
        // whole.
        return n.Length < 15 ? n : n.Substring(5, 10);
    }
}
