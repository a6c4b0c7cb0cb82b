using System.IO;
using System.Text;

namespace PelvaVan.Services;

/// <summary>
/// Plain-text crash log in the app's folder under Documents. Best-effort: never throws, because it's
/// the last-resort handler for unhandled exceptions.
/// </summary>
public static class ErrorLog
{
    /// <summary>Resolved on each access, never in a static field initialiser.</summary>
    public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                                  ajf.atd.ba(), ajf.atd.GK());

    /// <summary>Appends the exception with timestamp, OS version, app version. Returns the file path, or null if even that failed.</summary>
    public static string Write(Exception ex)
    {
        // Any I/O or permission failure is swallowed and reported to the caller as null.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Trim once it gets unwieldy — keep the most recent 200,000 characters.
            if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 400_000)
            {
                var existing = File.ReadAllText(FilePath, Encoding.UTF8);
                // Slicing from the end keeps the newest entries and drops the oldest, so the kept
                // text may start mid-entry.
                File.WriteAllText(FilePath, existing[^200_000..], Encoding.UTF8);
            }

            string version;
            version = typeof(ErrorLog).Assembly.GetName().Version?.ToString(3) ?? ajf.atd.Gk();
            File.AppendAllText(FilePath,
                $"{ajf.atd.GL()}{DateTime.Now:yyyy-MM-dd HH:mm:ss}{ajf.atd.GM()}{version}{ajf.atd.Gm()}{Environment.OSVersion.Version}{ajf.atd.GN()}{ex}{ajf.atd.Gn()}",
                Encoding.UTF8);
            return FilePath;
        }
        catch { return null; }
    }
}
