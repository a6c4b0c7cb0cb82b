/*
 * Builds a per-student HTML progress card by appending markup to a StringBuilder. Body selects
 * either every student or the one matching the requested id, and turns the chosen cover style into
 * a "th-N" theme class. For each student it then writes a cover section followed by a card-body
 * section, and both carry that same theme class. ExtraCss assembles the cover background rule from
 * three string pieces, and their order matters. Cover fields and the card body read their values
 * from ReportData, and Mark turns stored marks into grade text.
 */
using System.Globalization;
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

/// <summary>Modern progress card: a scenic school cover followed by the result page, one pair per student.</summary>
public class ProgressCardModernReport : Report
{
    /// <summary>Cover styles offered in the report options.</summary>
    public static readonly string[] Themes = ["Navratri Day", "Navratri Night", "Diwali Sky", "Diwali Night", "Snow Carol", "Starry Night"];

    public override string Title => "में प्रगती कार्ड";
    public override string Description => "Progress card · white paper with scenic cover, per student";
    public override string Icon => "\U0001F33A";
    public override string Category => "Student Result";
    public override bool PerStudent => true;
    protected override string ExtraCssFile => "progress-modern.css";
    /// <summary>
    /// Exposes Themes as the style choices, so the index of the picked style becomes the th-N class
    /// that Body builds.
    /// </summary>
    public override string[] CoverStyles => Themes;
    public override string StyleLabel => "Cover Style";
    public override string StyleKey => "progressModernCover";

    protected override string ExtraCss(ReportData d, ReportOptions o)
    {
        // Prefer uploaded art over the built-in picture.
        string art = d.Images.TryGetValue(ReportImageLibrary.Art, out var custom) ? custom : ImageDataUri("progress-modern.png", "image/png");
        // The result is valid CSS only in this order: CoverArtCss leaves "url(" open, the art URI
        // fills it, and LetterSizeCss must close the rule.
        return CoverArtCss + art + ProgressCardPage.LetterSizeCss;
    }

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        // A null StudentId means the whole list. An id that matches no student gives an empty
        // list, which falls through to the empty state.
        var list = o.StudentId == null ? d.Students : d.Students.Where(s => s.StudentID == o.StudentId).ToList();
        if (list.Count == 0) { h.Append(EmptyState); return; }

        // Clamp keeps out-of-range options on a real theme. With six themes, CoverStyle 9 gives
        // "th-5" and -1 gives "th-0".
        string theme = "th-" + Math.Clamp(o.CoverStyle, 0, Themes.Length - 1);
        foreach (var s in list)
        {
            Cover(h, d, s, theme);
            CardBody(h, d, s, theme);
        }
    }

    /// School cover: school header, student details and the photo/signature stage.
    private static void Cover(StringBuilder b, ReportData d, Student s, string theme)
    {
        var sch = d.School;
        // When Photo yields null, an empty placeholder div keeps the photo slot in the layout.
        string photo = d.Photo(s) is {} src ? $"<img class=\"stu-photo\" src=\"{src}\" alt=\"\">" : "<div class=\"stu-photo ph\"></div>";
        b.Append($"""
            <section class="modern {theme}"><div class="modern-frame">
              <div class="pm-cover">
                <div class="pm-school">
                  <span class="udise">UDISE {H(sch.UDISE)}</span>
                  <span class="name">{H(sch.SchoolName)}</span>
                  <span class="year">Academic Year {H(IdCardModernReport.FormatAcademicYear(sch))}</span>
                  <span class="year-mr">{H(d.YearText)}</span>
                </div>
              </div>
              <div class="pm-fields">

            """);
        // Field adds the "long", "num" and "stu" classes from its flags, so these flags only
        // change styling, not content.
        Field(b, "Saral ID", s.StudentSaralID, wide: true, num: true);
        Field(b, "Student Name (EN)", s.StudentName, wide: true, stu: true);
        // Uses the roll number of the currently selected semester. It is converted to text only
        // when one exists.
        Field(b, "Roll No", s.RollNo(d.Sem)?.ToString(), num: true);
        Field(b, "Registration No", s.RegNo, num: true);
        Field(b, "Class", d.ClassName);
        Field(b, "Div", d.DivText);
        Field(b, "Date of Birth", s.Dob?.ToString("dd-MM-yyyy"), num: true);
        Field(b, "Age (YY.MM)", Age(s.Dob, d));
        Field(b, "Mother Tongue", s.MotherTongue);
        Field(b, "Medium", s.Medium);
        Field(b, "Mother's Name", s.MotherName, wide: true);
        Field(b, "Father's Name", s.FatherName, wide: true);
        Field(b, "Address", s.Address, wide: true);
        b.Append($"""
              </div>
              <div class="stage"><div class="sig-wrap">{photo}<span class="tile-sub">Signature (Student)</span></div></div>
            """);
        // The quote panel appears only when the message has non-whitespace text.
        if (!string.IsNullOrWhiteSpace(d.Year.proCardMsg))
            b.Append($"""
              <div class="pm-quote"><span>{H(d.Year.proCardMsg)}</span></div>
            """);
        // The result date is reparsed with the invariant culture and shown as dd-MM-yyyy. A
        // missing or unparseable date gives an empty string, which drops the row.
        string resultDate = DateTime.TryParse(d.Year.resultDate, CultureInfo.InvariantCulture, default, out var rd) ? rd.ToString("dd-MM-yyyy") : "";
        if (resultDate.Length > 0)
            b.Append($"""
              <div class="pm-result"><span class="label">Result date</span><span class="value mono">{resultDate}</span></div>
            """);
        b.Append("""
            </div></section>
            """);
    }

    /// One label/value row of the cover.
    private static void Field(StringBuilder b, string en, string? value, bool wide = false, bool num = false, bool stu = false)
    {
        b.Append($"""
              <div class="field{(wide ? " long" : "")}">
                <span class="nm">{H(en)}</span>
                <span class="vl{(num ? " num" : "")}{(stu ? " stu" : "")}">{H(value?.Trim())}</span>
              </div>
            """);
    }

    // Cover rule up to the image source; ProgressCardPage.LetterSizeCss closes it.
    private static string CoverArtCss => ".pm-cover{background-image:url(";
    private static string EmptyState => Placeholder.Name();

    /// Age in years and months on the result date (today when it is not set).
    private static string Age(DateTime? dob, ReportData d)
    {
        if (dob == null) return "";
        // Measures age against the same result date as the cover, falling back to today when the
        // date does not parse.
        var asOf = DateTime.TryParse(d.Year.resultDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var rd) ? rd : DateTime.Today;
        // Counts whole months and subtracts one when the day of month is not yet reached. For a
        // date of birth of 2015-08-20 and an as-of date of 2024-03-15, this gives 108 + 3 - 8 - 1
        // = 102, shown as "8 y 6 m".
        int months = (asOf.Year - dob.Value.Year) * 12 + asOf.Month - dob.Value.Month - (asOf.Day < dob.Value.Day ? 1 : 0);
        // A negative count, from a birth date after the as-of date, shows nothing.
        if (months >= 0)
            return $"{months / 12} y {months % 12} m";
        return "";
    }

    // ---------------------------------------------------------------- card body

    /// Note prompts shown beside the subject grades: row id in the DesNote + label.
    private static readonly (int Row, string Label)[] Notes =
    [
        (10, "पूर्व मुल्यांकनातील सुधारणा"),
        (11, "उत्तरपत्रिका तपासनी टिपणी"),
        (12, "संकलित मूल्यमापन की संग्रह"),
        (13, "सुलेखन व स्वच्छता")
    ];

    /// <summary>
    /// Writes the second section: a name band, the grades table with the note columns, the
    /// weight/height and monthly attendance tables, and the grade range table. The closing tags at
    /// the end must match every div opened here.
    /// </summary>
    private static void CardBody(StringBuilder b, ReportData d, Student s, string theme)
    {
        // The chip prefers the semester 2 roll number and falls back to semester 1.
        b.Append($"""
            <section class="modern {theme}"><div class="card-body">
              <div class="pc-band">
                <span class="meta"><strong>{H(s.StudentName)}</strong></span>
                <span class="school-en">{H(d.School.SchoolName)}</span>
                <span class="school-mr">{H(d.ClassName)} – {H(d.DivText)}</span>
                <span class="pc-chip">शाळेत पट क्रमांक(रजि.क्र.) {s.RollNo(2) ?? s.RollNo(1)}</span><span class="pc-chip"><span class="en">Academic Year</span> {H(d.YearText)}</span><span class="pc-chip"><span class="en">UDISE No.</span> {H(d.School.UDISE)}</span>
              </div>
              <div class="overview">
            """);

        // Only subjects with ids up to 9 get rows. Ordering by id makes the running number follow
        // the subject id.
        var subs = d.AllSubjects
            .Where(x => x.SubjectID <= 9)
            .OrderBy(x => x.SubjectID)
            .ToList();
        b.Append("""
              <div class="panel"><table>
                <tr class="header"><td colspan="6">अभ्यासपूरक उपक्रम व मूल्यांकन<span class="en">Co-Curricular Activities and Evaluation</span></td></tr>
            """);
        // Together with the next line this gives six columns, matching the colspan of the title
        // row.
        b.Append("""<tr class="header-row"><td>क्र.<span class="en">No.</span></td><td>विषय<span class="en">Subject</span></td><td>सत्र 1ले<span class="en">Term 1</span></td><td>सत्र 2रे<span class="en">Term 2</span></td>""");
        b.Append("""<td>टिपणी सत्र 1ले<span class="en">Remarks Term 1</span></td><td>टिपणी सत्र 2रे<span class="en">Remarks Term 2</span></td></tr>""");
        // Notes for term 1 and term 2 are looked up once per student, not once per subject row.
        var des = d.Note(1, s.StudentID);
        var des2 = d.Note(2, s.StudentID);
        for (var i = 0; i < subs.Count; ++i)
        {
            var row = subs[i];
            b.Append($"""<tr><td>{i + 1}<span class="en">.</span></td><td>{H(row.CardName(d.Std))}</td><td>{H(Mark(1, row, d, s))}</td><td>{H(Mark(2, row, d, s))}</td>""");
            // Both note cells are written only on the first row, with rowspan equal to the subject
            // count, so they span every subject row. With no subjects the table has headers only.
            if (i == 0)
            {
                foreach (var note in new[] { des, des2 })
                {
                    b.Append($"""<td rowspan="{subs.Count}">""");
                    // Each note cell lists all four prompts. A missing note leaves every value
                    // blank.
                    foreach (var (Row, Label) in Notes)
                        b.Append($"""<div class="eval-note"><span class="deslabel">{H(Label)}</span><span class="desval">{H(note?.Get(Row)?.Trim())}</span></div>""");
                    b.Append("</td>");
                }
            }
            b.Append("</tr>");
        }
        b.Append("""</table></div>""");

        // Weight / Height / Monthly attendance — bordered white panel under the grades panel.
        b.Append($"""
              <div class="panel panel-fixed">
                <div class="pc-attendance-card">
                  <table class="weight">
                    <tr class="header"><td colspan="5">वजन-उंची<span class="en">Weight-Height</span></td></tr>
                    <tr class="header-row"><td colspan="2">सत्र 1ले<span class="en">Term 1</span></td><td class="sep"></td><td colspan="2">सत्र 2रे<span class="en">Term 2</span></td></tr>
                    <tr class="header-row"><td>किलो<span class="en">Kg</span></td><td>सेमी<span class="en">Cms</span></td><td class="sep"></td><td>किलो<span class="en">Kg</span></td><td>सेमी<span class="en">Cms</span></td></tr>
                    <tr class="number-row"><td>{N(s.Weight)}</td><td>{N(s.Height)}</td><td class="sep"></td><td>{N(s.Weight2)}</td><td>{N(s.Height2)}</td></tr>
                  </table>
                  <table class="att-months">
                    <tr class="header-row"><td>महिना<span class="en">Month</span></td>
            """);
        // The rows below write exactly twelve month cells, so the header lines up only when
        // MonthNames has twelve entries.
        foreach (var month in Presenty.MonthNames)
            b.Append($"<td>{H(month)}</td>");
        b.Append("""<td>एकूण<span class="en">Total</span></td></tr><tr class="number-row"><td>कामाचे दिवस<span class="en">Working days</span></td>""");

        var workingDays = d.WorkingDays.Months;
        d.Attendance.TryGetValue(s.StudentID, out var present);
        // A student with no attendance entry gets twelve nulls, so every presence cell is blank
        // and the total is 0.
        var values = present?.Months ?? new double?[12];

        for (int i = 0; i < 12; i++)
            b.Append($"""<td class="num">{(workingDays[i] > 0 ? N(workingDays[i]) : "-")}</td>""");
        // Null months count as 0 in the total.
        b.Append($"""<td class="num total">{N(workingDays.Sum(v => v ?? 0))}</td></tr><tr class="number-row"><td>एकूण उपस्थिती<span class="en">Total of Present</span></td>""");
        for (int i = 0; i < 12; i++)
            b.Append($"""<td class="num">{(workingDays[i] > 0 ? N(values[i]) : "")}</td>""");
        // This total includes presence from months whose cells were hidden because they had no
        // working days.
        b.Append($"""<td class="num total">{N(values.Sum(v => v ?? 0))}</td></tr>""");
        b.Append("</table>");

        // Grades are listed from the highest marks down. The range table is skipped entirely when
        // no grades are defined.
        var grades = d.Grades.OrderByDescending(gr => gr.marks).ToList();
        if (grades.Count > 0)
        {
            b.Append("<table class=\"range\"><tr class=\"header-range\">");
            foreach (var gr in grades) b.Append($"<td>{H(gr.gradeText)}</td>");
            b.Append("</tr><tr class=\"number-row-range\">");
            foreach (var gr in grades)
                b.Append($"""<td class="num">{H(Grading.Range(d.Grades, gr).Replace("＜", "<"))}</td>""");
            b.Append("</tr></table>");
        }
        b.Append("""</div></div></div></div></section>""");
    }

    /// <summary>
    /// Returns "-" when the subject is not taught, when no mark is recorded, or when no grade can
    /// be resolved.
    /// </summary>
    private static string Mark(int exam, Subject subject, ReportData d, Student student)
    {
        if (!d.Teaches(subject.SubjectID)) return "-";
        var e = d.Mark(exam, student.StudentID, subject.SubjectID);
        if (e is not { HasAnyMark: true }) return "-";
        // A stored grade wins. Otherwise the Cent value, when present, is converted with GradeFor.
        var grade = e.Grd ?? (e.Cent is { } c ? d.GradeFor(c) : default(int?));
        return grade is { } g ? d.GradeText(g) : "-";
    }
}
