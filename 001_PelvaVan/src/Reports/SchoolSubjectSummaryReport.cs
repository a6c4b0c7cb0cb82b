/*
 * Builds, per semester, an HTML table of grade counts split into boys and girls. There is a row
 * for each subject and each class that teaches it. A cell counts the students whose stored mark
 * for that subject carries that grade's ID.
 */
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

/// <summary>
/// Subject × class/division grade distribution, split into boys and girls.
/// Landscape, supports both semesters.
/// </summary>
public class SchoolSubjectSummaryReport : Report
{
    public override string Title => "शाळा — विषयनिहाय मूल्यमापन सारांश";
    public override string Category => "शाळा अहवाल";
    public override string Description => "सर्व विषय × इयत्ता × मुली/मुले मूल्यमापन श्रेणी, दोन्ही सत्र";
    public override string Icon => "🏫";
    public override bool Landscape => true;
    public override bool SupportsBothSemesters => true;
    protected override string ExtraCssFile => "DRARINIX.Reports.css";

    /// <summary>Maps the Devanagari grade letters to their Latin equivalents.</summary>
    internal static string A(string devanagariGrade) => new string(
        devanagariGrade.Replace(" ", "-").Select(c => c switch
        {
            '\u0905' => 'A', '\u092c' => 'B', '\u0915' => 'C', '\u0921' => 'D', '\u0907' => 'E',
            _ => c
        }).ToArray());

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        foreach (var sem in o.BothSemesters ? new[] { 1, 2 } : new[] { d.Sem }) Semester(h, d, sem);
    }

    private static void Semester(StringBuilder h, ReportData d, int sem)
    {
        var all = d.SchoolData;
        var grades = d.Grades.OrderByDescending(g => g.marks).ToList();
        var semLabel = sem == 1 ? "प्रथम सत्र" : "द्वितीय सत्र";

        h.Append("<style>.ss td.n{text-align:center}.ss td.l{text-align:left}</style>\n");
        h.Append($"""
<h2 class="ss-title">{semLabel} — विषयनिहाय श्रेणी वितरण (मुले / मुली)</h2>
<p class="ss-sub">{H(d.School.SchoolName)} | {H(d.YearText)} | UDISE: {H(d.School.UDISE)}</p>

""");

        h.Append("<table class=\"ss\"><colgroup><col class=\"ss-sub\"><col class=\"ss-cls\"><col class=\"ss-div\">");
        // Two cols per grade, plus two for the head counts and two for the totals, follow the
        // three fixed cols.
        for (int i = 0; i < (grades.Count + 2) * 2; i++) h.Append("<col>");
        h.Append("</colgroup>\n<thead>\n<tr><th rowspan=\"2\">विषय</th><th rowspan=\"2\">वर्ग</th><th rowspan=\"2\">तुकडी</th><th colspan=\"2\">विद्यार्थीसंख्या</th>");
        // Grade headings pass through A, which turns spaces into hyphens and the listed Devanagari
        // letters into Latin ones.
        foreach (var gr in grades) h.Append($"<th colspan=\"2\">{H(A(gr.gradeText))}</th>");
        h.Append("<th colspan=\"2\">एकूण</th></tr>\n<tr>");
        for (int i = 0; i < grades.Count + 2; i++) h.Append("<th>मुले</th><th>मुली</th>");
        h.Append("</tr>\n</thead><tbody>\n");

        foreach (var sub in d.SchoolSubjects)
        {
            // Classes that don't teach the subject, or have no students this semester, are
            // skipped. A subject with no such class produces no rows.
            var classes = all.Where(c => c.Teaches(sub.SubjectID) && c.StudentsFor(sem).Count > 0).ToList();
            bool first = true;
            foreach (var cd in classes)
            {
                var ss = cd.StudentsFor(sem);
                List<Student> Sex(bool girl) => ss.Where(c => c.IsGirl == girl).ToList();
                var (boys, girls) = (Sex(false), Sex(true));

                // Only a subject's first row shows its name and carries the start tag. Later rows
                // show a dash.
                h.Append($"<tr data-group=\"{(first ? "start" : "-")}\"><td class=\"l\">{(first ? H(sub.Name) : "-")}</td>");
                h.Append($"<td class=\"l\">{H(cd.ClassName)}</td><td>{H(cd.DivText)}</td><td class=\"n\">{boys.Count}</td><td class=\"n\">{girls.Count}</td>");
                // Only the students of that sex in this subject/class, bucketed by grade.
                int Count(List<Student> sex, int gradeId) => sex.Count(c =>
                {
                    // A student with no mark entry, or with a grade outside the list, falls into
                    // no bucket.
                    var e = cd.Mark(sem, c.StudentID, sub.SubjectID);
                    return e != null && e.Grd == gradeId;
                });

                int sb1 = 0, sg = 0;
                foreach (var gr in grades)
                {
                    int b = Count(boys, gr.ID), g = Count(girls, gr.ID);
                    sb1 += b; sg += g;
                    // Zero counts print as 0 here, not as a dash.
                    h.Append($"<td>{b}</td><td>{g}</td>");
                }
                // Totals sum only the grade buckets, so they can fall below the head counts: 10
                // boys with 2 unmarked gives 8.
                h.Append($"<td class=\"n\">{sb1}</td><td class=\"n\">{sg}</td></tr>\n");
                first = false;
            }
        }

        h.Append("</tbody></table>\n");
    }
}
