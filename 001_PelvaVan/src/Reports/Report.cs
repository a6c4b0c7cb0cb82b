/*
 * Base class for printable HTML reports. BuildHtml has the subclass's Body write the report
 * content into its own buffer, then wraps it in a full page. That page carries the cached
 * stylesheet with the accent colour filled in, any subclass styles, page-size rules, and an
 * optional running footer. The virtual properties are per-report switches that subclasses
 * override; PageFooter and FirstPageIsCover both follow Category unless overridden. The protected
 * static helpers are fragments that Body implementations append: header, class details,
 * signatures, grade legend and formatted values.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.Reports;

public abstract class Report
{
    /// <summary>
    /// Shared by every subclass and filled on first read of Css, so the embedded sheet is read from
    /// the assembly once per process.
    /// </summary>
    private static string? _css;
    /// <summary>
    /// Matches each run of text lying directly between a '&gt;' and the next '&lt;'. In
    /// "&lt;td&gt;Term: &lt;b&gt;" it captures "Term: ", so tags and attribute values are never
    /// touched.
    /// </summary>
    private static readonly Regex _transNum = new(@"(?<=>)[^<>]+(?=<)", RegexOptions.Compiled);

    public abstract string Title { get; }
    public abstract string Description { get; }
    protected abstract void Body(StringBuilder html, ReportData d, ReportOptions o);

    public virtual string Icon => "📄";

    public virtual bool Landscape => false;
    public virtual bool PerStudent => false;

    /// <summary>
    /// True only for reports whose Category equals LNQ_36.nam, unless a subclass overrides it.
    /// </summary>
    public virtual bool DefaultAllStudents => Category == LNQ_36.nam;
    public virtual string Category => "📄 Reports";
    public virtual bool SupportsBothSemesters => false;
    public virtual bool SupportsCover => false;
    public virtual bool CoverDefault => false;
    public virtual bool UsesPurpose => false;
    public virtual string[]? CoverStyles => null;
    public virtual string StyleLabel => "Table style";
    public virtual string StyleKey => "ui";
    public virtual bool UsesDetailed => false;
    public virtual bool UsesPercent => false;
    public virtual bool UsesAngled => false;
    public virtual bool UsesTotals => false;
    /// <summary>
    /// True for category LNQ_36.nam or the literal categories "Class list" and "Teacher". When
    /// true, Footnote writes nothing and ReportFooter supplies the school line instead.
    /// </summary>
    public virtual bool PageFooter => Category == LNQ_36.nam || Category is "Class list" or "Teacher";
    public virtual double BottomMarginMm => 10;
    // Nullable — null leaves <html> without a lang attribute
    public virtual string? HtmlLang => L.En ? "en" : "mr";
    // An embedded .css appended after the shared sheet
    protected virtual string? ExtraCssFile => null;

    public virtual double PageMarginMm => 10;

    protected virtual string ExtraCss(ReportData d, ReportOptions o) => "";

    public string BuildHtml(ReportData d, ReportOptions o)
    {
        var body = new StringBuilder();
        Body(body, d, o);
        // Replace returns a new string, so the cached sheet keeps its placeholder for the next
        // report with a different accent.
        var css = Css.Replace("__ACCENT__", o.Accent.ToString());
        // Style order is overrides-last: the sheet, then the form's own
        // file, then computed rules
        if (ExtraCssFile != null) css += "\n" + LoadText(ExtraCssFile);
        css += "\n" + ExtraCss(d, o);
        // These rules go into a second style block after the footer. Under the black-and-white
        // option, every print background becomes transparent and all text black.
        var extra = (Landscape ? "@page{size:A4 landscape;margin:10mm;}" : "@page{margin:10mm;}")
            + (o.BlackAndWhite ? "@media print{*{background:transparent !important;color:#000 !important;}}" : "");
        // Landscape flag on <body>
        var bodyClass = Landscape ? "landscape" : "";
        // Fixed catalogue strings in the rendered body go through L.T under en
        var html = L.En ? Translate(body.ToString()) : body.ToString();
        // BottomMarginMm is formatted with the invariant culture so a value like 12.5 stays
        // "12.5mm" in CSS even where the current culture writes a decimal comma.
        return $"""
        <!DOCTYPE html>
        <html{(HtmlLang == null ? "" : $" lang=\"{HtmlLang}\"")}>
        <head><meta charset="utf-8"><title>{H(L.T(Title))}</title>
        <style>{css}</style></head>
        <body class="{bodyClass}">
        <footer class="pf" style="height:6.3mm;margin-bottom:{BottomMarginMm.ToString(CultureInfo.InvariantCulture)}mm">{ReportFooter(d)}</footer>
        {CoverPageFooter()}<style>{extra}</style><div class="pan">{html}</div>
        </body></html>
        """;
    }

    // Name of school — UDISE, with the page counter
    string ReportFooter(ReportData d)
    {
        // Empty when the report has no running footer, which also leaves the footer element empty.
        if (!PageFooter) return "";
        var name = (d.School.SchoolName ?? "").Trim();
        // Caps the name at 60 characters: a 75-character name keeps its first 59, drops trailing
        // spaces and gains "…".
        if (name.Length > 60) name = name[..59].TrimEnd() + "…";
        var udise = (d.School.UDISE ?? "").Trim();
        // Blank parts are dropped, so a school with no UDISE shows just its name with no dangling
        // separator.
        var t = string.Join("   — ", new[]
        {
            name,
            udise.Length > 0 ? "UDISE " + udise : ""
        }.Where(b => b.Length > 0));
        var which = L.Pick("पृष्ठ {page} / {pages}", "Page {page} of {pages}");
        return $"""
        <span class="f1">{Quote(t)}</span>
        <span class="f2">{which}</span>
        """;
    }

    protected virtual bool FirstPageIsCover => Category == LNQ_36.nam;

    string CoverPageFooter()
    {
        // Only a report with both a running footer and a cover first page gets this extra footer.
        // Its static position and negative top margin equal to its height mean it adds no net
        // vertical space to the flow.
        if (!PageFooter || !FirstPageIsCover) return "";
        return """<footer class="pf" style="position:static;height:6.3mm;margin:-6.3mm 0 0 0;padding-top:0.8mm"><div></div><div></div><div></div></footer>""";
    }

    /// <summary>
    /// Escapes backslashes and double quotes and flattens line breaks to spaces; it does not
    /// HTML-encode.
    /// </summary>
    static string Quote(string s)
        => s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", "");

    static string Translate(string html) => _transNum.Replace(html, m =>
    {
        var value = m.Value;
        // Skips segments with no letter at all, such as numbers, marks or whitespace, so those are
        // never looked up.
        if (!Regex.IsMatch(value, @"\p{L}")) return value;
        var text = WebUtility.HtmlDecode(value);
        var translated = L.T(text);
        // The lookup uses the decoded text. An unchanged segment is returned exactly as it was,
        // keeping its original entity encoding; only a changed one is re-encoded.
        return translated == text ? value : WebUtility.HtmlEncode(translated);
    });

    static string Css => _css ??= LoadText("style.css");

    /// <summary>
    /// Returns "" when no embedded resource matches, so a missing extra sheet just adds nothing.
    /// </summary>
    protected static string LoadText(string fileName)
    {
        using var stream = OpenResource(fileName);
        if (stream == null) return "";
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    protected static string ImageDataUri(string fileName, string mime)
    {
        using var stream = OpenResource(fileName);
        if (stream == null) return "";
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        // Produces an inline URI such as "data:image/png;base64,…" for embedding an image without
        // a separate file; it is "" when the resource is absent.
        return "data:" + mime + ";base64," + Convert.ToBase64String(ms.ToArray());
    }

    static Stream? OpenResource(string fileName)
    {
        var asm = Assembly.GetExecutingAssembly();
        // Resource names carry a namespace prefix, so the match is on the ending,
        // case-insensitively, and the first match wins.
        var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
        return name != null ? asm.GetManifestResourceStream(name) : null;
    }

    // ──────────────────────────────────────────────────────────────

    protected static string H(string s) => WebUtility.HtmlEncode(s ?? "");

    // ── shared fragments ────────────────────────────────────────────

    protected static string N(int? v) => v?.ToString() ?? "";
    /// <summary>
    /// Whole values drop the decimal part and others keep at most one digit, in the current
    /// culture: 8.0 gives "8" and 7.5 gives "7.5". Null gives "".
    /// </summary>
    protected static string N(double? v) => v is { } x ? x.ToString(x % 1 == 0 ? "0" : "0.#") : "";

    protected static string Rot(string text, ReportOptions o, string extraClass = "", int rowspan = 1)
    {
        // The rowspan attribute is written only for spans over one row.
        var rs = rowspan > 1 ? $" rowspan=\"{rowspan}\"" : "";
        return o.AngledHeaders
            ? $"<th class=\"rot {extraClass}\"{rs}><span>{H(text)}</span></th>"
            : $"<th class=\"{extraClass}\"{rs}>{H(text)}</th>";
    }

    protected static void Header(StringBuilder h, ReportData d, string title, string? subtitle = null)
    {
        var s = d.School;
        h.Append($"""
        <div class="hd">
          <div class="of">{H(s.sanstha)}</div>
          <div class="sn">{H(s.SchoolName)}</div>
          <div class="ad">{H(Join(" - ", s.address, Admin("Cluster ", s.Cluster), Admin("Block of ", s.Block), Admin("District of ", s.District)))} {H(s.UDISE)}</div>
          <div class="tt">{H(title)}</div>
          {(subtitle == null ? "" : $"<div class=\"st\">{H(subtitle)}</div>")}
        </div>
        """);
    }

    protected static void ClassMeta(StringBuilder h, ReportData d, bool withSem = true)
    {
        h.Append("<table class=\"cm\"><tr>");
        h.Append($"<td>Academic Year: <b>{H(d.YearText)}</b></td>");
        if (withSem) h.Append($"<td>Term: <b>{H(d.SemText(d.Sem))}</b></td>");
        h.Append($"<td>Class: <b>{H(d.ClassName)}</b></td>");
        h.Append($"<td>Section: <b>{H(d.DivText)}</b></td>");
        // Only Gender 2 counts as G and every other value counts as B, so B plus G always equals
        // the student total.
        h.Append($"<td>Students: <b>{d.Students.Count}</b> (B {d.Students.Count(s => s.Gender != 2)} / G {d.Students.Count(s => s.Gender == 2)})</td>");
        if (!string.IsNullOrWhiteSpace(d.ClassTeacher)) h.Append($"<td>Class Teacher: <b>{H(d.ClassTeacher)}</b></td>");
        h.Append("</tr></table>");
    }

    protected static void Signatures(StringBuilder h, ReportData d, params string[] roles)
    {
        h.Append("<table class=\"sig\"><tr>");
        foreach (var r in roles)
        {
            // The teacher roles prefer the teacher recorded for the current term, then the general
            // class teacher. Roles other than the three named ones get a blank name under the
            // signature line.
            string who = r is "CT" or "Class Teacher"
                ? d.ClassTeacherFor(d.Sem) ?? d.ClassTeacher ?? ""
                : r is "Head Master" ? d.HeadMaster : "";
            h.Append($"<td><span class=\"line\"></span><span class=\"lbl\">{H(r)}</span><span class=\"nm\">{H(who)}</span></td>");
        }
        h.Append("</tr></table>");
    }

    protected void Footnote(StringBuilder h, ReportData d)
    {
        // The note is left out when the running page footer already names the school.
        if (PageFooter) return;
        h.Append($"<div class=\"fn\">Report sheet issued by {H(d.School.SchoolName)}. Keep this safely. This is the authentic copy.</div>");
    }

    protected static void GradeLegend(StringBuilder h, ReportData d)
    {
        h.Append("<table class=\"cm\"><tr><td><span style=\"font-weight:700;text-transform:uppercase;letter-spacing:.5px\">Grading Scale</span>");
        // The highest marks threshold is listed first.
        foreach (var g in d.Grades.OrderByDescending(g => g.marks))
            h.Append($"<span style=\"margin-left:14px\"><b>{H(g.gradeText)}</b> {Grading.Range(d.Grades, g)}</span>");
        h.Append("</td></tr></table>");
    }

    protected static string Join(string sep, params string[] parts)
        => string.Join(sep, parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim().TrimEnd('.')));

    static string? Admin(string prefix, string? b) => string.IsNullOrWhiteSpace(b) ? null : prefix + b.Trim().TrimEnd('.');
    /// <summary>
    /// Reads the stored birth date as Student.Dob does; an unparseable date yields an empty string.
    /// </summary>
    protected static string FormatDate(string birthDate)
        => DateTime.TryParseExact(birthDate, "d/M/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt.ToString("d MMM yyyy") : "";
}
