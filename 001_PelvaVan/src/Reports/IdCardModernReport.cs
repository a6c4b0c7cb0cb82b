/*
 * Renders student ID cards as HTML, several to a printed sheet. Body chooses the students, either
 * all of them or the one matching the options' student id. It splits them into sheets of PerPage
 * cards and calls Card for each student. Card builds one card table from the student, its extras
 * entry, its photo and the school line from AddressLine. The three subclasses only decide whether
 * the registration row shows the Saral ID or the Pen, and whether the vertical layout is used.
 */
using System.Linq;
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

public abstract class IdCardModernReport : Report
{
    /// <summary>
    /// The cover style number from the options indexes this array, and Body clamps it to the
    /// array's bounds.
    /// </summary>
    public static readonly string[] Themes = { "College", "Heritage", "Stamp", "Tricolor", "VidyaMandir", "Classic" };

    protected abstract bool WithPen { get; }

    protected virtual bool Vertical => false;

    public override string Category => ajf.atd.mI();
    public override string Icon    => ajf.atd.aaK();
    public override bool PerStudent => true;

    protected override string? ExtraCssFile => ajf.atd.aak();

    private int PerPage => Vertical ? 9 : 10;   // sheet holds 9 vertical / 10 horizontal cards
    public override string[]? CoverStyles => Themes;
    public override string? StyleLabel => ajf.atd.aaL();
    public override string StyleKey => ajf.atd.aal();

    // Address line printed under the school name — area/locality + block + district.
    internal static string? AddressLine(School school)
    {
        // A null address becomes the fallback text, and trailing dots and commas are stripped so
        // Part's containment test and the joined line work on the bare text.
        string address = (school.address ?? ajf.atd.aG()).Trim().TrimEnd('.', ',').Trim();
        // An empty address is passed as null, and block and district are each dropped by Part when
        // the address already contains them.
        return Join(ajf.atd.fQ(), new[] { address.Length > 0 ? address : null, Part(ajf.atd.aaM(), school.Block, ref address), Part(ajf.atd.aam(), school.District, ref address) });
    }

    // The academic year the reports are being made for.
    internal static string FormatAcademicYear(School school) => PelvaVan.Services.Session.YearText;

    // A part is left out when it is empty or already contained in the address.
    private static string? Part(string prefix, string? value, ref string address)
    {
        string n = (value ?? ajf.atd.aG()).Trim().TrimEnd('.').Trim();
        // Example: with address "Station Road, North Ward", a district of "north ward" gives null
        // because the match ignores case, while a district "East" gives the prefix plus "East".
        // address is passed by ref but is not changed here.
        return n.Length == 0 || address.Contains(n, StringComparison.OrdinalIgnoreCase) ? null : prefix + n;
    }

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        // With no student id set, every student is carded; otherwise only the matching students
        // are kept, and that list can be empty.
        var students = o.StudentId == null ? d.Students : d.Students.Where(x => x.StudentID == o.StudentId).ToList();
        // When no student is left, only the fallback text is written and no sheet markup is
        // opened.
        if (students.Count == 0) { h.Append(ajf.atd.aaN()); return; }

        string cls = Vertical ? ajf.atd.aaO() : ajf.atd.aan();
        // Example: 23 horizontal cards give sheets starting at 0, 10 and 20, holding 10, 10 and 3
        // cards.
        for (int i = 0; i < students.Count; i += PerPage)
        {
            // CoverStyle is clamped to 0..5, so 9 selects the last theme and -1 the first.
            h.Append(ajf.atd.aao() + cls + ajf.atd.aaP() + Math.Clamp(o.CoverStyle, 0, Themes.Length - 1) + ajf.atd.wO());
            foreach (var s in students.Skip(i).Take(PerPage)) Card(h, d, s);
            h.Append(ajf.atd.aap());
        }
    }

    private void Card(StringBuilder b, ReportData d, Student s)
    {
        // ex stays null when the student has no extras entry, and the contact chain below then
        // ends at the fallback text.
        d.Extras.TryGetValue(s.StudentID, out var ex);
        string photo;
        {
            var p = d.Photo(s);
            photo = p != null ? ajf.atd.Zr() + p + ajf.atd.wO() : ajf.atd.aaQ();
        }
        // The label on the matching row also switches on WithPen, which keeps the label and the
        // number in step.
        string reg  = !WithPen ? (s.StudentSaralID ?? ajf.atd.aG()) : (s.Pen ?? ajf.atd.aG());
        // The parent contact is tried first, then the father's, then the mother's.
        string conn = ex?.parent_contact ?? ex?.father_contact ?? ex?.mother_contact ?? ajf.atd.aG();
        // The division is added to the class name only when DivText is neither empty nor the fixed
        // value compared here.
        string div  = (d.DivText == ajf.atd.dj() || d.DivText == "") ? d.ClassName : d.ClassName + ajf.atd.Ct() + d.DivText + ajf.atd.CU();

                b.Append($"""
                    <table class="iccard {(Vertical ? ajf.atd.aaO() : ajf.atd.aan())}" cellspacing="0" cellpadding="0">
                      <tr class="head"><td>{H(d.School.SchoolName)}<small>{H(AddressLine(d.School))}</small><span class="sess">{H(d.YearText)} Session</span></td><td class="photo">{photo}</td></tr>
                    """);
        // Vertical cards show the name as a line of its own instead of a labelled row.
        if (Vertical)
        {
            b.Append(ajf.atd.aat() + H(s.StudentName) + ajf.atd.NM());
        }
        else
        {
            b.Append(Row(ajf.atd.iA(), s.StudentName, ajf.atd.aaU()));
        }

                b.Append(Row(ajf.atd.Ms(), div, ajf.atd.aG()));
                b.Append(Row(ajf.atd.aau(), s.RegNo, ajf.atd.aaV()));
                b.Append(Row(WithPen ? ajf.atd.aaW() : ajf.atd.aav(), reg, ajf.atd.aaV()));
                // A missing birth date passes null to Row.
                b.Append(Row(ajf.atd.Fh(), s.Dob?.ToString("dd-MM-yyyy"), ajf.atd.aaV()));
                b.Append(Row(ajf.atd.aaw(), conn, ajf.atd.aaV()));
                b.Append(ajf.atd.aaX());
    }

    /// <summary>
    /// c is placed inside the opening fragment, so each caller can give a row its own extra text;
    /// the label and the value both pass through H.
    /// </summary>
    internal static string Row(string label, string value, string c = "")
        => ajf.atd.aBa() + c + ajf.atd.aBB() + H(label) + ajf.atd.aBb() + H(value) + ajf.atd.NW();
}

/// <summary>
/// Horizontal card whose registration row shows the Saral ID.
/// </summary>
public class IdCardModernSaralReport : IdCardModernReport
{
    protected override bool WithPen => false;
    public override string Title => ajf.atd.aix();
    public override string Description => ajf.atd.aiY();
}

public class IdCardModernPenReport : IdCardModernReport
{
    protected override bool WithPen => true;
    public override string Title => ajf.atd.aiy();
    public override string Description => ajf.atd.aiZ();
}

/// <summary>
/// The only variant that uses the vertical layout, nine cards per sheet, with the Pen shown.
/// </summary>
public class IdCardVerticalPenReport : IdCardModernReport
{
    protected override bool WithPen => true;
    protected override bool Vertical => true;
    public override string Title => ajf.atd.aiz();
    public override string Description => ajf.atd.aJA();
}
