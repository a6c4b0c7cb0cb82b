using System.Text;
using PelvaVan.Models;
namespace PelvaVan.Reports;
/// <summary>
/// Combined Result Sheet: Classes I and II in one table, one row per pupil holding each class's
/// marks and grades per subject, then that class's rank, percentage and overall grade. With the
/// detailed option a subject also shows its two part totals before its total.
/// </summary>
public class ResultSheetBothReport : Report
{
    /// <summary>
    /// From ID 7 up, a subject that SeparatesFetSet reports for neither class keeps just total and grade,
    /// even when the detailed option is on.
    /// </summary>
    private static bool Mid(ReportData d, Subject sub) =>
        sub.SubjectID >= 7 && !ResultSheetReport.SeparatesFetSet(d, 1, sub.SubjectID) && !ResultSheetReport.SeparatesFetSet(d, 2, sub.SubjectID);

    public override bool UsesDetailed => true;
    public override bool UsesAngled => true;
    public override string Title => "Result Sheet (Both Classes)";
    public override string Category => "Combined";
    public override string Description => "Classes 1 & 2 in one document — grades first, then cont.(All) totals.";
    public override string Icon => "Rectangles";
    public override bool Landscape => true;
    protected override string? ExtraCssFile => "resultsheetbothclasses-print.css";

    protected override void Body(StringBuilder sb, ReportData d, ReportOptions o)
    {
        var detailed = o.Detailed;

        // Columns a subject takes: total and grade, plus both part totals when detailed.
        int RankOf(Subject sub) => !detailed || Mid(d, sub) ? 2 : 4;

        // Only subjects with ID 9 or lower appear, in ID order, and every loop below walks this
        // same list.
        var subjects = d.AllSubjects.Where(s => s.SubjectID <= 9).OrderBy(s => s.SubjectID).ToList();
        // Pupils of both classes, once each, ordered by Class I roll, then Class II roll.
        var students = d.StudentsFor(1).Concat(d.StudentsFor(2))
            .GroupBy(s => s.StudentID).Select(g => g.First())
            .OrderBy(s => s.RollNo(1) ?? 1000 + (s.RollNo(2) ?? 0)).ToList();

        // The first header row spans four blank columns, then three-row-high rotated cells, then
        // one heading per subject whose colspan matches RankOf.
        sb.Append($"<div class=\"hdr\">RESULT SHEET for the Year (Class I)<span class=\"udise\">UDISE Code: {H(d.School.UDISE)}</span></div>"
                + $"<div class=\"line1\"><b>{H(d.YearText)} ஆம் ஆண்டிற்கான </b> &nbsp;&nbsp; பள்ளியின் பெயர் <u>{H(d.School.SchoolName)}</u>"
                + $"&nbsp; வகுப்பு:<u>{H(d.ClassName)}</u> பிரிவு:<u>{H(d.DivText)}</u></div>"
                + $"<div class=\"line1\">No. {(detailed ? "(In & All)" : "(All)")}</div>"
                + "<table class=\"grid\"><thead>"
                + "<tr><th colspan=\"4\"></th>"
                + $"{Rot(Angled(), o, ResultSheetReport.Abs, 3)}{Rot(ResultSheetReport.Thanks, o, ResultSheetReport.Abs, 3)}");
        foreach (var sub in subjects) sb.Append($"<th colspan=\"{RankOf(sub)}\">{H(sub.Name)}</th>");
        sb.Append(Rot(ResultSheetReport.Ranking, o, ResultSheetReport.AttnShort, 3))
          .Append(Rot(ResultSheetReport.GradeShort, o, ResultSheetReport.AttnShort, 3))
          .Append("</tr><tr><th>கெ. எண்்</th><th>பெயர்</th><th>பால்</th><th>ஆசிரியர்</th>");
        foreach (var sub in subjects)
        {
            // Part-total captions are written only for four-column subjects, before the total and
            // grade captions that every subject gets.
            if (RankOf(sub) == 4) sb.Append(Rot(ColCiiOnly, o, ResultSheetReport.Rank4, 1)).Append(Rot(ColCaOnly, o, ResultSheetReport.Rank4, 1));
            sb.Append(Rot("மொத்தம்்", o, ResultSheetReport.Rank4, 1)).Append(Rot(ResultSheetReport.GradeShort, o, ResultSheetReport.Rank4, 1));
        }
        sb.Append("</tr><tr><th colspan=\"4\"></th>");

        foreach (var sub in subjects)
        {
            var maxB = d.MaxFor(1, sub.SubjectID) ?? d.MaxFor(2, sub.SubjectID);
            // The first eight parts form one part total and the rest form the other; a stored FET
            // or SET replaces the matching sum below.
            var cii = maxB is null ? 0 : maxB.Parts.Take(8).Sum(p => p ?? 0);
            var ca = maxB is null ? 0 : maxB.Parts.Skip(8).Sum(p => p ?? 0);
            if (RankOf(sub) == 4) sb.Append($"<th>{MaxCell(maxB?.FET ?? cii)}</th><th>{MaxCell(maxB?.SET ?? ca)}</th>");
            sb.Append($"<th>{MaxCell(maxB?.Total ?? 0)}</th><th></th>");
        }
        sb.Append("<th colspan=\"2\"></th></tr></thead><tbody>");

        // Each term's class totals, read once: a pupil's rank is one more than the totals above theirs.
        var classTotals = new[] { 1, 2 }.ToDictionary(cls => cls, cls => d.StudentsFor(cls).Select(s => d.Overall(cls, s.StudentID).Total).ToList());
        // This counter is only the row's serial number, not the class rank computed further down.
        var rank = 0;
        foreach (var student in students)
        {
            rank++;
            sb.Append("<tr class=\"print-only\">");
            for (var cls = 1; cls <= 2; cls++)
            {
                sb.Append("<td></td>");
                if (cls == 1)
                {
                    // Attendance is the sum of the monthly values, with null months counted as 0,
                    // or 0 when the pupil has no attendance entry.
                    var att = d.Attendance.TryGetValue(student.StudentID, out var p) ? p.Months.Sum(x => x ?? 0.0) : 0.0;
                    sb.Append($"<td>{rank}</td><td class=\"name\">{H(student.StudentName)}</td><td>{N(att)}</td>");
                }
                sb.Append($"<td>{(cls == 1 ? "I" : "II")}</td>");
                var inClass = d.StudentsFor(cls).Any(s => s.StudentID == student.StudentID);
                foreach (var sub in subjects)
                {
                    // Marks are looked up only if the pupil belongs to this class and the subject
                    // is taught. Otherwise the entry is null and every cell for that subject shows
                    // Abs.
                    var e = inClass && d.Teaches(sub.SubjectID) ? d.Mark(cls, student.StudentID, sub.SubjectID) : null;
                    var any = e is { HasAnyMark: true };
                    // A missing entry becomes eleven null parts, so both part sums come out as 0.
                    var m = e?.Parts ?? new int?[11];
                    var cii = m.Take(8).Sum(x => x ?? 0);
                    var ca = m.Skip(8).Sum(x => x ?? 0);
                    // A stored grade wins; otherwise a percentage, if present, is converted with
                    // GradeFor; with neither, the grade cell shows Abs.
                    var g = any ? e!.Grd ?? (e.Cent is int c ? d.GradeFor(c) : null) : null;
                    if (RankOf(sub) == 4) sb.Append($"<td>{(any ? (e!.FET ?? cii).ToString() : ResultSheetReport.Abs)}</td><td>{(any ? (e!.SET ?? ca).ToString() : ResultSheetReport.Abs)}</td>");
                    // A stored total overrides the sum of the two part totals.
                    sb.Append($"<td>{(any ? (e!.TET ?? cii + ca).ToString() : ResultSheetReport.Abs)}</td><td>{(g is null ? ResultSheetReport.Abs : H(d.GradeText(g)))}</td>");
                }
                // A pupil outside this class gets total 0, no share, rank 0, and a percentage of 0
                // that is still graded.
                var (tot, _, share) = inClass ? d.Overall(cls, student.StudentID) : (0, 0, null);
                var rnk = inClass ? 1 + classTotals[cls].Count(x => x > tot) : 0;
                var pct = share ?? 0;
                sb.Append($"<td colspan=\"2\">{rnk} ({pct:0.##}%)<br>{H(d.GradeText(d.GradeFor(pct)))}</td>");
            }
            sb.Append("</tr>");
        }
        // With no pupils, one empty 30-column row is written so the body is not empty.
        if (students.Count == 0) sb.Append("<tr class=\"print-only\"><td colspan=\"30\"></td></tr>");

        sb.Append("</tbody></table>"
                + "<div class=\"sign\">");
        // The class teacher is taken from Class II first, then Class I, then Abs.
        var teacher = d.ClassTeacherFor(2) ?? d.ClassTeacherFor(1) ?? ResultSheetReport.Abs;
        sb.Append($"<span>Class teacher {H(d.ClassTeacherTitle(2))}: {H(teacher)}</span>"
                + $"<span>{H(d.HeadMasterFor(2))}, headmaster.</span></div>");
        sb.Append("<div class=\"foot\">Column (R) = Rank - தரம். Column (Gr) = Grade - கிரேடு. 'In' = initial: Class I - A1 to E4: Class II - a1 to e4<br>"
                + "marks with grade level. 'All' = combined marks from both Class I and Class II with overall grade level for the year.<br>"
                + "<b>Note: to be signed and handed over by the class teacher to the headmaster immediately after the FIRST day of</b> <b>SATURDAY</b> <b>FA tests.</b></div>");
    }

    /// <summary>
    /// Zero or negative maximums print as Abs instead of a number.
    /// </summary>
    private static string MaxCell(int n) => n <= 0 ? ResultSheetReport.Abs : n.ToString();

    private static string Angled() => Placeholder.Name();
    private static string ColCiiOnly => Placeholder.Name();
    private static string ColCaOnly => Placeholder.Name();
}
