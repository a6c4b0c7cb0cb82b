/*
 * Builds the HTML for a certificate report. Body picks the students to print and pairs them two to
 * a page `div`. One then renders each certificate from the student record, that student's entry in
 * `d.Extras`, the school details and the options' place and purpose. Field writes one label/value
 * table row, and FormatId splits digit-only ids into hyphen-separated groups for display.
 */
using System.Text;
using PelvaVan.Models;
using PelvaVan.Services;
using static PelvaVan.Reports.Report;

namespace PelvaVan.Reports;

/// <summary>
/// Bonafide / school-leaving certificate (शाळा सोडल्याचा दाखला). When the caller hands a
/// specific <see cref="ReportOptions.StudentId"/> only that student is printed; otherwise
/// every student of the loaded <see cref="ReportData"/>, two certificates to a page.
/// </summary>
public class BonafideReport : Report {
    public override string Title => "शाळा सोडल्याचा दाखला";
    public override string Category => "दाखले";
    public override string Description => "एका विद्यार्थ्यास शाळा सोडल्याचा दाखला / बोनाफाईड प्रमाणपत्र.";
    public override string Icon => "📜";
    public override bool PerStudent => true;
    public override bool UsesPurpose => true;
    protected override string ExtraCssFile => "ssc.css";

    public static readonly string[] Purposes = [
        "तलाठी/जात प्रमाणपत्र", "बोनाफाइड", "चालू शैक्षणिक वर्ष प्रवेश", "SSC तपशिलवार", "SSC संक्षिप्त माहिती", "SSC तपशिलवार इंग्रजी", "SSC संक्षिप्त इंग्रजी"];

    internal static void Field(StringBuilder b, string label, string text, string extra = "") =>
        b.Append($"<tr><th>{H(label)}</th><td{extra}>{(string.IsNullOrWhiteSpace(text) ? "&nbsp;" : text)}</td></tr>");

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o) {
        // With no `StudentId` the whole list is used. Otherwise it is filtered by id, and an id
        // that matches nobody yields an empty list, which the check below turns into a single
        // not-found page.
        var studs = o.StudentId == null ? d.Students
            : d.Students.Where(s => s.StudentID == o.StudentId).ToList();

        if (studs.Count == 0) {
            h.Append("<div class=\"page\"><h2>विद्यार्थी सापडला नाही!</h2></div>");
            return;
        }

        // The loop steps by two and pairs students per page. For 5 students the pages hold (0,1),
        // (2,3) and (4), and the last page gets no spacer or second certificate.
        for (int i = 0; i < studs.Count; i += 2) {
            h.Append("<div class=\"page\">");
            One(h, d, o, studs[i]);
            if (i + 1 < studs.Count) {
                h.Append("<div class=\"spacer\"></div>");
                One(h, d, o, studs[i + 1]);
            }
            h.Append("</div>");
        }
    }

    static void One(StringBuilder b, ReportData d, ReportOptions o, Student s) {
        // `TryGetValue` leaves `extra` null when the student has no entry, so every `extra?.` read
        // below gives null and those rows print blank.
        d.Extras.TryGetValue(s.StudentID, out var extra);
        bool girl = s.IsGirl;
        // A non-blank `Place` option wins. Otherwise the school's block is used after trimming and
        // dropping trailing periods, so "Haveli." becomes "Haveli".
        string block = string.IsNullOrWhiteSpace(o.Place) ? (d.School.Block ?? "").Trim().TrimEnd('.') : o.Place.Trim();
        string purpose = (o.Purpose ?? "").Trim();
        string photo = d.Photo(s) is string p ? $"<img class=\"photo\" src=\"{p}\">" : " ";
        string dob = s.Dob is { } bd ? bd.ToString("dd/MM/yyyy") : "";
        // Both date strings stay empty when `Dob` is null, and the row below then prints nothing.
        string dobWords = s.Dob is { } bd2 ? Marathi.DateInWords(bd2, d.NumberWords, d.MonthWords) : "";
        string relation = Join(" जात ", extra?.religion, extra?.cast);
        // `L.En` selects the English wording. Otherwise the Marathi sentence is chosen by `girl`,
        // since its gendered words differ.
        string intro = L.En
            ? $"<p class=\"intro\">This is to certify that the {(girl ? "girl" : "boy")} named below is a bonafide student of class {H(d.ClassName)} of this school in the academic year {H(d.YearText)}. {(girl ? "Her" : "His")} particulars as recorded in the school register are:</p>"
            : girl
                ? $"<p class=\"intro\">प्रमाणित करण्यात येते की, खाली नमूद केलेली विद्यार्थिनी शैक्षणिक वर्ष {H(d.YearText)} मध्ये या शाळेत इयत्ता {H(d.ClassName)} मध्ये शिकत आहे. तिचा शालेय दप्तरातील तपशील पुढीलप्रमाणे:</p>"
                : $"<p class=\"intro\">प्रमाणित करण्यात येते की, खाली नमूद केलेला विद्यार्थी शैक्षणिक वर्ष {H(d.YearText)} मध्ये या शाळेत इयत्ता {H(d.ClassName)} मध्ये शिकत आहे. त्याचा शालेय दप्तरातील तपशील पुढीलप्रमाणे:</p>";

        var table = new StringBuilder();
        Field(table, "विद्यार्थ्याचे संपूर्ण नाव", "<b>" + H(s.StudentName) + "</b>", "");
        Field(table, "आईचे नाव", H(s.MotherName), "");
        Field(table, "सध्याचे शिक्षण", "इयत्ता " + H(d.ClassName) + " तुकडी " + H(d.DivText), "");
        Field(table, "जनरल रजिस्टर क्रमांक", H(s.RegNo), " class=\"nowrap\"");
        Field(table, "जन्म दिनांक", dob.Length > 0 ? $"{H(dob)} ({H(dobWords)}) " : "", "");
        Field(table, "जन्म ठिकाण", H(extra?.birth_place), "");
        Field(table, "धर्म व जात", H(relation), "");
        // The Saral id is grouped 4-11-4 (19 digits) and the Aadhaar number 4-4-4 (12 digits). Ids
        // of any other length print unchanged.
        Field(table, "विद्यार्थी सरल क्र. >>", H(FormatId(s.StudentSaralID, 4, 11, 4)), " class=\"nowrap\"");
        Field(table, "आधार क्रमांक", H(FormatId(extra?.adhaar, 4, 4, 4)), " class=\"nowrap\"");

        // A blank purpose gives a generic closing phrase. Otherwise the purpose text is embedded
        // in the sentence.
        string kahe = L.En ? (purpose.Length == 0 ? "whatsoever" : $"as it is necessary for {H(purpose)} purpose.") : (purpose.Length == 0 ? " नोंद असून हा दाखला मागणीवरून देण्यात येत आहे." : $" नोंद असून हा दाखला {H(purpose)} कामी देण्यात येत आहे.");

        // The issue date comes from `DateTime.Today` at render time, so reprinting later changes
        // it.
        b.Append($@"<div class=""headr"">
{H((d.School.sanstha ?? "").Trim().TrimEnd('.'))} संचलित
<br>{H(d.School.SchoolName)}<br>
{H(Join(" ,", d.School.address, d.School.Block is { Length: > 0 } bk1 ? "ता. " + bk1 : null, d.School.District is { Length: > 0 } dst1 ? "जि. " + dst1 : null))}
UDISE : <b>{H(d.School.UDISE)}</b>
</div>
{intro}
<table class=""student_certificate"">
{table}
</table>
<table class=""certificate_text""> <tr><td>
<br>
{photo} </td></tr><tbody><tr><td><p> <br> <br> प्रमाणित करण्यात येते की सदर विद्यार्थी/विद्यार्थिनीचे नमूद नाव आमच्या <br> शालेय दप्तरी{kahe}
</p></td><td></td></tr></tbody>
</table>
<p></p>
<div class=""bottom"">
<table class=""bottom"">
<tbody><tr><td> दिनांक:- {DateTime.Today.ToString("dd/MM/yyyy")}</td>
<td> स्थळ :- {H(block)}</td>
<td style=""text-align: center;""> {H(d.HeadMaster)} </td>
</tr></tbody>
</table>
</div>");
    }

    // Ids print as one unbroken run of digits; group them the way cards are conventionally split.
    static string FormatId(string? s, params int[] sizes) {
        s = (s ?? "").Trim();
        // The trimmed input comes back untouched when it is empty, holds a non-digit or has a
        // length other than the sum of `sizes`. This means already-formatted or partial ids are
        // never cut. `char.IsDigit` also accepts non-ASCII Unicode digits.
        if (s.Length == 0 || !s.All(char.IsDigit) || s.Length != sizes.Sum()) return s;
        var parts = new List<string>();
        int at = 0;
        // `Substring` cannot overrun here because the length check guarantees `at + n` stays
        // within `s`. For example, "123456789012" with 4,4,4 becomes "1234-5678-9012".
        foreach (int n in sizes) { parts.Add(s.Substring(at, n)); at += n; }
        return string.Join("-", parts);
    }
}
