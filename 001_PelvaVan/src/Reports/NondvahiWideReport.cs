/*
 * Emits the landscape variant by calling NondvahiReport's static helpers for the cover, roster,
 * worksheet, totals and register, and by adding its own single page for each student. The semester
 * loop in Body matches the portrait report, and each semester's student list is reused across its
 * pages. On top of the shared CSS file, ExtraCss loads a second stylesheet text.
 */
using System.Text;
using PelvaVan.Data;
using PelvaVan.Models;

namespace PelvaVan.Reports;

/// <summary>
/// Landscape version of the register report: same cover, roster and class register pages; each student
/// page holds the worksheet, the totals and the subject notes.
/// </summary>
public class NondvahiWideReport : Report
{
    public override bool UsesAngled => true;
    public override bool UsesTotals => true;
    public override string Title => LNQ_36.acf;
    public override string Category => LNQ_36.nam;
    public override string Description => LNQ_36.acL;
    public override string Icon => LNQ_36.mi;

    public override bool Landscape => true;
    public override bool SupportsBothSemesters => true;
    /// <summary>
    /// Creates a throwaway NondvahiReport on each read, so the two reports always offer the same
    /// cover styles.
    /// </summary>
    public override string[] CoverStyles => new NondvahiReport().CoverStyles;
    protected override string ExtraCssFile => LNQ_35.gd;
    /// <summary>
    /// This text comes on top of the shared LNQ_35.gd file and is loaded again on each call.
    /// </summary>
    protected override string ExtraCss(ReportData d, ReportOptions o) => LoadText(LNQ_35.acg);

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        NondvahiReport.Cover(h, d, o.CoverStyle);
        foreach (var sem in o.BothSemesters ? new[] { 1, 2 } : new[] { d.Sem })
        {
            var students = d.StudentsFor(sem);
            NondvahiReport.RollDeclaration(h, d, sem, students);
            // One page per student here, where the portrait report writes separate notes and
            // worksheet pages.
            foreach (var s in students) StudentPage(h, d, sem, s, o);
            NondvahiReport.Register(h, d, sem, students);
        }
    }

    /// <summary>Student page: header, worksheet, totals and the subject notes.</summary>
    private static void StudentPage(StringBuilder b, ReportData d, int sem, Student s, ReportOptions o)
    {
        b.Append($"<div class=\"nondvahi nondvahi-wide\">");
        // The header puts class and division first, with LNQ_35.ah between them, and leaves out
        // the school line and the description.
        b.Append($"<div class=\"nondvahi-name\">{H(d.ClassName)} {LNQ_35.ah} {H(d.DivText)}" +
                       $"<div class=\"n2-year\">{H(d.YearText)}</div>" +
                       $"<div class=\"n2-sname\">{H(s.StudentName)}</div>" +
                       $"<div class=\"n2-sem\">{s.RollNo(sem)}{LNQ_35.Sx}{H(d.SemText(sem))}</div></div>");

        // Worksheet opens its own nondvahi-page div inside this wrapper before its table.
        NondvahiReport.Worksheet(b, d, sem, s, o);
        NondvahiReport.Totals(b, d, sem, s, o);
        b.Append("<div class=\"nondvahi-wide-notes\">");

        // A missing note record leaves every subject on the placeholder, the same as on the
        // portrait notes page.
        var note = d.Note(sem, s.StudentID);
        b.Append("<table class=\"nondvahi-note\"><tbody>");
        foreach (var h in d.NoteHeads)
        {
            var n = note?.Get(h.SubjectID);
            b.Append($"<tr data-subject=\"{h.SubjectID}\"><td>{NondvahiReport.Paragraphs(h.SubNameNote ?? h.Name)}</td>" +
                     $"<td class=\"text-cell\">{(string.IsNullOrWhiteSpace(n) ? LNQ_35.SS : H(n))}</td></tr>");
        }
        // Closes the notes table, the notes div and the outer wrapper opened at the start of this
        // page.
        b.Append("</tbody></table></div></div>");
    }
}
