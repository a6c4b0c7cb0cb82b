/*
 * Writes one HTML block per selected semester and note head, listing each student's note for that
 * subject, and skips heads where no student has a non-blank note. Body runs the loops and counts
 * blocks; Sheet builds each block with the inherited Head and Signs helpers.
 */
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

/// <summary>
/// The subject-teacher's note for each student, one block per note head.
/// A head is printed only when some student has a note for it.
/// </summary>
public class SubjectNotesRegisterReport : TeacherRegister
{
    public override string Title => "Subject-teacher's Notes";
    public override string Description => "Each subject's note for every student, one block per subject.";
    public override string Icon => "📝";

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        var printed = 0;
        foreach (var sem in Sems(d, o))
            foreach (var head in d.NoteHeads)
            {
                var students = d.StudentsFor(sem);
                // A missing note record, a null Get result or whitespace-only text all count as no
                // note.
                if (!students.Any(st => !string.IsNullOrWhiteSpace(d.Note(sem, st.StudentID)?.Get(head.SubjectID))))
                    continue;

                Sheet(h, d, sem, head, students);
                printed++;
            }

        // Zero when there are no heads or every head in every semester was skipped.
        if (printed == 0)
            h.Append("<div class='empty'>Nothing to print — no subject-teacher's notes have been entered for this class yet.</div>");
    }

    private static void Sheet(StringBuilder h, ReportData d, int sem, Subject head, List<Student> students)
    {
        var teacher = d.SubjectTeacherFor(sem, head.SubjectID);
        h.Append("<div class='panel keep'>");
        Head(h, d, sem, "Marks and Grades", head.NoteName, "Subject-teacher:", teacher);

        h.Append("<div class='rows'>");
        foreach (var st in students)
        {
            var text = d.Note(sem, st.StudentID)?.Get(head.SubjectID);
            // Blank notes show a dash; other notes are trimmed before being passed through H.
            h.Append($"<div class='row'><span class='no'>{st.RollNo(sem)}</span>" +
                     $"<span class='nm'>{H(st.StudentName)}</span>" +
                     $"<span class='g'>{H(Gender(d, st))}</span>" +
                     $"<span class='note'>{(string.IsNullOrWhiteSpace(text) ? "—" : H(text.Trim()))}</span></div>");
        }
        h.Append("</div>");
        Signs(h, d, sem, "Subject-teacher:", teacher);
        h.Append("</div>");
    }
}
