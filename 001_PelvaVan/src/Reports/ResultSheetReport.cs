/*
 * Renders the form-style result sheet as HTML, one block per semester. Each block has a banner, a
 * four-row rotated header, a max-marks row, one row per student and a summary appended by
 * ResultSheetSummary. IsMsHs sets each subject's shape. A subject from ID 7 on that does not
 * separate FET and SET gets one marks cell plus a grade. Every other subject gets FET, SET and
 * total cells plus a grade. Header, max row and student rows all call IsMsHs with the same
 * semester, so their cells stay aligned.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

/// <summary>
/// R2 · Result Sheet — the printed form layout: rotated headers, separate FET/SET/Total
/// columns for subjects whose marks are split, a single marks column otherwise, and
/// class totals.
/// </summary>
public class ResultSheetReport : Report
{
    public override bool UsesAngled => true;

    public override string Title => "Result Sheet";
    public override string Category => "Performance";
    public override string Description =>
        "ICSE Form 1 · Rotated subjects · वरिष्ठ विद्यालये for MS/HS learners past Level 8, session banner, both maximum and earned totals";
    public override string Icon => "📋";

    public override bool Landscape => true;
    public override bool SupportsBothSemesters => true;
    protected override string? ExtraCssFile => "result.css";

    // A subject from ID 7 on without separate FET/SET marks gets just the single marks column.
    internal static bool IsMsHs(ReportData d, int sem, Subject s) => s.SubjectID >= 7 && !SeparatesFetSet(d, sem, s.SubjectID);

    // A taught subject keeps separate FET/SET columns when its max marks, or any learner's
    // marks, use the SE1/SE2/SE3/SET fields.
    internal static bool SeparatesFetSet(ReportData d, int sem, int subject)
    {
        // An untaught subject never separates, so IsMsHs then depends on the ID alone: ID 7 or
        // above gets the single column, and lower IDs keep the split columns with empty marks.
        if (!d.Teaches(subject)) return false;
        var m = d.MaxFor(sem, subject);
        if (m != null && (m.SE1 > 0 || m.SE2 > 0 || m.SE3 > 0 || m.SET > 0)) return true;
        // When no SE1/SE2/SE3/SET max is positive, every student of the semester is scanned; one
        // student with any positive field among these is enough to keep the split.
        return d.StudentsFor(sem).Any(s => { var x = d.Mark(sem, s.StudentID, subject); return x != null && (x.SE1 > 0 || x.SE2 > 0 || x.SE3 > 0 || x.SET > 0); });
    }

    protected override void Body(StringBuilder sb, ReportData d, ReportOptions o)
    {
        foreach (int s in o.BothSemesters ? new[] { 1, 2 } : new[] { d.Sem })
            Form(sb, d, s, o);
    }

    private void Form(StringBuilder sb, ReportData d, int sem, ReportOptions o)
    {
        var list = d.StudentsFor(sem);
        var classSubjects = d.AllSubjects;
        string teacher = d.ClassTeacherTitle(sem);

        // ── Banner ──
        sb.Append("<div class=\"banner\">");
        sb.Append($"<div class=\"vert\">{H(d.School.sanstha)}</div>");
        sb.Append($"<div class=\"center\"><h1>{H(d.School.SchoolName)}</h1><div class=\"visit\">(U-DISE CODE {H(d.School.UDISE)})</div>" +
                  $"<div class=\"addr\">शैक्षणिक वर्ष: {sem} · {H(d.YearText)}</div>" +
                  $"<h2>{H(teacher)} — {H(d.ClassTeacherFor(sem))}</h2></div>");
        sb.Append($"<div class=\"vert\">वर्ग — {H(d.ClassName)} {H(d.DivText)}</div>");
        sb.Append("</div>");

        // ── Column layout; more than six split subjects use the narrower columns ──
        bool split = classSubjects.Count(s => !IsMsHs(d, sem, s)) > 6;
        var colsKind = new StringBuilder("<colgroup><col class=\"f\"><col class=\"f\"><col class=\"name\">");
        foreach (var s in classSubjects)
            colsKind.Append(IsMsHs(d, sem, s) ? "<col class=\"w100\">" : split ? "<col class=\"w50 tight\"><col class=\"w50 tight\">" : "<col class=\"w50\"><col class=\"w50\">");
        colsKind.Append("<col class=\"w100\"><col class=\"w-grade\"><col class=\"w100\"><col class=\"w-cut\"></colgroup>");

        sb.Append($"<table class=\"result{(split ? " split" : "")}\">{colsKind}");

        // row 1
        sb.Append("<thead><tr class=\"head\"><th rowspan=\"4\">अनु.<br>क्र</th><th rowspan=\"4\">विद्यार्थिनीचे पूर्ण नाव</th>");
        sb.Append(Rot("लिंग", o, "—", 4)).Append(Rot("विद्यार्थिनी क्र.", o, "—", 4));
        foreach (var s in classSubjects)
            sb.Append($"<th colspan=\"{(IsMsHs(d, sem, s) ? 2 : 4)}\">{H(s.Name)}</th>");
        sb.Append("<th colspan=\"3\">एकूण</th></tr>");

        // row 2
        sb.Append("<tr class=\"head\">");
        foreach (var s in classSubjects)
        {
            if (IsMsHs(d, sem, s)) sb.Append(Rot("FET", o, "—", 2));
            else sb.Append("<th colspan=\"3\">गुण</th>");
            sb.Append(Rot("Grade", o, "c", 3));
        }
        sb.Append(Rot("Total", o, "—", 2)).Append(Rot("%", o, "c", 3)).Append(Rot("Grade", o, "c", 3)).Append("</tr>");

        // row 3
        sb.Append("<tr class=\"head\">");
        // The third header row carries only the split subjects' FET/SET/total labels; the
        // single-column subjects are already covered by cells spanning down from the row above.
        foreach (var s in classSubjects.Where(s => !IsMsHs(d, sem, s)))
            sb.Append(Rot("FET", o, "—", 1)).Append(Rot("SET", o, "—", 1)).Append(Rot("एकूण", o, "—", 1));
        sb.Append("</tr>");

        // max-row
        sb.Append("<tr class=\"max\">");
        int totalMaxTotal = 0;
        foreach (var s in classSubjects)
        {
            // Untaught subjects get no max, so they add nothing to the class maximum and show
            // dashes. Example: five taught subjects with 100 each give a total max of 500; if no
            // subject has a max, the cell shows a dash.
            var m = d.Teaches(s.SubjectID) ? d.MaxFor(sem, s.SubjectID) : null;
            if (m != null) totalMaxTotal += m.Total;
            if (IsMsHs(d, sem, s)) sb.Append($"<td class=\"c\">{Max(m?.Total)}</td>");
            else sb.Append($"<td class=\"c\">{Max(m?.FET)}</td><td class=\"c\">{Max(m?.SET)}</td><td class=\"c\">{Max(m?.Total)}</td>");
        }
        sb.Append($"<td class=\"c\">{(totalMaxTotal == 0 ? "—" : totalMaxTotal.ToString())}</td></tr></thead><tbody>");

        // student rows
        foreach (var stu in list)
        {
            // The cell under the first column heading holds the semester's roll number.
            sb.Append($"<tr style=\"height:24px\"><td class=\"c\">{stu.RollNo(sem)}</td><td>{H(stu.StudentName)}</td>");
            // The gender cell shows the short label of the matching gender entry, or a dash when
            // none matches.
            sb.Append($"<td class=\"c\">{H(d.Genders.FirstOrDefault(g => g.ID == stu.Gender)?.Short ?? "—")}</td>");
            sb.Append($"<td class=\"c\">{N(ResultSheetSummary.StudentNumber(d, stu, sem))}</td>");
            foreach (var s in classSubjects)
            {
                // Marks are looked up only for taught subjects, so an untaught subject yields the
                // same empty cells as a missing mark.
                var e = d.Teaches(s.SubjectID) ? d.Mark(sem, stu.StudentID, s.SubjectID) : null;
                if (IsMsHs(d, sem, s)) sb.Append($"<td class=\"c\">{N(e?.TET)}</td>");
                else sb.Append($"<td class=\"c\">{N(e?.FET)}</td><td class=\"c\">{N(e?.SET)}</td><td class=\"c\">{N(e?.TET)}</td>");
                sb.Append($"<td class=\"c\">{(e == null || e.Grd == null ? "—" : H(d.GradeText(e.Grd)))}</td>");
            }

            var (total, max, pct) = d.Overall(sem, stu.StudentID);
            // The percentage uses the invariant culture, so it always prints with a dot as the
            // decimal separator; the final grade comes from the percentage through GradeFor.
            sb.Append($"<td class=\"c\">{(max == 0 ? "—" : total.ToString())}</td><td class=\"c\">{(pct == null ? "—" : pct.Value.ToString("0.00", CultureInfo.InvariantCulture))}</td><td class=\"c\">{(pct == null ? "—" : H(d.GradeText(d.GradeFor(pct.Value))))}</td></tr>");
        }
        sb.Append("</tbody></table>");
        ResultSheetSummary.Append(sb, d, sem, list, classSubjects);

        sb.Append($"<div class=\"between\"><div class=\"block\">{H(d.ClassName)} — {sem}</div></div>");
        sb.Append("</div>");
    }

    /// <summary>
    /// Prints the bare number, without the slash the modern sheet uses; null and zero both show a
    /// dash.
    /// </summary>
    private static string Max(int? m) => m.HasValue && m != 0 ? m.Value.ToString() : "—";

    // Header texts and cell classes shared with the both-classes sheet.
    internal static string Abs => Placeholder.Name();
    internal static string Thanks => Placeholder.Name();
    internal static string Ranking => Placeholder.Name();
    internal static string GradeShort => Placeholder.Name();
    internal static string AttnShort => Placeholder.Name();
    internal static string Rank4 => Placeholder.Name();
}
