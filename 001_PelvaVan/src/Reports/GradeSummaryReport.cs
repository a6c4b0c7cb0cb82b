/*
 * Builds a landscape summary with two tables. The first gives, for each subject and grade, counts
 * split by Gender == 2 versus any other value, plus row totals. The second counts students by
 * overall grade within each caste category and ends with a grand total row. Every header and row
 * walks the same grade list, ordered from highest marks down, so the columns line up.
 */
using PelvaVan.Models;
using PelvaVan.Services;
using System.Linq;
using System.Text;
using Texts = ajf.atd;

namespace PelvaVan.Reports;

public class GradeSummaryReport : Report
{
    public override string Title => Texts.Yq();
    public override bool PageFooter => true;
    public override string Description => Texts.YR();
    public override string Icon => Texts.tk();
    public override bool Landscape => true;

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        // This single ordered list drives every header and every row, and that is what keeps the
        // columns aligned.
        var grades = d.Grades.OrderByDescending(g => g.marks).ToList();
        h.Append(Texts.Yl());
        Header(h, d, Texts.Yq(), d.SemText(d.Sem) + Texts.bB() + d.YearText);
        ClassMeta(h, d, true);
        h.Append(Texts.Yr());

        foreach (var g in grades)
            h.Append($"{Texts.wA()}{H(g.gradeText)}{Texts.nc()}");
        h.Append(Texts.YS());
        // One sub-header is appended per grade, matching the two count cells each subject row
        // writes per grade.
        foreach (var g in grades)
            h.Append(Texts.Ys());
        h.Append(Texts.YT());

        foreach (var sub in d.Subjects)
        {
            h.Append($"{Texts.Yt()}{H(sub.Name)}{Texts.ne()}");
            // Each counter accumulates across all grades, e.g. done counts of 3 and 5 with ongoing
            // counts of 2 and 4 give 8, 6 and a total of 14.
            int done = 0, ongoing = 0;
            foreach (var g in grades)
            {
                var dn = Count(d, sub.SubjectID, g.ID, false);
                var og = Count(d, sub.SubjectID, g.ID, true);
                done += dn;
                ongoing += og;
                h.Append($"{Texts.nF()}{CountText(dn)}{Texts.nE()}{CountText(og)}{Texts.ne()}");
            }
            h.Append($"{Texts.Yo()}{done}{Texts.YP()}{ongoing}{Texts.YP()}{done + ongoing}{Texts.YU()}");
        }
        h.Append(Texts.wF());

        // Students whose Item3 is null are left out of every caste row and the grand total; the
        // rest are mapped to a grade ID through GradeFor.
        var overall = d.Students
            .Select(s => (s, e: d.Overall(d.Sem, s.StudentID).Item3))
            .Where(x => x.e != null)
            .Select(x => (x.s, ak: d.GradeFor(x.e.Value)))
            .ToList();
        h.Append(Texts.Yu());
        foreach (var g in grades)
            h.Append($"{Texts.nC()}{H(g.gradeText)}{Texts.nc()}");
        h.Append(Texts.YV());

        // one row per caste category
        foreach (var c in d.Castes)
        {
            var inCat = overall.Where(x => x.s.CastCat == c.ID).ToList();
            // Categories with no graded students produce no row at all.
            if (inCat.Count == 0) continue;
            h.Append($"{Texts.Yt()}{H(c.Text)}{Texts.ne()}");
            foreach (var g in grades)
                h.Append($"{Texts.nF()}{CountText(inCat.Count(x => x.ak == g.ID))}{Texts.ne()}");
            h.Append($"{Texts.Yo()}{inCat.Count}{Texts.YU()}");
        }

        // grand total row
        h.Append(Texts.Yv());
        // Grand totals are written as plain numbers rather than through CountText, so a zero
        // appears here as 0.
        foreach (var g in grades)
            h.Append($"{Texts.nF()}{overall.Count(x => x.ak == g.ID)}{Texts.ne()}");
        h.Append($"{Texts.nF()}{overall.Count}{Texts.YW()}");

        GradeLegend(h, d);
        Signatures(h, d, Texts.Ns(), Texts.Nt());
        Footnote(h, d);
        h.Append(Texts.wh());
    }

    /// <summary>
    /// Counts students whose mark for the current semester and subject has this grade; a missing
    /// mark yields a null grade, which never equals gradeId.
    /// </summary>
    private static int Count(ReportData d, int subId, int gradeId,
        bool ongoing)
        => d.Students.Count(s =>
            (s.Gender == 2) == ongoing &&
            d.Mark(d.Sem, s.StudentID, subId)?.Grd == gradeId);

    /// <summary>
    /// A zero count is replaced by a fixed text, while any other count is shown as digits.
    /// </summary>
    private static string CountText(int n) => n == 0 ? Texts.Yw() : n.ToString();
}
