using Dapper;
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.Tests;

/// <summary>The school's files: quick backups and their listing, the full backup restored or installed as
/// another school, the merge of another computer's copy, the pen-drive carry and the hand-off to the running
/// copy. School folders hang off a temp root (SchoolFolders.RootOverride); the settings live in a temp folder,
/// so backups go beside the data file.</summary>
public class SchoolFilesTests : IDisposable
{
    static readonly int Year = AcademicYear.IdFor(DateTime.Today);
    const string Udise = "27250100101", Other = "27259999999";
    readonly string? config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SchoolFilesTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestDb.Folder());
        SchoolFolders.RootOverride = TestDb.Folder();
    }

    public void Dispose()
    {
        SchoolFolders.RootOverride = null;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
    }

    /// <summary>A new school in its UDISE folder under the current root, opened.</summary>
    static string OpenSchool()
    {
        var db = SchoolFolders.DbIn(SchoolFolders.FolderFor(Udise)!);
        Db.Open(db);
        LookupRepo.SaveSchool(new School { UDISE = Udise, SchoolName = "Home school" });
        return db;
    }

    static Student Add(string regNo, string? name = null)
    {
        var s = new Student { YearID = Year, Std = 5, Div = 1, RegNo = regNo, StudentName = name ?? "S" + regNo, RollNo1 = int.Parse(regNo), RollNo2 = int.Parse(regNo) };
        StudentRepo.Insert(s);
        return s;
    }

    static string[] Names()
    {
        using var c = Db.Connect();
        return c.Query<string>("SELECT StudentName FROM drarinix_students ORDER BY RegNo").ToArray();
    }

    /// <summary>The first mark of a subject (3 unless given), term 1, as the marks page saves it.</summary>
    static void Mark(Student s, int fe1, int subject = 3)
    {
        var e = EvaluationRepo.LoadClass(Year, 5, 1, 1, subject).Single(r => r.Student.StudentID == s.StudentID).Eval!;
        e.FE1 = fe1;
        EvaluationRepo.Save(e, null);
    }

    static int? Fe1(Student s) => EvaluationRepo.ClassSemester(Year, 5, 1, 1)[s.StudentID][3].FE1;

    [Fact]
    public void QuickBackup_IsListed_SafetyCopiesKeepTen_AndOldAutoCopiesArePrunedOnClose()
    {
        OpenSchool();
        var manual = Backups.CreateManual();
        var latest = Backups.LatestItem()!;
        Assert.Equal((manual, Backups.Kind.Manual), (latest.File.FullName, latest.Kind));
        Assert.False(Backups.HasChangesSinceBackup());

        for (var i = 0; i <= Backups.KeepSafe; i++) Backups.CreateSafety();
        Assert.Equal(Backups.KeepSafe, Backups.All().Count(b => b.Kind == Backups.Kind.Safe));

        // earlier automatic copies: four in the last minute, two on one day three days back, two over a year old
        var now = DateTime.Now;
        string Auto(DateTime t) => $"DRARINIX_auto_{t:yyyyMMdd_HHmmss}.db";
        var recent = Enumerable.Range(1, 4).Select(i => Auto(now.AddSeconds(-10 * i))).ToList();
        string dayKept = Auto(now.Date.AddDays(-3).AddHours(10)), dayDropped = Auto(now.Date.AddDays(-3).AddHours(9));
        string[] old = [Auto(now.AddDays(-400)), Auto(now.AddDays(-401))];
        foreach (var name in recent.Append(dayKept).Append(dayDropped).Concat(old))
            File.WriteAllText(Path.Combine(Backups.Folder, name), "");

        Add("1");
        Assert.True(Backups.HasChangesSinceBackup());
        var made = Backups.CreateOnCloseIfChanged();
        Assert.Null(Backups.CreateOnCloseIfChanged());            // nothing changed since

        var autos = Backups.All().Where(b => b.Kind == Backups.Kind.Auto).Select(b => b.File.Name).ToList();
        Assert.Equal(Path.GetFileName(made), autos[0]);
        Assert.Superset(recent.Append(dayKept).ToHashSet(), autos.ToHashSet());
        Assert.DoesNotContain(dayDropped, autos);
        Assert.Empty(old.Intersect(autos));
        Assert.Equal(Backups.KeepSafe, Backups.All().Count(b => b.Kind == Backups.Kind.Safe));
    }

    [Fact]
    public void FullBackup_RestoredIntoTheChangedSchool_BringsRowsBack_AndInstalledAsAnotherSchool_GetsItsUdiseFolder()
    {
        OpenSchool();
        var s1 = Add("1");
        var photo = Path.Combine(AppSettings.PhotosFolder, Year.ToString(), "1.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(photo)!);
        File.WriteAllText(photo, "jpeg");
        var zip = Path.Combine(TestDb.Folder(), "full" + Carry.Extension);
        SchoolFolders.CreateZip(zip);                             // SchoolActions.SaveFullBackup

        StudentRepo.Delete(s1.StudentID);
        Add("2");
        File.Delete(photo);
        using (var p = new SchoolFolders.Package(zip))            // SchoolActions.RestoreOrAdd: this school's UDISE
        {
            Assert.Equal((Udise, "Home school", 1), (p.Udise, p.Name, p.Photos));
            Carry.BringIn(p, Carry.ReadStamp(p), zip);
        }
        Assert.Equal(new[] { "S1" }, Names());
        Assert.True(File.Exists(photo));

        string installed;
        using (var p = new SchoolFolders.Package(zip))            // another UDISE given in NewSchoolWindow
        {
            p.SetSchool(Other, "Other school");
            installed = SchoolFolders.InstallAsSchool(p);
            Carry.Installed(Path.GetDirectoryName(installed)!, Carry.ReadStamp(p), zip);
        }
        Assert.Equal(SchoolFolders.DbIn(Path.Combine(SchoolFolders.Root, Other)), installed);
        Assert.True(File.Exists(Path.Combine(SchoolFolders.Root, Other, Path.GetRelativePath(SchoolFolders.Current, photo))));
        Assert.Equal(Udise, LookupRepo.School().UDISE);          // the open school is left alone

        // the Schools menu lists both; switching opens the chosen one's file (App.OpenData)
        var schools = SchoolFolders.List();
        Assert.Equal(new[] { (Udise, "Home school"), (Other, "Other school") }, schools.Select(s => (s.Udise!, s.Name!)));
        Db.Open(SchoolFolders.Settle(schools[1].DbPath));
        Assert.Equal(Other, LookupRepo.School().UDISE);
        Assert.Equal(new[] { "S1" }, Names());
    }

    [Fact]
    public void Merge_OfACopyWithANewStudentAndAChangedMark_ReportsConflictAndSuspect_AndAppliesTheChosenSide()
    {
        var here = OpenSchool();
        var s1 = Add("1");
        Mark(s1, 10);
        var copy = Path.Combine(TestDb.Folder(), "other.db");
        Db.CopyTo(here, copy);
        Db.Open(copy);                                            // the other computer
        var s2 = Add("2", "S1");                                  // same name, same class: a suspect
        Mark(s1, 15);
        var note = NoteRepo.LoadClass(Year, 5, 1, 1).Single(n => n.Student.StudentID == s2.StudentID).Note;
        note.s1 = "Reads well";
        NoteRepo.SaveCells(note, []);
        SanchikaRepo.SaveExtra(new StudentExtra { id = s2.StudentID, student_id = s2.StudentID, year_id = Year, std = 5, div = 1, blood_group = "O+" });   // and its Sanchika row
        EvaluationRepo.SaveMax(new EvalMax { YearID = Year, StdDivID = Ids.StdDiv(Year, 5, 1), Semister = 1, SubjectID = 4, FE1 = 20 });   // maximum set only there
        Mark(s2, 10, 4);
        Db.Open(here);

        using var plan = Merge.Analyse(copy);
        var conflict = Assert.Single(plan.Conflicts);
        Assert.Equal((1, "Evaluation of इंग्रजी, semester 1", "10 → 15"), (plan.NewStudents, conflict.What, $"{conflict.Conflicts["FE1"].mine} → {conflict.Conflicts["FE1"].them}"));
        Assert.Equal("S1 (reg. 2)", Assert.Single(plan.Suspects).Theirs);

        conflict.TakeTheirs = true;                               // MergeWindow: take theirs
        Backups.CreateSafety();
        var result = Merge.Apply(plan);

        Assert.Equal((1, 1), (result.Students, result.ConflictsTaken));
        Assert.Equal(new[] { "S1", "S1" }, Names());
        Assert.Equal(15, Fe1(s1));
        var marks = EvaluationRepo.ClassSemester(Year, 5, 1, 1)[s2.StudentID][4];
        Assert.Equal(("Reads well", "O+", true, 50, GradeCalc.GradeFor(50)), (NoteRepo.Get(s2.StudentID, 1)?.s1, SanchikaRepo.GetExtra(s2.StudentID)?.blood_group,
            SanchikaRepo.ForClass(Year, 5, 1).ContainsKey(s2.StudentID), marks.Cent, marks.Grd));
    }

    [Fact]
    public void CarrySave_ThenBringIn_TakesTheNewerSide_AndReportsBothChanged()
    {
        var file = Path.Combine(TestDb.Folder(), Carry.DriveFolder, Carry.FileName(Udise));   // a folder stands in for the pen drive
        var a = OpenSchool();                                     // this computer
        Add("1");
        Carry.Save(file);
        Assert.False(Carry.ChangedHere());

        // the other computer takes the school from the drive, works and saves back
        SchoolFolders.RootOverride = TestDb.Folder();
        string b;
        using (var p = new SchoolFolders.Package(file))
        {
            b = SchoolFolders.InstallAsSchool(p);
            Carry.Installed(Path.GetDirectoryName(b)!, Carry.ReadStamp(p), file);
        }
        Db.Open(b);
        Add("2");
        Carry.Save(file);

        // here nothing changed since the save: the drive is newer and comes in
        Db.Open(a);
        Assert.NotNull(Carry.UnseenWorkAt(file));                 // saving now would warn first
        using (var p = new SchoolFolders.Package(file))
        {
            var check = Carry.Compare(p, Udise);
            Assert.Equal(Carry.Situation.FileIsNewer, check.Situation);
            Carry.BringIn(p, check.Stamp!, file);
            Assert.Equal(Carry.Situation.AlreadyHere, Carry.Compare(p, Udise).Situation);
        }
        Assert.Equal(new[] { "S1", "S2" }, Names());

        // both computers work on; the drive's newer file then meets the work here
        Add("3");
        Db.Open(b);
        Add("4");
        Carry.Save(file);
        Db.Open(a);
        using (var p = new SchoolFolders.Package(file))
            Assert.Equal(Carry.Situation.BothChanged, Carry.Compare(p, Udise).Situation);
    }

    [Fact]
    public async Task SecondLaunch_HandsItsFileToTheRunningCopy()
    {
        var file = Path.Combine(TestDb.Folder(), Carry.FileName(Udise));
        File.WriteAllText(file, "");
        var got = new TaskCompletionSource<string>();
        SingleInstance.Listen(f => got.TrySetResult(f));           // App.OnStartup

        var arg = SingleInstance.FileArg(["--wait", file + ".missing" + Carry.Extension, file]);
        Assert.True(SingleInstance.SendToRunning(arg));           // Program.Main of the second launch
        Assert.Equal(file, await got.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
