using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

/// <summary>
/// The class teacher's sheet of the test marks for every subject
/// taught to the class, one block per semester.
/// </summary>
public class TestMarksReport : TeacherRegister
{
    public override string Title => "Mid-term Test Marks";
    public override string Description => "Class teacher's sheet of every subject's test marks for the class.";
    public override string Icon => "📋";

    /// <summary>The PartWise slot reserved for the test.</summary>
    private const int TestSlot = 5;

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        foreach (var sem in Sems(d, o))
            TestSheet(h, d, sem, o);
    }

    /// <summary>
    /// The subjects that carry a test: a max set for it, or a test mark
    /// recorded for some student. A class that has neither anywhere falls
    /// back to the subjects numbered up to 6 rather than printing a blank page.
    /// </summary>
    private static List<Subject> TestedSubjects(ReportData d, int sem)
    {
        var students = d.StudentsFor(sem);
        // A recorded test mark of zero still counts, because only null is excluded; a max must be
        // above zero.
        var subjects = d.Subjects
            .Where(b => d.MaxFor(sem, b.SubjectID)?.Parts[TestSlot] is > 0
                     || students.Any(st => d.Mark(sem, st.StudentID, b.SubjectID)?.Parts[TestSlot] is not null))
            .ToList();
        // The fallback can still be empty when no subject has an ID of 6 or below.
        return subjects.Count > 0 ? subjects : [.. d.Subjects.Where(b => b.SubjectID <= 6)];
    }

    private static void TestSheet(StringBuilder h, ReportData d, int sem, ReportOptions o)
    {
        // The fallback is used only when the list is too short; a name that is present but blank
        // prints blank.
        var testName = d.ComponentNames.Length > TestSlot ? d.ComponentNames[TestSlot] : "Weekly Test";
        var subjects = TestedSubjects(d, sem);
        // Turning null into "" makes Head skip the teacher line, and the sign line gets an empty
        // name.
        var teacher = d.ClassTeacherFor(sem) ?? "";
        var role = d.ClassTeacherTitle(sem);

        h.Append("<div class='panel keep'>");
        Head(h, d, sem, "Mid-term Test Marks", null, role, teacher);

        h.Append("<div class='tbl'><table>");

        // Three header rows: the test across the subjects, each subject, then its max.
        h.Append($"<thead><tr class='hdr1'><th rowspan='3'>Sl.No.</th><th rowspan='3'>Name of the Learner</th><th rowspan='3'>Gender</th><th colspan='{subjects.Count}'>{H(testName)}</th><th rowspan='2'>Total</th></tr><tr>");
        foreach (var sub in subjects) h.Append($"<th class='sub'>{H(sub.Name)}</th>");
        h.Append("</tr><tr>");

        var total = 0;
        foreach (var sub in subjects)
        {
            var max = d.MaxFor(sem, sub.SubjectID)?.Parts[TestSlot];
            total += max ?? 0;
            h.Append($"<th>{MaxText(max)}</th>");
        }
        // Missing maxima add 0. Example: 20, 20, 25 gives "(65)"; with none set it prints "(—)".
        h.Append($"<th>({MaxText(total)})</th></tr></thead><tbody>");

        foreach (var st in d.StudentsFor(sem))
        {
            h.Append($"<tr><td class='s-no'>{st.RollNo(sem)}</td>" +
                     $"<td class='s-name'>{H(st.StudentName)}</td>" +
                     $"<td class='s-gen'>{H(Gender(d, st))}</td>");
            var rowTotal = 0;
            var any = false;
            foreach (var sub in subjects)
            {
                var v = d.Mark(sem, st.StudentID, sub.SubjectID)?.Parts[TestSlot];
                if (v is not null) { rowTotal += v.Value; any = true; }
                h.Append($"<td class='mk'>{Dash(v)}</td>");
            }
            // Unlike the part registers, there is no stored total here; the row total is always
            // the sum of entered marks.
            h.Append($"<td>{(any ? rowTotal.ToString() : "—")}</td></tr>");
        }

        // 4 + count covers Sl.No., Name, Gender, one column per subject and Total.
        if (d.StudentsFor(sem).Count == 0)
            h.Append($"<tr><td colspan='{4 + subjects.Count}' class='nostu'>No students in this class / division.</td></tr>");

        h.Append("</tbody></table></div>");
        Signs(h, d, sem, role, teacher);
        h.Append("</div>");
    }
}
