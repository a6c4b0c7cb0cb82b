using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

/// <summary>The student-number column and the grade counts under the result sheet.</summary>
internal abstract class ResultSheetSummary : Report
{
    // The general-register number, when it is a number.
    public static int? StudentNumber(ReportData d, Student s, int sem) => int.TryParse(s.RegNo, out var n) ? n : null;

    /// <summary>Students per grade in each taught subject, then overall; the last cell counts the graded ones.</summary>
    public static void Append(StringBuilder sb, ReportData d, int sem, List<Student> students, List<Subject> subjects)
    {
        var grades = d.Grades.OrderByDescending(g => g.marks).ToList();
        sb.Append("<table class=\"summary\"><tr><th></th>");
        foreach (var g in grades) sb.Append($"<th>{Report.H(g.gradeText)}</th>");
        sb.Append("<th>एकूण</th></tr>");
        foreach (var s in subjects.Where(s => d.Teaches(s.SubjectID)))
            Row(sb, s.Name, grades, students.Select(st => d.Mark(sem, st.StudentID, s.SubjectID)?.Grd).ToList());
        Row(sb, "एकूण", grades, students.Select(st => d.Overall(sem, st.StudentID).Percent is double p ? d.GradeFor(p) : null).ToList());
        sb.Append("</table>");
    }

    static void Row(StringBuilder sb, string name, List<Grade> grades, List<int?> got)
    {
        sb.Append($"<tr><td>{Report.H(name)}</td>");
        foreach (var g in grades) sb.Append($"<td class=\"c\">{got.Count(x => x == g.ID)}</td>");
        sb.Append($"<td class=\"c\">{got.Count(x => x != null)}</td></tr>");
    }
}
