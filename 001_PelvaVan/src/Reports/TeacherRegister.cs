using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

/// <summary>
/// Registers a teacher fills — one block per subject.
/// The common layout is here; each subclass supplies a title, which
/// columns it has and what goes in each one.
/// </summary>
public abstract class TeacherRegister : Report
{
    public override string Category => "Teacher";
    public override bool SupportsBothSemesters => true;
    protected override string ExtraCssFile => "Reports/Teacher/TeacherRegister.css";

    /// <summary>
    /// Both semesters print in order 1 then 2; otherwise only the semester already loaded in d is
    /// printed.
    /// </summary>
    protected static IEnumerable<int> Sems(ReportData d, ReportOptions o)
        => o.BothSemesters ? new[] { 1, 2 } : (IEnumerable<int>)new[] { d.Sem };

    /// <summary>Heading above a register block. Pass the subject as <paramref name="subject"/>;
    ///  leave it null when the register covers more than one.</summary>
    protected static void Head(StringBuilder h, ReportData d, int sem, string title,
        string? subject, string teacherLabel, string? teacher)
    {
        Header(h, d, title, d.SemText(sem) + " · " + d.YearText);
        var students = d.StudentsFor(sem);
        h.Append("<div class='head'>");
        h.Append($"<div>Class <strong>{H(d.ClassName)}</strong>  Div <strong>{H(d.DivText)}</strong></div>");
        if (subject is not null) h.Append($"<div>Subject <strong>{H(subject)}</strong></div>");
        // Any gender other than 2 counts as a boy, so Boys plus Girls always equals Enrolled, even
        // for unrecorded genders.
        h.Append($"<div>Enrolled <strong>{students.Count}</strong>   Boys <strong>{students.Count(b => b.Gender != 2)}</strong>  Girls <strong>{students.Count(b => b.Gender == 2)}</strong></div>");
        // A blank or whitespace teacher name leaves out the whole teacher line, label included.
        if (!string.IsNullOrWhiteSpace(teacher))
            h.Append($"<div class='grow'>{H(teacherLabel)} <strong>{H(teacher)}</strong></div>");
        h.Append("</div>");
    }

    /// <summary>The two signatures at the foot: the teacher and the HM.</summary>
    protected static void Signs(StringBuilder h, ReportData d, int sem,
        string teacherLabel, string? teacher)
    {
        h.Append($@"<div class='signs'>
          <div class='sign'><div class='line'></div><div>{H(teacherLabel)} · {H(teacher)}</div></div>
          <div class='sign'><div class='line'></div><div>Headmaster · {H(d.HeadMasterFor(sem))}</div></div>
        </div>");
    }

    /// <summary>
    /// Only codes 1 and 2 are fixed here; any other code takes its short text from d.
    /// </summary>
    protected static string Gender(ReportData d, Student st)
        => st.Gender == 2 ? "F" : st.Gender == 1 ? "M" : d.GenderShort(st.Gender);

    /// <summary>
    /// Only a missing mark becomes a dash; an entered zero prints as 0.
    /// </summary>
    protected static string Dash(int? v) => v?.ToString() ?? "—";
    /// <summary>
    /// Null, zero and negative maxima all print as a dash.
    /// </summary>
    protected static string MaxText(int? v) => v is > 0 ? v.Value.ToString() : "—";
}

public abstract class PartRegisterReport : TeacherRegister
{
    protected abstract bool Formative { get; }

    public override bool UsesAngled => true;

    public override string Icon => Formative ? "✍" : "🖊";

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        // This counts blocks, not marks: every subject prints a block for every semester, so the
        // empty notice shows only when d.Subjects has no entries.
        var printed = 0;
        foreach (var sem in Sems(d, o))
            foreach (var sub in d.Subjects)
            {
                PartCol(h, d, sem, sub, o);
                printed++;
            }

        if (printed == 0)
            h.Append("<div class='empty'>Nothing to print — no marks have been entered for this class yet.</div>");
    }

    /// <summary>One subject: header, one column per part, the max row, then a row per student.</summary>
    private void PartCol(StringBuilder h, ReportData d, int sem, Subject sub, ReportOptions o)
    {
        // FA takes the parts 0–7, SA the parts 8–10.
        var (first, count) = Formative ? (0, 8) : (8, 3);
        // The part's name comes from the component names; past their end it is blank.
        var names = d.ComponentNames;
        // Without this check, a short list of component names would throw on the higher part
        // indexes.
        string partName(int p) => p < names.Length ? names[p] : "";
        var max = d.MaxFor(sem, sub.SubjectID);
        var teacher = d.SubjectTeacherFor(sem, sub.SubjectID);

        h.Append("<div class='panel keep'>");
        Head(h, d, sem, Formative ? "Formative (FA) Marks" : "Summative (SA) Marks",
             sub.Name, "Subject-teacher:", teacher);

        // Columns: roll · name · gender · caste · part 1..N · total
        h.Append("<div class='tbl'><table><thead><tr class='hdr1'><th rowspan='2'>Sl.No.</th><th rowspan='2'>Name of the Learner</th><th colspan='2'>Gender</th>");
        for (var i = 0; i < count; i++) h.Append(Rot(partName(first + i), o, "c-mark"));
        h.Append(Rot("", o, "c-tot")).Append("</tr>");
        h.Append("<tr><th>G</th><th>C</th>");

        // Max row — every max is kept, the blank ones too.
        int total = 0;
        for (int i = 0; i < count; i++)
        {
            // Parts is indexed up to 10 for SA, so a max record needs at least 11 slots.
            var max_ = max?.Parts[first + i];
            // A missing part max adds nothing to the sum.
            total += max_ ?? 0;
            h.Append($"<th>{MaxText(max_)}</th>");
        }

        var totalMax = Formative ? max?.FET : max?.SET;
        // A positive stored term max wins; otherwise the part maxima are summed. Example: parts
        // 10, 10, 20 with a stored max of 0 prints "(40)".
        h.Append($"<th>({MaxText(totalMax is > 0 ? totalMax : total)})</th></tr></thead><tbody>");

        // Marks per part, then the total.
        var students = d.StudentsFor(sem);
        foreach (var st in students)
        {
            var mk = d.Mark(sem, st.StudentID, sub.SubjectID);
            h.Append($"<tr><td class='s-no'>{st.RollNo(sem)}</td>" +
                     $"<td class='s-name'>{H(st.StudentName)}</td>" +
                     $"<td class='s-gen'>{H(Gender(d, st))}</td>" +
                     $"<td class='s-gen'>{H(d.CasteShort(st.CastCat))}</td>");

            // Only entered parts are added; blank parts neither add nor count as zero.
            var rowTotal = 0;
            var any = false;
            for (int i = 0; i < count; i++)
            {
                var v = mk?.Parts[first + i];
                if (v is not null) { rowTotal += v.Value; any = true; }
                h.Append($"<td class='mk'>{Dash(v)}</td>");
            }

            // The stored term total is used when present.
            var avg = Formative ? mk?.FET : mk?.SET;
            // The stored term total is shown only when at least one part is entered, so a student
            // with no parts gets a dash even if a total is stored. Example: parts 4, blank, 6 with
            // no stored total gives 10.
            h.Append($"<td>{(any ? (avg ?? rowTotal).ToString() : "—")}</td></tr>");
        }

        // 5 + count covers Sl.No., Name, the G and C columns, the parts and Total.
        if (students.Count == 0)
            h.Append($"<tr><td colspan='{5 + count}' class='nostu'>No students in this class / division.</td></tr>");

        h.Append("</tbody></table></div>");
        Signs(h, d, sem, "Subject-teacher:", teacher);
        h.Append("</div>");
    }
}

public class FormativeRegisterReport : PartRegisterReport
{
    protected override bool Formative => true;
    public override string Title => "FA Register";
    public override string Description => "Term-1 marks, one column per weekly part, printed on half-sheets.";
}

public class SummativeRegisterReport : PartRegisterReport
{
    protected override bool Formative => false;
    public override string Title => "SA Register";
    public override string Description => "Term-2 marks, one column per part, printed on half-sheets.";
}
