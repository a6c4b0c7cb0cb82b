/*
 * Tests mark entry from the maxima down to the printed card. An EvalMax holds eleven part maxima
 * for one class division, term and subject; here index 0 is FE1, index 1 is FE2 and index 8 is
 * SE1. EvaluationRepo.Save and SaveMax store marks and maxima and recompute TET, Cent and Grd.
 * MarkRow is the grid's row and checks each cell against the maxima it reads through its callback.
 * GraceMarks decides re-exams and grace from the saved marks.
 */
using Dapper;
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Reports;
using PelvaVan.Services;
using PelvaVan.ViewModels;

namespace PelvaVan.Tests;

/// <summary>The Marks and Grace pages' jobs: maxima, marks entry, grades and grace, through EvaluationRepo,
/// MarkRow and GraceMarks as the screens call them.</summary>
public class MarksTests
{
    static readonly int Year = AcademicYear.IdFor(DateTime.Today);

    /// <summary>
    /// RegNo and name come from division and roll: division 2, roll 1 gives "21" and "S21", so each
    /// Add within a test is distinct.
    /// </summary>
    static Student Add(int std, int div, int roll)
    {
        var s = new Student { YearID = Year, Std = std, Div = div, RegNo = $"{div}{roll}", StudentName = $"S{div}{roll}", RollNo1 = roll, RollNo2 = roll };
        StudentRepo.Insert(s);
        return s;
    }

    static EvalMax Max(int std, int div, int sem, int subject, params int?[] parts)
    {
        // SuggestMax fills in the class, term and subject; only Parts is overwritten before
        // saving.
        var m = EvaluationRepo.SuggestMax(Year, std, div, sem, subject);
        m.Parts = parts;
        EvaluationRepo.SaveMax(m);
        return m;
    }

    /// <summary>Every evaluation of the class's term and subject, as the marks grid reloads it.</summary>
    static List<Evaluation> Evals(int std, int div, int sem, int subject) =>
        EvaluationRepo.LoadClass(Year, std, div, sem, subject).Select(r => r.Eval!).ToList();

    [Fact]
    public void SaveMax_ForEveryDivisionAndTerm_RecalculatesEveryEvaluation_AndOneDivisionTermAlone()
    {
        TestDb.Fresh();
        Add(6, 1, 1); Add(6, 1, 2); Add(6, 2, 1);
        // Three students, two in division 1 and one in division 2, each get FE1 8 and SE1 30 in
        // both terms, saved with no maximum.
        foreach (var div in new[] { 1, 2 })
            foreach (var sem in new[] { 1, 2 })
                foreach (var e in Evals(6, div, sem, 4)) { e.FE1 = 8; e.SE1 = 30; EvaluationRepo.Save(e, null); }

        // MarksView.OnSaveMaxClick with "all divisions" and "both terms" ticked
        int?[] parts = [10, null, null, null, null, null, null, null, 40, null, null];
        // Builds each EvalMax directly, one for each division and term, as the save with all
        // divisions and both terms ticked does.
        foreach (var div in LookupRepo.Divisions(Year, 6))
            foreach (var sem in new[] { 1, 2 })
                EvaluationRepo.SaveMax(new EvalMax { YearID = Year, StdDivID = Ids.StdDiv(Year, 6, div), SubjectID = 4, Semister = sem, Parts = parts });
        var all = new[] { 1, 2 }.SelectMany(div => new[] { 1, 2 }.SelectMany(sem => Evals(6, div, sem, 4))).ToList();
        // Three students over two terms make six evaluations; 8 + 30 = 38 out of 10 + 40 = 50
        // gives 76 percent.
        Assert.Equal(6, all.Count);
        Assert.All(all, e => Assert.Equal((38, 76, GradeCalc.GradeFor(76)), (e.TET, e.Cent, e.Grd)));

        // this division and this term only
        Max(6, 1, 1, 4, 20, null, null, null, null, null, null, null, 80, null, null);
        // The new maxima add to 100, so the same 38 marks now give 38 percent, while the other
        // division and the other term keep 76.
        Assert.All(Evals(6, 1, 1, 4), e => Assert.Equal(38, e.Cent));
        Assert.All(Evals(6, 2, 1, 4).Concat(Evals(6, 1, 2, 4)), e => Assert.Equal(76, e.Cent));
    }

    [Fact]
    public void MarksEntered_GiveTotalsPercentAndGrade_AndAMarkAboveItsMaximumIsRefused()
    {
        TestDb.Fresh();
        var a = Add(5, 1, 1);
        Add(5, 1, 2);
        var max = Max(5, 1, 1, 3, 20, 20, null, null, null, null, null, null, 60, null, null);
        var rows = EvaluationRepo.LoadClass(Year, 5, 1, 1, 3).Select(r => new MarkRow(r.Student, r.Eval!, () => max)).ToList();
        string? refused = null;
        rows[0].Rejected += m => refused = m;
        rows[0].C0 = 18; rows[0].C1 = 15; rows[0].C8 = 50;
        rows[1].C0 = 5; rows[1].C8 = 20;                  // FE2 left blank: its maximum does not count
        string? raised = null;
        rows[0].PropertyChanged += (_, e) => raised = e.PropertyName;
        // 61 is above SE1's maximum of 60, so the row refuses it, keeps 50 and raises
        // PropertyChanged for C8.
        rows[0].C8 = 61;

        Assert.NotNull(refused);
        Assert.Equal((50, nameof(MarkRow.C8)), (rows[0].C8, raised));   // the grid cell is put back
        var back = EvaluationRepo.ClassSemester(Year, 5, 1, 1);
        var ea = back[a.StudentID][3];
        var eb = back.Single(x => x.Key != a.StudentID).Value[3];
        // FE1 18 + FE2 15 = 33; adding SE1 50 gives 83 out of 20 + 20 + 60 = 100.
        Assert.Equal((33, 50, 83, 83), (ea.FET, ea.SET, ea.TET, ea.Cent));
        Assert.Equal((25, 31), (eb.TET, eb.Cent));         // 25 of 80
        Assert.Equal((GradeCalc.GradeFor(83), GradeCalc.GradeFor(31)), (ea.Grd, eb.Grd));
        Assert.NotEqual(ea.Grd, eb.Grd);
        Assert.Equal(GradeCalc.GradeText(ea.Grd), rows[0].Grade);
        Assert.NotEqual("", rows[0].Grade);
    }

    [Fact]
    public void Grace_SuggestedToAFailingStudent_IsSaved_AndPrintedOnTheAnnualExamCard()
    {
        TestDb.Fresh();
        var a = Add(8, 1, 1);
        var b = Add(8, 1, 2);
        foreach (var sub in new[] { 1, 4 })
        {
            // Only SE1, out of 50, in the term GraceMarks works on, for subjects 1 and 4.
            var max = Max(8, 1, GraceMarks.Sem, sub, null, null, null, null, null, null, null, null, 50, null, null);
            foreach (var e in Evals(8, 1, GraceMarks.Sem, sub))
            {
                e.SE1 = sub == 4 ? 40 : e.StudentID == a.StudentID ? 15 : 10;   // a needs 3 on subject 1, b needs 8
                EvaluationRepo.Save(e, max);
            }
        }

        // GraceView.OnSuggest: each re-exam row gets its suggestion, checked, then saved
        foreach (var sp in GraceMarks.Load(Year, 8, 1).Where(sp => GraceMarks.Result(sp.Papers) == GraceMarks.Outcome.ReExam))
        {
            var s = GraceMarks.Suggest(sp.Papers);
            // No suggestion comes back for b, who needs 8, so b gets no grace.
            if (sp.Student.StudentID == b.StudentID) { Assert.Null(s); continue; }
            // Suggest maps subject id to grace; a subject it leaves out gets 0, as subject 4 does
            // here.
            foreach (var p in sp.Papers) p.Grace = s!.GetValueOrDefault(p.SubjectId);
            // Check returns null when the grace entered is acceptable.
            Assert.Null(GraceMarks.Check(sp.Papers, complete: false));
            GraceMarks.Save(sp);
        }

        var loaded = GraceMarks.Load(Year, 8, 1);
        var pa = loaded.Single(x => x.Student.StudentID == a.StudentID).Papers;
        Assert.Equal(GraceMarks.Outcome.PassedWithGrace, GraceMarks.Result(pa));
        Assert.Equal([3, 0], pa.Select(p => p.Grace));
        Assert.Equal(GraceMarks.Outcome.ReExam, GraceMarks.Result(loaded.Single(x => x.Student.StudentID == b.StudentID).Papers));
        pa[0].Grace = GraceMarks.MaxPerSubject + 1;
        // One above MaxPerSubject makes Check return a message.
        Assert.NotNull(GraceMarks.Check(pa, complete: false));

        var d = ReportDataLoader.Load(Year, 8, 1, 2);
        Assert.Equal(3, d.Mark(2, a.StudentID, 1)!.ExMark);
        // The annual exam card prints the mark together with its grace as "(15 + 3)".
        Assert.Contains("(15 + 3)", new AnnualExamCardReport().BuildHtml(d, new ReportOptions { StudentId = a.StudentID }));
    }

    [Fact]
    public void Opening_AFileStampedByAnOlderCalcVersion_RecalculatesItsTotals()
    {
        var file = TestDb.Fresh();
        Add(5, 1, 1);
        var max = Max(5, 1, 1, 4, 10, null, null, null, null, null, null, null, 40, null, null);
        var e = Evals(5, 1, 1, 4).Single();
        e.FE1 = 8; e.SE1 = 30;
        EvaluationRepo.Save(e, max);
        using (var c = Db.Connect())
        {
            // Spoils the stored totals and stamps the file one calculation version behind, so
            // reopening it must recompute them.
            c.Execute("UPDATE eval_result SET TET = 99, Cent = 1, Grd = NULL");
            c.Execute("UPDATE settings SET value = @v WHERE key = 'calc_version'", new { v = EvaluationRepo.CalcVersion - 1 });
        }

        Db.Open(file);

        Assert.Equal((38, 76, GradeCalc.GradeFor(76)), Evals(5, 1, 1, 4).Select(x => (x.TET, x.Cent, x.Grd)).Single());
        using var again = Db.Connect();
        Assert.Equal(0, EvaluationRepo.RecalcIfOlder(again));   // stamped now: the next open recalculates nothing
    }
}
