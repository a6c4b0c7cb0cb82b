using PelvaVan.Data;
using PelvaVan.Models;
using Dapper;

namespace PelvaVan.Services;

/// <summary>
/// Grace marks for students who fall short of the pass mark on their
/// final-term papers.
///
/// A student may top up each failed paper independently. The grace is
/// capped at five marks a paper, three papers and ten marks in all, and
/// it is an extra reward, never a requirement: a student who passes
/// unaided gets nothing.
/// </summary>
public static class GraceMarks
{
    /// <summary>The final term only.</summary>
    public const int Sem = 2;

    /// <summary>The share of a paper's maximum that passes it.</summary>
    public const double PassShare = 0.35;

    /// <summary>The most grace a student can be given in all.</summary>
    public const int MaxTotal = 10;

    /// <summary>At most three failed papers, and at most five marks each.</summary>
    public const int MaxSubjects = 3;
    public const int MaxPerSubject = 5;

    /// <summary>The standards grace applies to.</summary>
    public static readonly int[] ForStd = { 5, 8 };

    /// <summary>
    /// The subjects that are left out of grace altogether.
    /// </summary>
    public static readonly int[] GradeSubjects = { 7, 8, 9 };

    public static bool Applies(int std) => ForStd.Contains(std);

    /// <summary>The lowest mark a paper of this size passes with.</summary>
    public static int PassMark(int max) =>
        (int)Math.Ceiling(max * PassShare - 1e-9);

    /// <summary>
    /// Where a student stands.
    /// </summary>
    public enum Outcome { Passed, PassedWithGrace, ReExam }

    /// <summary>
    /// One subject's final-term paper for one student: the set maximum, the set marks got and any
    /// grace on top.
    /// </summary>
    public sealed class Paper
    {
        public int SubjectId { get; init; }
        public string Subject { get; init; } = "";

        /// <summary>The school's set maximum on this subject's papers.</summary>
        public int Max { get; init; }

        /// <summary>What there is to beat.</summary>
        public int Min => PassMark(Max);

        /// <summary>Null when the paper was not sat at all.</summary>
        public int? Got { get; init; }

        public int Grace { get; set; }

        public bool Absent => Got == null;
        /// <summary>
        /// With Got null the lifted comparison is false, so a paper not sat never counts as passed,
        /// with or without grace.
        /// </summary>
        public bool PassedWithout => Got >= Min;
        public bool Passed => Got + Grace >= Min;

        /// <summary>
        /// The lowest grace on this paper that would pass it. Int.MaxValue
        /// when the paper was not sat.
        /// </summary>
        public int Need => Absent ? int.MaxValue : Math.Max(0, Min - Got!.Value);

        /// <summary>
        /// The evaluation row's ID, or one built by Ids.Evaluation when the student has no row for
        /// this subject yet.
        /// </summary>
        public string EvalId { get; init; } = "";
    }

    public sealed class StudentPapers
    {
        public required Student Student { get; init; }
        public required List<Paper> Papers { get; init; }
    }

    /// <summary>
    /// No papers at all means a re-exam. A failed set passes only when some grace is given and
    /// Check finds nothing wrong, which includes every paper now passing.
    /// </summary>
    public static Outcome Result(IReadOnlyList<Paper> papers)
    {
        if (papers.Count == 0) return Outcome.ReExam;
        if (papers.All(p => p.PassedWithout)) return Outcome.Passed;
        if (!Effective(papers)) return Outcome.ReExam;
        return Outcome.PassedWithGrace;
    }

    /// <summary>
    /// The least grace that passes every failed paper: each is given just
    /// what it needs. Null when a failed paper was not sat, or when three
    /// papers, five marks apiece and ten in all cannot do it, and the
    /// re-exam stands.
    /// </summary>
    public static Dictionary<int, int>? Suggest(IReadOnlyList<Paper> papers)
    {
        // Example: Max 50 gives PassMark ceil(17.5) = 18, so Got 15 needs 3 marks of grace.
        var failed = papers.Where(p => !p.PassedWithout).ToList();
        // Nothing has failed, so there is nothing to give.
        if (failed.Count == 0) return [];
        // Absent goes first: its Need is int.MaxValue, and the short-circuit keeps such a paper
        // out of the Sum below, which would overflow.
        if (failed.Any(p => p.Absent) ||
            failed.Count > MaxSubjects ||
            failed.Any(p => p.Need > MaxPerSubject) ||
            failed.Sum(p => p.Need) > MaxTotal) return null;

        return failed.ToDictionary(p => p.SubjectId, p => p.Need);
    }

    /// <summary>
    /// The year's grace in plain language, or null when it is nothing to
    /// quarrel with. Checks run in this order: nothing negative, at most
    /// five marks a paper, at most three papers and ten marks in all, only
    /// on a paper that was sat and only one that fails, nothing past what
    /// a paper is worth.
    ///
    /// With <paramref name="complete"/> false, papers still failing are
    /// not held against the grace.
    /// </summary>
    public static string? Check(IReadOnlyList<Paper> papers, bool complete = true)
    {
        var given = papers.Where(p => p.Grace > 0).ToList();
        // No paper with grace above zero gives null here, even if papers fail, so a null from
        // Check alone does not mean a pass.
        if (given.Count == 0) return null;
        if (papers.Any(p => p.Grace < 0))
            return "Grace cannot be a taking away";
        var limp = given.FirstOrDefault(p => p.Grace > MaxPerSubject);
        if (limp != null)
            return limp.Subject + " is given more than " + MaxPerSubject + " marks";
        if (given.Count > MaxSubjects)
            return "Grace is given to at most " + MaxSubjects + " papers";
        if (given.Sum(p => p.Grace) > MaxTotal)
            return "Grace is at most " + MaxTotal + " marks in all";
        // These run after the count and total limits, so a grace breaking both shows only the
        // limit message.
        var blank = given.FirstOrDefault(p => p.Absent);
        if (blank != null) return blank.Subject + " was not sat";
        var without = given.FirstOrDefault(p => p.PassedWithout);
        if (without != null) return without.Subject + " has passed without it";
        // Got is never null here, because papers not sat were turned away just above.
        var past = given.FirstOrDefault(p => p.Got + p.Grace > p.Max);
        if (past != null)
            return past.Subject + " is given more grace than its " + past.Max + " marks allow";

        // Grace that is valid in itself is still refused while any paper fails, unless a partial
        // entry is being checked.
        if (complete && papers.Any(p => !p.Passed))
            return "Results not complete";

        return null;
    }

    /// <summary>
    /// True when grace has been given and it passes the check.
    /// </summary>
    public static bool Effective(IReadOnlyList<Paper> papers) =>
        papers.Any(p => p.Grace > 0) && Check(papers) == null;

    /// <summary>
    /// Every active student in a class, with the set marks of each paper
    /// that has a maximum. The subjects in GradeSubjects are left out.
    /// </summary>
    public static List<StudentPapers> Load(int yearId, int std, int div)
    {
        var subjects = LookupRepo.SubjectsFor(std)
            .Where(s => !GradeSubjects.Contains(s.SubjectID)).ToList();

        var evals = EvaluationRepo.ClassSemester(yearId, std, div, Sem);

        // The set marks do not vary per student, so settle each paper's
        // maximum once rather than once a head.
        var max = new Dictionary<int, int>();
        foreach (var s in subjects)
        {
            var em = EvaluationRepo.GetMax(yearId, std, div, Sem, s.SubjectID);
            // Only the parts from the ninth on (the set marks) make up the paper's maximum, and
            // null parts count as zero. No max row, or a zero total, leaves the subject out of
            // every student's list.
            var total = em == null ? 0
                      : em.Parts.Skip(8).Sum(p => p ?? 0);
            if (total > 0) max[s.SubjectID] = total;
        }
        var show = subjects.Where(s => max.ContainsKey(s.SubjectID)).ToList();

        return StudentRepo.ActiveInClass(yearId, std, div, Sem).Select(s =>
        {
            // A student with no records keeps bySubject null, so every paper comes out not sat.
            evals.TryGetValue(s.StudentID, out var bySubject);
            return new StudentPapers
            {
                Student = s,
                Papers = show.Select(sb =>
                {
                    var ev = bySubject != null && bySubject.TryGetValue(sb.SubjectID, out var x)
                        ? x : null;
                    var set = ev?.Parts.Skip(8).ToArray();
                    // Only a missing row or all-null set parts make a paper not sat. A typed zero
                    // counts as sat.
                    var absent = set == null || set.All(p => p == null);
                    return new Paper
                    {
                        SubjectId = sb.SubjectID,
                        Subject = sb.Name,
                        Max = max[sb.SubjectID],
                        EvalId = ev?.ID ?? Ids.Evaluation(
                            s.StudentID, Sem, sb.SubjectID),
                        Got = absent ? null : ev!.SET
                            ?? set!.Sum(p => p ?? 0),
                        Grace = ev?.ExMark ?? 0,
                    };
                }).ToList(),
            };
        }).ToList();
    }

    public static void Save(StudentPapers sp)
    {
        Db.InTransaction((db, tx) =>
        {
            foreach (var p in sp.Papers)
            {
                // Zero grace is stored as NULL. An update that touches no row is an error only
                // when there is grace to keep.
                int? g = p.Grace > 0 ? p.Grace : null;
                if (db.Execute(Sql.SetExMark,
                        new { EX_MARK = g, Id = p.EvalId }, tx) == 0
                    && g != null)
                    throw new InvalidOperationException(
                        p.Subject + " has no mark to carry a grace to");
            }
        });
    }
}
