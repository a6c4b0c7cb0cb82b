using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelvaVan.Services.Licensing;

namespace PelvaVan.Services;

/// <summary>
/// The optional start-up password. Only a salted PBKDF2 hash of it is kept, with the hint, in
/// lock.json in the settings folder; no file, no password.
/// </summary>
public static class AppLock
{
    static string FilePath => Path.Combine(AppSettings.Folder, "lock.json");

    sealed record Lock(string Salt, string Hash, string? Hint);

    static Lock? Read() => File.Exists(FilePath) ? JsonSerializer.Deserialize<Lock>(File.ReadAllText(FilePath)) : null;

    static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    public static bool IsSet => File.Exists(FilePath);

    public static string? Hint => Read()?.Hint;

    public static bool Verify(string password) =>
        Read() is { } l && CryptographicOperations.FixedTimeEquals(
            Hash(password, Convert.FromBase64String(l.Salt)), Convert.FromBase64String(l.Hash));

    /// <summary>Sets a new password (and hint), replacing any old one.</summary>
    public static void Set(string password, string? hint)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        Directory.CreateDirectory(AppSettings.Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(
            new Lock(Convert.ToBase64String(salt), Convert.ToBase64String(Hash(password, salt)), hint)));
    }

    /// <summary>False, and nothing changes, when the current password is wrong.</summary>
    public static bool Change(string current, string password, string? hint)
    {
        if (!Verify(current)) return false;
        Set(password, hint);
        return true;
    }

    /// <summary>False, and the password stays, when the current password is wrong.</summary>
    public static bool Remove(string current)
    {
        if (!Verify(current)) return false;
        File.Delete(FilePath);
        return true;
    }

    /// <summary>A random code the user sends with a recovery request.</summary>
    public static string NewRequestCode() => Base32.Encode(RandomNumberGenerator.GetBytes(5));

    /// <summary>
    /// Removes the password when the recovery code is the publisher's signature (as in SignedCode)
    /// over this UDISE and request, checked with Activation.PublicKey. Without that key no code
    /// is accepted.
    /// </summary>
    public static bool TryReset(string udise, string requestCode, string recoveryCode)
    {
        if (!IsSet || Activation.PublicKey is not { } key) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(key, out _);
            var message = Encoding.ASCII.GetBytes("DRARINIX-RC1:" + udise + ":" + requestCode);
            if (!ecdsa.VerifyData(message, Base32.Decode(LegacyCodes.Normalize(recoveryCode)),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return false;
        }
        catch { return false; }
        File.Delete(FilePath);
        return true;
    }
}
