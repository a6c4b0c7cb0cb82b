/*
 * Tests promotion into the next year, the data checks and the progress figures, on classes built
 * by the helpers. Class registers division 1 of a standard and inserts the given students with
 * rolls 1, 2 and so on. Mark makes sure a 100 maximum on SE1 exists before saving a mark, and
 * WorkingDays pads the given months to twelve with nulls. Promotion.Load drafts one row per
 * student, the test may change a row's Action, and Promotion.Apply writes the next year's classes
 * and students from those rows.
 */
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Services;
using PelvaVan.Updates;
using PelvaVan.ViewModels;

namespace PelvaVan.Tests;

/// <summary>The Promotion, Data check and Dashboard pages' jobs, through Promotion, DataCheck and ProgressRepo as
/// the screens call them.</summary>
public class PromotionTests
{
    static readonly int Year = AcademicYear.IdFor(DateTime.Today);

    /// <summary>A class as the Settings page adds it, with its students (name, gender; roll 2 null = left in term 1).</summary>
    static List<Student> Class(int std, params (string Name, int Gender, int? Roll2)[] kids)
    {
        LookupRepo.SaveStdDiv(new StdDiv { YearID = Year, Std = std, Div = 1 });
        // The roll is incremented before use, so the first student gets roll 1 and, in standard 5,
        // RegNo "51".
        int roll = 0;
        foreach (var (name, gender, roll2) in kids)
            StudentRepo.Insert(new Student { YearID = Year, Std = std, Div = 1, RegNo = $"{std}{++roll}", StudentName = name,
                Gender = gender, RollNo1 = roll, RollNo2 = roll2, FatherName = "F" + roll, BirthDate = "1/6/2015", CastCat = 1, MotherName = "M" });
        return StudentRepo.AllInClass(Year, std, 1);
    }

    /// <summary>Subject's term mark as the marks page saves it: a maximum of 100 (SE1) and the mark.</summary>
    static void Mark(Student s, int sem, int subject, int? se1)
    {
        // Only the first mark for a class, term and subject saves the maximum; later calls reuse
        // it.
        if (EvaluationRepo.GetMax(Year, s.Std, s.Div, sem, subject) == null)
            EvaluationRepo.SaveMax(new EvalMax { YearID = Year, StdDivID = Ids.StdDiv(Year, s.Std, s.Div), SubjectID = subject, Semister = sem, Parts = [null, null, null, null, null, null, null, null, 100, null, null] });
        var e = EvaluationRepo.LoadClass(Year, s.Std, s.Div, sem, subject).Single(r => r.Student.StudentID == s.StudentID).Eval!;
        e.SE1 = se1;
        EvaluationRepo.Save(e, EvaluationRepo.GetMax(Year, s.Std, s.Div, sem, subject));
    }

    static void WorkingDays(params double?[] months)
    {
        var wd = LookupRepo.WorkingDays(Year);
        // WorkingDays(20) gives 20 followed by eleven nulls; more than twelve values would give a
        // negative array length and throw.
        wd.Months = [.. months, .. new double?[12 - months.Length]];
        LookupRepo.SaveWorkingDays(wd);
    }

    [Fact]
    public void PromoteClass_PassingGoesUp_FailingHeldBack_LeftDropped_IntoANewYearWithDetailsButNoMarks()
    {
        TestDb.Fresh();
        var kids = Class(5, ("हर्ष", 2, 1), ("क्षितिज", 1, 2), ("कमल", 1, 3), ("अजय", 1, null));
        // Zip stops after three marks, so 90, 80 and 20 go to the first three students and अजय,
        // who left, gets none.
        foreach (var (s, m) in kids.Zip(new int?[] { 90, 80, 20 })) Mark(s, 2, 1, m);
        SanchikaRepo.SaveExtra(new StudentExtra { id = kids[1].StudentID, student_id = kids[1].StudentID, year_id = Year, std = 5, div = 1, blood_group = "B+", arogya_tapasani = "ok" });
        Assert.False(Promotion.YearExists(Year + 1));

        // PromotionView: the draft of the class, the failing student held back, then "apply to this class"
        var rows = Promotion.Load(Year, 5, 1);
        Assert.Equal(["हर्ष", "क्षितिज", "कमल", "अजय"], rows.Select(r => r.Name));
        // Students with a second roll start as Next, even the one with 20; the one without a
        // second roll starts as Left.
        Assert.Equal([PromoteAction.Next, PromoteAction.Next, PromoteAction.Next, PromoteAction.Left], rows.Select(r => r.Action));
        Assert.StartsWith("90", rows[0].Result);
        Assert.StartsWith("20", rows[2].Result);
        rows[2].Action = PromoteAction.Same;
        var (admitted, skipped, next) = Promotion.Apply(Year, rows, RollOrder.BoysThenGirls);

        // Three are admitted: two into standard 6 and the held-back one into standard 5 again. The
        // one who left is skipped, and next is the following year.
        Assert.Equal((3, 1, Year + 1), (admitted, skipped, next));
        Assert.True(Promotion.YearExists(Year + 1));
        Assert.Contains(LookupRepo.StdDivs(next), d => (d.Std, d.Div) == (6, 1));
        var up = StudentRepo.AllInClass(next, 6, 1);
        // BoysThenGirls renumbers the class, so क्षितिज, gender 1, gets roll 1 ahead of हर्ष,
        // gender 2, though हर्ष had roll 1 before.
        Assert.Equal([("क्षितिज", 1), ("हर्ष", 2)], up.Select(s => (s.StudentName, s.RollNo2 ?? 0)));   // boys first
        Assert.Equal(["कमल"], StudentRepo.AllInClass(next, 5, 1).Select(s => s.StudentName));
        Assert.Equal("F2", up[0].FatherName);
        var extra = SanchikaRepo.GetExtra(up[0].StudentID);
        // The extra record moves to the new year and standard with its blood group, but
        // arogya_tapasani is not carried over.
        Assert.Equal(("B+", null, next, 6), (extra.blood_group, extra.arogya_tapasani, extra.year_id, extra.std));
        Assert.Empty(EvaluationRepo.ClassSemester(next, 6, 1, 2));
        // promoted students show as already moved; a second apply admits nobody
        Assert.All(Promotion.Load(Year, 5, 1).Take(3), r => Assert.NotNull(r.AlreadyIn));
        Assert.Equal(0, Promotion.Apply(Year, rows, RollOrder.OldOrder).admitted);
    }

    [Fact]
    public void PromoteByName_SortsInMarathiOrder_AfterTheStudentsAlreadyInTheClass_AndTheTopClassGoesNowhere()
    {
        TestDb.Fresh();
        Class(3, ("हर्ष", 1, 1), ("क्षितिज", 2, 2), ("कमल", 1, 3));
        Class(8, ("ळकर", 1, 1));
        // The next year is added beforehand and already holds नवीन in standard 4, roll 1.
        LookupRepo.AddNextYear();
        StudentRepo.Insert(new Student { YearID = Year + 1, Std = 4, Div = 1, RegNo = "99", StudentName = "नवीन", RollNo1 = 1, RollNo2 = 1 });

        // "apply to all classes"
        var rows = LookupRepo.StdDivs(Year).SelectMany(c => Promotion.Load(Year, c.Std, c.Div)).ToList();
        // Standard 8 is the top class here, so its student goes nowhere and no standard 9 is
        // created.
        Assert.True(rows.Single(r => r.Std == 8).IsTopClass);
        Promotion.Apply(Year, rows, RollOrder.ByName);

        // Marathi order puts क्ष after ह
        Assert.Equal([("नवीन", 1), ("कमल", 2), ("हर्ष", 3), ("क्षितिज", 4)],
            StudentRepo.AllInClass(Year + 1, 4, 1).Select(s => (s.StudentName, s.RollNo1 ?? 0)));
        Assert.DoesNotContain(LookupRepo.StdDivs(Year + 1), d => d.Std == 9);
    }

    [Fact]
    public void DataCheck_ReportsMissingMark_NoBirthDate_OverFullMonth_AtTheirLevelAndPage()
    {
        TestDb.Fresh();
        var kids = Class(1, ("अ", 1, 1), ("ब", 2, 2));
        // ब loses the birth date and gets a blank mark; both students get 20 days in June, and
        // June's working days are then lowered to 18.
        kids[1].BirthDate = null;
        StudentRepo.Update(kids[1]);
        Mark(kids[0], 1, 1, 70);
        Mark(kids[1], 1, 1, null);
        WorkingDays(20);
        var att = AttendanceRepo.LoadClass(Year, 1, 1, 1).Select(p => p.Presenty).ToList();
        AttendanceRepo.FillMonth(att, 0, 20);
        att.ForEach(AttendanceRepo.Save);
        WorkingDays(18);            // June lowered after the register was filled

        // DataCheckView, class scope, then the "Open" button's page
        var items = DataCheck.Run(Year, 1, 1, 1);
        // Each expected item must occur exactly once, at class (1, 1) and on the page the Open
        // button goes to.
        CheckItem Find(CheckLevel level, string page, string text) =>
            Assert.Single(items, i => i.Level == level && i.Page == page && i.Message.Contains(text) && (i.Std, i.Div) == (1, 1));
        Find(CheckLevel.Warning, UpdateService.Channel.Marks(), "ब");
        Find(CheckLevel.Warning, UpdateService.Channel.Students(), "Date of birth missing");
        // 20 days present against 18 working days is an Error, and its message names the 20.
        Assert.Contains("20", Find(CheckLevel.Error, UpdateService.Channel.Attendance(), "अ").Message);
        Assert.DoesNotContain(items, i => i.Level == CheckLevel.Info);

        // school scope adds the year's months without working days, at level Info
        Assert.Contains(DataCheck.Run(Year, 1), i => i.Level == CheckLevel.Info && i.Page == UpdateService.Channel.Attendance() && i.Std == 0);
    }

    [Fact]
    public void Progress_OfAHalfEnteredClass_CountsOnlyEnteredCellsAndWorkingMonths()
    {
        TestDb.Fresh();
        var kids = Class(2, ("अ", 1, 1), ("ब", 2, 2));
        // अ gets 50 in every subject; ब has a row only in the first subject, and it holds no mark.
        var subjects = LookupRepo.SubjectsFor(2);
        foreach (var sub in subjects) Mark(kids[0], 1, sub.SubjectID, 50);
        Mark(kids[1], 1, subjects[0].SubjectID, null);            // a row without a mark
        // Working days of 20, 20 and 0 leave two working months; June is filled for both students,
        // July only for अ.
        WorkingDays(20, 20, 0);
        var att = AttendanceRepo.LoadClass(Year, 2, 1, 1).Select(p => p.Presenty).ToList();
        AttendanceRepo.FillMonth(att, 0, 18);
        AttendanceRepo.FillMonth(att.Take(1), 1, 19);
        att.ForEach(AttendanceRepo.Save);
        var note = NoteRepo.LoadClass(Year, 2, 1, 1)[0].Note;
        note.Set(1, "छान");
        NoteRepo.SaveCell(note, 1);

        var p = Assert.Single(ProgressRepo.School(Year, 1));
        int noteSubjects = subjects.Count + 4;                   // the class's subjects and note heads 10-13
        // Marks: one student of two entered, so 0.5. Notes: one cell out of 2 × noteSubjects.
        // Attendance: 3 of the 4 cells in the two working months, so 0.75; the zero month and the
        // null months do not count.
        Assert.Equal((2, 1, 1, 0.5, 1.0 / (2 * noteSubjects), 0.75), (p.Students, p.Boys, p.Girls, p.MarksPct, p.NotesPct, p.AttendancePct));
        // Each subject counts 1 done out of 2 students, so ब's blank row is not counted as done.
        Assert.All(EvaluationRepo.Progress(Year, 2, 1, 1), x => Assert.Equal((1, 2), (x.Done, x.Total)));
    }
}
