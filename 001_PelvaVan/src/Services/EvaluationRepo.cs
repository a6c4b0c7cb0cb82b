using Dapper;
using PelvaVan.Data;
using PelvaVan.Models;

namespace PelvaVan.Services;

public static class EvaluationRepo
{
    // Bump when GradeCalc's formula changes so stored totals and grades are recalculated
    public const int CalcVersion = 1;

    public static EvalMax? GetMax(int yearId, int std, int div, int sem, int subjectId)
    {
        using var c = Db.Connect();
        return GetMax(c, Ids.StdDiv(yearId, std, div), sem, subjectId);
    }

    private static EvalMax? GetMax(System.Data.IDbConnection c, string sd, int sem, int subjectId, System.Data.IDbTransaction? tx = null) =>
        c.QueryFirstOrDefault<EvalMax>(Q.EvalMaxGet, new { id = Ids.EvalMax(sd, sem, subjectId) }, tx);

    /// <summary>
    /// Suggests max marks for a subject: copies the parts from the other semester of the same class,
    /// else from another matching class, else uses defaults derived from the subject's FE/SE.
    /// Does NOT save it. Caller must SaveMax to persist.
    /// </summary>
    public static EvalMax SuggestMax(int yearId, int std, int div, int sem, int subjectId)
    {
        using var c = Db.Connect();
        // Semesters swap as 1 ↔ 2, so sem 1 looks at 2 and sem 2 at 1.
        int semB = 3 - sem;
        var other = GetMax(c, Ids.StdDiv(yearId, std, div), semB, subjectId);
        if (other == null)
        {
            // The prefix is year followed by standard, e.g. year 5 and std 3 give "53%".
            other = c.QueryFirstOrDefault<EvalMax>(Q.EvalMaxAnyOther,
                new { subj = subjectId, sem, year = yearId,
                      sdPref = $"{yearId}{std}%" });
        }

        var m = new EvalMax { YearID = yearId, StdDivID = Ids.StdDiv(yearId, std, div),
                              SubjectID = subjectId, Semister = sem };
        m.EvluationID = Ids.EvalMax(m.StdDivID, sem, subjectId);
        if (other != null)
        {
            m.Parts = other.Parts;
        }
        else
        {
            var s = LookupRepo.Subjects().FirstOrDefault(x => x.SubjectID == subjectId);
            m.FE2 = 20; m.FE6 = 20;
            int fe = s?.FE ?? 50, se = s?.SE ?? 50;
            // Default FE and SE are 50 when the subject is not found. FE 50 gives FE3 = 10; FE 30
            // would give -10, so it is clamped to 0.
            m.FE3 = Math.Max(0, fe - 40); m.SE3 = se;
        }
        return m;
    }

    public static void SaveMax(EvalMax m)
    {
        // The ID is rebuilt from the fields so it always matches the class, semester and subject
        // being saved.
        m.EvluationID = Ids.EvalMax(m.StdDivID, m.Semister, m.SubjectID);
        // The max and every recalculated evaluation are committed together or not at all.
        Db.InTransaction((c, tx) => {
            Save(c, m, tx);
            // Every evaluation of this semester and subject is recalculated against the new max.
            var evs = c.Query<Evaluation>(Q.EvalBySemSubj, m, tx).ToList();
            foreach (var e in evs)
            {
                GradeCalc.Compute(e, m);
                Save(c, e, tx);
            }
        });
    }

    internal static void Save(System.Data.IDbConnection c, EvalMax m, System.Data.IDbTransaction tx)
    {
        var p = m.Parts;
        // The first eight parts are FE and the rest are SE, with null parts counted as 0.
        m.FET = p.Take(8).Sum(x => x ?? 0);
        m.SET = p.Skip(8).Sum(x => x ?? 0);
        c.Execute(Q.EvalMaxSave, m, tx);
    }

    public static List<StudentMarks> LoadClass(int yearId, int std, int div, int sem, int subjectId)
    {
        var students = StudentRepo.ActiveInClass(yearId, std, div, sem);
        using var c = Db.Connect();
        var evs = c.Query<Evaluation>(Q.EvalClassLoad, new { yid = yearId, std, div, sem, subj = subjectId })
                   .ToDictionary(x => x.StudentID);
        var list = new List<StudentMarks>();
        foreach (var s in students)
        {
            if (!evs.TryGetValue(s.StudentID, out var e))
            {
                // A student without an evaluation row for this class+sem+subject gets a blank one.
                e = new Evaluation { ID = Ids.Evaluation(s.StudentID, sem, subjectId),
                                     YearID = yearId, Semister = sem, SubjectID = subjectId,
                                     StudentID = s.StudentID, Std = std, Div = div };
                // The blank row is still listed even if the insert adds nothing.
                c.Execute(Q.EvalInsertIfMissing, e);
            }
            list.Add(new StudentMarks(s, e));
        }
        return list;
    }

    /// <summary>Evaluations of a class and semester, keyed by student and then by subject.</summary>
    public static Dictionary<string, Dictionary<int, Evaluation>> ClassSemester(
        int yearId, int std, int div, int sem)
    {
        using var c = Db.Connect();
        return c.Query<Evaluation>(Q.EvalClassSemester,
            new { yid = yearId, std, div, sem })
          .GroupBy(x => x.StudentID)
          .ToDictionary(g => g.Key, g => g.GroupBy(x => x.SubjectID).ToDictionary(y => y.Key, y => y.First()));
    }

    public static void Save(Evaluation e, EvalMax max)
    {
        GradeCalc.Compute(e, max);
        using var c = Db.Connect();
        c.Execute(Q.EvalSave, e);
    }

    /// <summary>
    /// Recalculates stored totals and grades once per CalcVersion.
    /// Returns the number of evaluations that changed.
    /// </summary>
    public static int RecalcIfOlder(System.Data.IDbConnection cn)
    {
        if (cn.ExecuteScalar<long>(Q.MetaCalcCount) >= 1) return 0;
        GradeCalc.Reload();
        int n = 0;
        using (var tx = cn.BeginTransaction())
        {
            // Duplicate max IDs are tolerated; the first row wins.
            var maxes = cn.Query<EvalMax>(Q.MetaAllMax, transaction: tx)
                          .GroupBy(m => m.EvluationID)
                          .ToDictionary(g => g.Key, g => g.First());
            foreach (var e in cn.Query<Evaluation>(Q.MetaAllEvals, transaction: tx).ToList())
            {
                var before = (e.FET, e.SET, e.TET, e.Cent, e.Grd);
                // m stays null when no max exists for that class, semester and subject.
                maxes.TryGetValue(Ids.EvalMax(Ids.StdDiv(e.YearID, e.Std, e.Div), e.Semister, e.SubjectID), out var m);
                GradeCalc.Compute(e, m);
                // Unchanged evaluations are neither written nor counted, so the return value is
                // only the rows whose totals or grade moved.
                if ((e.FET, e.SET, e.TET, e.Cent, e.Grd) == before) continue;
                Save(cn, e, tx);
                n++;
            }
            tx.Commit();
        }
        // The stamp is written only after the commit, so a failure before this point leaves no
        // stamp and the recalculation runs again next time.
        cn.Execute(Q.MetaStamp(CalcVersion));
        return n;
    }

    static void Save(System.Data.IDbConnection c, Evaluation e, System.Data.IDbTransaction tx) =>
        c.Execute(Q.EvalSaveAll, e, tx);

    /// <summary>
    /// Data entry progress: per subject, how many of the class students have an entry
    /// for that sem. Returns (subject, entered, total) in the order of the class's subjects.
    /// </summary>
    public static List<(Subject S, int Done, int Total)> Progress(
        int yearId, int std, int div, int sem)
    {
        int total = StudentRepo.ActiveInClass(yearId, std, div, sem).Count;
        using var c = Db.Connect();
        var counts = c.Query<(long sid, long n)>(Q.EvalProgress, new { yid = yearId, std, div, sem })
                      .ToDictionary(x => (int)x.sid, x => (int)x.n);
        // Subjects with no entries report 0 entered.
        return LookupRepo.SubjectsFor(std)
                         .Select(s => (s, counts.GetValueOrDefault(s.SubjectID), total)).ToList();
    }
}
