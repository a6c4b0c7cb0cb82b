/*
 * Builds landscape HTML grade-abstract sheets. The abstract base groups students by standard,
 * finds a student's grade in a subject or overall, and writes the shared heading, signature block
 * and semester choice. The subject-wise report uses these to render one sheet for each selected
 * semester. Each sheet has a subject header, then for every non-empty standard one row per grade
 * (highest marks first) plus a total row. Those counts add up into a grade-by-subject matrix that
 * feeds the school-wide block at the end.
 */
using System.Text;

namespace PelvaVan.Reports;

public abstract class GradeAbstractReport : Report
{
    public override string Category => R.abstractCat;
    public override bool Landscape => true;
    public override bool SupportsBothSemesters => true;

    protected override string ExtraCssFile => R.absDotCss;

    /// <summary>
    /// Each student is paired with the ReportData of its own class, because one standard can span
    /// several class entries, each with its own marks and taught subjects.
    /// </summary>
    protected sealed record StdGroup(int Std, string Name, List<(ReportData d, PelvaVan.Models.Student s)> Students);

    // standard-wise student lists (one entry per standard in the school data)
    protected static List<StdGroup> Groups(ReportData d, int sem) =>
        d.SchoolData.GroupBy(c => c.Std).OrderBy(g => g.Key)
         .Select(g => new StdGroup(g.Key, g.First().ClassName,
                 g.SelectMany(c => c.StudentsFor(sem).Select(s => (c, s)))
                  .ToList()))
         .Where(g => g.Students.Count > 0).ToList();

    // grade a student of this class got in subject `subjectId` (null if none / not taught)
    protected static int? SubjectGrade(ReportData c, int sem, PelvaVan.Models.Student st, int subjectId)
    {
        // An untaught subject yields null, so the student is not counted under any grade.
        if (!c.Teaches(subjectId)) return null;
        var m = c.Mark(sem, st.StudentID, subjectId);
        if (m == null || !m.HasAnyMark) return null;
        // A stored grade ID wins; only when it is null and a percentage exists is the grade
        // derived from that percentage through GradeFor.
        int? g = m.Grd; if (g == null && m.Cent is int cc) g = c.GradeFor(cc);
        return g;
    }
    // overall grade for a student, null if no overall percentage
    protected static int? OverallGrade(ReportData c, int sem, PelvaVan.Models.Student st)
    {
        var o = c.Overall(sem, st.StudentID);
        return o.Percent is double p ? c.GradeFor(p) : null;
    }

    protected static void Head(StringBuilder h, ReportData d, int sem, string title)
        => h.Append(R.historyHeadingPrefix).Append(Report.H(d.School.sanstha))
            .Append(R.headOrgClose).Append(Report.H(d.School.SchoolName)).Append(R.headOrgNameClose)
            .Append(Report.H(title))
            .Append(R.headTitleClose).Append(Report.H(d.School.UDISE))
            .Append(R.udiseDateClose).Append(Report.H(d.SemText(sem)))
            .Append(R.udiseAcademicEnd).Append(Report.H(d.YearText)).Append(R.textCloseDiv);

    /// <summary>
    /// Zero counts are shown as R.centZero rather than "0"; other counts print as plain numbers.
    /// </summary>
    protected static string Z(int n) => n == 0 ? R.centZero : n.ToString();

    protected static void Signs(StringBuilder h, ReportData d, int sem)
        => h.Append(R.footSigns).Append(DateTime.Today.ToString(R.footDateFmt)).Append(R.footClassTeacher)
            .Append(Report.H(d.HeadMasterFor(sem))).Append(R.footClose);

    /// <summary>
    /// Choosing both semesters yields semester 1 then semester 2; otherwise only the current
    /// semester d.Sem is rendered.
    /// </summary>
    protected static IEnumerable<int> Sems(ReportData d, ReportOptions o)
        => o.BothSemesters ? new[] { 1, 2 } : new[] { d.Sem };
}

/// <summary>
/// Subject-wise grade abstract: columns = subjects, per standard one row per grade
/// (top grade first) plus a total row, followed by school-wide totals.
/// </summary>
public class SubjectGradeAbstractReport : GradeAbstractReport
{
    public override string Title => R.gradeAbstractSubjectTitle;
    public override string Description => R.gradeAbstractSubjectDesc;
    public override string Icon => R.repEmojiSubject;

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        var grades = d.Grades.OrderByDescending(x => x.marks).ToList();       // ladder, top first
        // Only subjects with an ID of at most 9 become columns, in ID order, so column indexes
        // line up with cellCount and rowTot.
        var subjects = d.SchoolSubjects.Where(x => x.SubjectID <= 9).OrderBy(x => x.SubjectID).ToList();

        foreach (var sem in Sems(d, o))
        {
            var groups = GradeAbstractReport.Groups(d, sem);
            h.Append(R.absSheetOpen);
            Head(h, d, sem, R.repTitleGradeSubject);

            // header row: subject names
            h.Append(R.absTableGradesWrapOpen);
            foreach (var sb in subjects) h.Append($"<th>{H(sb.Name)}</th>");
            h.Append(R.absThBeginTrOpen);

            // Holds school-wide counts indexed by grade, then subject; for example, 5 grades and 9
            // subjects give a 5 by 9 matrix that every standard adds into.
            var cellCount = new int[grades.Count, subjects.Count];   // (gradeIdx x subjectIdx) totals

            foreach (var g in groups)
            {
                h.Append(R.gaTrOpen);
                var rowTot = new int[subjects.Count];
                for (int gi = 0; gi < grades.Count; gi++)
                {
                    h.Append(R.absRowRtOpen);
                    // The standard name and student count span all grade rows plus the total row,
                    // hence grades.Count + 1.
                    if (gi == 0) h.Append($"<td rowspan=\"{grades.Count + 1}\">{H(g.Name)}</td><td rowspan=\"{grades.Count + 1}\">{g.Students.Count}</td>");
                    h.Append($"<td class=\"tl\">{H(grades[gi].gradeText)}</td>");
                    for (int si = 0; si < subjects.Count; si++)
                    {
                        // A dash marks a subject that no class in this standard teaches, and no
                        // counts are added for it.
                        if (!g.Students.Any(x => x.d.Teaches(subjects[si].SubjectID))) { h.Append(R.absCellDash); continue; }
                        // Students whose grade is null, or whose grade ID matches no ladder entry,
                        // fall in no row, so a total can be below the student count.
                        int n = g.Students.Count(x => GradeAbstractReport.SubjectGrade(x.d, sem, x.s, subjects[si].SubjectID) == grades[gi].ID);
                        rowTot[si] += n; cellCount[gi, si] += n;
                        h.Append($"<td>{GradeAbstractReport.Z(n)}</td>");
                    }
                    h.Append(R.clsRowClose);
                }
                h.Append(R.clsTotalLabel);
                for (int si = 0; si < subjects.Count; si++)
                {
                    // Uses the same taught-subject test as the grade rows, so dashes line up down
                    // each column.
                    h.Append(g.Students.Any(x => x.d.Teaches(subjects[si].SubjectID))
                        ? $"<td>{rowTot[si]}</td>"
                        : R.absCellDash);
                }
                h.Append(R.gaTrClose);
            }
            h.Append(R.examGradesDivBeginTotal);
            for (int gi = 0; gi < grades.Count; gi++)
            {
                h.Append(R.absRowRtOpen);
                // The school-wide block has no separate total row, so the span is grades.Count and
                // the count is the sum over non-empty standards.
                if (gi == 0) h.Append($"<td rowspan=\"{grades.Count}\" class=\"tl\">Total</td><td rowspan=\"{grades.Count}\">{groups.Sum(x => x.Students.Count)}</td>");
                h.Append($"<td class=\"tl\">{H(grades[gi].gradeText)}</td>");
                for (int si = 0; si < subjects.Count; si++)
                    h.Append($"<td>{GradeAbstractReport.Z(cellCount[gi, si])}</td>");
                h.Append(R.clsRowClose);
            }
            h.Append(R.tableClose);
            // The empty table and its headings are still written before the no-students message,
            // followed by the signatures.
            if (groups.Count == 0) h.Append(R.argNoStudents);
            Signs(h, d, sem); Footnote(h, d); h.Append(R.divClose);
        }
    }
}
