using System.Data;
using System.Reflection;
using System.Text;
using PelvaVan.Models;
using PelvaVan.Services;
using Dapper;
using Microsoft.Data.Sqlite;

namespace PelvaVan.Data;

public static partial class Db
{
    /// <summary>Path of the currently open data file.</summary>
    public static string FilePath { get; private set; } = AppDir.DataFile;

    /// <summary>Open (and create if necessary) the data file; an existing plain file is encrypted in
    /// place first.</summary>
    public static void Open(string filePath)
    {
        FilePath = filePath;

        // Path.GetDirectoryName only returns null for a root path, so a bare drive root would
        // throw here.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

        // A zero-length file counts as new, so it skips encryption and gets the fresh-file
        // seeding.
        var existed = File.Exists(filePath) && new FileInfo(filePath).Length > 0;

        // Connect always supplies the key, so a plain file has to be converted before the first
        // connection.
        if (existed)
            EncryptInPlace(filePath);

        using var connection = Connect();

        InitV1(connection);

        // An existing file is also seeded when the SchemaTables count comes back zero.
        var freshFile = !existed || connection.ExecuteScalar<long>(SchemaTables) == 0;

        if (freshFile)
            InitV2(connection);

        // runs on existing databases too, so a data file made before the bank gets it on the next launch
        NoteBank.SeedBuiltIn(connection);

        EvaluationRepo.RecalcIfOlder(connection);
    }

    /// <summary>Base schema: runs the v1 script, then adds the columns that older files lack.</summary>
    internal static void InitV1(IDbConnection cn)
    {
        cn.Execute(Script("001_v1.sql"));

        foreach (var (table, column, definition) in new[]
                 {
                     ("users", "status", "TEXT NOT NULL DEFAULT ''"),
                     ("school", "udise_code", "TEXT NOT NULL DEFAULT ''"),
                 })
        {
            var columns = cn.Query($"PRAGMA table_info('{table}')").Select(c => (string)c.name);

            // SQLite column names are case-insensitive, and ADD COLUMN fails on an existing
            // column, so the check lets this run on every open; SQLite also needs the default to
            // add a NOT NULL column.
            if (!columns.Contains(column, StringComparer.OrdinalIgnoreCase))
                cn.Execute($"ALTER TABLE {table} ADD COLUMN {column} {definition}");
        }
    }

    /// <summary>Seeds a fresh file: the v2 script, the school row, the first term and its dates.</summary>
    private static void InitV2(IDbConnection cn)
    {
        cn.Execute(Script("002_v2.sql"));

        var year = AcademicYear.IdFor(DateTime.Today);

        // OR IGNORE keeps these seed rows from duplicating or failing if a row with id 1 already
        // exists.
        cn.Execute("INSERT OR IGNORE INTO school (id) VALUES (1);");
        cn.Execute("INSERT OR IGNORE INTO terms (id, academic_year_id, name) VALUES (1, @y, 'Term-1')", new { y = year });
        cn.Execute("INSERT OR IGNORE INTO term_dates (term_id, start_date,end_date)VALUES (1, (SELECT start_date FROM academic_years WHERE id=@y), (SELECT end_date FROM academic_years WHERE id=@y))", new { y = year });
        cn.Execute("INSERT OR IGNORE INTO attendance_summary (term_id) VALUES (1)", new { y = year });
    }

    /// <summary>Open a connection to the data file.</summary>
    public static SqliteConnection Connect()
    {
        var cn = OpenConn(FilePath, encrypted: true, pooling: true);

        // foreign_keys is a per-connection setting in SQLite, so every connection, pooled ones
        // included, has to set it.
        cn.Execute("PRAGMA foreign_keys = ON;");

        return cn;
    }

    /// <summary>Run work inside a single transaction against the data file.</summary>
    public static void InTransaction(Action<IDbConnection, IDbTransaction> work)
    {
        using var connection = Connect();
        using var tx = connection.BeginTransaction();

        // If work throws, Commit is skipped and disposing the transaction rolls it back.
        work(connection, tx);
        tx.Commit();
    }

    /// <summary>Snapshot copy of the live database into the backups folder; returns the backup file
    /// path (new timestamped name, so repeated calls never collide or overwrite).</summary>
    /// <param name="kind">Filename prefix — "safe" by default, "before-restore" for the pre-restore
    /// snapshot.</param>
    public static string Backup(string? folder = null, string kind = "safe")
    {
        folder ??= Path.Combine(Path.GetDirectoryName(FilePath)!, AppDir.BackupsFolderName);

        Directory.CreateDirectory(folder);

        // use the live connection (never file-copy an open WAL db); the copy is written encrypted
        var dst = Path.Combine(folder, $"DRARINIX_{kind}_{DateTime.Now:yyyyMMdd_HHmmss}.db");
        var suffix = 2;
        while (File.Exists(dst))
        {
            // The first retry names the file one second ahead, the next two seconds ahead, and so
            // on until the name is free.
            dst = Path.Combine(folder, $"DRARINIX_{kind}_{DateTime.Now.AddSeconds(suffix - 1):yyyyMMdd_HHmmss}.db");
            suffix++;
        }

        using var src = Connect();
        using var writable = OpenConn(dst, encrypted: true, pooling: false);
        src.BackupDatabase(writable);

        return dst;
    }

    public static void RestoreFrom(string backupFile)
    {
        // the published links of the live file are read first and written back after the restore
        List<(string id, string label, string url)> savedLinks;
        using (var live = Connect())
            savedLinks = live.Query<(string id, string label, string url)>(
                "SELECT id, label, url FROM published_links ORDER BY id;").ToList();

        // rollback point taken before anything is overwritten
        Backup(kind: "before-restore");

        // a plain backup is first exported into an encrypted temp copy, which is then read
        string? holdFile = null;
        try
        {
            var duplicateFile = backupFile;

            if (IsPlain(backupFile))
            {
                holdFile = Path.Combine(Path.GetTempPath(), $"drarinix_incoming_{Guid.NewGuid():N}.db");

                ExportEncrypted(backupFile, holdFile);
                duplicateFile = holdFile;
            }

            // The source is only read; a plain backup has by now been replaced by its encrypted
            // temp copy.
            using var src = OpenConn(duplicateFile, encrypted: true, pooling: false, SqliteOpenMode.ReadOnly);

            using var dst = Connect();

            src.BackupDatabase(dst);
            // A restored file may predate the columns InitV1 adds.
            InitV1(dst);

            // OR REPLACE lets the live links win over any row with the same id from the backup.
            foreach (var (id, label, url) in savedLinks)
                dst.Execute("INSERT OR REPLACE INTO published_links (id, label, url) VALUES (@id, @label, @url);", new { id, label, url });

            NoteBank.SeedBuiltIn(dst);

            EvaluationRepo.RecalcIfOlder(dst);
        }
        finally
        {
            // The temp copy and its side files are deleted whether or not the restore succeeded.
            if (holdFile is not null)
                Discard(holdFile);
        }
    }

    /// <summary>只读打开外部备份,连接即关,绝不并入运行 Db.FilePath。</summary>
    /// <returns>null 表示文件不存在或不是本程序的库。</returns>
    public static School? ReadSchool(string file)
    {
        if (!File.Exists(file))
            return null;

        try
        {
            // Plain files are opened without the key; any open or query failure gives null.
            using var external = OpenConn(file, !IsPlain(file), pooling: false, SqliteOpenMode.ReadOnly);

            // An empty school table gives an empty School, so null only means missing or
            // unreadable.
            return external.QueryFirstOrDefault<School>(
                "SELECT name AS SchoolName,address,udise_code AS UDISE,student_template AS StudentTemplate FROM school ORDER BY id LIMIT 1;")
                ?? new School();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>只更新 UDISE 和名称,其余字段保持不变。</summary>
    public static void SetSchool(string file, string udise, string name)
    {
        using var writable = OpenConn(file, !IsPlain(file), pooling: false);

        // Makes sure a row exists so the update always hits one; the lowest id is the row
        // ReadSchool reads.
        writable.Execute("INSERT OR IGNORE INTO school (id) VALUES (1);");
        writable.Execute(
            "UPDATE school SET udise_code = @Udise, name = @Name WHERE id = (SELECT MIN(id) FROM school);",
            new { Udise = udise, Name = name });
    }

    /// <summary>Open an encrypted data file other than the live one.</summary>
    public static SqliteConnection OpenFile(string file)
    {
        return OpenConn(file, encrypted: true, pooling: false);
    }

    /// <summary>Bring the base schema of another data file up to date.</summary>
    public static void Upgrade(string file)
    {
        using var connection = OpenFile(file);

        InitV1(connection);
    }

    /// <summary>Copy a data file to target as an encrypted file; a plain source is exported encrypted.</summary>
    public static void CopyTo(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);

        if (IsPlain(source))
        {
            ExportEncrypted(source, target);
            return;
        }

        // Removes an old target and its side files before pages are written into it.
        Discard(target);

        using var src = OpenConn(source, encrypted: true, pooling: false, SqliteOpenMode.ReadOnly);
        using var dst = OpenConn(target, encrypted: true, pooling: false);

        src.BackupDatabase(dst);
    }

    private static SqliteConnection OpenConn(
         
        string path,
        bool encrypted,
        bool pooling = true,
        SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = pooling,
            Password = encrypted ? DbKey.Value : null

        }.ToString());

        connection.Open();

        return connection;
    }

    /// <summary>true when the first 16 bytes are the header of an unencrypted SQLite database.</summary>
    public static bool IsPlain(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            var header = new byte[16];

            // A file shorter than 16 bytes, a missing file or a read error all count as not plain.
            return stream.Read(header, 0, 16) == 16 && Encoding.ASCII.GetString(header, 0, 15) == "SQLite format 3";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Text of the embedded SQL script whose resource name ends with the given name.</summary>
    internal static string Script(string name)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // First throws when no resource name ends with the given name; the first match is used if
        // several do.
        var resource = assembly.GetManifestResourceNames()
            .First(n => n.EndsWith(name, StringComparison.OrdinalIgnoreCase));

        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream);

        return reader.ReadToEnd();
    }
}
