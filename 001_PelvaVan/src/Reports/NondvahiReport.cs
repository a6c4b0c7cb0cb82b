/*
 * Builds the HTML body of a class register report with Devanagari headings, appending everything
 * to one shared StringBuilder, so the page order is the call order in Body. Body writes one cover,
 * then for each chosen semester a roster page, two pages per student and a class register page.
 * The student list is fetched once per semester and reused, so the roster, the student pages and
 * the register list students in the same order. Most helpers are internal static so the landscape
 * report can call them, and text fields from the data pass through H before they are inserted.
 */
using System.Globalization;
using System.Text;
using PelvaVan.Data;
using PelvaVan.Models;

namespace PelvaVan.Reports;

public class NondvahiReport : Report
{
    public override bool UsesAngled => true;
    public override bool UsesTotals => true;
    public override string Title => LNQ_36.nam;
    public override string Category => LNQ_36.nam;
    public override string Description => LNQ_36.dn;
    public override string Icon => LNQ_36.bh;
    public override bool SupportsBothSemesters => true;

    protected override string ExtraCssFile => LNQ_35.gd;

    /// <summary>
    /// A new array is built on every read; the wide report takes its styles from here, so both
    /// offer the same five choices.
    /// </summary>
    public override string[] CoverStyles => new[] { LNQ_35.lo, LNQ_35.ll, LNQ_35.lm, LNQ_35.ln, LNQ_35.lp };

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        // With both semesters on, the loop runs for 1 and then 2 and ignores d.Sem; otherwise it
        // runs once for the current semester.
        var sems = o.BothSemesters ? new[] { 1, 2 } : new[] { d.Sem };

        Cover(h, d, o.CoverStyle);
        foreach (var sem in sems)
        {
            var students = d.StudentsFor(sem);
            RollDeclaration(h, d, sem, students);
            foreach (var s in students)
            {
                StudentPage(h, d, sem, s);
                // The overload that takes options writes the second page: a header with the school
                // line, then the worksheet and the totals, in that order.
                StudentPage(h, d, sem, s, o);
            }
            Register(h, d, sem, students);
        }
    }

    /// <summary>Cover page: one of five heading artworks, the institution, year, UDISE digits, school,
    /// class teacher, class and division.</summary>
    internal static void Cover(StringBuilder b, ReportData d, int style)
    {
        string heading, line1, line2;
        // Styles 1 to 4 pick their own artwork, and any other value, including 0, falls to the
        // default image; style 3 places two images side by side.
        switch (style)
        {
            case 1: heading = ImageTag(LNQ_35.sx, LNQ_35.lt, LNQ_35.ac); break;
            case 2: heading = ImageTag(LNQ_35.sc, LNQ_35.lu, LNQ_35.ac); break;
            case 3: heading = ImageTag(LNQ_35.sy, LNQ_35.lu, LNQ_35.sd) + ImageTag(LNQ_35.sz, LNQ_35.lu, LNQ_35.se); break;
            case 4: heading = ImageTag(LNQ_35.kp, LNQ_35.lu, LNQ_35.sf); break;
            default: heading = ImageTag(LNQ_35.sa, LNQ_35.lt, LNQ_35.ac); break;
        }
        line1 = heading;
        // Keeps only the digits of UDISE and puts a space after each, so "27-31" becomes "2 7 3 1
        // "; a null UDISE falls back to LNQ_35.Ss.
        line2 = string.Concat((d.School.UDISE ?? LNQ_35.Ss).Where(char.IsDigit).Select(c => $"{c} "));

        // The style number written into the markup is clamped to 0..4, so 7 writes 4 and -2 writes
        // 0; the class teacher comes from semester 1, or from d.ClassTeacher when that returns
        // null.
        var n = b; n.Append(LNQ_35.ma).Append(Math.Clamp(style, 0, 4)).Append(LNQ_35.mb)
          .Append(H(d.School.sanstha)).Append(LNQ_35.mc).Append(H(d.YearText)).Append(LNQ_35.md)
          .Append(line1).Append(LNQ_35.me).Append(line2).Append(LNQ_35.mf)
          .Append(H(d.School.SchoolName)).Append(LNQ_35.mg).Append(H(d.ClassTeacherFor(1) ?? d.ClassTeacher)).Append(LNQ_35.Agm)
          .Append(H(d.ClassName)).Append(LNQ_35.mi).Append(H(d.DivText)).Append(LNQ_35.Nv);
    }

    /// <summary>
    /// When ImageDataUri returns the LNQ_35.Agn value, that same value comes back in place of an
    /// img element.
    /// </summary>
    internal static string ImageTag(string name, string mime, string cssClass = "") =>
        ImageDataUri(name, mime) is var uri && uri != LNQ_35.Agn
            ? $"<img class=\"{cssClass}\" src=\"{uri}\" alt=\"\">"
            : LNQ_35.Agn;

    /// <summary>Roster page: semester heading, class, and one row per student with roll number, name,
    /// registration number, birth date and serial number.</summary>
    internal static void RollDeclaration(StringBuilder b, ReportData d, int sem, List<Student> st)
    {
        b.Append(LNQ_35.Np);
        // Semester 1 gets the LNQ_35.So label and any other semester gets LNQ_35.Sp.
        b.Append($"<div class=\"nondvahi-mark\">{(sem == 1 ? LNQ_35.So : LNQ_35.Sp)}<br>{LNQ_35.Sq}<br>{LNQ_35.iu} {H(d.ClassName)} {LNQ_35.iv}</div>");

        b.Append("<table class=\"nondvahi-rosto\"><thead><tr><th>अ.क्र.</th><th>नाव</th><th>नोंदणी क्रमांक</th><th>जन्मदिनांक</th><th>उपस्थिती दिनांक</th></tr></thead>");
        // i counts rows from 1, and each row's last cell shows it.
        int i = 0;
        foreach (var s in st)
        {
            i++;
            
            // A null birth date gives an empty cell, because a null in an interpolated string
            // renders as nothing.
            b.Append($"<tr><td>{s.RollNo(sem)}</td><td>{H(s.StudentName)}</td><td>{H(s.RegNo)}</td><td>" +
                           $"{(s.Dob is DateTime dt ? dt.ToString(LNQ_35.mk) : null)}</td><td>{i}</td></tr>");
        }
        b.Append(LNQ_35.mp);
    }

    /// <summary>Student header: description, optional school line with UDISE, name, year, class and
    /// division, roll number and semester.</summary>
    internal static void Cover2(StringBuilder b, ReportData d, int sem, Student s,
        string desc = "सातत्यपूर्ण सर्वंकष मूल्यमापन", bool sanstha = false)
    {
        // Without sanstha the school line is LNQ_35.Ss, so only the description, name, year, class
        // and semester lines are left.
        string sansthaLine = sanstha
            ? $"<div class=\"n2-sanstha\">{H(d.School.SchoolName)}<br>{LNQ_35.Sr} {H(d.School.UDISE)}</div>"
            : LNQ_35.Ss; 
        b.Append($"<div class=\"nondvahi-name\">{H(desc)}" +
                       $"{sansthaLine}" +
                       $"<div class=\"n2-sname\">{H(s.StudentName)}</div>"+
                       $"<div class=\"n2-year\">{LNQ_35.Sv} {H(d.YearText)} {LNQ_35.Sw}</div>" +
                       $"<div class=\"n2-cls\">{LNQ_35.iu} {H(d.ClassName)}{LNQ_35.iv}{H(d.DivText)}</div>" +
                       $"<div class=\"n2-sem\">{s.RollNo(sem)}{LNQ_35.Sx}{H(d.SemText(sem))}</div></div>");
    }

    /// <summary>Class teacher and headmaster signature block, optionally with its labels.</summary>
    internal static void RecommendationSignatures(StringBuilder b, ReportData d, int sem, bool sanstha = true)
    {
        // The same label goes in front of both the class teacher and the headmaster lines; with
        // sanstha false both use LNQ_35.Ss.
        string label = sanstha ? LNQ_35.SB : LNQ_35.Ss;

        b.Append($"<div class=\"nondvahi-sign\">" +
                       $"<div class=\"n3-left\">{label} <div class=\"n3-line\">{H(d.ClassTeacherFor(sem))}</div></div>" +
                       $"<div class=\"n3-right\">{label} <div class=\"n3-line\">{H(d.HeadMasterFor(sem))}</div></div></div>");
    }

    /// <summary>Splits a text at its line breaks, trims and escapes each line and joins them again;
    /// a legacy marker is stripped first.</summary>
    internal static string Paragraphs(string s) =>
        string.Join(LNQ_35.SE,
            (s ?? LNQ_35.Ss).Replace(LNQ_35.SF, LNQ_35.Ss).Split('\n').Select(p => H(p.Trim())));

    /// <summary>Notes page: student header and each subject's descriptive note.</summary>
    private static void StudentPage(StringBuilder b, ReportData d, int sem, Student s)
    {
        // A student with no note record gives null here, and note?.Get below then leaves every
        // subject blank.
        var note = d.Note(sem, s.StudentID);
        b.Append($"<div class=\"nondvahi-page\">");
        Cover2(b, d, sem, s, sanstha: false);

        b.Append($"<table class=\"nondvahi-note\"><thead><tr><th>विषय</th><th>{LNQ_35.mf}</th></tr></thead><tbody>");
        foreach (var h in d.NoteHeads)
        {
            var n = note?.Get(h.SubjectID);
            // An empty or whitespace-only note prints the LNQ_35.SS placeholder, so no row is left
            // without text.
            b.Append($"<tr data-subject=\"{h.SubjectID}\"><td>{Paragraphs(h.SubNameNote ?? h.Name)}</td><td class=\"text-cell\">{(string.IsNullOrWhiteSpace(n) ? LNQ_35.SS : H(n))}</td></tr>");
        }
        b.Append(LNQ_35.mq);
    }

    private static void StudentPage(StringBuilder b, ReportData d, int sem, Student s, ReportOptions o)
    {
        b.Append($"<div class=\"nondvahi-page\">");
        // This page shows the school line, while the notes page above leaves it out.
        Cover2(b, d, sem, s, sanstha: true);
        Worksheet(b, d, sem, s, o);
        Totals(b, d, sem, s, o);
        b.Append(LNQ_35.mt);
    }

    /// <summary>Overall marks obtained out of the total, the percentage and its grade, followed by the
    /// signatures; without totals only the signatures print.</summary>
    internal static void Totals(StringBuilder b, ReportData d, int sem, Student s, ReportOptions o)
    {
        var (got, outOf, marks) = d.Overall(sem, s.StudentID);
        // The totals line is skipped when totals are turned off, when the maximum is 0, or when no
        // percentage exists; the signatures print in every case.
        if (!o.ShowTotals || outOf == 0 || marks is not double pct)
        {
            RecommendationSignatures(b, d, sem, true);
            return;
        }

        // Uses the invariant culture, so the decimal separator is a dot on every machine.
        var total = pct.ToString(LNQ_35.Su, CultureInfo.InvariantCulture);
        b.Append($"<div class=\"nondvahi-check\">{LNQ_35.SG} {got}{LNQ_35.Sv}{outOf}{LNQ_35.mf}" +
                       $"{LNQ_35.SH} = {total}{LNQ_35.mf}{LNQ_35.SI}{H(d.GradeText(d.GradeFor(marks.Value)))}</div>");
        RecommendationSignatures(b, d, sem, true);
    }

    /// <summary>Worksheet: component headings and per-subject marks rows.</summary>
    internal static void Worksheet(StringBuilder b, ReportData d, int sem, Student s, ReportOptions o)
    {
        b.Append($"<div class=\"nondvahi-page\">");
        b.Append($"<table class=\"nondvahi-num\"><thead><tr><th>अ.क्र.</th><th>{LNQ_35.SJ}</th><th>{LNQ_35.SK}</th></tr></thead>");
        // Report.Rot builds each heading cell from the options; the last argument differs by
        // heading (3, 1 or 2).
        b.Append(Report.Rot(LNQ_35.SL, o, LNQ_35.Ss, 3) + Report.Rot(LNQ_35.SM, o, LNQ_35.Ss, 3) + LNQ_35.SN);

        b.Append(LNQ_35.SO);
        // Eight component columns always print, and missing names fall back to a number: with five
        // names, columns 6 to 8 read घटक 6, घटक 7 and घटक 8.
        for (int i = 0; i < 8; i++)
            b.Append(Report.Rot(d.ComponentNames.ElementAtOrDefault(i) ?? $"घटक {i + 1}", o, LNQ_35.Ss, 1));
        b.Append(Report.Rot(LNQ_35.Acq, o, LNQ_35.Ss, 2) + LNQ_35.SP);

        b.Append(LNQ_35.SQ);
        for (int k = 1; k <= 8; k++)
            b.Append($"<td>{k}</td>");
        b.Append(LNQ_35.SR);

        int n = 0;
        foreach (var sub in d.AllSubjects)
        {
            n++;
            // Subjects the teacher doesn't teach aren't part of this teacher's files: blank cells.
            bool teaches = d.Teaches(sub.SubjectID);
            // For a subject the teacher does not teach, both mx and ev stay null, so every cell in
            // its rows shows the placeholder.
            var mx = teaches ? d.MaxFor(sem, sub.SubjectID) : null;
            var ev = teaches ? d.Mark(sem, s.StudentID, sub.SubjectID) : null;
            // total is true when a maximum exists, its SET is null or 0, and every part from index
            // 8 onward is null or 0; the second group of columns then collapses into LNQ_35.Acr.
            bool total = mx != null && mx.SET.GetValueOrDefault() == 0 && mx.Parts.Skip(8).All(x => x is null or 0);
            // Indexes 0 to 10 are read below, so these arrays need at least 11 entries; the
            // fallbacks have exactly 11, all null.
            var pa = mx?.PartsFor(ev) ?? new int?[11];
            var v = ev?.Parts ?? new int?[11];
            // Nulls count as 0 in both sums: parts 10, null, 5 give ta = 15. When no maximum
            // exists, both totals stay null and show the placeholder.
            int? ta = mx == null ? null : pa.Take(8).Sum(x => x ?? 0);
            int? tb = mx == null ? null : pa.Skip(8).Sum(x => x ?? 0);

            b.Append($"<tr><td>{n}</td><td class=\"subj\">{H(sub.SubNameEval ?? sub.Name)}</td>");
            // The first row takes its values from PartsFor and ta, and the second row takes them
            // from the evaluation's own parts.
            for (int i = 0; i < 8; i++) b.Append($"<td>{Dash(pa[i])}</td>");
            b.Append($"<td>{Dash(ta)}</td>");
            if (total) b.Append(LNQ_35.Acr);
            else
            {
                for (int i = 8; i < 11; i++) b.Append($"<td>{Dash(pa[i])}</td>");
                b.Append($"<td>{Dash(tb)}</td>");
            }
            b.Append($"<td>{Dash(mx?.TotalFor(ev))}</td>");

            // One cell holds the percentage at the top and the grade text at the bottom; a missing
            // grade shows the placeholder.
            b.Append($"<td class=\"tri\"><span class=\"s-top\">{Dash(ev?.Cent)}</span><span class=\"s-bot\">" +
                           $"{(ev?.Grd is null ? LNQ_35.SS : H(d.GradeText(ev.Grd)))}</span></td>");

            // The second row's cells line up with the first: eight parts, then FET, then the
            // second group and SET unless total is set, then TET.
            b.Append(LNQ_35.ST);
            for (int i = 0; i < 8; i++) b.Append($"<td>{Dash(v[i])}</td>");
            b.Append($"<td>{Dash(ev?.FET)}</td>");
            if (!total) for (int i = 8; i < 11; i++) b.Append($"<td>{Dash(v[i])}</td>");
            if (!total) b.Append($"<td>{Dash(ev?.SET)}</td>");
            b.Append($"<td>{Dash(ev?.TET)}</td></tr>");
        }
        b.Append(LNQ_35.SU);
    }

    /// <summary>A mark as text, or the blank placeholder when there is none.</summary>
    internal static string Dash(int? v) => v?.ToString() ?? LNQ_35.SS;

    /// <summary>Class register: one row per student with each subject's percentage and grade, then the
    /// signatures.</summary>
    internal static void Register(StringBuilder b, ReportData d, int sem, List<Student> st)
    {
        // The subject list is read once, so the header columns and the per-student cells keep the
        // same order.
        var subs = d.AllSubjects;
        b.Append($"<div class=\"nondvahi-page\">");
        b.Append($"<div class=\"nondvahi-seal\">{LNQ_35.SV}</div>" +
                       $"<div class=\"nondvahi-title\">{LNQ_35.SW} {H(d.ClassName)} {LNQ_35.SX} {sem} {LNQ_35.Sw} {H(d.YearText)} {LNQ_35.SC}</div>");

        // Serial and name headings span two rows; each subject spans two columns over its
        // percentage and grade sub-headings.
        b.Append($"<table class=\"nondvahi-num\"><thead><tr><th rowspan=\"2\">अ.क्र.</th><th rowspan=\"2\">{LNQ_35.SJ}</th>");
        foreach (var sub in subs) b.Append($"<th colspan=\"2\">{H(sub.Name)}</th>");
        b.Append($"</tr><tr>");
        foreach (var _ in subs) b.Append($"<th>{LNQ_35.Sb}</th><th>{LNQ_35.Sc}</th>");
        b.Append($"</tr></thead><tbody>");
        foreach (var s in st)
        {
            // The first cell holds the semester roll number, not a running count as on the roster.
            b.Append($"<tr><td>{s.RollNo(sem)}</td><td>{H(s.StudentName)}</td>");
            foreach (var sub in subs)
            {
                var ev = d.Teaches(sub.SubjectID) ? d.Mark(sem, s.StudentID, sub.SubjectID) : null;
                // A missing percentage renders as an empty cell, while a missing grade shows the
                // LNQ_35.SS placeholder.
                b.Append($"<td>{ev?.Cent}</td><td>{(ev?.Grd is null ? LNQ_35.SS : H(d.GradeText(ev.Grd)))}</td>");
            }
            b.Append(LNQ_35.Acs);
        }
        b.Append($"</tbody></table>");
        // Unlike the student pages, the register's signatures print with the LNQ_35.Ss label.
        RecommendationSignatures(b, d, sem, false);
        b.Append(LNQ_35.mt);
    }

    public NondvahiReport()
    {
    }
}
