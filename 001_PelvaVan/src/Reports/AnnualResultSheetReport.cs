/*
 * Builds the HTML body of a landscape year-end result sheet with angled column headers, with the
 * annual cover first when requested. Students from both divisions are merged and ordered, and then
 * the header, a maximum-marks row and two division lines per student are appended in order.
 * SplitSub decides for each subject whether it gets one marks value or an FET, SET and total trio.
 * The header spans, rotated headers, maximum row and mark cells must all follow that same choice
 * so the columns line up. AttendanceDays is also called by the grade sheet.
 */
using System.Linq;
using System.Text;
using PelvaVan.Models;
using ajf;

namespace PelvaVan.Reports;

/// <summary>
/// Year-end result sheet: one pair of division rows per student with the
/// marks and grade of every subject, plus overall total, percentage and
/// grade. Landscape, with an optional cover.
/// </summary>
public class AnnualResultSheetReport : Report
{
    /// <summary>
    /// Slot 0 lets the row loop index this array directly with the division number 1 or 2.
    /// </summary>
    private static readonly string[] DIV = { X.Empty, X.Div1, X.Div2 };

    public override bool UsesAngled => true;
    public override string Title => X.AnR;
    public override string Category => X.Ann;
    public override string Description => X.AnnResults;
    public override string Icon => "📋";
    public override bool Landscape => true;
    public override bool SupportsCover => true;
    protected override string? ExtraCssFile => X.AnnualWr;

    /// <summary>
    /// Cover styles are loaded only when the cover is drawn.
    /// </summary>
    protected override string ExtraCss(ReportData d, ReportOptions o)
        => o.WithCover ? LoadText(X.CoverWCss) : X.Empty;

    // Subjects with an ID of 7 or more show a single marks column.
    private static bool SplitSub(Subject s) => s.SubjectID >= 7;

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        if (o.WithCover) AnnualCoverReport.Cover(h, d);

        var subjects = d.AllSubjects;
        // The merge keeps one entry per StudentID, preferring the division 1 record, and orders
        // missing roll numbers last via int.MaxValue.
        var students = d.StudentsFor(1)
            .Concat(d.StudentsFor(2))
            .GroupBy(s => s.StudentID).Select(g => g.First())
            .OrderBy(s => s.RollNo1 ?? int.MaxValue)
            .ThenBy(s => s.RollNo2 ?? int.MaxValue)
            .ToList();

        // If any division 2 student exists, the teacher title, teacher name and head master
        // signature come from division 2; otherwise from division 1.
        var divNo = d.StudentsFor(2).Count > 0 ? 2 : 1;
        var classTeacherTitle = d.ClassTeacherTitle(divNo);

        h.Append(X.RootOpenLand);

        // ---------- Page 1 : title + person info table ----------
        h.Append(
            X.In1992 + H(d.School.sanstha) + X.In560 + H(d.School.SchoolName)
          + X.In1186 + H(d.School.UDISE)
          + X.In126R + H(d.YearText)
          + X.In1470 + H(classTeacherTitle)
          + X.In1960 + H(d.ClassTeacherFor(divNo))
          + X.In14 + H(d.ClassName)
          + X.In2212 + H(d.DivText)
          + X.In14D);

        // Subject header cells: one kind for single-column subjects, another
        // for the four-column ones.
        var sbName = new StringBuilder(X.OpenNameTH);
        // The header cell kind for each subject must match the SplitSub choice used in every later
        // row.
        foreach (var s in subjects) sbName.Append(SplitSub(s) ? X.ThSplitCell : X.ThPairCell);
        sbName.Append(X.CloseNameTH);
        h.Append(X.TablePersonRes + sbName + X.In32);
        h.Append(X.ThP22);
        h.Append(X.TrNames);
        // The span is 2 for SplitSub subjects, whose rows print one mark value and a grade, and 4
        // for the others, whose rows print FET, SET, TET and a grade.
        foreach (var s in subjects) h.Append(X.ThSpanOpen + (SplitSub(s) ? 2 : 4) + X.ThSpanMid + H(s.Name) + X.CellClose);
        h.Append(X.TheadCloseAngRow);

        // Angled column headers: per subject, then the trailing total,
        // percentage and grade columns.
        foreach (var s in subjects)
        {
            // Each subject adds a marks header, angled only for SplitSub subjects, followed by an
            // angled grade header, in the same order as the body cells.
            if (SplitSub(s)) h.Append(Rot(X.ThRot, o, X.ThRotSp, 2));
            else h.Append(X.TH44);
            h.Append(Rot(X.ThRotG, o, X.ThRotCls, 3));
        }
        // These trailing total, percentage and grade headers line up with the three cells appended
        // after the subject loop in each student line.
        h.Append(Rot(X.ThRotTotal, o, X.ThRotSp, 2)).Append(Rot(X.ThRotPct, o, X.ThRotCls, 3)).Append(Rot(X.ThRotG, o, X.ThRotCls, 3)).Append(X.AngRowClose);

        // Component headers for the four-column subjects.
        foreach (var _ in subjects.Where(s => !SplitSub(s)))
            h.Append(Rot(X.ThRot, o, X.ThRotSp, 1)).Append(Rot(X.ThRotF, o, X.ThRotSp, 1)).Append(Rot(X.ThRotM, o, X.ThRotSp, 1));
        h.Append(X.ThAbsTotSp);
        h.Append(X.TheadCloseRes);

        // Maximum-marks row and its grand total.
        int allTotal = 0;
        foreach (var sub in subjects)
        {
            // The division 1 maximum is preferred and division 2 is the fallback. Untaught
            // subjects add nothing to the grand total.
            var mx = d.Teaches(sub.SubjectID) ? (d.MaxFor(1, sub.SubjectID) ?? d.MaxFor(2, sub.SubjectID)) : null;
            if (mx != null) allTotal += mx.Total;
            // SplitSub subjects show only the total maximum; the others show the FET, SET and
            // total maxima. Each value passes through MaxText, so null or 0 prints X.Em.
            if (SplitSub(sub)) h.Append(X.TdMax + MaxText(mx?.Total) + X.CellClose);
            else h.Append(X.TdMax + MaxText(mx?.FET) + X.TdMaxNext + MaxText(mx?.SET) + X.TdMaxNext + MaxText(mx?.Total) + X.CellClose);
        }
        h.Append(X.TdMax + (allTotal == 0 ? X.Em : allTotal.ToString()) + X.TotalsClose);

        // ---------- Student rows : two division lines per student ----------
        int counter = 0;
        foreach (var s in students)
        {
            counter++;
            h.Append(X.RowOpen);
            // Each student gets two lines, one per division, and puc also selects the division
            // label and the marks.
            for (int puc = 1; puc <= 2; puc++)
            {
                h.Append(X.RowM);
                // The first line carries the serial number, name and gender, and the second line
                // carries the attendance days in their place.
                if (puc == 1)
                {
                    h.Append(X.RowNoOpen + counter + X.NameOpen + H(s.StudentName) + X.TdClose);
                    h.Append(X.TdSpan + H(GenderFull(s)) + X.TdClose);
                }
                else h.Append(X.TdSpan + N(AttendanceDays(d, s)) + X.TdClose);
                h.Append(X.DivOpen + DIV[puc] + X.TdClose);

                foreach (var sub in subjects)
                {
                    // An untaught subject gives a null mark, so N receives null for every value
                    // and the grade shows X.Em.
                    var mk = d.Teaches(sub.SubjectID) ? d.Mark(puc, s.StudentID, sub.SubjectID) : null;
                    if (SplitSub(sub)) h.Append(X.TdOpen + N(mk?.TET) + X.TdClose);
                    else h.Append(X.TdOpen + N(mk?.FET) + X.TdNext + N(mk?.SET) + X.TdNext + N(mk?.TET) + X.TdClose);
                    h.Append(X.GradeOpen + (mk?.Grd == null ? X.Em : H(d.GradeText(mk.Grd))) + X.TdClose);
                }
                // The total is blanked when the division's maximum is 0. A null percentage blanks
                // the percentage cell and shows X.Em as the overall grade.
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
          + X.Pad14 + H(d.ClassName) + X.FooterClass + X.RootClose);
    }

    private static string GenderFull(Student s) => s.IsGirl ? X.F : X.M;

    // Sum of the monthly attendance, or null when no month has a value.
    internal static double? AttendanceDays(ReportData d, Student s)
    {
        // A student missing from the attendance map is treated the same as one whose months are
        // all empty.
        if (!d.Attendance.TryGetValue(s.StudentID, out var p) || p.Months.All(m => m == null))
            return null;
        // Null months add 0 to the sum, so months of 20, null and 22 give 42.
        return p.Months.Sum(m => m ?? 0);
    }

    /// <summary>
    /// A maximum of 0 is treated like a missing one, so it prints X.Em instead of 0.
    /// </summary>
    private static string MaxText(int? v) => v == null || v == 0 ? X.Em : v.Value.ToString();
}
