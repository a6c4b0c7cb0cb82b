/*
 * Converts SQLite data files between plain and SQLCipher-encrypted form by attaching a target
 * database and running sqlcipher_export into it. EncryptInPlace builds an encrypted temp copy,
 * checks that it holds a schema, and only then swaps it in for the original. EncryptOldBackups
 * applies that to every matching backup in a folder. Discard clears a target and its side files
 * before each export writes it.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace PelvaVan.Data;

public static partial class Db
{
    public static void ExportEncrypted(string plainFile, string target)
    {
        Discard(target);

        using var c = OpenConn(plainFile, false, false);

        c.Execute("PRAGMA foreign_keys = OFF;");

        // The path and key are spliced into an SQL string literal, so each single quote is
        // doubled; O'Neil becomes O''Neil.
        var escapedPath = target.Replace("'", "''");
        var escapedKey = DbKey.Value.Replace("'", "''");

        c.Execute($"""ATTACH DATABASE '{escapedPath}' AS enc KEY '{escapedKey}';SELECT sqlcipher_export('enc');DETACH DATABASE enc;""");
    }

    public static void ExportPlain(string encryptedFile, string target)
    {
        Discard(target);

        using var connection = OpenConn(encryptedFile, true, false);

        // An empty KEY attaches the target unencrypted, so the export comes out plain.
        connection.Execute("ATTACH DATABASE '" + target.Replace("'", "''") + "' AS plain KEY '';SELECT sqlcipher_export('plain');DETACH DATABASE plain;");
    }

    public static bool EncryptInPlace(string file)
    {
        if (!IsPlain(file))
            return false;

        // Pooled connections are dropped so none keeps the file open while it is deleted and
        // replaced.
        SqliteConnection.ClearAllPools();

        var holdFile = file + ".enc.tmp";

        ExportEncrypted(file, holdFile);

        using (var enc = OpenConn(holdFile, true, false))
        {
            // A copy with no schema entries is rejected before the original is discarded.
            if (enc.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master") == 0)
                throw new InvalidOperationException("The encrypted copy came out empty; the original file was left as it was.");
        }

        SqliteConnection.ClearAllPools();
        Discard(file);

        File.Move(holdFile, file);

        return true;
    }

    /// <summary>Encrypts the plain backups in a folder in place; returns how many were converted.</summary>
    public static int EncryptOldBackups(string folder)
    {
        if (!Directory.Exists(folder))
            return 0;

        var count = 0;

        // Files that are already encrypted make EncryptInPlace return false and are not counted.
        foreach (var file in new[] { "safe", "daily", "bak", "before-restore" }.SelectMany(k => Directory.GetFiles(folder, $"DRARINIX_{k}_*.db")))
        {
            try
            {
                if (EncryptInPlace(file))
                    count++;
            }
            catch
            {
                // skip this file and go on
            }
        }

        return count;
    }

    private static void Discard(string file)
    {
        // The -wal, -shm and -journal side files go too, so none is left beside the new file.
        foreach (var p in new[] { file, file + "-wal", file + "-shm", file + "-journal" })
            if (File.Exists(p))
                File.Delete(p);
    }
}
