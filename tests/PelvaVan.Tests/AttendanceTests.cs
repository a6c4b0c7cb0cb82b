using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Reports;
using PelvaVan.Services;
using PelvaVan.ViewModels;

namespace PelvaVan.Tests;

/// <summary>The Attendance, Sanchika and HPC pages' jobs, through the rows and repositories the screens use,
/// read back as ReportDataLoader loads them for the reports.</summary>
public class AttendanceTests
{
    static readonly int Year = AcademicYear.IdFor(DateTime.Today);

    /// <summary>Two students (a boy and a girl) in the given class.</summary>
    static List<Student> Class(int std)
    {
        for (int roll = 1; roll <= 2; roll++)
            StudentRepo.Insert(new Student { YearID = Year, Std = std, Div = 1, RegNo = $"{std}{roll}", StudentName = $"S{roll}", RollNo1 = roll, RollNo2 = roll, Gender = roll });
        return StudentRepo.ActiveInClass(Year, std, 1, 1);
    }

    [Fact]
    public void WorkingDays_SavedForAYear_AreReadBackForThatYearOnly()
    {
        TestDb.Fresh();
        var wd = LookupRepo.WorkingDays(Year);
        double?[] months = [20, 22, 24, 20, 18, 21, 22, 20, 23, 22, 20, null];
        wd.Months = months;
        LookupRepo.SaveWorkingDays(wd);
        Assert.Equal(months, LookupRepo.WorkingDays(Year).Months);
        Assert.All(LookupRepo.WorkingDays(Year + 1).Months, m => Assert.Null(m));
    }

    [Fact]
    public void MonthOfAttendance_EnteredAndFilledAllPresent_IsWhatTheReportDataTotals()
    {
        TestDb.Fresh();
        Class(3);
        var wd = LookupRepo.WorkingDays(Year);
        wd.Months = [20, 20, 20, 20, 20, 20, 20, 20, 20, 20, 20, 20];
        LookupRepo.SaveWorkingDays(wd);
        var rows = AttendanceRepo.LoadClass(Year, 3, 1, 1).Select(p => new AttendanceRow(p.Student, p.Presenty, () => wd)).ToList();
        string? refused = null;
        rows[0].Rejected += m => refused = m;

        // typed in the grid: June for the first student; more than the month's working days is refused
        rows[0].M0 = 14;
        rows[0].M1 = 21;
        Assert.NotNull(refused);
        Assert.Null(rows[0].M1);
        Assert.Equal([true, false], rows[0].Low.Take(2));
        // "all present" for June keeps the entered 14; with overwrite, July is set for everyone
        AttendanceRepo.FillMonth(rows.Select(r => r.Presenty), 0, 20);
        AttendanceRepo.FillMonth(rows.Select(r => r.Presenty), 1, 18, overwrite: true);
        AttendanceRepo.FillMonth(rows.Select(r => r.Presenty), 1, 20);

        // saving the working context touches no student's attendance
        Session.SetQuiet(std: Session.Std + 1);
        Session.SetQuiet(std: Session.Std - 1);
        var d = ReportDataLoader.Load(Year, 3, 1, 1);
        var (a, b) = (d.Attendance[d.Students[0].StudentID], d.Attendance[d.Students[1].StudentID]);
        Assert.Equal(((double?)14, (double?)18, 32.0, 32.0), (a.Jun_, a.Jul_, a.sem1, a.total));
        Assert.Equal(((double?)20, (double?)18, 38.0), (b.Jun_, b.Jul_, b.total));
        Assert.Equal((3, 1), (a.Std, a.Div));
        // the yearly figures the report sheets print: days present and the working days they are out of
        Assert.Equal(38, AnnualResultSheetReport.AttendanceDays(d, d.Students[1]));
        Assert.Equal(240, d.WorkingDays.Months.Sum());
        Assert.Equal(38, new AttendanceRow(d.Students[1], b, () => d.WorkingDays).Total);
    }

    [Fact]
    public void SanchikaRatingAndScheme_SetForOneStudentAndInBulk_AreReadByTheReportData()
    {
        TestDb.Fresh();
        var s = Class(4);
        var personal = SanchikaItems.Personal;
        var schemes = SanchikaItems.Schemes;
        // typed in the grid for the first student; a rating outside 1-3 is refused
        var group = personal;
        var row = new SanchikaRow(s[0], new SanchikaEntry(), () => group);
        string? refused = null;
        row.Rejected += m => refused = m;
        row.Cell0 = "२";
        row.Cell1 = "5";
        Assert.NotNull(refused);
        group = schemes;
        row.Cell0 = "y";
        // bulk buttons, as SanchikaView.ApplyMark passes them: a rating column and a yes/no column for the class
        SanchikaRepo.SetValue(s, personal.Column(2), GradeScale.SAsterisk);
        SanchikaRepo.SetValue(s, schemes.Column(1), SanchikaItems.No);

        var d = ReportDataLoader.Load(Year, 4, 1, 1).Sanchika;
        var (a, b) = (d[s[0].StudentID], d[s[1].StudentID]);
        Assert.Equal(("2", "", "3", SanchikaItems.Yes, SanchikaItems.No), (a.Rating("P1"), a.Rating("P2"), a.Rating("P3"), a.Text("E1"), a.Text("E2")));
        Assert.Equal(("", "3", null, SanchikaItems.No), (b.Rating("P1"), b.Rating("P3"), b.Text("E1"), b.Text("E2")));
        Assert.Equal(row.Entry.Values["E1"], a.Text("E1"));
    }

    [Fact]
    public void HpcRecord_SavedForAStudent_AppliedToTheClass_IsReadBack()
    {
        TestDb.Fresh();
        var s = Class(1);

        // typed on the family page for the first student, with ticked remarks, strengths and improvements,
        // then the interest area proposed for the whole class
        var rec = HpcRepo.Get(s[0].StudentID);
        (rec.Siblings, rec.AttendanceReason) = ("2", "ill");
        rec.SetRemarks(2, 3, [4, 1]);
        rec.SetStrengths(5, [2]);
        rec.SetImprovements(6, [3, 7]);
        HpcRepo.Save(s[0].StudentID, rec);
        HpcRepo.Update(s.Select(x => x.StudentID), r => r.Area = "A");

        var all = HpcRepo.ForClass(Year, 1, 1);
        var (a, b) = (all[s[0].StudentID], all[s[1].StudentID]);
        Assert.Equal(("2", "ill", "A"), (a.Siblings, a.AttendanceReason, a.Area));
        Assert.Equal([[4, 1], [2], [3, 7]], new[] { a.Remarks(2, 3), a.Strengths(5), a.Improvements(6) });
        Assert.Equal(("A", "A"), (b.Area, HpcRepo.Get(s[1].StudentID).Area));
        Assert.NotEqual("2", b.Siblings);
    }
}
