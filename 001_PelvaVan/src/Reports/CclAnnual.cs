using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

/// <summary>The whole-year columns of the grade result sheet: attendance and both terms' marks together.</summary>
internal abstract class CclAnnual : Report
{
    // Attendance over every month of the year, null when none is recorded.
    public static double? FullYearAttendanceText(ReportData d, Student s, int sem) => AnnualResultSheetReport.AttendanceDays(d, s);

    /// <summary>Per student and subject the marks and grade of both terms together, then the overall total,
    /// percentage and grade (AnnualCombined).</summary>
    public static void Append(StringBuilder sb, ReportData d, int sem, List<Student> students, List<Subject> subjects)
    {
        sb.Append("<table class=\"annual\"><tr><th></th><th></th>");
        foreach (var s in subjects) sb.Append($"<th>{Report.H(s.Name)}</th>");
        sb.Append("<th>एकूण</th><th>%</th><th></th></tr>");
        foreach (var st in students)
        {
            sb.Append($"<tr><td>{st.RollNo(sem)}</td><td>{Report.H(st.StudentName)}</td>");
            foreach (var s in subjects)
            {
                var (got, max, grade) = AnnualCombined.SubjectResult(d, st, s.SubjectID);
                sb.Append(max == 0 ? "<td></td>" : $"<td>{got} {Report.H(d.GradeText(grade))}</td>");
            }
            var (all, outOf, pct, g) = AnnualCombined.OverallResult(d, st);
            sb.Append(outOf == 0 ? "<td></td><td></td><td></td></tr>" : $"<td>{all}</td><td>{Report.N(pct)}</td><td>{Report.H(d.GradeText(g))}</td></tr>");
        }
        sb.Append("</table>");
    }
}
