/*
 * Builds a landscape HTML result summary for every class and division, one block per semester.
 * Each class row gives head counts, counts with a result, the grade distribution, the average and
 * the top student. A school total row follows, then the head-teacher signature. Only students with
 * an overall value count as having a result, and those values are pooled across classes for the
 * total row.
 */
using System.Globalization;
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

/// <summary>
/// Overall result summary: one row per class/division (boys/girls/total, and how many of them
/// have a result), grade distribution, average and best student, plus the school total.
/// Landscape, supports both semesters.
/// </summary>
public class SchoolResultSummaryReport : Report
{
    public override string Title => "शाळा एकूण निकाल पत्रक";
    public override string Category => "शाळा अहवाल";
    public override string Description => "सर्व इयत्ता (मुलगी/मुलगा/एकूण) + शाळा एकत्रित, दोन्ही सत्र";
    public override string Icon => "🏫";
    public override bool Landscape => true;
    public override bool SupportsBothSemesters => true;
    protected override string ExtraCssFile => "DRARINIX.Reports.css";

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        // With BothSemesters set, semesters 1 and 2 are written back to back. Otherwise only d.Sem
        // is rendered.
        foreach (var sem in o.BothSemesters ? new[] { 1, 2 } : new[] { d.Sem }) Semester(h, d, sem);
    }

    private static void Semester(StringBuilder h, ReportData d, int sem)
    {
        // Grade columns run from the highest marks threshold down. The header and every row use
        // this one ordered list, so the cells line up.
        var grades = d.Grades.OrderByDescending(g => g.marks).ToList();

        h.Append("<div class=\"sp-page\">\n");
        h.Append($"""
<div class="sp-title">शाळा एकूण निकाल पत्रक</div>
<table class="sp-meta"><tbody><tr>
  <td>युडायस क्रमांक : <b>{H(d.School.UDISE)}</b></td>
  <td class="sp-school">{H(d.School.SchoolName)}</td>
  <td>संस्थेचे नांव : <b>{H(d.School.sanstha)}</b></td>
  <td>सत्र : <b>{sem}</b></td>
  <td>शैक्षणिक सत्र : <b>{H(d.YearText)}</b></td>
  <td>वर्ग/तुकडी : <b>{H(d.SchoolClassRange)}</b></td>
</tr></tbody></table>

""");

        var cols = new StringBuilder("<colgroup><col class=\"sp-l\"><col>");
        // Ten fixed columns plus one per grade. With 5 grades that makes 15 cols, matching the 15
        // header cells.
        for (int i = 0; i < 6 + grades.Count; i++) cols.Append("<col>");
        cols.Append("<col><col class=\"sp-best\"></colgroup>");
        h.Append($"<table class=\"sp-grid\">{cols}<thead>\n<tr><th rowspan=\"2\">वर्ग</th><th rowspan=\"2\">तुकडी</th>"
            + "<th colspan=\"3\">विद्यार्थीसंख्या</th><th colspan=\"3\">निकाल लागलेले</th>");
        foreach (var gr in grades) h.Append($"<th rowspan=\"2\">{H(gr.gradeText)}</th>");
        h.Append("<th rowspan=\"2\">सरासरी</th><th rowspan=\"2\">सर्वोत्तम विद्यार्थी</th></tr>\n"
            + "<tr><th>मुले</th><th>मुली</th><th>एकूण</th><th>मुले</th><th>मुली</th><th>एकूण</th></tr>\n</thead><tbody>\n");

        // Gathers every student with a result from all classes, so the total row counts and
        // averages per student. AddRange matches the tuples by position, so the differing element
        // names do no harm.
        var total = new List<(Student s, double avg65)>();
        int b0 = 0, g0 = 0, pb0 = 0, pg0 = 0;

        foreach (var cd in d.SchoolData)
        {
            var ss = cd.StudentsFor(sem);
            // Students without the third Overall value still count in the enrolment columns. They
            // are left out of results, grades, average and best.
            var mat = ss.Select(c => (s: c, ov: cd.Overall(sem, c.StudentID).Item3)).Where(x => x.ov.HasValue)
                        .Select(x => (x.s, ov: x.ov.Value)).ToList();
            total.AddRange(mat);
            int boys = ss.Count(c => !c.IsGirl), girls = ss.Count - boys;
            int engB = mat.Count(x => !x.s.IsGirl), engG = mat.Count - engB;
            b0 += boys; g0 += girls; pb0 += engB; pg0 += engG;
            h.Append($"<tr><td class=\"sp-l\">{H(cd.ClassName)}</td><td>{H(cd.DivText)}</td><td>{boys}</td><td>{girls}</td><td class=\"sp-t\">{boys + girls}</td>"
                + $"<td>{engB}</td><td>{engG}</td><td class=\"sp-t\">{engB + engG}</td>");
            foreach (var gr in grades)
                h.Append($"<td>{ACell(mat.Count(x => d.GradeFor(x.ov) == gr.ID))}</td>");
            h.Append($"<td>{(mat.Count == 0 ? "-" : mat.Average(x => x.ov).ToString("F2", CultureInfo.InvariantCulture))}</td>");
            // Because the sort is stable, ties keep the first student in StudentsFor order. The
            // empty case never reads best.
            var best = mat.OrderByDescending(x => x.ov).FirstOrDefault();
            h.Append($"<td class=\"sp-best\">{(mat.Count == 0 ? "-" : H(best.s.StudentName) + " (" + best.ov.ToString("F2", CultureInfo.InvariantCulture) + ")")}</td></tr>\n");
        }

        h.Append($"<tr class=\"sp-total\"><td class=\"sp-l\" colspan=\"2\">एकूण</td><td>{b0}</td><td>{g0}</td><td class=\"sp-t\">{b0 + g0}</td>"
            + $"<td>{pb0}</td><td>{pg0}</td><td class=\"sp-t\">{pb0 + pg0}</td>");
        foreach (var gr in grades) h.Append($"<td>{ACell(total.Count(x => d.GradeFor(x.avg65) == gr.ID))}</td>");
        // This is a pooled mean: scores of 80 and 60 in one class and 90 in another give 76.67,
        // not the 80 that averaging class means would give.
        h.Append($"<td>{(total.Count == 0 ? "-" : total.Average(x => x.avg65).ToString("F2", CultureInfo.InvariantCulture))}</td><td></td></tr>\n");
        h.Append("</tbody></table>\n");
        h.Append($"<div class=\"sp-sig\"><span>सही व शिक्क्यासह स्वाक्षरी (मुख्याध्यापक) : {H(d.HeadMasterFor(sem))}</span></div>\n");
        h.Append("</div>\n");
    }

    /// <summary>
    /// A zero count renders as a dash.
    /// </summary>
    private static string ACell(int n) => n == 0 ? "-" : n.ToString();
}
