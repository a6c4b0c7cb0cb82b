/*
 * Renders the modern result sheet as HTML into a shared StringBuilder, one page per semester
 * chosen by Body. Sheet writes the page header and class details, then a marks table with one row
 * per student, read through ReportData lookups keyed by semester, student and subject. With the
 * detailed option each subject has four cells (FET, SET, total, grade); without it, two (total,
 * grade). Each page ends with the per-subject grade counts from Distribution, the grade legend and
 * two signature slots.
 */
using System.Linq;
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

/// <summary>
/// R3 · Result Sheet — rotated subject headers, roll numbers, tinted grade pills,
/// and a grade distribution footer.
/// </summary>
public class ResultSheetModernReport : Report
{
    public override bool UsesDetailed => true;
    public override bool UsesPercent => true;
    public override bool UsesAngled => true;
    public override string Title => "Result Sheet";
    public override string Category => "Performance";
    public override string Description =>
        "Rotated subject headers, roll numbers, tinted grade pills, and a full-class grade distribution footer.";
    public override string Icon => "📑";
    public override bool Landscape => true;
    public override bool SupportsBothSemesters => true;

    protected override void Body(StringBuilder sb, ReportData d, ReportOptions o)
    {
        // When both semesters are requested, semester 1 is rendered in full before semester 2,
        // each as its own page; otherwise only the data's current semester is rendered.
        foreach (int s in o.BothSemesters ? new[] { 1, 2 } : new[] { d.Sem })
            Sheet(sb, d, s, o);
    }

    private void Sheet(StringBuilder sb, ReportData d, int sem, ReportOptions o)
    {
        var list = d.StudentsFor(sem);
        sb.Append("<div class=\"page\">");
        Header(sb, d, "Result Sheet (सारांश पत्रक)", $"{d.SemText(sem)} · शैक्षणिक वर्ष {d.YearText}");
        ClassMeta(sb, d, true);

        // The cells per subject must match the body rows, where detailed mode adds FET and SET
        // ahead of total and grade. Example: 7 subjects in detailed mode give 28 cells, which is
        // over 24, so the table gets the dense class; plain mode needs 13 subjects to pass 24.
        int sPer = o.Detailed ? 4 : 2;
        bool dense = d.Subjects.Count * sPer > 24;
        sb.Append(dense ? "<table class=\"sheet dense angled\">" : "<table class=\"sheet angled\">");
        sb.Append("<thead><tr><th rowspan=\"3\">Sr</th><th rowspan=\"3\">Roll</th><th rowspan=\"3\">Name / नाम</th>");
        foreach (var s in d.Subjects)
        {
            var m = d.MaxFor(sem, s.SubjectID);
            // A subject with no max record shows a dash instead of its total.
            var mx = m != null ? $"{m.Total}" : "—";
            sb.Append($"<th colspan=\"{sPer}\"><div class=\"r\">{H(s.Name)}{H(mx)}</div></th>");
        }
        sb.Append(Rot("Total", o, "—", 2));
        if (o.ShowPercent) sb.Append(Rot("Percent", o, "—", 2));
        sb.Append(Rot("Grade", o, "—", 2));
        sb.Append("<th rowspan=\"3\">Remark</th></tr><tr>");
        foreach (var s in d.Subjects)
        {
            EvalMax m = d.MaxFor(sem, s.SubjectID);
            if (o.Detailed)
            {
                sb.Append(Rot("FET / " + Max(m?.FET), o, "—", 1));
                sb.Append(Rot("SET / " + Max(m?.SET), o, "—", 1));
            }
            sb.Append(Rot("Total / " + Max(m?.Total), o, "—", 1));
            sb.Append(Rot("Grade", o, "—", 1));
        }
        sb.Append("</tr></thead><tbody>");

        foreach (var stu in list)
        {
            // The serial number is the student's position in the semester list counted from 1,
            // separate from the roll number beside it.
            sb.Append($"<tr><td>{list.IndexOf(stu) + 1}</td><td>{stu.RollNo(sem)}</td><td class=\"l\">{H(stu.StudentName)}</td>");
            foreach (var s in d.Subjects)
            {
                Evaluation e = d.Mark(sem, stu.StudentID, s.SubjectID);
                if (o.Detailed) sb.Append($"<td class=\"pill\">{N(e?.FET)}</td><td class=\"pill\">{N(e?.SET)}</td>");
                sb.Append($"<td class=\"pill\">{N(e?.TET)}</td><td class=\"grade\">{H(d.GradeText(e?.Grd))}</td>");
            }
            var (total, max, pct) = d.Overall(sem, stu.StudentID);
            sb.Append($"<td>{(max == 0 ? "—" : total.ToString())}</td>");
            if (o.ShowPercent) sb.Append($"<td>{(pct == null ? "—" : pct.Value.ToString("0.00"))}</td>");
            // The overall grade is looked up from the percentage through GradeFor, not combined
            // from the subject grades; the trailing empty cell fills the Remark column.
            sb.Append($"<td class=\"grade\">{(pct == null ? "—" : H(d.GradeText(d.GradeFor(pct.Value))))}</td><td></td></tr>");
        }
        sb.Append("</tbody></table>");
        Distribution(sb, d, sem, list);
        GradeLegend(sb, d);
        Signatures(sb, d, new[] { "Class Teacher (वर्ग शिक्षक)", "Principal (मुख्याध्यापक)" });
        sb.Append("</div>");
    }

    /// <summary>
    /// Yields a slash-prefixed max such as "/40"; null and zero both give a dash.
    /// </summary>
    private static string Max(int? m) => m.HasValue && m != 0 ? $"/{m}" : "—";

    /// <summary>
    /// Grade distribution footer: for each subject, how many students got each configured
    /// grade (highest first), with a row total.
    /// </summary>
    private static void Distribution(StringBuilder sb, ReportData d, int sem, System.Collections.Generic.List<Student> list)
    {
        var grades = d.Grades.OrderByDescending(g => g.marks).ToList();
        sb.Append("<table class=\"forms dist\"><thead><tr class=\"head\"><th>शेरा संख्या / Grade-wise count</th>");
        foreach (var g in grades)
            sb.Append($"<th>{H(g.gradeText)}</th>");
        sb.Append("<th>एकूण / Total</th></tr></thead><tbody>");
        foreach (var s in d.Subjects)
        {
            sb.Append($"<tr><td class=\"l\">{H(s.Name)}</td>");
            int total = 0;
            foreach (var g in grades)
            {
                // A student counts only when their mark exists and its grade ID equals this grade.
                // Students with no mark or an unlisted grade fall into no column, so the row total
                // can be below the class size; for example, 30 students with 2 unmarked give a
                // total of 28.
                int count = list.Count(stu => d.Mark(sem, stu.StudentID, s.SubjectID)?.Grd == g.ID);
                total += count;
                sb.Append($"<td>{(count == 0 ? "" : count.ToString())}</td>");
            }
            sb.Append($"<td><b>{total}</b></td></tr>");
        }
        sb.Append("</tbody></table>");
    }
}
