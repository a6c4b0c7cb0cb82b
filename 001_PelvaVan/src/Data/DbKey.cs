using System.Security.Cryptography;

namespace PelvaVan.Data;

/// <summary>The full-file encryption key (SQLCipher): an XOR combination of two embedded fragments,
/// in raw-key form.</summary>
public static class DbKey
{
    private static readonly byte[] Left = new byte[32];

    private static readonly byte[] Right = new byte[32];

    /// <summary>
    /// Two 32-byte fragments combine into 32 bytes, written as 64 hex digits inside x'...'.
    /// </summary>
    public static string Value { get; } = "x'"+ Convert.ToHexString(Left.Zip(Right, (a, b) => (byte)(a ^ b)).ToArray()) + "'";
}
