using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Reports;
using PelvaVan.Services;

namespace PelvaVan.Tests;

public class ReportTests
{
    [Fact]
    public void Draft()
    {
        TestDb.Fresh();
        int y = AcademicYear.IdFor(DateTime.Today), std = 5, div = 1;
        LookupRepo.SaveSchool(new School { SchoolName = "Model School", UDISE = "27000000009" });
        var t = new Teacher { TeacherName = "Class Teacher", YearID = y, Gender = 1 };
        LookupRepo.SaveTeacher(t);
        LookupRepo.SaveStdDiv(new StdDiv { YearID = y, Std = std, Div = div, DivLabel = "A", TeacherID_1 = t.TeacherID, TeacherID_2 = t.TeacherID });
        var names = new[] { "Asha Patil", "Ravi More", "Neha Jadhav" };
        for (int i = 0; i < names.Length; i++)
            StudentRepo.Insert(new Student { YearID = y, Std = std, Div = div, RegNo = (i + 1).ToString(), StudentName = names[i], RollNo1 = i + 1, RollNo2 = i + 1, Gender = i % 2 + 1, CastCat = 1, BirthDate = "2015-06-0" + (i + 1) });
        var wd = LookupRepo.WorkingDays(y); wd.Months = [20, 22, 24, 20, 18, 21, 22, 20, 23, 22, 20, 10]; LookupRepo.SaveWorkingDays(wd);
        for (int sem = 1; sem <= 2; sem++)
        {
            foreach (var sub in LookupRepo.SubjectsFor(std))
            {
                var max = EvaluationRepo.SuggestMax(y, std, div, sem, sub.SubjectID);
                max.Parts = new int?[11]; max.FE1 = 100; max.SE1 = 100;
                EvaluationRepo.SaveMax(max);
                foreach (var (st, e) in EvaluationRepo.LoadClass(y, std, div, sem, sub.SubjectID))
                {
                    e!.FE1 = 90 + st.RollNo1; e.SE1 = 50 + sem * 10;
                    EvaluationRepo.Save(e, max);
                }
            }
            foreach (var (st, n) in NoteRepo.LoadClass(y, std, div, sem))
            {
                for (int c = 1; c <= 13; c++) n.Set(c, "note" + c);
                NoteRepo.SaveCells(n, []);
            }
        }
        foreach (var p in AttendanceRepo.LoadClass(y, std, div, 1))
        {
            p.Presenty.Months = [18, 20, 22, 19, 17, 20, 21, 19, 22, 21, 19, 9];
            AttendanceRepo.Upsert(p.Presenty);
        }
        var d = ReportDataLoader.Load(y, std, div, 2);
        var outDir = "/tmp/rep"; 
        foreach (var r in ReportCatalog.All)
        {
            var o = new ReportOptions { BothSemesters = r.SupportsBothSemesters, WithCover = r.SupportsCover, AngledHeaders = r.UsesAngled, ShowTotals = r.UsesTotals, Purpose = r.UsesPurpose ? BonafideReport.Purposes[0] : null, CoverStyle = 1 };
            var ids = r.PerStudent ? d.Students.Select(s => s.StudentID).ToArray() : [null];
            foreach (var id in ids)
            {
                o.StudentId = id;
                string html;
                try { html = r.BuildHtml(d, o); }
                catch (Exception ex) { File.AppendAllText(outDir + "/errors.txt", r.GetType().Name + ": " + ex + "\n\n"); continue; }
                File.WriteAllText($"{outDir}/{r.GetType().Name}_{id?.Replace('|','_')}.html", html);
            }
        }
    }
}
