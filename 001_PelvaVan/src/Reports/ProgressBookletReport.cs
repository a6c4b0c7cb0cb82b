/*
 * Builds a per-student, landscape progress booklet as HTML. For each selected student it writes a
 * cover sheet and then an inner sheet. The cover sheet holds the result date, a monthly attendance
 * grid and height and weight readings beside the school header and student details. The inner
 * sheet holds two term sections of subject grades next to notes on four further skill areas.
 * ExtraCss embeds the page background and the signature image as data URIs, so the output needs no
 * external image files.
 */
using System.Globalization;
using System.Text;
using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.Reports;

public class ProgressBookletReport : Report
{
    public override string Title => "Report Card";
    public override string Description => "Progress booklet, scholastic marks & health";
    public override string Icon => "\xE8AF";
    public override bool Landscape => true;
    public override bool PerStudent => true;
    public override string Category => "After saving grades";

    protected override string ExtraCssFile => "progress-booklet.css";

    /// <summary>
    /// Each id is the key passed to the term note's Get, and each name is the label printed next to
    /// it in the side table of every term section.
    /// </summary>
    private static readonly (int id, string name)[] OtherSkillSubjects = new[]
    {
        (10, "Work Experience"), (11, "Art Education"), (12, "Health & Physical Education"), (13, "Readiness for Examination")
    };

    /// <summary>
    /// Virtual so that a derived report can supply a different background image for the whole page.
    /// </summary>
    protected virtual string OuterBackground => "portrat.jpg";

    /// <summary>
    /// An uploaded "principalSignature" image in d.Images takes priority over the bundled
    /// signature.jpg.
    /// </summary>
    protected override string ExtraCss(ReportData d, ReportOptions o)
    {
        string bg = ImageDataUri(OuterBackground, "image/jpeg");
        string sig = d.Images.TryGetValue("principalSignature", out var ps) ? ps : ImageDataUri("signature.jpg", "image/jpeg");
        return "@page { background-image: url('" + bg + "') !important; background-size: 100% 100%; } .slb-inner-cover { background-image: url('" + sig + "'); }";
    }

    protected override void Body(StringBuilder sb, ReportData d, ReportOptions o)
    {
        // With no StudentId option every student is printed; otherwise only the matching student,
        // which can leave the list empty.
        var students = o.StudentId == null ? d.Students : d.Students.Where(s => s.StudentID == o.StudentId).ToList();
        foreach (var s in students)
        {
            CoverPage(sb, d, s);
            InnerPage(sb, d, s);
        }
        if (students.Count == 0) sb.Append("<p>No students found.</p>");
    }

    private static void CoverPage(StringBuilder sb, ReportData d, Student s)
    {
        sb.Append("<div class=\"slb-page slb-landscape\">");
        CoverBlock(sb, d, s);
        BackBlock(sb, d, s);
        sb.Append("</div>");
    }

    /// <summary>
    /// The result date shows "NA" when it cannot be parsed. Every month whose working-day count is
    /// missing or zero shows "NA" for both working days and attendance.
    /// </summary>
    private static void CoverBlock(StringBuilder sb, ReportData d, Student s)
    {
        sb.Append("<div class=\"slb-inner-cover\">");
        string rd = Disp(d.Year.resultDate);
        d.Attendance.TryGetValue(s.StudentID, out var pres);
        // A student with no attendance record gets twelve nulls, so the grid still renders all
        // months.
        var att = pres?.Months ?? new double?[12];
        var wd = d.WorkingDays.Months;
        sb.Append($"<div style=\"text-align: center; margin-bottom: 6px;\"><b>-Result Date: {Report.H(rd)}-</b></div>");
        sb.Append("<h4>Attendance</h4>");
        sb.Append("<table class=\"attendance\"");
        sb.Append(" align=\"center\">");
        // Twelve months, three per row, produce four rows: a row opens when i is 0, 3, 6 or 9 and
        // closes when i is 2, 5, 8 or 11.
        for (int i = 0; i < 12; i++)
        {
            if (i % 3 == 0) sb.Append("<tr>");
            sb.Append($"<th>{Report.H(Presenty.MonthNames[i])}<br /><span style=\"font-style: normal;\">{(wd[i].HasValue && wd[i] > 0 ? Report.N(wd[i]) : "NA")}</span><br /> <span style=\"font-style: normal;\">{(wd[i].HasValue && wd[i] > 0 ? Report.N(att[i]) : "NA")}</span></th>");
            if (i % 3 == 2) sb.Append("</tr>");
        }
        sb.Append("</table>");
        if (!string.IsNullOrWhiteSpace(d.Year.proCardMsg))
            sb.Append($"<div style=\"text-align: left; padding: 3px 5px;\"><b>{Report.H(d.Year.proCardMsg)}</b></div>");
        sb.Append("<h4>Health</h4>");
        sb.Append($"<table class=\"attendance\" align=\"center\"><tr><th>{L.Pick("Date", "ദിവസം")}</th><th>{L.Pick("Height (cm)", "ഉയരം (cms)")}</th><th>Weight (kg)</th></tr>");
        HealthRow(sb, "BEGINNING", s.Height, s.Weight);
        HealthRow(sb, "MID", s.Height2, s.Weight2);
        sb.Append("</table>");
    }

    private static void HealthRow(StringBuilder sb, string label, int? height, int? weight)
    {
        sb.Append($"<tr><th><span style=\"font-size:90%\">{Report.H(label)}</span></th>");
        sb.Append($"<th style=\"font-weight: normal;\">{Report.N(height)}</th>");
        sb.Append($"<th style=\"font-weight: normal;\">{Report.N(weight)}</th></tr>");
    }

    private static void BackBlock(StringBuilder sb, ReportData d, Student s)
    {
        var school = d.School;
        sb.Append("<div style=\"font-size: 14px; font-weight: bold;\" align=\"center\">");
        sb.Append($"<div>{Report.H(school.UDISE)}</div>");
        sb.Append($"<div>{Report.H(school.SchoolName)}</div>");
        sb.Append($"<div>{Report.H(school.address)}</div>");
        sb.Append($"<div><br />PROGRESS BOOKLET: ACADEMIC YEAR {Report.H(d.YearText)}<br /></div>");
        sb.Append("</div>");
        sb.Append("<table class=\"table tab2\" width=\"100%\">");
        Row2(sb, "Student ID:", s.StudentSaralID, true, "NA");
        Row2(sb, "Name:", s.StudentName, false, "NA");
        Row(sb, "Roll No:", s.RollNo(d.Sem)?.ToString(), "Reg No:", s.RegNo, true);
        Row(sb, "Class:", d.ClassName, "Div:", d.DivText, false);
        Row(sb, "Date Of Birth:", s.Dob?.ToString("dd-MM-yyyy"), "Age:", Age(s.Dob, d), true);
        Row(sb, "Mother Tongue:", s.MotherTongue, "Medium:", s.Medium, false);
        Row2(sb, "Mother:", s.MotherName, false, "NA");
        Row2(sb, "Father:", s.FatherName, false, "NA");
        Row2(sb, "Local Address:", s.Address, false);
        sb.Append("</table>");
    }

    /// <summary>
    /// A blank or whitespace value prints the fallback; any other value is printed trimmed. "Local
    /// Address:" passes no fallback, so a missing address leaves an empty cell.
    /// </summary>
    private static void Row2(StringBuilder sb, string k, string value, bool full = false, string fallback = "")
        => sb.Append($"<tr><th><strong>{Report.H(k)}</strong></th><th{(full ? " colspan=\"3\"" : "")}>{Report.H(string.IsNullOrWhiteSpace(value) ? fallback : value.Trim())}</th></tr>");

    private static void Row(StringBuilder sb, string k1, string v1, string k2, string v2, bool full = false)
        => sb.Append($"<tr><th><strong>{Report.H(k1)}</strong></th><th{(full ? " colspan=\"3\"" : "")}>{Report.H(v1)}</th><th><strong>{Report.H(k2)}</strong></th><th{(full ? " colspan=\"3\"" : "")}>{Report.H(v2)}</th></tr>");

    /// <summary>
    /// Counts whole months from birth up to the result date, or up to today if the result date does
    /// not parse. For example, a birth date of 2015-08-20 and a result date of 2024-03-15 give 9*12
    /// + 3 - 8 - 1 = 102 months, which prints as "8Y 6M". A birth date after that reference date
    /// prints "NA".
    /// </summary>
    private static string Age(DateTime? dob, ReportData d)
    {
        if (dob == null) return "NA";
        DateTime to = DateTime.TryParse(d.Year.resultDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var r) ? r : DateTime.Today;
        int months = (to.Year - dob.Value.Year) * 12 + to.Month - dob.Value.Month - (to.Day < dob.Value.Day ? 1 : 0);
        return months < 0 ? "NA" : $"{months / 12}Y {months % 12}M";
    }

    /// <summary>
    /// Both term sections share one inner page, each followed by its own page-break div.
    /// </summary>
    private static void InnerPage(StringBuilder sb, ReportData d, Student s)
    {
        sb.Append("<div class=\"slb-inner-page slb-landscape\">");
        Subjects(sb, d, s, 1, 1.1);
        Subjects(sb, d, s, 2, 146.6);
        sb.Append("</div>");
    }

    private static void Subjects(StringBuilder sb, ReportData d, Student s, int term, double date)
    {
        // Ps formats the value with two decimals, so 1.1 prints as "1.10" and 146.6 as "146.60".
        sb.Append($"<div align=\"center\"><b>{Ps(date)}</b></div>");
        sb.Append($"<p><b>{(term == 1 ? "I" : "II")} TERM PROGRESS REPORT</b></p>");
        sb.Append($"<table width=\"100%\" style=\"border-collapse:collapse;font-size:9pt\"><tr><th width=\"20%\">{L.Pick("Student Name:", "കുട്ടിയുടെ പേര്")}</th><th width=\"20%\">{Report.H(s.StudentName)}</th>");
        sb.Append($"<th width=\"20%\">Class:</th><th width=\"15%\">{Report.H(d.ClassName)}</th>");
        sb.Append($"<th width=\"15%\">Div:</th><th width=\"10%\">{Report.H(d.DivText)}</th>");
        sb.Append($"<th width=\"20%\">Roll No:</th><th width=\"20%\">{s.RollNo(term)}</th></tr></table>");

        var note = d.Note(term, s.StudentID);
        var all = d.AllSubjects;
        sb.Append("<table class=\"marksEvaluation\" align=\"center\"><caption style=\"color:red\">Assesments: A: Adequate, M: Moderate, C: Competent, P: Proficient, NA: Not Applicable</caption>");
        sb.Append("<tr><th>Subject:</th><th>Grade</th>");
        for (int i = 0; i < all.Count; i++)
        {
            var sub = all[i];
            // A grade is looked up only for subjects that d.Teaches reports; for any other subject
            // the grade cell stays empty.
            var e = d.Teaches(sub.SubjectID) ? d.Mark(term, s.StudentID, sub.SubjectID) : null;
            sb.Append($"<tr><th>{i + 1}. {Report.H(sub.CardName(d.Std))}</th><td class=\"text-center\">{(e?.Grd == null ? "" : Report.H(d.GradeText(e.Grd)))}</td>");
            // The side table of skill notes is attached to the first subject row with rowspan
            // equal to the subject count, so it spans the whole list. With no subjects at all, the
            // side table is not written.
            if (i == 0)
            {
                sb.Append($"<th rowspan=\"{all.Count}\"><table class=\"workStrucural\" align=\"center\" width=\"100%\"><tbody>");
                foreach (var r in OtherSkillSubjects)
                {
                    string cmt = note?.Get(r.id);
                    // A missing note, or a blank comment for that id, prints "NA".
                    sb.Append($"<th style=\"width: 50%\"><b>{Report.H(r.name)}</b></th><td style=\"\">{Report.H(string.IsNullOrWhiteSpace(cmt) ? "NA" : cmt)}</td></tr>");
                }
                sb.Append("</tbody></table></th>");
            }
            sb.Append("</tr>");
        }
        sb.Append("</table>");
        sb.Append("<br />");
        sb.Append("<div class=\"slb-pagebreak\"></div>");
    }

    private static string Ps(double v) => v.ToString("#.00", CultureInfo.InvariantCulture) + " പ്രവർത്തി ദിവസം";

    /// <summary>
    /// A null or unparseable date string gives "NA"; otherwise it reformats as day-month-year, so
    /// "2024-03-15" becomes "15-03-2024".
    /// </summary>
    private static string Disp(string isoDate)
        => DateTime.TryParse(isoDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("dd-MM-yyyy") : "NA";
}
