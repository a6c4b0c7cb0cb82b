using System.Text;
using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.Reports;

/// <summary>
/// Holistic Progress Card, one per student, as a self-contained HTML page. Each card
/// holds a cover, identity and attendance, a grade key, two pages per domain, a year
/// summary and two closing pages: 18 pages per student.
///
/// The rubric, remark and statement text comes from the HPC bank (Models/HpcBank).
/// </summary>
public class HpcReport : Report
{
    public const int Pages = 18;
    public override string Title { get; } = "Holistic Progress Card Report";
    public override string Category { get; } = "Holistic Progress Card";
    public override string Description { get; } = "One holistic progress card per student, in the board layout: domain descriptions, indicator grid and board remarks.";
    public override string Icon { get; } = "MT:7103";
    public override bool PerStudent { get; } = true;

    protected override string ExtraCssFile { get; } = "report-hpc.css";

    private static readonly string[] ImageFiles = new[] { "BoardEmblem", "key", "banner", "yes", "partly", "notyet", "sun", "moon", "star", "tree", "cloud", "flower", "leaf", "bird", "fish", "kite", "boat" };

    protected override string ExtraCss(ReportData d, ReportOptions o) => string.Join("\n", ImageFiles.Select(f =>
        $".{f}{{background-image:url('{ImageDataUri("hpc-assets/" + f + ".jpg", "image/jpeg")}')}}"));

    public override double BottomMarginMm { get; } = 5;

    // MARK: - Page frame

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        if (!HpcBank.ForStd(d.Std))
        {
            h.Append("<p class=\"empty\">The holistic progress card is not available for " + H(d.ClassName) + ".</p>");
            return;
        }

        var students = o.StudentId != null
            ? d.StudentsFor(1).Concat(d.StudentsFor(2)).Concat(d.Students).Where(s => s.StudentID == o.StudentId).Take(1).ToList()
            : d.StudentsFor(2).Count > 0 ? d.StudentsFor(2) : d.Students;
        if (students.Count == 0) { h.Append("<p class=\"empty\">No students to print.</p>"); return; }

        var bank = HpcBank.Current;
        foreach (var st in students)
        {
            var c = new Ctx(d, st, d.HpcFor(st.StudentID), bank);
            Cover(h, c);
            IdentityPage(h, c);
            GradePage(h, c);
            for (var domain = 1; domain <= 6; domain++)
            for (var style = 1; style <= 2; style++)
                DomainPage(h, c, domain, style);
            YearSummary(h, c);
            Signature(h, c, 1);
            Signature(h, c, 2);
        }
    }

    /// <summary>Opens a sheet; the footer closes it.</summary>
    private static void Page(StringBuilder h, Ctx c, string kind = "")
    {
        c.Page++;
        h.Append($"<div class=\"a4 {kind}\">");
    }

    /// <summary>Footer and small page number, pinned to the foot of the sheet.</summary>
    private static void Footer(StringBuilder h, Ctx c)
    {
        var number = L.En ? $"Page {c.Page} of {Pages}" : $"পৃষ্ঠা {c.Page} পৰা {Pages}";
        h.Append($"<div class=\"ftr\"><span>{H(c.St.StudentName)}</span><span class=\"num\">{number}</span></div></div>");
    }

    // MARK: - Pages 1-3: cover, identity, grade key

    private static void Cover(StringBuilder h, Ctx c)
    {
        Page(h, c, "cover");
        h.Append($@"<div class=""coverText"">
          <p class=""year"">{H(c.D.YearText)}</p>
          <h1>{H(c.St.StudentName)}</h1>
          <p class=""school"">{H(c.D.School.SchoolName)}</p>
          <p class=""class"">{H(c.D.ClassName)}</p>
        </div>");
        Footer(h, c);
    }

    private static void IdentityPage(StringBuilder h, Ctx c)
    {
        var s = c.D.School;
        var extra = c.D.Extras.GetValueOrDefault(c.St.StudentID);
        var cluster = System.Text.RegularExpressions.Regex.Match(s.address ?? "", @" - (\d{6})$").Value;
        var roll2 = c.St.RollNo(2) ?? c.St.RollNo(1);
        var weight = c.St.Weight2 ?? c.St.Weight;
        var height = c.St.Height2 ?? c.St.Height;
        var photoSrc = c.D.Photo(c.St);
        var photo = photoSrc != null ? $"<img src=\"{photoSrc}\">" : "";

        Page(h, c, "identity");
        h.Append($@"<div class=""school"">
          <h2>{H(s.SchoolName)}</h2>
          <p>{H(s.address)}</p>
          <p>PIN: {H(cluster)} &nbsp; UDISE: {H(s.UDISE)}</p>
        </div>
        <div class=""pupil"">
          <p>APAAR ID: {H(c.St.Apaar)}</p>
          <div class=""photo"">{photo}</div>
          <p>Name: {H(c.St.StudentName)}</p>
          <p>Roll no: {N(roll2)}</p>
          <p>Student ID: {H(c.St.StudentSaralID)}</p>
          <p>Class: {Check(false, "Balvatika 1")} {Check(false, "Balvatika 2")} {Check(false, "Balvatika 3")} {Check(c.D.Std == 1, "Class 1")} {Check(c.D.Std == 2, "Class 2")}</p>
          <p>Section: {H(c.D.DivText)}</p>
          <p>Date of birth: {H(c.St.Dob?.ToString("dd/MM/yyyy"))}</p>
          <p>Address: {H(c.St.Address)}</p>
          <p>Weight: {(weight is > 0 ? weight + " kg" : "")} &nbsp; Height: {(height is > 0 ? height + " cm" : "")}</p>
        </div>
        <div class=""family"">
          <p>Mother's name: {H(c.St.MotherName)} &nbsp; Contact: {H(extra?.mother_contact)}</p>
          <p>Education: {H(extra?.mother_qualification)} &nbsp; Occupation: {H(c.St.MotherWork)}</p>
          <p>Father's name: {H(c.St.FatherName)}</p>
          <p>Education: {H(extra?.father_qualification)} &nbsp; Occupation: {H(c.St.FatherWork)}</p>
          <p>Siblings: {H(c.Rec.Siblings)} &nbsp; Ages: {H(c.Rec.SiblingAges)}</p>
          <p>Mother tongue: {H(c.St.MotherTongue)} &nbsp; Medium of instruction: {H(c.St.Medium)}</p>
          <p>Rural / urban: {H(c.Rec.Area)}</p>
        </div>
        <div class=""attendance""><div class=""row""><div class=""label"">Month</div>");
        var monthNames = new[] { "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec", "Jan", "Feb", "Mar", "Apr" };
        foreach (var month in monthNames) h.Append($"<div class=\"cell\">{month}</div>");
        h.Append("</div>");

        // Carried once: month order and which months the register has.
        var months = c.D.WorkingDays.Months;
        var studentMonths = c.D.Attendance.TryGetValue(c.St.StudentID, out var att) ? att.Months : (double?[])new double?[12];
        string Row(string label, Func<int, string> value) =>
            $@"<div class=""row""><div class=""label"">{label}</div>{string.Concat(Enumerable.Range(0, monthNames.Length).Select(i => $"<div class=\"cell\">{value(i)}</div>"))}</div>";
        h.Append(Row("Working days", i => months[i] is { } v && v > 0 ? N(months[i]) : ""));
        h.Append(Row("Days present", i => months[i] is { } v && v > 0 ? N(studentMonths[i] ?? 0) : ""));
        h.Append(Row("Attendance %", i => months[i] is { } v && v > 0 ? N(Math.Round((studentMonths[i] ?? 0) * 100 / months[i]!.Value)) : ""));
        h.Append($@"<div class=""row tall"">
          <div class=""label"">Reasons for absence over {monthNames.Length} months</div>
          <div class=""cell"">{H(c.Rec.AttendanceReason)}</div>
        </div></div>");
        Footer(h, c);
    }

    private static void GradePage(StringBuilder h, Ctx c)
    {
        Page(h, c, "key");
        h.Append("<div class=\"keyText\"></div>");
        Footer(h, c);
    }

    internal static string Check(bool on, string label) => "<span class=\"box" + (on ? " on" : "") + "\"></span>" + H(label);

    // MARK: - Pages 4-15: two pages per domain

    private static void DomainPage(StringBuilder h, Ctx c, int number, int paragraphStyle)
    {
        var bank = c.Bank.Domain(number);
        var capacity = c.Rec.Capacity(paragraphStyle, number);
        var rubric = c.Bank.Rubric(capacity, paragraphStyle, c.Girl);
        var levels = c.Rec.Levels(paragraphStyle, number);

        Page(h, c, rubric == null ? "domain empty" : "domain");
        h.Append($@"<h1>{H(bank.Label)}. {H(bank.Title)} <span class=""para"">— Part {paragraphStyle}</span></h1>");
        h.Append($@"<p class=""goal""><span class=""tag"">Goal</span>{H(rubric?.Goal)}</p>");
        h.Append($@"<p class=""cap""><span class=""tag"">Competency</span>{(rubric == null ? "" : H(rubric.Code + " - " + rubric.Capacity))}</p>");

        // Capacity card: activities (title plus the teacher's observation line) in the
        // left column, the questions in the right.
        h.Append(@"<div class=""card""><div class=""cc""><h4>Activities organised to assess the capacity</h4><ul>");
        foreach (var a in rubric?.Activities ?? [])
            h.Append(a.Length > 1 && a[0].Length > 0
                ? $"<li><b>{H(a[0])}</b><br><span>{H(a[1])}</span></li>"
                : $"<li>{H(a.LastOrDefault())}</li>");
        h.Append(@"</ul></div><div class=""cc""><h4>Questions for the student or Reflection</h4><ul>");
        foreach (var q in rubric?.Questions ?? [])
            h.Append($"<li>{H(q)}</li>");
        h.Append("</ul></div></div>");

        // Indicator grid with the chosen level ticked.
        h.Append(@"<div class=""grid"">");
        h.Append(@"<div class=""lv""><div class=""hdr""></div><div class=""hdr"">A</div><div class=""hdr"">B</div><div class=""hdr"">C</div></div>");
        for (var r = 0; r < 3; r++)
        {
            h.Append($@"<div class=""lv""><p class=""rn"">{H(HpcBank.RowNamesShort[r])}</p>");
            for (var i = 0; i < 3; i++)
            {
                var text = rubric != null && r < rubric.Levels.Length && i < rubric.Levels[r].Length ? rubric.Levels[r][i] : "";
                var ticked = levels[r] == i + 1;
                h.Append($@"<div class=""cell{(ticked ? " ok" : "")}""><p>{H(text)}</p></div>");
            }
            h.Append("</div>");
        }
        h.Append("</div>");

        var remarks = c.Rec.Remarks(paragraphStyle, number)
            .Select(i => c.Bank.Remark(i)?.For(c.Girl))
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();
        if (remarks.Count == 0 && rubric != null)
            remarks.Add(c.Girl ? "She is progressing well in this domain." : "He is progressing well in this domain.");
        h.Append($"<div class=\"caption\"><span>Domain Remarks:</span></div><p class=\"domainRemarks\">{H(string.Join(" ", remarks))}</p>");
        Caption(h, "learning", "the rubric");
        Caption(h, "participation", "the rubric");
        // Key to the symbols used on the card.
        h.Append(@"<div class=""referTable""><div class=""row"">");
        foreach (var (label, words) in new[] { ("star", "Excellent"), ("flower", "Very good"), ("leaf", "Good"),
                                               ("tree", "Steady"), ("bird", "Trying"), ("fish", "Needs help"),
                                               ("kite", "Beginning"), ("boat", "Not yet") })
            h.Append(Cell(label, words));
        h.Append("</div></div>");
        Footer(h, c);
    }

    private static string Cell(string icon, string words) =>
        $@"<div class=""col {icon}""><span class=""value"">{H(words)}</span></div>";

    private static void Caption(StringBuilder h, string what, string seeIt)
    {
        h.Append(@"<div class=""caption""><span>Student's ");
        h.Append(H(what));
        h.Append(@" and teacher's views to uphold the progress and further development will be written below:</span><span class=""see"">To see ");
        h.Append(H(seeIt));
        h.Append(" at next page</span></div>");
        foreach (var who in new[] { "Student", "Teacher" })
            h.Append($@"<div class=""depNote""><span class=""who"">{who}</span>{Cell("yes", "Yes")}{Cell("partly", "Partly")}{Cell("notyet", "Not yet")}</div>");
        h.Append($@"<div class=""feel""><span>How do I feel?</span>{Cell("sun", "Very happy")}{Cell("moon", "Calm")}{Cell("star", "Proud")}{Cell("tree", "Steady")}{Cell("cloud", "Unsure")}</div>");
    }

    // MARK: - Pages 16-18: year summary, closing pages

    private static void YearSummary(StringBuilder h, Ctx c)
    {
        var yearLevels = c.Rec.YearLevels();
        var summaries = Enumerable.Range(1, 6)
            .Select(domain => string.Join(" ", c.Rec.Strengths(domain).Concat(c.Rec.Improvements(domain))
                .Select(i => c.Bank.Statement(i)?.For(c.Girl))
                .Where(s => !string.IsNullOrEmpty(s))))
            .ToList();
        var length = summaries.Sum(s => s.Length);
        Page(h, c, length > 2100 ? "summary dense" : length > 1500 ? "summary compact" : "summary");
        h.Append("<h1>Summary of the year</h1><div class=\"levels\">");
        for (var r = 0; r < 3; r++)
        {
            var level = yearLevels[r];
            var mark = level < 1 || level > 3 ? "" : $"<span class=\"lv lv{yearLevels[r]}\"></span>";
            h.Append($"<div class=\"row\"><div class=\"label\">{HpcBank.RowNames[r]}</div><div class=\"cell\">{mark}</div></div>");
        }
        h.Append("</div><div class=\"domains\">");
        for (var number = 1; number <= 6; number++)
        {
            var domain = c.Bank.Domain(number);
            h.Append($"<div class=\"row\"><div class=\"label\">{H(domain.Label)}. {H(domain.Summary)}</div><div class=\"cell\">{H(summaries[number - 1])}</div></div>");
        }
        h.Append("</div>");
        Footer(h, c);
    }

    /// <summary>Closing page: ruled note lines and a signature.</summary>
    private static void Signature(StringBuilder h, Ctx c, int part)
    {
        Page(h, c, "closing");
        h.Append($"<h1>{(part == 1 ? "Parent's notes" : "Teacher's notes")}</h1><div class=\"lines\">");
        for (var i = 0; i < 18; i++)
            h.Append("<div class=\"line\"></div>");
        var signer = part == 1 ? "Signature of parent" : "Signature of class teacher";
        h.Append($"</div><div class=\"sign\"><span>{signer}</span></div>");
        Footer(h, c);
    }

    private sealed class Ctx
    {
        public Ctx(ReportData d, Student st, HpcRecord rec, HpcBank bank)
        {
            D = d;
            St = st;
            Rec = rec;
            Bank = bank;
        }

        public ReportData D { get; }
        public Student St { get; }
        public HpcRecord Rec { get; }
        public HpcBank Bank { get; }
        public bool Girl => St.IsGirl;
        public int Page { get; set; }
    }
}
