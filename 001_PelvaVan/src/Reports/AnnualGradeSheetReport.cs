/*
 * Builds the HTML body of a landscape year-end grade sheet into the shared StringBuilder, with the
 * annual cover first when requested. Students from both divisions are merged into one ordered
 * list. The header block, a maximum-marks row and two lines per student (division 1, then division
 * 2) are then appended in document order, so the order of the appends is the table's structure.
 * Marks, totals and grades come from ReportData, and the attendance figure reuses the result
 * sheet's AttendanceDays helper.
 */
using System.Linq;
using System.Text;
using PelvaVan.Models;
using ajf;

namespace PelvaVan.Reports;

/// <summary>
/// Year-end grade sheet: one pair of division rows per student showing each
/// subject's total and grade, plus overall total, percentage and grade.
/// Landscape, with an optional cover.
/// </summary>
public class AnnualGradeSheetReport : Report
{
    /// <summary>
    /// Slot 0 lets the row loop index this array directly with the division number 1 or 2.
    /// </summary>
    private static readonly string[] DIV = { X.Empty, X.Div1, X.Div2 };

    public override string Title => X.AnnualGradeTitle;
    public override string Category => X.Ann;
    public override string Description => X.CGrade;
    public override string Icon => "📋";
    public override bool Landscape => true;
    public override bool SupportsCover => true;
    protected override string? ExtraCssFile => X.AnnualWr;

    /// <summary>
    /// Cover styles are loaded only when the cover is drawn, so a sheet without a cover gets no
    /// extra CSS.
    /// </summary>
    protected override string ExtraCss(ReportData d, ReportOptions o)
        => o.WithCover ? LoadText(X.CoverWCss) : X.Empty;

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        if (o.WithCover) AnnualCoverReport.Cover(h, d);

        var subjects = d.AllSubjects;
        // A student found in both divisions appears once, keeping the division 1 record because it
        // comes first in the concatenation. Missing roll numbers sort last through int.MaxValue,
        // so rolls (null, 4) come after (12, null).
        var students = d.StudentsFor(1)
            .Concat(d.StudentsFor(2))
            .GroupBy(s => s.StudentID).Select(g => g.First())
            .OrderBy(s => s.RollNo1 ?? int.MaxValue)
            .ThenBy(s => s.RollNo2 ?? int.MaxValue)
            .ToList();

        // If any division 2 student exists, the teacher title and the teacher and head master
        // signatures come from division 2; otherwise they come from division 1.
        var divNo = d.StudentsFor(2).Count > 0 ? 2 : 1;
        var classTeacherTitle = d.ClassTeacherTitle(divNo);

        h.Append(X.RootOpenLand);

        // ---------- Page 1 : title + person info table ----------
        h.Append(
            X.In1308 + H(d.School.UDISE) + X.In560 + H(d.School.SchoolName)
          + X.In1242 + H(d.School.sanstha)
          + X.In126 + H(d.YearText)
          + X.In14T + H(classTeacherTitle)
          + X.In1540 + H(d.ClassTeacherFor(divNo))
          + X.In14 + H(d.ClassName)
          + X.In2212 + H(d.DivText)
          + X.In14D);

        // Grade label row with one cell per subject, then the subject names.
        var sbG = new StringBuilder(X.OpenTH);
        // Adds one grade label cell per subject, keeping this row's column count equal to the
        // subject name row below.
        foreach (var _ in subjects) sbG.Append(X.TH22);
        sbG.Append(X.CloseTH);
        h.Append(X.TablePerson + sbG + X.In32);
        h.Append(X.In143);
        foreach (var s in subjects) h.Append(X.ThName + H(s.Name) + X.CellClose);
        h.Append(X.TheadClose);
        h.Append(X.TrTheadTh);
        foreach (var _ in subjects) h.Append(X.ThBlank);
        h.Append(X.TheadBodyOpen);

        // Maximum-marks row and its grand total.
        h.Append(X.TBodyTrOpen);
        int allTotal = 0;
        foreach (var sub in subjects)
        {
            // An untaught subject gets no maximum. Otherwise the division 1 maximum is preferred
            // and division 2 is the fallback. For example, maxima of 100 and 50 plus one untaught
            // subject give a grand total of 150.
            var mx = d.Teaches(sub.SubjectID) ? (d.MaxFor(1, sub.SubjectID) ?? d.MaxFor(2, sub.SubjectID)) : null;
            if (mx != null) allTotal += mx.Total;
            // A missing maximum or a maximum of 0 is shown as X.Em rather than as 0.
            h.Append(X.TdMax + (mx == null || mx.Total == 0 ? X.Em : mx.Total.ToString()) + X.CellClose);
        }
        h.Append(X.TdMax + (allTotal == 0 ? X.Em : allTotal.ToString()) + X.TotalsClose);

        // ---------- Student rows : two division lines per student ----------
        int counter = 0;
        foreach (var s in students)
        {
            counter++;
            h.Append(X.RowOpen);
            // puc runs over divisions 1 and 2, so each student gets two lines inside one row
            // group.
            for (int puc = 1; puc <= 2; puc++)
            {
                h.Append(X.RowM);
                // The serial number, name, attendance and gender go only on the first line, and
                // the second line shows the caste code. A null CastCat is looked up as 0, and a
                // code not found in CasteCodes leaves the cell empty.
                if (puc == 1)
                {
                    h.Append(X.RowNoOpen + counter + X.NameOpen + H(s.StudentName) + X.TdClose);
                    h.Append(X.ADays + N(AnnualResultSheetReport.AttendanceDays(d, s)) + X.TdClose);
                    h.Append(X.TdOpen + (s.IsGirl ? X.F : X.M) + X.TdClose);
                }
                else h.Append(X.TdOpen + H(d.CasteCodes.TryGetValue(s.CastCat ?? 0, out var cc) ? cc : X.Empty) + X.TdClose);
                h.Append(X.DivOpen + DIV[puc] + X.TdClose);

                foreach (var sub in subjects)
                {
                    // Marks are looked up per division. An untaught subject gives a null mark, so
                    // N receives null and the grade cell shows X.Em.
                    var mk = d.Teaches(sub.SubjectID) ? d.Mark(puc, s.StudentID, sub.SubjectID) : null;
                    h.Append(X.TdOpen + N(mk?.TET) + X.TdSplit
                           + (mk?.Grd == null ? X.Em : H(d.GradeText(mk.Grd))) + X.TdClose);
                }
                // Overall returns the division's total, its maximum and its percentage. The total
                // is blanked when the maximum is 0, and a null percentage blanks the percentage
                // cell and puts X.Em in the grade cell.
                var (total, outOf, pct) = d.Overall(puc, s.StudentID);
                h.Append(X.TotalOpen + (outOf == 0 ? X.Empty : total.ToString()) + X.TdClose);
                // The invariant culture keeps the decimal separator the same on every machine
                // locale.
                h.Append(X.TdOpen + (pct == null ? X.Empty : pct.Value.ToString(X.F2, System.Globalization.CultureInfo.InvariantCulture)) + X.TdClose);
                h.Append(X.GradeOpen + (pct == null ? X.Em : H(d.GradeText(d.GradeFor(pct.Value)))) + X.RowEnd);
            }
            h.Append(X.RowGroupClose);
        }
        h.Append(X.TableClose);

        // ---------- Signatures ----------
        h.Append(
            X.Footer
          + H(classTeacherTitle) + X.I126 + H(d.ClassTeacherFor(divNo)) + X.I008
          + X.HeadSigSpan + H(d.HeadMasterFor(divNo)) + X.FooterClose
          + X.Pad14 + H(d.ClassName) + X.FooterProgressed + X.RootClose);
    }
}
