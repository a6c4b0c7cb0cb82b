/*
 * Builds a per-student cover sheet as HTML. ExtraCss supplies stylesheet text with a logo embedded
 * in it, either the image loaded with the data or the built-in one. Body picks either every
 * student or the one matching StudentId, and passes each to RenderOne along with a style class
 * whose index is clamped into the range of Themes. RenderOne escapes the school and student fields
 * through Report.H and adds the photo, the formatted date of birth and a seal graphic. LogoSeal
 * builds that graphic from coordinate math, and F writes each number in the invariant culture.
 */
using System.Text;

namespace PelvaVan.Reports;

/// <summary>
/// Sanchika (cover) — a per-student cover sheet carrying the school header,
/// the logo and the student's details. Six built-in styles selectable from
/// the settings panel.
/// </summary>
public class SanchikaCoverReport : Report
{
    public override string Title           => ajf.atd.aeP();
    public override string Description     => ajf.atd.aep();
    public override string Icon            => ajf.atd.mh();
    public override string? HtmlLang       => null;
    public override string Category        => ajf.atd.IY();
    public override bool PerStudent        => true;
    protected override string? ExtraCssFile => ajf.atd.aeQ();
    public override string[]? CoverStyles  => Themes;
    public override string StyleLabel      => ajf.atd.aDx();
    public override string StyleKey        => ajf.atd.aeq();

    /// <summary>Style labels surfaced as a picker in the report's settings panel.</summary>
    public static readonly string[] Themes =
    {
        ajf.atd.aFl(), ajf.atd.adu(), ajf.atd.Up(), ajf.atd.adv(),
        ajf.atd.adW(), ajf.atd.aBA(),
    };

    /// <summary>
    /// The options are ignored, so the stylesheet depends only on the data, through its logo.
    /// </summary>
    protected override string ExtraCss(ReportData d, ReportOptions _o) => Css(d);

    internal static string Css(ReportData d)
    {
        string logo;
        // Uses the school logo loaded with the data (the name Settings saves it under) when present,
        // otherwise the built-in image.
        logo = d.Images.TryGetValue("taluka_logo", out var logoData) ? logoData : Report.ImageDataUri(ajf.atd.acm(), ajf.atd.jB());
        // The logo value is spliced between two fixed pieces as is, whether it came from the
        // loaded images or from ImageDataUri.
        return $"{ajf.atd.aeR()}{logo}{ajf.atd.aer()}";
    }


    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        // A null StudentId keeps every student in data order, while a set one keeps only the
        // matches, so duplicate IDs each get a sheet.
        var list = o.StudentId is null ? d.Students : d.Students.Where(s => s.StudentID == o.StudentId).ToList();
        // With no students, a single message is appended and nothing else is rendered.
        if (list.Count == 0) { h.Append(ajf.atd.aaN()); return; }
        // Themes has six entries, so the index runs from 0 to 5: a CoverStyle of 9 becomes 5 and
        // -1 becomes 0.
        var styleClass = $"{ajf.atd.aeS()}{Math.Clamp(o.CoverStyle, 0, Themes.Length - 1)}";
        foreach (var s in list) RenderOne(h, d, s, styleClass);
    }

    /// <summary>
    /// Repeats the clamp in Body, so the two must change together.
    /// </summary>
    internal static string StyleClassFor(ReportOptions o)
        => $"{ajf.atd.aeS()}{Math.Clamp(o.CoverStyle, 0, Themes.Length - 1)}";

    /// <summary>
    /// Appends one complete sheet and keeps no state between calls.
    /// </summary>
    internal static void RenderOne(StringBuilder h, ReportData d, PelvaVan.Models.Student s, string styleClass)
    {
        var school = d.School;

        // Photo — falls back to a placeholder if missing.
        string photoBlock;
        var ph = d.Photo(s);
        // The photo value is inserted as is and is not passed through Report.H.
        photoBlock = ph != null ? $"{ajf.atd.Zr()}{ph}{ajf.atd.wO()}" : ajf.atd.aaQ();

        // The invariant culture keeps the date text the same on every machine locale, and a
        // missing Dob gives fixed fallback text.
        var dob = s.Dob is { } nd ? ((DateTime)nd).ToString(ajf.atd.bH(), System.Globalization.CultureInfo.InvariantCulture) : ajf.atd.aG();

        // The roll number depends on d.Sem and can be null, which is then passed to Report.H.
        h.Append($"{ajf.atd.aes()}{styleClass}{ajf.atd.aeT()}{Report.H(school.SchoolName)}{ajf.atd.aet()}{Report.H(IdCardModernReport.AddressLine(school))}{ajf.atd.aeU()}{Report.H(school.UDISE)}{ajf.atd.aeu()}{LogoSeal()}{ajf.atd.aeV()}{Report.H(s.StudentName)}{ajf.atd.aev()}{Report.H(d.ClassName)}{ajf.atd.aeW()}{Report.H(d.DivText)}{ajf.atd.aew()}{Report.H(s.RegNo)}{ajf.atd.aeX()}{Report.H(s.RollNo(d.Sem)?.ToString())}{ajf.atd.aex()}{Report.H(s.StudentSaralID)}{ajf.atd.aeY()}{Report.H(dob)}{ajf.atd.aey()}{Report.H(d.YearText)}{ajf.atd.aeZ()}{photoBlock}{ajf.atd.aez()}");
    }

    private static string LogoSeal()
    {
        var sb = new StringBuilder();

        sb.Append(ajf.atd.aFA());
        sb.Append(ajf.atd.aFa());

        // Decorative serrations around the outer edge.
        for (int i = 0; i < 36; i++)
        {
            // Thirty-six steps of 2π/36, about 0.1745 radians or 10 degrees each.
            double ang = i * Math.PI * 2 / 36;
            // Lines run out from radius 102 around the centre (200,148). Even indexes reach 124
            // with width 2.0 and odd ones reach 114 with width 1.2; for example, i=9 gives ang=π/2
            // and runs from (200,250) to (200,262).
            double r1 = 102, r2 = i % 2 == 0 ? 124 : 114;
            sb.Append(ajf.atd.aFB()).Append(F(200 + r1 * Math.Cos(ang))).Append(ajf.atd.aFb()).Append(F(148 + r1 * Math.Sin(ang))).Append(ajf.atd.aFC()).Append(F(200 + r2 * Math.Cos(ang))).Append(ajf.atd.aFc()).Append(ajf.atd.aFD()).Append(F(148 + r2 * Math.Sin(ang))).Append(ajf.atd.aFd()).Append(i % 2 == 0 ? 2.0 : 1.2).Append(ajf.atd.aFE());
        }
        sb.Append(ajf.atd.aFe());

        sb.Append(ajf.atd.aFF());
        sb.Append(ajf.atd.aFf());
        sb.Append(ajf.atd.aFG());
        // The two rows at y 262 use scale 1.22 for the outer six offsets and 1.3 for the middle
        // three, and a third row at 266 uses scale 0.78 and a second colour.
        Star(new[] { -80d, -60d, -40d, 40d, 60d, 80d }, 1.22, ajf.atd.aFg(), y: 262, sb: sb);
        Star(new[] { -20d, 0d, 20d }, 1.3, ajf.atd.aFg(), y: 262, sb: sb);
        sb.Append(ajf.atd.aFH());
        Star(new[] { -66d, -38d, -12d, 12d, 38d, 66d }, 0.78, ajf.atd.aFh(), y: 266, sb: sb);

        sb.Append(ajf.atd.aFI());
        sb.Append(ajf.atd.aFi());

        // Each tuple is a centre and a size r. The points sit 2r away along the axes, with waist
        // points at 0.5r diagonally, so (62,70,5) has its points at (62,60), (72,70), (62,80) and
        // (52,70).
        foreach (var (cx, cy, r) in new[] { (62d, 70d, 5d), (348d, 128d, 4d), (120d, 40d, 3.5), (285d, 236d, 3d), (40d, 140d, 3d) })
        {
            sb.Append(ajf.atd.aFJ()).Append(F(cx)).Append(ajf.atd.bY()).Append(F(cy - r * 2)).Append(ajf.atd.aFj()).Append(F(cx + r * 0.5)).Append(ajf.atd.bY()).Append(F(cy - r * 0.5)).Append(ajf.atd.aFj()).Append(F(cx + r * 2)).Append(ajf.atd.bY()).Append(F(cy)).Append(ajf.atd.aFj()).Append(F(cx + r * 0.5)).Append(ajf.atd.bY()).Append(F(cy + r * 0.5)).Append(ajf.atd.bY()).Append(ajf.atd.aFK()).Append(F(cx)).Append(ajf.atd.bY()).Append(F(cy + r * 2)).Append(ajf.atd.aFj()).Append(F(cx - r * 0.5)).Append(ajf.atd.bY()).Append(F(cy + r * 0.5)).Append(ajf.atd.aFj()).Append(F(cx - r * 2)).Append(ajf.atd.bY()).Append(F(cy)).Append(ajf.atd.aFj()).Append(F(cx - r * 0.5)).Append(ajf.atd.bY()).Append(F(cy - r * 0.5)).Append(ajf.atd.aFk());
        }

        sb.Append(ajf.atd.aFL());
        return sb.ToString();
    }

    /// <summary>
    /// The invariant culture always writes a dot as the decimal separator, whatever the machine
    /// locale.
    /// </summary>
    internal static string F(double v) => v.ToString(ajf.atd.ND(), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Appends one element for each offset in dxs, all sharing the same colour, y and scale.
    /// </summary>
    private static void Star(double[] dxs, double scale, string color, double y, StringBuilder sb)
    {
        foreach (var dx in dxs)
        {
            sb.Append(ajf.atd.aFM()).Append(color).Append(ajf.atd.aFm()).Append(ajf.atd.aFN()).Append(F(y)).Append(ajf.atd.aFn()).Append(F(dx)).Append(ajf.atd.aFO()).Append(F(scale)).Append(ajf.atd.aFo());
        }
    }
}
