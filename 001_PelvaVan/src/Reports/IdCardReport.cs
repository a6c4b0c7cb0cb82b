/*
 * Renders per-student identity cards as HTML into the shared StringBuilder through the base
 * Report's Body hook, and the two subclasses only set WithPen. Body narrows the students to one
 * when the options name a student id, then writes them in 'cards' containers of ten. Each card
 * takes school, session and class text from ReportData and contact numbers from an optional extras
 * record. Text fields pass through H, while the photo markup and formatted date of birth are
 * inserted as built.
 */
using System;
using System.Linq;
using System.Text;

namespace PelvaVan.Reports;

/// <summary>
/// Identity cards, 10 per page. The two variants differ only in which id is
/// printed beside the card's label (SARAL number vs PEN); the WithPen flag
/// selects it.
/// </summary>
public abstract class IdCardReport : Report
{
    protected abstract bool WithPen { get; }

    public override string Category => "Identity cards";
    public override string Icon => "🪪";
    public override bool PerStudent => true;
    protected override string ExtraCssFile => "id_card_report.css";

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        // A null StudentId keeps the whole list; otherwise the filter may return an empty list.
        var students = o.StudentId == null ? d.Students
            : d.Students.Where(s => s.StudentID == o.StudentId).ToList();
        // An empty scope gets a message instead of producing no markup.
        if (students.Count == 0) { h.Append("<p>No students found for the selected scope.</p>"); return; }

        String regLabel = WithPen ? "PEN" : "SARAL";

        // 10 cards per page
        for (int i = 0; i < students.Count; i += 10)
        {
            h.Append("<div class='cards'>");
            foreach (var s in students.Skip(i).Take(10))
            {
                // When there is no extras entry, x stays null and the contact lookups below give
                // an empty string.
                d.Extras.TryGetValue(s.StudentID, out var x);
                var photo = d.Photo(s);
                string photoHtml = photo != null
                    ? $"<img src='{photo}' alt=''>"
                    : "<span style='color:#aaa; font-size:12px'>No photo</span>";
                string no = (WithPen ? s.Pen : s.StudentSaralID) ?? "";
                // Takes the first non-null of parent, father and mother contact, else an empty
                // string.
                var emer = x?.parent_contact ?? x?.father_contact ?? x?.mother_contact ?? "";
                h.Append($$"""
<div class="card">
    <div class="banner">
        <div class="school">{{H(d.School.SchoolName)}}</div>
        <div class="addr">{{H(Join(", ", [d.School.address, d.School.Block]))}}</div>
        <div class="session">Academic Session: {{H(d.YearText)}}</div>
    </div>
    <div class="main">
        <div class="photo">{{photoHtml}}</div>
        <div class="student">
        <p><span>Name:</span> {{H(s.StudentName)}}</p>
        <p><span>Class:</span>{{H(d.ClassName)}}-{{H(d.DivText)}}</p>
        <p><span>Reg.No:</span> {{H(s.RegNo)}}</p>
        <p><span>DOB:</span>{{(s.Dob?.ToString("dd-MMM-yyyy") ?? "")}}</p>
        <p><span>{{regLabel}}:</span> {{H(no)}}</p>
        </div>
    </div>
    <div class="footer">
        <div class="footer-left">
            <p>Emergency Contect no:- {{H(emer)}}</p>
        </div>
    </div>
</div>
""");
            }
            // Closes the container opened at the top of this loop, so the two appends must stay
            // paired.
            h.Append("</div>");
        }
    }
}

public class IdCardSaralReport : IdCardReport
{
    protected override bool WithPen => false;
    public override string Title => "Identity cards — SARAL number";
    public override string Description => "Per-student ID cards with the SARAL number as the Reg. No. (per school)";
}

public class IdCardPenReport : IdCardReport
{
    protected override bool WithPen => true;
    public override string Title => "Identity cards — PEN";
    public override string Description => "Per-student ID cards with the PEN as the Reg. No. (per school)";
}
