using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace PelvaVan.Services.Licensing;

/// <summary>
/// Authority-signed code: 10-byte payload (kind, start year, PC hash, issued) + 64-byte ECDSA signature.
/// </summary>
public sealed class SignedCode
{
    public const byte Version = 1;
    public const int PayloadLength = 10, SignatureLength = 64;
    /// <summary>
    /// Issued is stored as 16-bit days since this date, so earlier dates clamp to day 0 and the
    /// range is about 179 years.
    /// </summary>
    private static readonly DateTime Epoch = new(2020, 1, 1);

    public char Kind { get; init; } // 'Y' yearly start, 'L' lifetime, 'Q' yearly quota, 'P' PC unlock
    public int StartYear { get; init; } // academic year start, e.g. 2026 for 2026-27
    public byte[] PcHash { get; init; } = new byte[4]; // first 4 bytes of SHA-256(machine key)
    public DateTime Issued { get; init; }

    public bool IsLifetime => Kind is 'L' or 'P'; // both are "never expires", which is all the validity engine needs to know
    public string KindText => Kind switch
    {
        'Y' => "Academic year " + StartYear + "-" + ((StartYear + 1) % 100).ToString("00"),
        'L' => "License",
        'P' => "License",
        'Q' => "Next year - " + StartYear + "-" + ((StartYear + 1) % 100).ToString("00"),
        _ => "Unknown",
    };

    public byte[] Payload()
    {
        var p = new byte[PayloadLength];
        p[0] = Version;
        p[1] = (byte)Kind;
        // Big-endian in two bytes; only the low 16 bits of the year survive.
        p[2] = (byte)(StartYear >> 8); p[3] = (byte)StartYear;
        // PcHash must hold at least 4 bytes or Array.Copy throws.
        Array.Copy(PcHash, 0, p, 4, 4);
        int days = Math.Max(0, (Issued.Date - Epoch).Days);
        // Day counts above 65535 keep only their low 16 bits.
        p[8] = (byte)(days >> 8); p[9] = (byte)days;
        return p;
    }

    /// <summary>
    /// p must be at least 10 bytes; the version byte is not checked here.
    /// </summary>
    public static SignedCode FromPayload(byte[] p) => new()
    {
        Kind = (char)p[1],
        StartYear = (p[2] << 8) | p[3],
        PcHash = p[4..8],
        Issued = Epoch.AddDays((p[8] << 8) | p[9]),
    };

    // what the signature covers: product tag + UDISE + payload
    public static byte[] Message(string udise, byte[] payload) =>
        [.. System.Text.Encoding.ASCII.GetBytes("DRARINIX-SC1:" + udise + ":"), .. payload];

    /// <summary>
    /// Only the first 4 hash bytes go into the payload, and only the machine key is hashed, not the
    /// whole id.
    /// </summary>
    public static byte[] HashPc(string pcId)
        => SHA256.HashData(System.Text.Encoding.ASCII.GetBytes("DRARINIX-HW1:" + PcId.MachineKey(pcId)))[..4];

    // ---- encode / decode / verify ------------------------------------------------------

    public static string Format(byte[] payload, byte[] signature)
    {
        string raw = Base32.Encode([.. payload, .. signature]);
        // Split into groups of six; 74 bytes give 119 characters, i.e. 19 full groups plus one of
        // 5.
        return "SC-" + string.Join("-", Enumerable.Range(0, (raw.Length + 5) / 6).Select(i => raw.Substring(i * 6, Math.Min(6, raw.Length - i * 6))));
    }

    /// <summary>true if the normalized key text carries the signed-code prefix.</summary>
    public static bool LooksSigned(string text) => LegacyCodes.Normalize(text).StartsWith("SC") && LegacyCodes.Normalize(text).Length > 60;

    /// <summary>Verify + decode. Null if malformed or the signature doesn't match (wrong UDISE = wrong message).</summary>
    public static SignedCode? Verify(string text, string udise, byte[] publicKey)
    {
        try
        {
            string n = LegacyCodes.Normalize(text);
            if (!n.StartsWith("SC")) return null;
            byte[] raw = Base32.Decode(n[3..]);
            // Exactly 74 bytes with the current version byte first, otherwise rejected.
            if (raw.Length != PayloadLength + SignatureLength || raw[0] != Version) return null;
            byte[] payload = raw[..PayloadLength];
            byte[] sig = raw[PayloadLength..];
            using var ecdsa = ECDsa.Create();
            // A malformed key or bad character throws and ends in null through the catch.
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            // The signature is fixed-width r and s concatenated, 64 bytes for a 256-bit curve,
            // over SHA-256 of the tagged message.
            if (!ecdsa.VerifyData(Message(udise, payload), sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return null;
            SignedCode sc = FromPayload(payload);
            // Unknown kinds are rejected even when the signature is valid.
            return sc.Kind is 'L' or 'P' or 'Q' or 'Y' ? sc : null;
        }
        catch { return null; }
    }
}
