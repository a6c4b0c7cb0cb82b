using System.IO;
using System.IO.Compression;
using PelvaVan.Data;
using PelvaVan.Services.Licensing;

namespace PelvaVan.Services;

/// <summary>
/// Every school is one folder — "schools\{UDISE}\" — holding today's drarinix.db, the pictures of its
/// students, and the copies of every drarinix.db it has been replaced with. The school's folder is named
/// by its UDISE code; the open school is whichever folder the open file lives in.
/// </summary>
public static class SchoolFolders
{
    public const string DbName = "drarinix.db";

    /// <summary>
    /// A redirection for the installation's own files, set before any of them is read.
    /// Null when the default folder under Documents is used.
    /// </summary>
    public static string? RootOverride { get; set; }

    /// <summary>
    /// The application's installation: the redirected folder, or the default <c>Documents\DRARINIX</c> —
    /// the root every <c>{UDISE}\</c> school folder hangs off.
    /// </summary>
    public static string Root => RootOverride ?? (
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DRARINIX"));

    /// <summary>The school folder the open file lives in (the root before one is opened).</summary>
    public static string Current => string.IsNullOrEmpty(Db.FilePath)
        ? Root
        : Path.GetDirectoryName(Path.GetFullPath(Db.FilePath))!;

    /// <summary>Where a school's file is held inside its folder.</summary>
    public static string DbIn(string folder) => Path.Combine(folder, DbName);

    /// <summary>Is the file inside such a folder — <c>{Root}\{folder}\drarinix.db</c> exactly?</summary>
    public static bool InLayout(string dbPath)
    {
        var full = Path.GetFullPath(dbPath);
        var dir = Path.GetDirectoryName(full);
        // A file at a drive root has no grandparent folder. For "C:\drarinix.db", the folder is "C:\"
        // and its parent is null, so Same is false.
        return dir != null
            && Path.GetFileName(full).Equals(DbName, StringComparison.OrdinalIgnoreCase)
            && Same(Path.GetDirectoryName(dir), Root);
    }

    /// <summary>A school's folder by UDISE code — null for a code that is not one.</summary>
    public static string? FolderFor(string? udise) =>
        LegacyCodes.ValidUdise(udise?.Trim() ?? "") ? Path.Combine(Root, udise!.Trim()) : null;

    /// <summary>Every school kept here — a folder for each — with the school each one's own file names.</summary>
    public static List<SchoolEntry> List()
    {
        var all = new List<SchoolEntry>();
        if (!Directory.Exists(Root)) return all;
        foreach (var dir in Directory.GetDirectories(Root))
        {
            var db = DbIn(dir);
            if (File.Exists(db))
            {
                var school = Db.ReadSchool(db);
                all.Add(new SchoolEntry(dir, db, school?.UDISE?.Trim(), school?.SchoolName?.Trim()));
            }
        }
        // Schools with a blank name share one sort key, so they group together.
        return all.OrderBy(s => string.IsNullOrWhiteSpace(s.Name) ? "~" : s.Name,
            StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// Move the file's folder to the one the UDISE in its SchoolInfo names, when it is in the layout
    /// and named otherwise. Returns the path the file is to be opened under.
    /// </summary>
    public static string Settle(string dbPath)
    {
        if (!File.Exists(dbPath) || !InLayout(dbPath)) return dbPath;
        // No rename leaves the file where it is, so the original path is returned.
        return RenameIfNeeded(dbPath, Db.ReadSchool(dbPath)?.UDISE) ?? dbPath;
    }

    /// <summary>
    /// Move a school folder to the one its UDISE names. Returns the database's new path, or null
    /// when there is nothing to do: already named right, not in the layout, the UDISE not a valid
    /// code, the school already having a folder of its own, or the move failing.
    /// </summary>
    public static string? RenameIfNeeded(string dbPath, string? udise)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(dbPath))!;
        var target = FolderFor(udise);
        // An existing target folder belongs to another school, so the folder is never moved into
        // or merged with it.
        if (target == null || !InLayout(dbPath) || Same(folder, target) || Directory.Exists(target)) return null;

        // Pooled SQLite connections can hold drarinix.db open, and on Windows a folder holding an open
        // file cannot be moved. A move that still fails returns null instead of throwing.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();   // the moved folder's own file
        try { Directory.Move(folder, target); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        return DbIn(target);
    }

    /// <summary>Does another folder than the open school's already carry this UDISE?</summary>
    public static bool UdiseFolderTaken(string udise)
    {
        var target = FolderFor(udise);
        // The open school's own folder does not count as taken by itself.
        return target != null && !Same(target, Current) && Directory.Exists(target);
    }

    /// <summary>
    /// The open school as one file: a backup of its database, its pictures under their own
    /// relative names (stored without compression), a readme, and whatever the caller adds.
    /// </summary>
    /// <param name="zipPath">Where the file goes; an existing file there is replaced.</param>
    /// <param name="extra">Adds the caller's own entries to the archive.</param>
    public static void CreateZip(string zipPath, Action<ZipArchive>? extra = null)
    {
        // A new GUID per call keeps concurrent backups from sharing a temp path.
        var dbEntry = Path.Combine(Path.GetTempPath(), "drarinix-" + Guid.NewGuid().ToString("N"));
        try
        {
            var backupPath = Db.Backup(dbEntry, "drarinix.db");
            // ZipArchiveMode.Create opens the file as new, so a file already at zipPath would make
            // ZipFile.Open throw.
            if (File.Exists(zipPath)) File.Delete(zipPath);          // the next zip wants no old entries
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            zip.CreateEntryFromFile(backupPath, DbName, CompressionLevel.Optimal);
            foreach (var folder in PictureFolders)
            {
                var dir = Path.Combine(Current, folder);
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(f, Path.GetRelativePath(Current, f).Replace('\\', '/'),
                        CompressionLevel.NoCompression);
            }
            // The readme names the school as the backed-up copy holds it.
            var school = Db.ReadSchool(backupPath);
            using (var w = new StreamWriter(zip.CreateEntry("readme.txt").Open()))
                w.WriteLine($"School: {school?.SchoolName} (UDISE {school?.UDISE})\r\nDRARINIX data backup — prepared {DateTime.Now:yyyy-MM-dd HH:mm}");
            extra?.Invoke(zip);
        }
        finally { try { Directory.Delete(dbEntry, true); } catch { } }
    }

    /// <summary>
    /// Install a package as the school its UDISE names. The open school's own package is restored
    /// into it; any other school gets its folder, with the database it held kept aside first.
    /// Returns the path of the installed database.
    /// </summary>
    public static string InstallAsSchool(Package p)
    {
        var folder = FolderFor(p.Udise) ?? throw new InvalidOperationException("The file carries no valid UDISE code.");
        // The open school's database is the file in use, so it is replaced through Db.RestoreFrom
        // instead of being copied over.
        if (Same(folder, Current))
        {
            RestoreIntoCurrent(p);
            return Db.FilePath!;
        }
        var db = DbIn(folder);
        Directory.CreateDirectory(folder);
        if (File.Exists(db))
        {
            var history = Path.Combine(folder, "history");
            Directory.CreateDirectory(history);
            // The database being replaced is kept in history\ before the copy below overwrites it.
            // A fresh folder has nothing to keep.
            Db.CopyTo(db, Path.Combine(history, $"drarinix-{DateTime.Now:yyyyMMdd-HHmmss}.db"));
        }
        Db.CopyTo(p.DbPath, db);
        // Pictures already in the folder are replaced by the package's.
        p.ExtractPictures(folder, true);
        return db;
    }

    /// <summary>Replace the open school's database and pictures with the package's.</summary>
    public static void RestoreIntoCurrent(Package p)
    {
        Db.RestoreFrom(p.DbPath);
        p.ExtractPictures(Current, true);
    }

    /// <summary>Do two paths name the same folder?</summary>
    private static bool Same(string? a, string? b) =>
        a != null && b != null
        && string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// The folders a picture may be filed under inside a school folder — the current one, and the
    /// one an earlier build kept its photographs in.
    /// </summary>
    private static readonly string[] PictureFolders = { "images", "photos" };

    /// <summary>
    /// A school file as it is to be installed: a zip's database pulled out to a temp folder, a plain
    /// database copied there, its school read. The copy lives until the package is disposed.
    /// </summary>
    public sealed class Package : IDisposable
    {
        private readonly string? zipPath;

        public string TempFolder { get; }
        public string DbPath { get; }

        /// <summary>The school's UDISE as its database names it.</summary>
        public string? Udise { get; private set; }
        public string? Name { get; private set; }

        /// <summary>The number of pictures the package carries — zero for a plain database.</summary>
        public int Photos { get; }

        /// <summary>
        /// Opens <paramref name="file"/> as it is — a zip with the database and its pictures, or the
        /// database alone — copying the database into a temp folder that <see cref="Dispose"/> removes.
        /// </summary>
        public Package(string file)
        {
            // Each package gets its own temp folder, so two open at once never share a database
            // copy.
            TempFolder = Path.Combine(Path.GetTempPath(), "drarinix-package-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(TempFolder);
            DbPath = Path.Combine(TempFolder, DbName);
            if (IsZip(file))
            {
                this.zipPath = file;
                using var zip = ZipFile.OpenRead(file);
                (zip.Entries.FirstOrDefault(e => e.FullName.Equals(DbName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("The file has no database."))
                    .ExtractToFile(DbPath);
                // Only "images/" entries with content are counted. A plain database has no zip and
                // stays at zero.
                Photos = zip.Entries.Count(e =>
                    e.FullName.StartsWith(PictureFolders[0] + "/", StringComparison.OrdinalIgnoreCase)
                    && e.Length > 0);
            }
            else File.Copy(file, DbPath);
            var school = Db.ReadSchool(DbPath) ?? throw new InvalidDataException("The file is not a DRARINIX school database.");
            Udise = school.UDISE?.Trim();
            Name = school.SchoolName?.Trim();
        }

        /// <summary>Is this file a zip — its first two bytes are PK?</summary>
        public static bool IsZip(string file)
        {
            using var s = File.OpenRead(file);
            Span<byte> head = stackalloc byte[2];
            // A file shorter than two bytes is not a zip. Every zip begins with the "PK"
            // signature.
            return s.Read(head) == 2 && head[0] == (byte)'P' && head[1] == (byte)'K';
        }

        /// <summary>One package entry as text, or null when it is not there.</summary>
        public string? ReadEntry(string name)
        {
            if (zipPath == null) return null;
            using var zip = ZipFile.OpenRead(zipPath);
            var e = zip.Entries.FirstOrDefault(x => x.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (e == null) return null;
            using var reader = new StreamReader(e.Open());
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Write a school's identity into the package's database; a blank name keeps the one it has.
        /// </summary>
        public void SetSchool(string udise, string name)
        {
            Db.SetSchool(DbPath, udise, name);
            Udise = udise;
            // The UDISE is always written; the name only when one is given.
            if (!string.IsNullOrWhiteSpace(name)) Name = name;
        }

        /// <summary>
        /// Unpack every picture the package carries into a school folder, under its own relative
        /// names; entries outside the picture folders, or pointing outside the school folder, are
        /// skipped. Returns the number of pictures put in place.
        /// </summary>
        /// <param name="overwrite">Replace a picture already there; otherwise it is kept.</param>
        public int ExtractPictures(string schoolFolder, bool overwrite = true)
        {
            if (zipPath == null) return 0;
            var done = 0;
            var root = Path.GetFullPath(schoolFolder) + Path.DirectorySeparatorChar;
            using var zip = ZipFile.OpenRead(zipPath);
            foreach (var e in zip.Entries)
            {
                // Zero-length entries include the zip's folder entries, which have no file to
                // extract.
                if (e.Length == 0 || !PictureFolders.Any(f => e.FullName.StartsWith(f + "/", StringComparison.OrdinalIgnoreCase)))
                    continue;
                var dest = Path.GetFullPath(Path.Combine(schoolFolder, e.FullName));
                // The root ends with a separator, so a sibling folder sharing the name as a prefix
                // fails the test: with root "schools\123\", "schools\1234\images\a.jpg" is
                // skipped, and so is "images/../../x.jpg".
                if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;   // a path out of the folder
                if (!overwrite && File.Exists(dest)) continue;                              // the school's own is wanted
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Whether to keep an existing picture was decided above, so the extraction itself
                // always overwrites.
                e.ExtractToFile(dest, overwrite: true);
                done++;
            }
            return done;
        }

        /// <summary>Release the copy's connections and remove the temp folder.</summary>
        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();   // let go of the extracted database
            try { Directory.Delete(TempFolder, true); } catch { }     // the extracted database and its folder
        }
    }

    /// <summary>One school folder, as it is seen.</summary>
    public record SchoolEntry(string Folder, string DbPath, string? Udise, string? Name);
}
