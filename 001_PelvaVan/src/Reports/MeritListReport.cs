/*
 * Builds a landscape merit list for one class. Body can emit the annual cover first, then the
 * title block, a header with one column per subject, a row of maximum marks, one ranked row per
 * student and a signature footer. Totals, percentages and per-subject marks all come from
 * AnnualCombined. coScholastic decides which roll number and which class teacher and head master
 * names are used.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

// Rank-wise merit list with per-subject marks. With the cover option ticked, the annual cover
// is printed before the list.
public class MeritListReport : Report
{
    public override string Title => ajf.atd.aBC();
    public override string Category => ajf.atd.tJ();
    public override string Description => ajf.atd.aBc();
    public override string Icon => ajf.atd.aBD();
    public override bool Landscape => true;

    public override bool SupportsCover => true;

    protected override string? ExtraCssFile => ajf.atd.Wr();

    /// <summary>
    /// The cover styling is loaded only when the cover is printed.
    /// </summary>
    protected override string ExtraCss(ReportData d, ReportOptions o) => o.WithCover ? Report.LoadText(ajf.atd.WS()) : ajf.atd.aG();

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        // Annual cover (page 1) when the Cover checkbox is ticked.
        if (o.WithCover) AnnualCoverReport.Cover(h, d);

        var subjects = d.AllSubjects;

        // Ordered by total, then percentage, then roll number.
        int coScholastic = d.StudentsFor(2).Count > 0 ? 2 : 1;
        // In OverallResult the first item is the total and the third is the percentage, and
        // students whose second item is 0 are left out. A student with no roll number sorts as
        // int.MaxValue, so ties place them last.
        var rows = AnnualCombined.CombinedStudents(d)
            .Select(s => (Student: s, Agg: AnnualCombined.OverallResult(d, s)))
            .Where(x => x.Agg.Item2 > 0)
            .OrderByDescending(x => x.Agg.Item1).ThenByDescending(x => x.Agg.Item3)
            .ThenBy(x => x.Student.RollNo2 ?? x.Student.RollNo1 ?? int.MaxValue)
            .ToList();

        h.Append(ajf.atd.Ws());
        h.Append(ajf.atd.aBd() + H(d.School.sanstha) + ajf.atd.aBE() + H(d.ClassName) + ajf.atd.WW() + H(d.DivText)
            + ajf.atd.aBe() + H(d.School.SchoolName) + ajf.atd.aBF() + H(d.YearText) + ajf.atd.Ww());
        var subHdr = new StringBuilder(ajf.atd.aBf());
        // Each subject adds one sub-header cell, so the header cells line up with the subject
        // columns.
        foreach (var sb in subjects) subHdr.Append(ajf.atd.aBG());
        subHdr.Append(ajf.atd.aBg());
        h.Append(ajf.atd.aBH() + subHdr + ajf.atd.WZ());
        h.Append(ajf.atd.aBh());
        foreach (var sb in subjects) h.Append(ajf.atd.aBI() + H(sb.Name) + ajf.atd.nc());
        h.Append(ajf.atd.aBi());

        int allMarks = 0;
        foreach (var sb in subjects)
        {
            // The maxima are summed into allMarks for the total column, and a zero maximum prints
            // the placeholder instead of 0.
            int marks = AnnualCombined.SubjectMax(d, sb.SubjectID);
            allMarks += marks;
            h.Append(ajf.atd.aBJ() + (marks == 0 ? ajf.atd.eP() : marks.ToString()) + ajf.atd.nc());
        }
        h.Append(ajf.atd.aBJ() + (allMarks == 0 ? ajf.atd.eP() : allMarks.ToString()) + ajf.atd.wc());

        // Every row gets a running number; equal totals share a rank.
        int n = 0, rank = 0; int? lastTotal = null;
        foreach (var (s, (total, _, percent, _)) in rows)
        {
            n++;
            // Example: totals of 480, 480 and 450 give running numbers 1, 2 and 3 and ranks 1, 1
            // and 3.
            if (total != lastTotal) rank = n;
            lastTotal = total;
            // The roll number for coScholastic is used, falling back to RollNo1.
            h.Append(ajf.atd.nd() + n + ajf.atd.nE() + (s.RollNo(coScholastic) ?? s.RollNo1) + ajf.atd.wD() + H(s.StudentName) + ajf.atd.ne());
            h.Append(ajf.atd.nF() + (s.IsGirl ? ajf.atd.lD() : ajf.atd.lA()) + ajf.atd.nE()
                + H(d.CasteCodes.TryGetValue(s.CastCat ?? 0, out var cs) ? cs : ajf.atd.aG()) + ajf.atd.ne());
            foreach (var sb in subjects)
            {
                var (marks, scored, _) = AnnualCombined.SubjectResult(d, s, sb.SubjectID);
                // A subject with nothing scored prints the fallback text instead of its marks.
                h.Append(ajf.atd.nF() + (scored == 0 ? ajf.atd.aG() : marks.ToString()) + ajf.atd.ne());
            }
            // A null percentage prints nothing, and the invariant culture keeps the same decimal
            // separator on every system locale.
            h.Append(ajf.atd.nF() + total + ajf.atd.nE() + percent?.ToString(ajf.atd.aBj(), CultureInfo.InvariantCulture)
                + ajf.atd.nE() + rank + ajf.atd.nf());
        }
        h.Append(ajf.atd.wF());
        // The signatory names come from the same coScholastic choice as the roll numbers.
        h.Append(ajf.atd.aBK() + H(d.ClassTeacherTitle(coScholastic)) + ajf.atd.Nu() + H(d.ClassTeacherFor(coScholastic)) + ajf.atd.NV()
            + ajf.atd.nH() + H(d.HeadMasterFor(coScholastic)) + ajf.atd.nh());
        h.Append(ajf.atd.wg() + H(d.ClassName) + ajf.atd.aBk());
        h.Append(ajf.atd.wh());
    }
}
