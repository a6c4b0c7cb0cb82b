/*
 * Exercises Db on real encrypted files. Each test starts either from TestDb.Fresh, which leaves Db
 * pointed at a new file, or from an empty folder from TestDb.Folder, then writes rows through the
 * repositories or raw SQL and reads them back. Count and Exec connect to whichever file Db has
 * open at that moment, so after Db.Open or Db.RestoreFrom they see the reopened or restored data.
 * OpenPlain opens a file with no key, which is how the tests tell an encrypted file from a plain
 * one.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.Tests;

/// <summary>The data file through Db on real files (SQLCipher, the schema scripts, backups and copies).</summary>
public class DataFileTests
{
    /// <summary>
    /// The year id for today, used for inserted students and for the seeded term dates the first
    /// test counts.
    /// </summary>
    static readonly int Year = AcademicYear.IdFor(DateTime.Today);

    static long Count(string sql, object? param = null)
    {
        using var c = Db.Connect();
        return c.ExecuteScalar<long>(sql, param);
    }

    static void Exec(string sql)
    {
        using var c = Db.Connect();
        c.Execute(sql);
    }

    /// <summary>
    /// regNo must be digits because it also becomes both roll numbers: "7" gives RollNo1 = RollNo2
    /// = 7 and the name "S7", which the export test reads back.
    /// </summary>
    static Student AddStudent(string regNo)
    {
        var s = new Student { YearID = Year, Std = 5, Div = 1, RegNo = regNo, StudentName = "S" + regNo, RollNo1 = int.Parse(regNo), RollNo2 = int.Parse(regNo) };
        StudentRepo.Insert(s);
        return s;
    }

    static SqliteConnection OpenPlain(string file)
    {
        // With pooling off, disposing the connection closes the file instead of keeping it in a
        // pool.
        var c = new SqliteConnection($"Data Source={file};Pooling=False");
        c.Open();
        return c;
    }

    // ---- The file ----

    [Fact]
    public void FreshFile_IsEncryptedAndSeeded_AndKeepsItsRowsWhenOpenedAgain()
    {
        var file = TestDb.Fresh();

        Assert.False(Db.IsPlain(file));
        // Without a key, even reading sqlite_master must fail; that throw is the proof that the
        // new file is encrypted.
        using (var keyless = OpenPlain(file))
            Assert.Throws<SqliteException>(() => keyless.ExecuteScalar("SELECT COUNT(*) FROM sqlite_master"));
        // Seeding leaves one Presenty row and, for the current year, one term with a start date.
        Assert.Equal(1, Count("SELECT COUNT(*) FROM Presenty"));
        Assert.Equal(1, Count("SELECT COUNT(*) FROM term_dates t JOIN terms y ON y.id = t.term_id WHERE y.academic_year_id = @Year AND t.start_date IS NOT NULL", new { Year }));

        LookupRepo.SaveSchool(new School { UDISE = "27250100101", SchoolName = "Open school" });
        // Reopening the same file must neither lose the saved school nor seed a second Presenty
        // row.
        Db.Open(file);

        Assert.Equal(1, Count("SELECT COUNT(*) FROM Presenty"));
        Assert.Equal("27250100101", LookupRepo.School().UDISE);
    }

    [Fact]
    public void PlainFile_IsEncryptedInPlace_AndKeepsItsData()
    {
        var file = Path.Combine(TestDb.Folder(), "old.db");
        Assert.False(Db.IsPlain(file));   // no file yet (this also sets up the engine)
        // A plain SQLite file holding only published_links and no session row; the using block
        // closes it before Db looks at it.
        using (var c = OpenPlain(file))
            c.Execute("CREATE TABLE published_links (id TEXT PRIMARY KEY, label TEXT, url TEXT); INSERT INTO published_links VALUES ('a', 'A', 'http://a');");
        Assert.True(Db.IsPlain(file));

        // Opening a plain file encrypts it in place and must leave no .enc.tmp file behind.
        Db.Open(file);

        Assert.False(Db.IsPlain(file));
        Assert.False(File.Exists(file + ".enc.tmp"));
        Assert.Equal(1, Count("SELECT COUNT(*) FROM published_links WHERE url = 'http://a'"));
        // the old file had no session row, so it was seeded like a new one
        Assert.Equal(1, Count("SELECT COUNT(*) FROM Presenty"));
    }

    [Fact]
    public void Backup_ThenRestore_BringsBackChangedRows_AndKeepsThePublishedLinks()
    {
        var file = TestDb.Fresh();
        var s = AddStudent("1");
        Exec("INSERT INTO published_links VALUES ('a', 'A', 'http://old')");

        var backup = Db.Backup();
        // Backups go into the BackupsFolderName folder beside the data file and stay encrypted.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(file)!, AppDir.BackupsFolderName), Path.GetDirectoryName(backup));
        Assert.False(Db.IsPlain(backup));

        StudentRepo.Delete(s.StudentID);
        Exec("UPDATE published_links SET url = 'http://new'; INSERT INTO published_links VALUES ('b', 'B', 'http://b')");
        Db.RestoreFrom(backup);

        Assert.NotNull(StudentRepo.Get(s.StudentID));
        // The deleted student returns, but published_links keeps the rows it had just before the
        // restore, the updated one and the added one, not the backed-up value.
        using (var c = Db.Connect())
            Assert.Equal(new[] { "http://new", "http://b" }, c.Query<string>("SELECT url FROM published_links ORDER BY id"));
        // A restore also leaves exactly one before-restore copy in the backups folder.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(backup)!, "DRARINIX_before-restore_*.db"));
    }

    [Fact]
    public void ExportPlain_AndCopyTo_RoundTrip_AndAPlainBackupRestores()
    {
        var file = TestDb.Fresh();
        var s = AddStudent("7");
        var dir = TestDb.Folder();

        var plain = Path.Combine(dir, "plain.db");
        Db.ExportPlain(file, plain);
        Assert.True(Db.IsPlain(plain));
        using (var c = OpenPlain(plain))
            Assert.Equal("S7", c.ExecuteScalar<string>("SELECT StudentName FROM drarinix_students"));

        var fromPlain = Path.Combine(dir, "sub", "from-plain.db");
        var fromEncrypted = Path.Combine(dir, "from-encrypted.db");
        // CopyTo produces an encrypted file from either a plain or an encrypted source, including
        // into the sub folder that does not exist yet.
        Db.CopyTo(plain, fromPlain);
        Db.CopyTo(file, fromEncrypted);
        foreach (var copy in new[] { fromPlain, fromEncrypted })
        {
            Assert.False(Db.IsPlain(copy));
            using var c = Db.OpenFile(copy);
            Assert.Equal(s.StudentID, c.ExecuteScalar<string>("SELECT StudentID FROM drarinix_students"));
        }

        StudentRepo.Delete(s.StudentID);
        // RestoreFrom also accepts a plain file.
        Db.RestoreFrom(plain);
        Assert.NotNull(StudentRepo.Get(s.StudentID));
    }

    [Fact]
    public void SetSchool_WritesAnotherFile_AndReadSchoolReadsIt_LeavingTheOpenOneAlone()
    {
        var open = TestDb.Fresh();
        LookupRepo.SaveSchool(new School { UDISE = "27250100101", SchoolName = "Open school" });
        var dir = TestDb.Folder();
        var other = Path.Combine(dir, "other.db");
        var plain = Path.Combine(dir, "plain.db");
        Db.CopyTo(open, other);
        Db.ExportPlain(open, plain);

        // SetSchool writes straight into the named file, encrypted or plain, while the open file
        // and Db.FilePath stay as they were.
        Db.SetSchool(other, "27259999999", "Other school");
        Db.SetSchool(plain, "27258888888", "Plain school");

        var read = Db.ReadSchool(other)!;
        Assert.Equal(("27259999999", "Other school"), (read.UDISE, read.SchoolName));
        Assert.Equal("Plain school", Db.ReadSchool(plain)!.SchoolName);
        Assert.Equal(("27250100101", "Open school"), (Db.ReadSchool(open)!.UDISE, LookupRepo.School().SchoolName));
        Assert.Equal(open, Db.FilePath);

        var junk = Path.Combine(dir, "junk.db");
        File.WriteAllText(junk, "not a data file");
        // ReadSchool returns null, rather than throwing, for a file that is not a data file or
        // does not exist.
        Assert.Null(Db.ReadSchool(junk));
        Assert.Null(Db.ReadSchool(Path.Combine(dir, "missing.db")));
    }
}
