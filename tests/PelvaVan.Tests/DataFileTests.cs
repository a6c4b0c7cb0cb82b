using Dapper;
using Microsoft.Data.Sqlite;
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.Tests;

/// <summary>The data file through Db on real files (SQLCipher, the schema scripts, backups and copies),
/// then the SQL holders Sql and Q through the repositories that run them.</summary>
public class DataFileTests
{
    static readonly int Year = AcademicYear.IdFor(DateTime.Today);

    static long Count(string sql)
    {
        using var c = Db.Connect();
        return c.ExecuteScalar<long>(sql);
    }

    static void Exec(string sql)
    {
        using var c = Db.Connect();
        c.Execute(sql);
    }

    static Student AddStudent(string regNo, int std = 5, int? gender = 1)
    {
        var s = new Student { YearID = Year, Std = std, Div = 1, RegNo = regNo, StudentName = "S" + regNo, RollNo1 = int.Parse(regNo), RollNo2 = int.Parse(regNo), Gender = gender };
        StudentRepo.Insert(s);
        return s;
    }

    static SqliteConnection OpenPlain(string file)
    {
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
        using (var keyless = OpenPlain(file))
            Assert.Throws<SqliteException>(() => keyless.ExecuteScalar("SELECT COUNT(*) FROM sqlite_master"));
        Assert.Equal(1, Count("SELECT COUNT(*) FROM Presenty"));
        Assert.Equal(1, Count($"SELECT COUNT(*) FROM term_dates t JOIN terms y ON y.id = t.term_id WHERE y.academic_year_id = {Year} AND t.start_date IS NOT NULL"));
        Assert.True(LookupRepo.Classes().Count >= 8);
        Assert.Equal(13, LookupRepo.Subjects().Count);
        Assert.Equal(new[] { 1, 3, 4, 7, 8, 9 }, LookupRepo.SubjectsFor(1).Select(s => s.SubjectID));
        Assert.Equal(2, LookupRepo.Genders().Count(g => g.Text.Length > 0));
        Assert.Equal(1, GradeCalc.GradeFor(95));

        LookupRepo.SaveSchool(new School { UDISE = "27250100101", SchoolName = "Open school" });
        Db.Open(file);

        Assert.Equal(1, Count("SELECT COUNT(*) FROM Presenty"));
        Assert.Equal("27250100101", LookupRepo.School().UDISE);
    }

    [Fact]
    public void PlainFile_IsEncryptedInPlace_AndKeepsItsData()
    {
        var file = Path.Combine(TestDb.Folder(), "old.db");
        Assert.False(Db.IsPlain(file));   // no file yet (this also sets up the engine)
        using (var c = OpenPlain(file))
            c.Execute("CREATE TABLE published_links (id TEXT PRIMARY KEY, label TEXT, url TEXT); INSERT INTO published_links VALUES ('a', 'A', 'http://a');");
        Assert.True(Db.IsPlain(file));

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
        Assert.Equal(Path.Combine(Path.GetDirectoryName(file)!, AppDir.BackupsFolderName), Path.GetDirectoryName(backup));
        Assert.False(Db.IsPlain(backup));

        StudentRepo.Delete(s.StudentID);
        Exec("UPDATE published_links SET url = 'http://new'; INSERT INTO published_links VALUES ('b', 'B', 'http://b')");
        Db.RestoreFrom(backup);

        Assert.NotNull(StudentRepo.Get(s.StudentID));
        using (var c = Db.Connect())
            Assert.Equal(new[] { "http://new", "http://b" }, c.Query<string>("SELECT url FROM published_links ORDER BY id"));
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
        Db.CopyTo(plain, fromPlain);
        Db.CopyTo(file, fromEncrypted);
        foreach (var copy in new[] { fromPlain, fromEncrypted })
        {
            Assert.False(Db.IsPlain(copy));
            using var c = Db.OpenFile(copy);
            Assert.Equal(s.StudentID, c.ExecuteScalar<string>("SELECT StudentID FROM drarinix_students"));
        }

        StudentRepo.Delete(s.StudentID);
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

        Db.SetSchool(other, "27259999999", "Other school");
        Db.SetSchool(plain, "27258888888", "Plain school");

        var read = Db.ReadSchool(other)!;
        Assert.Equal(("27259999999", "Other school"), (read.UDISE, read.SchoolName));
        Assert.Equal("Plain school", Db.ReadSchool(plain)!.SchoolName);
        Assert.Equal(("27250100101", "Open school"), (Db.ReadSchool(open)!.UDISE, LookupRepo.School().SchoolName));
        Assert.Equal(open, Db.FilePath);

        var junk = Path.Combine(dir, "junk.db");
        File.WriteAllText(junk, "not a data file");
        Assert.Null(Db.ReadSchool(junk));
        Assert.Null(Db.ReadSchool(Path.Combine(dir, "missing.db")));
    }

    // ---- The SQL holders, through their repositories ----

    [Fact]
    public void Marks_SaveMaxRecalculatesTheClass_AndProgressCountsEnteredRows()
    {
        TestDb.Fresh();
        var a = AddStudent("1");
        AddStudent("2");
        var rows = EvaluationRepo.LoadClass(Year, 5, 1, 1, 4);   // blank rows are made for both
        var e = rows.Single(r => r.Student.StudentID == a.StudentID).Eval!;
        e.FE1 = 8; e.SE1 = 30;
        EvaluationRepo.Save(e, null);

        var max = EvaluationRepo.SuggestMax(Year, 5, 1, 1, 4);
        max.Parts = [10, null, null, null, null, null, null, null, 40, null, null];
        EvaluationRepo.SaveMax(max);

        var saved = EvaluationRepo.ClassSemester(Year, 5, 1, 1)[a.StudentID][4];
        Assert.Equal((38, 76, 3), (saved.TET, saved.Cent, saved.Grd));
        Assert.Equal(50, EvaluationRepo.GetMax(Year, 5, 1, 1, 4)!.Total);
        // the other division of the class is offered the same maximum
        Assert.Equal(max.Parts, EvaluationRepo.SuggestMax(Year, 5, 2, 1, 4).Parts);
        Assert.Equal(1, EvaluationRepo.Progress(Year, 5, 1, 1).Single(p => p.S.SubjectID == 4).Done);
        Assert.Equal(2, EvaluationRepo.LoadClass(Year, 5, 1, 1, 4).Count);
    }

    [Fact]
    public void RecalcIfOlder_RunsOncePerCalcVersion()
    {
        TestDb.Fresh();
        var a = AddStudent("1");
        EvaluationRepo.LoadClass(Year, 5, 1, 1, 4);
        Exec($"UPDATE eval_result SET FE1 = 5, TET = 99 WHERE StudentID = '{a.StudentID}'");

        using var c = Db.Connect();
        Assert.Equal(0, EvaluationRepo.RecalcIfOlder(c));   // stamped when the file was made
        c.Execute("DELETE FROM settings WHERE key = 'calc_version'");
        Assert.Equal(1, EvaluationRepo.RecalcIfOlder(c));
        Assert.Equal(5, c.ExecuteScalar<long>("SELECT TET FROM eval_result"));
    }

    [Fact]
    public void Grace_IsSavedOnTheEvaluation()
    {
        TestDb.Fresh();
        var a = AddStudent("1");
        var max = EvaluationRepo.SuggestMax(Year, 5, 1, GraceMarks.Sem, 1);
        max.Parts = [null, null, null, null, null, null, null, null, 50, null, null];
        EvaluationRepo.SaveMax(max);
        var e = EvaluationRepo.LoadClass(Year, 5, 1, GraceMarks.Sem, 1).Single().Eval!;
        e.SE1 = 15;
        EvaluationRepo.Save(e, max);

        var papers = GraceMarks.Load(Year, 5, 1).Single();
        papers.Papers.Single().Grace = 3;
        GraceMarks.Save(papers);

        Assert.Equal(3, EvaluationRepo.ClassSemester(Year, 5, 1, GraceMarks.Sem)[a.StudentID][1].ExMark);
        Assert.Equal(3, GraceMarks.Load(Year, 5, 1).Single().Papers.Single().Grace);
    }

    [Fact]
    public void Sanchika_ValuesAndExtraDetails_AreKeptPerStudent()
    {
        TestDb.Fresh();
        var a = AddStudent("1");
        var b = AddStudent("2");

        SanchikaRepo.SetValue([a, b], SanchikaItems.Personal.Column(0), "2");
        SanchikaRepo.SetValue([a], SanchikaItems.Schemes.Column(0), SanchikaItems.Yes);
        SanchikaRepo.SaveExtra(new StudentExtra { id = a.StudentID, student_id = a.StudentID, year_id = Year, std = 5, div = 1, blood_group = "O+" });

        var all = SanchikaRepo.ForClass(Year, 5, 1);
        Assert.Equal("2", all[b.StudentID].Rating(SanchikaItems.Personal.Column(0)));
        Assert.Equal(SanchikaItems.Yes, all[a.StudentID].Text(SanchikaItems.Schemes.Column(0)));
        Assert.Null(all[b.StudentID].Text(SanchikaItems.Schemes.Column(0)));
        Assert.Equal("O+", SanchikaRepo.GetExtra(a.StudentID).blood_group);
        Assert.Null(SanchikaRepo.GetExtra(b.StudentID));
    }

    [Fact]
    public void Hpc_RecordIsKeptOnTheStudentRow_AndAnEmptyOneIsCleared()
    {
        TestDb.Fresh();
        var a = AddStudent("1", std: 1);
        var b = AddStudent("2", std: 1);

        var record = new HpcRecord();
        record.Set("k", "v");
        HpcRepo.Save(a.StudentID, record);
        HpcRepo.Update([a.StudentID, b.StudentID], r => r.Set("n", "1"));

        var all = HpcRepo.ForClass(Year, 1, 1);
        Assert.Equal(("v", "1"), (all[a.StudentID].Get("k"), all[b.StudentID].Get("n")));
        HpcRepo.Save(b.StudentID, new HpcRecord());
        Assert.Equal(0, Count($"SELECT COUNT(HpcData) FROM drarinix_students WHERE StudentID = '{b.StudentID}'"));
    }

    [Fact]
    public void ReportData_LoadsMarksNotesAttendanceAndSanchikaOfTheClass()
    {
        TestDb.Fresh();
        var a = AddStudent("1", gender: 2);
        var max = EvaluationRepo.SuggestMax(Year, 5, 1, 1, 4);
        EvaluationRepo.SaveMax(max);
        var e = EvaluationRepo.LoadClass(Year, 5, 1, 1, 4).Single().Eval!;
        e.SE3 = 25;
        EvaluationRepo.Save(e, max);
        var note = NoteRepo.LoadClass(Year, 5, 1, 1).Single().Note;
        note.Set(4, "गणितात प्रगती");
        NoteRepo.SaveCells(note, [4]);
        var p = AttendanceRepo.LoadClass(Year, 5, 1, 1).Single().Presenty;
        AttendanceRepo.FillMonth([p], 0, 20, false);
        SanchikaRepo.SetValue([a], SanchikaItems.Social.Column(1), "3");

        var d = ReportDataLoader.Load(Year, 5, 1, 1);

        Assert.Equal(25, d.Marks[1][a.StudentID][4].SE3);
        Assert.Equal(max.Total, d.Max[1][4].Total);
        Assert.Equal("गणितात प्रगती", d.Notes[1][a.StudentID].Get(4));
        Assert.Equal(20, d.Attendance[a.StudentID].total);
        Assert.Equal("3", d.Sanchika[a.StudentID].Rating(SanchikaItems.Social.Column(1)));
        Assert.Equal("मुलगी", d.GenderShort(a.Gender));
    }
}
