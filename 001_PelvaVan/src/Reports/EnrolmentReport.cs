/*
 * Renders a landscape enrolment count page. The first table splits the selected class's students
 * into boys, girls and total across caste columns. The second table has one row per class in
 * `d.SchoolData`, giving boys and girls per caste plus totals, and ends with a school-wide total
 * row. Both tables share one column set built from the whole school, so their columns line up.
 */
using System.Text;
using PelvaVan.Models;
using static PelvaVan.Reports.Report;

namespace PelvaVan.Reports;

public class EnrolmentReport : ClassListReport {
    public override string Title => "इयत्ता व जात निहाय प्रवेशित मुलांची संख्या";
    public override string Description => "प्रशासनासमोर मुले/मुली संख्या.";
    public override string Icon => "📊";
    // Wide → landscape.
    public override bool Landscape => true;
    protected override string ExtraCssFile => "enrolment.css";

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o) {
        h.Append("<div class=\"page landscape\">");
        Header(h, d, "इयत्ता व जात निहाय प्रवेशित मुलांची संख्या", $"{d.SemText(d.Sem)} {d.YearText}");

        // every student the school holds this semester, across all its classes
        var students = d.SchoolData.SelectMany(sd => sd.StudentsFor(d.Sem)).ToList();
        // Only categories held by at least one student anywhere in the school become columns, in
        // `d.Castes` order. The class table can therefore show zero columns for castes absent from
        // that class.
        var castes = d.Castes.Where(c => students.Any(s => s.CastCat == c.ID)).ToList();
        // This is true when some student's `CastCat` matches no listed category. It adds a
        // no-record column to both tables.
        var anyNone = students.Any(s => castes.All(c => c.ID != s.CastCat));

        h.Append($"<h2>इयत्ता {H(d.ClassName)} तुकडी {H(d.DivText)}</h2>");
        h.Append("<table><thead><tr><th></th>");
        foreach (var c in castes)
            h.Append($"<th>{H(c.Short ?? c.Text)}</th>");
        if (anyNone) h.Append("<th>नोंद नाही</th>");
        h.Append("<th>एकूण</th></tr></thead><tbody>");
        // The first table counts only the selected class, through `d.StudentsFor(d.Sem)`, not the
        // whole-school list.
        Row(h, d.StudentsFor(d.Sem), castes, anyNone);
        h.Append("</tbody></table>");

        h.Append("<br>");
        h.Append("<table><thead><tr><th rowspan=2>इयत्ता</th><th rowspan=2>तुकडी</th>");
        foreach (var c in castes)
            h.Append($"<th colspan=2>{H(c.Short ?? c.Text)}</th>");
        if (anyNone)
            h.Append("<th colspan=2>नोंद नाही</th>");
        h.Append("<th colspan=3>एकूण</th></tr><tr>");
        // Each caste, plus the no-record column when present, gets a boys/girls pair of
        // sub-headers. For example, 3 castes with `anyNone` give 4 pairs before the three total
        // columns.
        for (int i = 0; i < castes.Count + (anyNone ? 1 : 0); i++) h.Append("<th>मुले</th><th>मुली</th>");
        h.Append("<th>मुले</th><th>मुली</th><th>एकूण</th></tr></thead><tbody>");

        foreach (var sd in d.SchoolData)
            Row(h, H(sd.ClassName), H(sd.DivText), sd.StudentsFor(d.Sem), castes, anyNone, "");
        // The total row reuses the school-wide list, which was built from the same per-class
        // `StudentsFor` calls. Its cells therefore equal the column sums of the rows above.
        Row(h, "एकूण", "", students, castes, anyNone, "total");
        h.Append("</tbody></table>");

        Signatures(h, d, "मुख्याध्यापक");
        h.Append("</div>");
    }

    /// <summary>
    /// Because `castes` keeps every category some student uses, this is true only for students
    /// whose `CastCat` is missing from `d.Castes` altogether.
    /// </summary>
    static bool NoneOf(Student s, List<Lookup> castes) => castes.All(c => c.ID != s.CastCat);

    static void Row(StringBuilder h, List<Student> g, List<Lookup> castes, bool anyNone) {
        // This makes three passes over the same group: boys (`!IsGirl`), girls, and everyone. Only
        // the third pass gets the `total` row class.
        foreach (var (label, part) in new[] { ("मुले", (Func<Student, bool>)(s => !s.IsGirl)), ("मुली", (Func<Student, bool>)(s => s.IsGirl)), ("एकूण", (Func<Student, bool>)(_ => true)) }) {
            var rows = g.Where(part).ToList();
            h.Append($"<tr class=\"{(label == "एकूण" ? "total" : "")}\"><td>{label}</td>" + string.Concat(castes.Select(c => $"<td>{rows.Count(s => s.CastCat == c.ID)}</td>")) + (anyNone ? $"<td>{rows.Count(s => NoneOf(s, castes))}</td>" : ""));
            h.Append($"<td class=\"tot\">{rows.Count}</td></tr>");
        }
    }
    static void Row(StringBuilder h, string cls, string div, List<Student> g, List<Lookup> castes, bool anyNone, string label) {
        // `IsGirl` splits the group in two, so `boys + girls` always equals `g.Count`.
        var boys = g.Count(s => !s.IsGirl); var girls = g.Count(s => s.IsGirl);
        h.Append($"<tr class=\"{label}\"><td>{cls}</td><td>{div}</td>" + string.Concat(castes.Select(c => $"<td>{g.Count(s => s.CastCat == c.ID && !s.IsGirl)}</td><td>{g.Count(s => s.CastCat == c.ID && s.IsGirl)}</td>"))
            + (anyNone ? $"<td>{g.Count(s => NoneOf(s, castes) && !s.IsGirl)}</td><td>{g.Count(s => NoneOf(s, castes) && s.IsGirl)}</td>" : "") + $"<td class=\"tot\">{boys}</td><td class=\"tot\">{girls}</td><td class=\"tot\">{boys + girls}</td></tr>");
    }
}
