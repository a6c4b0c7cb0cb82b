/*
 * Renders the semester-one report card as HTML, one card per learner in the class or only the
 * learner picked in the options. Body chooses the learners and hands each one to Card. Card writes
 * a profile block, a six-month attendance table, a graded subject table with note cells beside it,
 * and a signature line into the shared StringBuilder. Card reads the school, working days,
 * attendance, marks, grade scale, note heads and notes from ReportData, all for the fixed semester
 * held in Sem. Expand turns note text into escaped lines, splitting on "||" or line breaks.
 */
using System.Text;
using PelvaVan.Models;

// SemI report card body — per student: the Student's Profile, a Student's Attendance
// table for the semester's six months, the scholastic grades with a Student's Note
// head beside every three subjects, and the signature line.

namespace PelvaVan.Reports;

/// <summary>SemI scholastic report card — one card per learner.</summary>
public class Sem1CardReport : Report
{
    /// <summary>
    /// Every semester-keyed lookup on this card uses this number: the learner list, roll number,
    /// marks and note.
    /// </summary>
    private const int Sem = 1;

    public override string Title => "SemI Scholastic Report";
    public override string Category => "Scholastic report";
    public override string Description => "SemI report card — profile, attendance, scholastic tables, note and signatures. One or more students per portrait A4 page.";
    public override string Icon => "\ue865";
    public override bool Landscape => true;
    public override bool PerStudent => true;
    protected override string ExtraCssFile => "Reports_SemCard.css";

    // Each group of three subjects takes a Student's Note head.
    private static readonly int[] noteHeadSlots = [10, 11, 12];

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        var list = d.StudentsFor(Sem);
        // A StudentId in the options narrows the run to that one learner. An id not in the class
        // leaves the list empty, so the run falls through to the message below.
        if (o.StudentId != null)
            list = list.Where(s => s.StudentID == o.StudentId).ToList();
        if (list.Count == 0)
        { h.Append("<p class=\"sub\">No learners in this class.</p>"); return; }
        foreach (var st in list)
            Card(h, d, st);
    }

    // ---- data formatting ----------------------------------------------------------

    /// <summary>Age in years+months as of the card date; "—" without a DOB.</summary>
    private static string AgeOf(ReportData d, Student st)
    {
        if (st.Dob is not { } dob) return "—";
        // An empty or unparsable card date falls back to today. Parsing uses the invariant
        // culture, so the machine's locale does not change which date is read.
        var asOf = DateTime.TryParse(d.Year.proCardDate, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var cd) ? cd : DateTime.Today;
        // Age is counted in whole months between DOB and the card date, less one while that
        // month's birthday day has not yet been reached. For example, DOB 15-08-2010 on 10-06-2024
        // gives 168 - 2 - 1 = 165 months, shown as 13 Years 9 Months. A DOB after the card date
        // gives a negative count and "—".
        int months = (asOf.Year - dob.Year) * 12 + asOf.Month - dob.Month - (asOf.Day < dob.Day ? 1 : 0);
        return months < 0 ? "—" : $"{months / 12} Years {months % 12} Months";
    }

    /// <summary>Labelled cell for the profile; <paramref name="center"/> marks the learner's name.</summary>
    internal static string UnderlineCell(string label, string? value, bool center = false)
        => $"<span class=\"lerndet2\">{H(label)}</span>"
         + $"<span class=\"lerndet3\">:</span>"
         + $"<span class=\"lerndet4{(center ? " lerndet1" : "")}\">{H(value)}</span>";

    /// <summary>The note text for the card: one escaped line per line of the note.</summary>
    private static string Expand(string? s)
        => string.IsNullOrWhiteSpace(s) ? "&nbsp;"
            : string.Join("<br>", (s ?? "").Replace("||", "\n").Split('\n').Select(l => H(l.Trim())));

    /// <summary>One student's card.</summary>
    private static void Card(StringBuilder h, ReportData d, Student st)
    {
        // ---- Student's Profile ------------------------------------------------------
        h.Append(
            $"<div class=\"cardpage\"><div class=\"cardtab\"><span class=\"cardtd1\">UDISE code : {H(d.School.UDISE)}</span>"
          + $"<span class=\"cardtd2\">School Name : {H(d.School.SchoolName)}</span>"
          + $"<span class=\"cardtd3\">Year/Ed.Yr : {H(d.YearText)}</span>"
          + $"<span class=\"cardtd4\">{UnderlineCell("Learner's Name", st.StudentName, true)}</span>"
          + $"<span class=\"cardtd4\">{UnderlineCell("Sara.ID", st.StudentSaralID)}</span>"
          + $"<span class=\"cardtd6\">{UnderlineCell("Roll No", st.RollNo(Sem)?.ToString())}</span>"
          + $"<span class=\"cardtd7\">{UnderlineCell("Reg No", st.RegNo)}</span>"
          + $"<span class=\"cardtd6\">{UnderlineCell("Class", d.ClassName)}</span>"
          + $"<span class=\"cardtd7\">{UnderlineCell("Section", d.DivText)}</span>"
          + $"<span class=\"cardtd6\">{UnderlineCell("Medium", st.Medium)}</span>"
          + $"<span class=\"cardtd7\">{UnderlineCell("Date of Birth", st.Dob?.ToString("dd-MM-yyyy"))}</span>"
          + $"<span class=\"cardtd6\">{UnderlineCell("Mother Tongue", st.MotherTongue)}</span>"
          + $"<span class=\"cardtd7\">{UnderlineCell("Learner's Age", AgeOf(d, st))}</span>"
          + $"<span class=\"cardtd4\">{UnderlineCell("Mother's Name", st.MotherName)}</span>"
          + $"<span class=\"cardtd4\">{UnderlineCell("Father's Name", st.FatherName)}</span>"
          + $"<span class=\"cardtd4\">{UnderlineCell("Address", st.Address)}</span>"
          + "</div><table class=\"stutab\"><tr><th style=\"width:104px\">Student's Attendance</th>");

        // ---- Student's Attendance ----------------------------------------------------
        string[] months = ["Jun", "Jul", "Aug", "Sep", "Oct", "Nov"];
        foreach (var m in months) h.Append($"<th class=\"stutdcol\">{m}</th>");
        var workingDays = d.WorkingDays.Months;
        // A learner with no attendance record gets twelve empty months, which print as 0 present
        // rather than a dash.
        var presenty = d.Attendance.TryGetValue(st.StudentID, out var p) ? p.Months : new double?[12];
        h.Append("</tr><tr><th class=\"leftalign\">Number of School Working days</th>");
        // Only the first six entries are printed, matching the June–November headers. A
        // working-day count that is missing or not above zero shows "—".
        for (int i = 0; i < months.Length; i++)
            h.Append($"<td class=\"stutdrr\">{(workingDays[i] is > 0 ? N(workingDays[i]) : "—")}</td>");
        h.Append("</tr><tr><th class=\"leftalign\">Number of Days Present</th>");
        for (int i = 0; i < months.Length; i++)
            h.Append($"<td class=\"stutdrr\">{N(presenty[i] ?? 0)}</td>");
        h.Append("</tr></table>");

        // ---- the scholastic grades ----
        var subjects = d.AllSubjects.Where(s => s.SubjectID <= 9).OrderBy(s => s.SubjectID).ToList();
        // Only subjects numbered up to 9 are graded, in id order. A missing note for this learner
        // and semester leaves the note cells as a blank space.
        var note = d.Note(Sem, st.StudentID);

        h.Append("<table class=\"stutabmr\">");
        h.Append("<tr><th class=\"lrMain\" rowspan=\"2\">Scholastic</th>"
              + "<th class=\"grdh\">Grade</th><th class=\"grdh\">Grade</th><th class=\"grdh\">Grade</th></tr>");
        h.Append("<tr><th class=\"subh\"></th><th class=\"subh\"></th><th class=\"subh\"></th></tr>");
        for (int i = 0; i < subjects.Count; i++)
        {
            var s = subjects[i];
            string mark = "";
            // A subject the class does not take stays blank. Otherwise the stored grade is used,
            // and only when none is stored is one derived from the percentage through the grade
            // scale.
            if (d.Teaches(s.SubjectID))
            {
                var mk = d.Mark(Sem, st.StudentID, s.SubjectID);
                if (mk != null && mk.HasAnyMark && (mk.Grd ?? (mk.Cent != null ? d.GradeFor(mk.Cent.Value) : null)) is { } grd)
                    mark = d.GradeText(grd);
            }
            h.Append($"<tr><th class=\"grd5\">{s.SubjectID}.</th><th class=\"sublecent\">{H(s.Name)}</th>"
                  + $"<td class=\"grdtd\">{H(mark)}</td>");

            // A group's first row adds one cell spanning the group, so the following rows carry
            // only number, subject and grade cells.
            if (i % 3 == 0)
            {
                // the first subject of each group carries the note head and its remarks beside the group
                int slot = noteHeadSlots[Math.Min(i / 3, noteHeadSlots.Length - 1)];
                // Groups 0, 1 and 2 take note heads 10, 11 and 12, and any later group reuses 12
                // through Math.Min. A slot with no matching note head prints an empty head.
                var head = d.NoteHeads.FirstOrDefault(n => n.SubjectID == slot);
                // The rowspan is capped by the subjects left: nine subjects make three full
                // groups, while seven would end with a one-row group at i = 6.
                int cols = Math.Min(3, subjects.Count - i);
                h.Append($"<td class=\"remindr\" rowspan=\"{cols}\"><div class=\"remindr2\">{H(head?.Name ?? "")}</div>"
                      + $"{Expand(note?.Get(slot))}</td>");
            }
            h.Append("</tr>");
        }
        h.Append("</table>");

        h.Append("<br><div class=\"sign\"><span>Class Teacher's</span><span>Principal's</span></div>");
        h.Append("</div>");                                // /cardpage
    }
}
