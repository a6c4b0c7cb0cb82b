/*
 * Builds an HTML annual exam card for each Std-5 or Std-8 student. Body picks the students and,
 * for each one, calls Header and then Exams. Header writes the identity table, the age and the
 * monthly attendance. Exams takes subject rows from Cells and writes them with the total,
 * percentage, result and signature lines. Cells works out the pass marks and grace, and asks
 * GraceMarks.Effective whether any claimed grace may stand. If it may not, grace is dropped from
 * every marked subject.
 */
namespace PelvaVan.Reports;

using System.Globalization;
using System.Text;
using PelvaVan.Models;
using PelvaVan.Services;

/// <summary>
/// The annual exam card (વાર્ષિક પરીક્ષા કાર્ડ) for a Std-5 or Std-8
/// student: working days and attendance for each month, then the subject
/// marks with pass mark and grace marks, graded subjects shown by grade.
/// </summary>
public class AnnualExamCardReport : Report
{
    /// <summary>
    /// The pass mark is Math.Ceiling(total * 0.35 - 1e-9). For example, total 100 gives 35 and
    /// total 50 gives 17.5, which rounds up to 18. The tiny subtraction keeps a product that
    /// floating point lands just above a whole number from being pushed up by one.
    /// </summary>
    public const double PassShare = 0.35;

    public override string Title => "Annual exam card";
    public override string Category => "Exams";
    public override string Description => "Per student annual exam card: 15 subjects and monthly attendance";
    public override string Icon => "IdCard";
    public override bool PerStudent => true;

    /// <summary>The classes this card exists for.</summary>
    public static readonly int[] ForStd = [5, 8];

    /// <summary>Subjects reported by grade rather than by marks.</summary>
    private static readonly int[] GradedSubjects = [7, 8, 9];

    protected override string ExtraCssFile => "annual-exam-card.css";

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        // Any other class gets a single warning paragraph and no cards.
        if (!ForStd.Contains(d.Std))
        {
            h.Append($"<p class='warn'>The annual exam card is for Std 5 and Std 8; this is Std {H(d.ClassName)}.</p>");
            return;
        }
        // Without a StudentId, every student from StudentsFor(2) is printed. With one,
        // StudentsFor(2) is searched before StudentsFor(1) and only the first match is kept, so a
        // student listed in both prints once. An unknown id ends in the warning below.
        var students = o.StudentId is null
            ? d.StudentsFor(2)
            : d.StudentsFor(2).Concat(d.StudentsFor(1)).Where(s => s.StudentID == o.StudentId).Take(1).ToList();
        if (students.Count == 0) { h.Append("<p class='warn'>No students to print.</p>"); return; }
        foreach (var s in students)
        {
            // Header opens the ec-card div and Exams closes it, so the two must run as a pair and
            // in this order.
            Header(h, d, s);
            Exams(h, d, s);
        }
    }

    /// <summary>The current resultDate, or null when it's blank/unparsable (never throws).</summary>
    private static DateTime? YearEnd(ReportData d)
        => DateTime.TryParse(d.Year.resultDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;

    private static void Header(StringBuilder h, ReportData d, Student s)
    {
        var age = "";
        if (s.Dob is { } birth)
        {
            // Age is measured on the result date when it parses, otherwise on today's date.
            var on = YearEnd(d) ?? DateTime.Today;
            // Whole months between the dates, one less when the day of month is not yet reached.
            // For example, born 15-08-2012 and measured on 31-03-2025 gives 13*12 + 3 - 8 = 151,
            // which is 12 years 7 months. Measured on 10-03-2025 instead, it gives 150.
            var months = (on.Year - birth.Year) * 12 + on.Month - birth.Month - (on.Day < birth.Day ? 1 : 0);
            // A birth date after the measuring date gives negative months and leaves the age
            // blank.
            if (months >= 0) age = $"{months / 12} years {months % 12} months";
        }
        h.Append($"""
            <div class='ec-card'>
              <table class='ec-head'>
                <tr>
                  <td colspan='3'><b>Result Master:</b> {H(d.School.UDISE)}{H(d.School.SchoolName)}</td>
                  <td colspan='2'><b>મૂલ્યાંકન વર્ષ:</b> {H(d.YearText)}</td>
                </tr>
                <tr>
                  <td colspan='3'><b>વિદ્યાર્થીનું નામ:</b> {Val("વિદ્યાર્થીનું નામ", s.StudentName, true)}</td>
                  <td colspan='2'><b>સરલ ID:</b> {Val("સરલ ID", s.StudentSaralID)}</td>
                </tr>
                <tr>
                  <td><b>જનરલ નંબર:</b> {Val("જનરલ નંબર", s.RollNo(2)?.ToString() ?? s.RollNo(1)?.ToString())}</td>
                  <td><b>રજી. નં:</b> {Val("રજી. નં", s.RegNo)}</td>
                  <td><b>ધોરણ:</b> {Val("ધોરણ", d.ClassName)}</td>
                  <td><b>વિભાગ:</b> {Val("વિભાગ", d.DivText)}</td>
                  <td><b>માધ્યમ:</b> {Val("માધ્યમ", s.Medium)}</td>
                </tr>
                <tr>
                  <td colspan='2'><b>જન્મ તારીખ:</b> {Val("જન્મ તારીખ", s.Dob?.ToString("dd-MM-yyyy"))}</td>
                  <td><b>માતૃભાષા:</b> {Val("માતૃભાષા", s.MotherTongue)}</td>
                  <td colspan='2'><b>ઉંમર:</b> {Val("ઉંમર", age)}</td>
                </tr>
                <tr><td colspan='5'><b>માતાનું નામ:</b> {Val("માતાનું નામ", s.MotherName)}</td></tr>
                <tr><td colspan='5'><b>પિતાનું નામ:</b> {Val("પિતાનું નામ", s.FatherName)}</td></tr>
                <tr><td colspan='5'><b>સરનામું:</b> {Val("સરનામું", s.Address)}</td></tr>
              </table>
              <table class='ec-att'>
                <tr><th>મહિનો</th>
            """);
        // Month headings, then the working days and the days present for each month.
        foreach (var month in new[] { "જૂન", "જુલાઈ", "ઓગસ્ટ", "સપ્ટેમ્બર", "ઓક્ટોબર", "નવેમ્બર", "ડિસેમ્બર", "જાન્યુઆરી", "ફેબ્રુઆરી", "માર્ચ", "એપ્રિલ", "મે" })
            h.Append($"<th>{month}</th>");
        // Both arrays are read by index 0 to 11 in the same June-to-May order as the headings
        // above.
        var working = d.WorkingDays.Months;
        // A student with no attendance entry gets twelve nulls, which print as 0.
        var present = d.Attendance.TryGetValue(s.StudentID, out var p) ? p.Months : new double?[12];
        h.Append("</tr><tr><th>કામના દિવસ</th>");
        for (var i = 0; i < 12; i++)
            h.Append($"<td>{(working[i] > 0 ? N(working[i]) : "")}</td>");
        h.Append("</tr><tr><th>હાજર દિવસ</th>");
        for (var i = 0; i < 12; i++)
            h.Append($"<td>{(working[i] > 0 ? N(present[i] ?? 0) : "")}</td>");
        h.Append("</tr></table>");
    }

    /// <summary>One cell of the header table: a label and its form-filled value.</summary>
    internal static string Val(string label, string? value, bool wide = false)
        => $"{H(label)} : <span class='val{(wide ? " wide" : "")}'>{H(value)}</span>";

    /// <summary>One subject row of the card: a grade on the graded subjects, marks, pass mark and grace otherwise.</summary>
    private sealed record Cell(Subject Subject, int? Min, int? Max, int? Got, bool Absent, bool? Pass, string? Grade, int Grace = 0)
    {
        /// <summary>
        /// Null whenever Got is null (absent, graded or unmarked rows), because adding to a null
        /// int? yields null.
        /// </summary>
        public int? WithGrace => Got + Grace;
    }

    /// <summary>The subject rows of a student card, graded subjects last; grace is dropped when it isn't effective.</summary>
    private static List<Cell> Cells(ReportData d, Student s)
    {
        var cells = new List<Cell>();
        // Only subjects with ID 9 or below, in ID order.
        foreach (var sub in d.AllSubjects.Where(x => x.SubjectID <= 9).OrderBy(x => x.SubjectID))
        {
            // Untaught subjects get a row with Max null. This keeps them out of totals, pass
            // checks and grace.
            if (!d.Teaches(sub.SubjectID)) { cells.Add(new(sub, null, null, null, false, null, null)); continue; }
            var row = d.Mark(2, s.StudentID, sub.SubjectID);
            if (GradedSubjects.Contains(sub.SubjectID))
            {
                // Graded subjects: the stored grade, else the one the mark earns.
                var grade = row?.Grd ?? (row?.Cent is { } c ? d.GradeFor(c) : null);
                cells.Add(new(sub,
                    null, null, null, false, null,
                    row is { HasAnyMark: true } && grade is not null ? d.GradeText(grade) : null));
                continue;
            }
            // The maximum is the sum of the parts after the eighth, with null parts counted as
            // zero. A missing maximum gives total 0 and a blank row like an untaught subject.
            var max = d.MaxFor(2, sub.SubjectID)?.Parts;
            var total = max?.Skip(8).Sum(p => p ?? 0) ?? 0;
            if (total == 0) { cells.Add(new(sub, null, null, null, false, null, null)); continue; }
            var min = (int)Math.Ceiling(total * PassShare - 1e-9);
            // The paper's parts after the first eight; with none entered the
            // subject counts as absent and fails.
            var marks = row?.Parts.Skip(8).ToArray();
            var missing = marks is null || marks.All(p => p is null);
            // The stored SET total is used when present, otherwise the sum of the entered parts.
            int? got = missing ? null : row!.SET ?? marks!.Sum(p => p ?? 0);
            // A negative ExMark is treated as no grace.
            var grace = missing ? 0 : Math.Max(0, row!.ExMark ?? 0);
            // Pass counts grace. For example, a pass mark of 35 with 30 got and 5 grace passes.
            cells.Add(new(sub, min, total, got, missing, !missing && got + grace >= min, null, grace));
        }
        var papers = cells.Where(c => c.Max is not null)
            .Select(c => new GraceMarks.Paper { SubjectId = c.Subject.SubjectID, Subject = c.Subject.Name, Max = c.Max!.Value, Got = c.Got, Grace = c.Grace })
            .ToList();
        // If grace is claimed anywhere and GraceMarks.Effective rejects the set of papers, every
        // marked row loses its grace and Pass is recomputed from Got alone.
        if (papers.Any(p => p.Grace > 0) && !GraceMarks.Effective(papers))
            cells = cells.Select(c => c.Max is null ? c : c with { Grace = 0, Pass = !c.Absent && c.Got >= c.Min }).ToList();
        // OrderBy is stable, so each group keeps its ID order and graded subjects end up as one
        // block at the end.
        return cells.OrderBy(c => GradedSubjects.Contains(c.Subject.SubjectID) ? 1 : 0).ToList();
    }

    private static void Exams(StringBuilder h, ReportData d, Student s)
    {
        var cells = Cells(d, s);
        var marked = cells.Where(c => c.Max is not null).ToList();
        // Totals include grace. An absent subject adds 0 marks but keeps its Max.
        var got = marked.Sum(c => c.WithGrace ?? 0);
        var max = marked.Sum(c => c.Max ?? 0);
        // Rounded to one decimal. For example, 412 out of 600 gives 68.666…, shown as 68.7.
        var pct = max > 0 ? Math.Round(got * 100.0 / max, 1) : 0;
        // Every marked subject must pass. A card with no marked subjects shows a fail.
        var passed = marked.Count > 0 && marked.All(c => c.Pass == true);
        // When all marked subjects share one maximum, the heading says "Out of" that value and the
        // rows leave out "/ max".
        var commonMax = marked.Select(c => c.Max).Distinct().Count() == 1 ? marked[0].Max : null;
        var outOf = commonMax is { } g ? $"Out of {g}" : "";
        // A missing roll number becomes 0, which prints blank.
        var roll = s.RollNo(2) ?? s.RollNo(1) ?? 0;

        h.Append($"""
            <table class='ec-marks'>
            <tr><td colspan='5' class='ec-exam' style='text-align:left'>
              <b>શાળાનું નામ:</b> {H(d.School.SchoolName)} &nbsp;&nbsp;<b>UDISE:</b> {H(d.School.UDISE)}<br/>
              <b>વિદ્યાર્થીનું નામ:</b> {H(s.StudentName)} &nbsp;&nbsp;<b>શૈક્ષણિક વર્ષ:</b> {H(d.YearText)}<br/>
              <b>ક્રમાંક:</b> {(roll > 0 ? roll.ToString() : "")} &nbsp;&nbsp;<b>ધોરણ:</b> {H(d.ClassName)} &nbsp;<b>વિભાગ:</b> {H(d.DivText)}<br/>
              {outOf}
            </td></tr>
            <tr><th>વિષય</th><th>પાસિંગ ગુણ</th><th>મેળવેલ ગુણ</th><th>કૃપાગુણ</th><th>પરિણામ</th></tr>
            <tbody>
            """);

        var n = 0;
        var gradedCount = cells.Count(c => GradedSubjects.Contains(c.Subject.SubjectID));
        var firstGrade = true;
        foreach (var c in cells)
        {
            n++;
            var graded = GradedSubjects.Contains(c.Subject.SubjectID);
            h.Append($"<tr><td>{n}. {H(c.Subject.Name)}</td>");
            if (graded)
            {
                h.Append($"<td colspan='2' class='ec-gr'>{H(c.Grade ?? "—")}</td>");
                // One continuous note cell beside all the graded rows.
                if (firstGrade) h.Append($"<td colspan='2' rowspan='{gradedCount}' class='ec-note'>મુખ્ય અને મૂલ્યાંકનની હકિકત</td>");
                firstGrade = false;
            }
            else if (c.Max is null)
            {
                // Untaught or unmarked subjects fill the four columns with a blank.
                h.Append("<td colspan='4'>&nbsp;</td>");
            }
            else
            {
                var marks = c.Absent ? "ગેરહાજર" : c.WithGrace.ToString();
                // Rows with grace show the raw marks plus the grace, beside the combined figure in
                // the marks column.
                var grace = c.Grace <= 0 ? "—" : $"({c.Got} + {c.Grace})";
                var shown = commonMax is not null || c.Absent ? marks : $"{marks} / {c.Max}";
                // A null Pass (absent row) prints as fail.
                h.Append($"<td>{c.Min}</td><td>{shown}</td><td>{grace}</td><td>{(c.Pass == true ? "પાસ" : "નાપાસ")}</td>");
            }
            h.Append("</tr>");
        }

        // The issue date is the result date, or blank when that doesn't parse.
        var issued = YearEnd(d)?.ToString("dd-MM-yyyy") ?? "";
        h.Append($"""
            <tr><td colspan='3' class='ec-pct'><b>{got}</b></td><td colspan='2'>ટકા : <b>{pct.ToString("0.0", CultureInfo.InvariantCulture)}</b></td></tr>
            </tbody></table>
            <table class='ec-sign'><tr>
              <td><b>ક્યા તારીખે ઈશ્યુ કરવામાં આવ્યું :</b> {H(issued)}</td>
              <td class='ec-result'><b>પરિણામ :</b> <span class='hand'>{(passed ? "પાસ" : "નાપાસ")}</span></td>
              <td><b>{H(d.ClassTeacherTitle(2))}</b><br/><span class='hand'>{H(d.ClassTeacherFor(2))}</span></td>
              <td><b>આચાર્યશ્રીની સહી</b><br/><span class='hand'>{H(d.HeadMasterFor(2))}</span></td>
            </tr></table>
            </div>
            """);
    }
}
