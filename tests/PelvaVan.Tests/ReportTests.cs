using System.Text.RegularExpressions;
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Reports;
using PelvaVan.Services;

namespace PelvaVan.Tests;

/// <summary>The report centre's job: a class entered through the repositories, ReportDataLoader.Load,
/// then every catalogue report's HTML.</summary>
public class ReportTests
{
    static readonly int Year = AcademicYear.IdFor(DateTime.Today);
    static readonly string[] Names = ["Asha Patil", "Ravi More", "Neha Jadhav"];
    static readonly int[] Fe = [175, 160, 110];

    // Every subject, out of 600: FE1 p, FE6 (the test) p - 1 and SE1 p + 3, each out of 200.
    static int Part(int i, int sem) => Fe[i] + sem - 1;
    static int Tet(int i, int sem) => 3 * Part(i, sem) + 2;

    /// <summary>Three students (term-2 rolls 11-13, the third with no caste) with marks in every subject of both terms, notes, attendance, heights and weights.</summary>
    static ReportData Seed(int std)
    {
        var t = new Teacher { TeacherName = "Class Teacher", YearID = Year, Gender = 2 };
        LookupRepo.SaveTeacher(t);
        LookupRepo.SaveStdDiv(new StdDiv { YearID = Year, Std = std, Div = 1, DivLabel = "A", TeacherID_1 = t.TeacherID, TeacherID_2 = t.TeacherID });
        for (int i = 0; i < Names.Length; i++)
            StudentRepo.Insert(new Student { YearID = Year, Std = std, Div = 1, RegNo = $"{std}0{i + 1}", StudentName = Names[i], RollNo1 = i + 1, RollNo2 = i + 11,
                                             Gender = i % 2 + 1, CastCat = i < 2 ? 9 : null, BirthDate = $"1{i}/6/2012", Height = 130 - 5 * i, Weight = 28 - 2 * i, Height2 = 133 - 5 * i, Weight2 = 30 - 2 * i });
        for (int sem = 1; sem <= 2; sem++)
        {
            foreach (var sub in LookupRepo.SubjectsFor(std))
            {
                var max = EvaluationRepo.SuggestMax(Year, std, 1, sem, sub.SubjectID);
                max.Parts = new int?[11]; max.FE1 = max.FE6 = max.SE1 = 200;
                EvaluationRepo.SaveMax(max);
                foreach (var (st, e) in EvaluationRepo.LoadClass(Year, std, 1, sem, sub.SubjectID))
                {
                    int p = Part(st.RollNo1!.Value - 1, sem);
                    (e!.FE1, e.FE6, e.SE1) = (p, p - 1, p + 3);
                    EvaluationRepo.Save(e, max);
                }
            }
            foreach (var (_, n) in NoteRepo.LoadClass(Year, std, 1, sem))
            {
                for (int c = 1; c <= DesNote.Count; c++) n.Set(c, "छान प्रगती");
                NoteRepo.SaveCells(n, []);
            }
        }
        foreach (var (st, p) in AttendanceRepo.LoadClass(Year, std, 1, 1))
        {
            p.Months = [20 - st.RollNo1, 22, 24, 20, 18, 21, 22, 20, 23, 22, 20, st.RollNo1 * 3];
            AttendanceRepo.Upsert(p);
        }
        return ReportDataLoader.Load(Year, std, 1, 2);
    }

    /// <summary>What a page may show of student i's marks: a part, a term or year total; on the student's own
    /// card also the grade (class sheets list every grade in their legends).</summary>
    static IEnumerable<string> Marks(int i, bool own) => new[] { 1, 2 }.SelectMany(sem => new[]
    {
        Part(i, sem), Part(i, sem) - 1, Part(i, sem) + 3, Tet(i, sem), Tet(i, 1) + Tet(i, 2)
    }.Select(m => m.ToString()).Concat(own ? [GradeCalc.GradeText(GradeCalc.GradeFor(Math.Round(Tet(i, sem) / 6.0)))] : []));

    [Fact]
    public void EveryCatalogueReport_ShowsTheSeededClass_AndTheLoaderTotalsIt()
    {
        TestDb.Fresh();
        LookupRepo.SaveSchool(new School { SchoolName = "Model School", UDISE = "27000000009" });
        var wd = LookupRepo.WorkingDays(Year);
        wd.Months = [20, 22, 24, 20, 18, 21, 22, 20, 23, 22, 20, 10];
        LookupRepo.SaveWorkingDays(wd);
        // The completion certificate is for one class and the holistic card for the first two.
        var d = Seed(CompletionCertificateReport.ForStd);
        var young = Seed(2);

        // Loader: both terms' rosters and marks, the totals over the subjects, the attendance.
        Assert.Equal(Names, d.StudentsFor(1).Select(s => s.StudentName));
        var asha = d.Students[0];
        int marked = d.Subjects.Count(s => d.MaxFor(2, s.SubjectID) != null);
        Assert.Equal((Tet(0, 2) * marked, 600 * marked, 88.33), d.Overall(2, asha.StudentID));
        Assert.Equal((Tet(2, 1) * marked, 600 * marked, 55.33), d.Overall(1, d.Students[2].StudentID));
        Assert.Equal((Tet(0, 1) + Tet(0, 2)) * marked, AnnualCombined.OverallResult(d, asha).Obtained);
        Assert.Equal((103.0, 231.0 + 3), (d.Attendance[asha.StudentID].sem1, d.Attendance[asha.StudentID].total));
        Assert.Equal(242, d.WorkingDays.Months.Sum());
        // Months under 75 % of the working days are marked: May, 3 and 6 of 10 but not 9; the sheet takes the colour.
        var att = new AttendanceReport().BuildHtml(d, new() { Accent = "#123456" });
        Assert.Equal(2, Regex.Count(att, Regex.Escape(ajf.atd.YO())));
        Assert.Contains("border-bottom:2px solid #123456", att);
        // The class register is a Marathi page with the school's footer.
        var register = new NondvahiReport().BuildHtml(d, new());
        Assert.Contains("<html lang=\"mr\">", register);
        Assert.Contains("Model School   — UDISE 27000000009", register);

        // Count tables name no student; cards, lists and certificates without marks show none.
        Type[] counts = [typeof(AnnualCoverReport), typeof(CasteGradeTableReport), typeof(CasteSubjectGradeAbstractReport), typeof(EnrolmentReport),
                         typeof(GradeSummaryReport), typeof(OverallGradeAbstractReport), typeof(SchoolResultSummaryReport), typeof(SchoolSubjectSummaryReport),
                         typeof(SubjectGradeAbstractReport), typeof(SubjectGradeTableReport)];
        Type[] unmarked = [typeof(AgeListReport), typeof(AttendanceReport), typeof(BlankListReport), typeof(BonafideReport), typeof(HeightWeightReport),
                           typeof(IdCardModernReport), typeof(IdCardReport), typeof(MonthlyRegisterReport), typeof(SanchikaCoverReport), typeof(StudentListReport),
                           typeof(SubjectNotesRegisterReport), typeof(HpcReport)];
        var built = new Dictionary<Type, string>();
        foreach (var r in ReportCatalog.All)
        {
            var data = r is HpcReport ? young : d;
            var o = new ReportOptions { BothSemesters = r.SupportsBothSemesters, WithCover = r.SupportsCover, Detailed = r.UsesDetailed, ShowPercent = r.UsesPercent,
                                        AngledHeaders = r.UsesAngled, ShowTotals = r.UsesTotals, Purpose = r.UsesPurpose ? BonafideReport.Purposes[0] : null, CoverStyle = 1 };
            foreach (var s in r.PerStudent ? data.Students : [null])
            {
                o.StudentId = s?.StudentID;
                var html = r.BuildHtml(data, o);
                built[r.GetType()] = built.GetValueOrDefault(r.GetType()) + html;
                if (counts.Contains(r.GetType())) continue;
                for (int i = 0; i < Names.Length; i++)
                {
                    if (s != null && s.StudentName != Names[i]) continue;
                    Assert.True(html.Contains(Names[i]), $"{r.GetType().Name} lacks {Names[i]}");
                    Assert.True(unmarked.Any(u => u.IsInstanceOfType(r)) || Marks(i, s != null).Any(html.Contains), $"{r.GetType().Name} lacks a mark of {Names[i]}");
                }
            }
        }

        // Asha's and Ravi's figures under their heads: months from June over her 19 and his 18 days in June; serial, roll and
        // marks, his remark cell last; term-1 cells (term 1), then her term-1 and term-2 cells (term 2); heights and weights
        // of both terms; each term's own rolls in "both terms".
        Assert.Matches(Seq(["Month", .. "Jun Jul Aug Sep Oct Nov Dec Jan Feb Mar Apr".Split(' '), "Working days", 20, 22]) + "[\\s\\S]*"
                       + Seq("Days present", 19) + "[\\s\\S]*" + Seq("Days present", 18), built[typeof(HpcReport)]);
        Assert.Matches(Seq(1, 1, "Asha Patil", 349, 178, 527) + "[\\s\\S]*" + Seq(2, 12, "Ravi More", 321, 164, 485) + ".*" + Seq("80.83", "ब-1") + "/td><td></td></tr>",
                       built[typeof(ResultSheetModernReport)]);
        Assert.Matches(Seq("विषय", KsvmText.S1, "मराठी", 319, " / 400", 163, " / 200", 482, " / 600"),
                       new ProgressCardReport().BuildHtml(ReportDataLoader.Load(Year, d.Std, 1, 1), new() { Detailed = true }));
        Assert.Matches(Seq("विषय", "प्रथम सत्र", KsvmText.S2, "मराठी", 527, " / 600", "अ-2", 351, " / 400", 179, " / 200", 530), built[typeof(ProgressCardReport)]);
        Assert.Matches(Seq("Height (cm)", "Weight (kg)", "BEGINNING", 130, 28, "MID", 133, 30) + "[\\s\\S]*" + Seq("BEGINNING", 125, 26, "MID", 128, 28),
                       built[typeof(ProgressBookletReport)]);
        // The booklet's months run three to a row, and a missing parent's name shows its fallback.
        Assert.Contains("</th></tr><tr><th>September", built[typeof(ProgressBookletReport)]);
        Assert.Matches(Seq("Mother:", "NA", "Father:", "NA"), built[typeof(ProgressBookletReport)]);
        // Both terms' sheet ranks by total: Ravi is second in term 2 and Neha third in term 1.
        Assert.Contains("2 (80.83%)", built[typeof(ResultSheetBothReport)]);
        Assert.Contains("3 (55.33%)", built[typeof(ResultSheetBothReport)]);
        // Neha has no caste: no caste block shows her, the group totals still count her.
        Assert.Contains($"{ajf.atd.nF()}2{ajf.atd.nE()}1</td>", built[typeof(CasteSubjectGradeAbstractReport)]);
        Assert.Contains($"{BEMN.aji}</td><td class=\"num\">2</td><td class=\"num\">1</td><td class=\"num\">3</td>", built[typeof(OverallGradeAbstractReport)]);
        foreach (var t in new[] { typeof(FormativeRegisterReport), typeof(TestMarksReport), typeof(SubjectNotesRegisterReport) })
            Assert.Matches(Seq(1, "Asha Patil") + "[\\s\\S]*" + Seq(12, "Ravi More"), built[t]);
    }

    /// <summary>A pattern for these cell texts side by side, only tags between them.</summary>
    static string Seq(params object[] cells) => ">" + string.Join("(<[^>]*>)+", cells.Select(c => Regex.Escape($"{c}"))) + "<";
}
