using System.Reflection;
using System.Runtime.InteropServices;
using SQLitePCL;

namespace PelvaVan.Data;

public static partial class Db
{
    /// <summary>SQLCipher is the engine: the plain "sqlite3" provider, its library name pointed at SQLCipher
    /// (Debian's libsqlcipher.so.0; on Windows sqlcipher.dll or sqlite3.dll beside the exe).</summary>
    static Db()
    {
        NativeLibrary.SetDllImportResolver(typeof(SQLite3Provider_sqlite3).Assembly, (name, assembly, path) =>
        {
            if (name != "sqlite3") return IntPtr.Zero;
            foreach (var lib in OperatingSystem.IsWindows() ? new[] { "sqlcipher.dll", "sqlite3.dll" } : new[] { "libsqlcipher.so.0", "libsqlcipher.so" })
                if (NativeLibrary.TryLoad(lib, assembly, path, out var handle)) return handle;
            return IntPtr.Zero;
        });
        raw.SetProvider(new SQLite3Provider_sqlite3());
    }

    /// <summary>Counts the seed rows of v2 (the session row), so a file with only the v1 tables counts 0.</summary>
    private const string SchemaTables = "SELECT COUNT(*) FROM Presenty;";

    /// <summary>Full-backup and pen-drive files (.drarinix), registered per user.</summary>
    public static string FileExtension => ".drarinix";

    public static string ProgId => "DRARINIX.Backup";

    public static string ProductName => "DRARINIX";
}
