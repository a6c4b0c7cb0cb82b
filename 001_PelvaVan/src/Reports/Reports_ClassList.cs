using System.Text;
using PelvaVan.Models;

// Simple class rosters — one row per learner. Sourced fields: learner name,
// caste/category, gender; the blank register adds open columns the class teacher
// fills by hand.

namespace PelvaVan.Reports;

/// <summary>
/// Shared scaffolding for the simple class rosters: the banner, the class meta band
/// under it, and the class teacher / Cluster Asst. signatures at the foot.
/// </summary>
public abstract class ClassListReport : Report
{
    public override string Category => "Class list";

    /// <summary>School banner + the class meta band. <paramref name="subtitle"/> defaults to the semester and year.</summary>
    protected static void Top(StringBuilder h, ReportData d, string title, string? subtitle = null)
    {
        // Fixed-width page wrapper opened here; Bottom closes it, so every Body that calls Top
        // must also call Bottom.
        h.Append("<div style=\"width:635px;margin:0 auto\">");
        Header(h, d, title, subtitle ?? d.SemText(d.Sem) + "  ·  " + d.YearText);
        ClassMeta(h, d, true);
    }

    /// <summary>The two signature rows at the foot of the page.</summary>
    protected static void Bottom(StringBuilder h, ReportData d)
    {
        // The class teacher's title depends on the semester, so it is looked up with d.Sem.
        Signatures(h, d, [d.ClassTeacherTitle(d.Sem), "Cluster  Asst."]);
        h.Append("</div>");                                    // /width:635px
    }

    /// <summary>Girl when <c>Gender</c> is 2, otherwise Boy.</summary>
    protected static string Gender(Student st) => st.Gender == 2 ? "Girl" : "Boy";
}

/// <summary>Age list: each learner's age as of the card date.</summary>
public class AgeListReport : ClassListReport
{
    public override string Title => "Age-wise list of Learners";
    public override string Description => "Every learner and their age as of the eval date, plus a class-wise age-sex distribution.";
    public override string Icon => "\ue859";
    protected override string ExtraCssFile => "Reports_Lists.css";

    /// <summary>The date ages are computed at — the card date, else today.</summary>
    public static DateTime AgeDate(ReportData d)
        => DateTime.TryParse(d.Year.proCardDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var pcd) ? pcd.Date : DateTime.Today;

    /// <summary>Age in whole years, months and days. Null while the DOB is later than <paramref name="on"/>.</summary>
    public static (int Years, int Months, int Days)? Age(DateTime dob, DateTime on)
    {
        // A DOB on the same day as the age date gives (0, 0, 0).
        if (dob > on) return null;
        // Example: DOB 20-08-2015 on 10-03-2024 gives 9*12 + (3 - 8) = 103 months. Day 10 < 20
        // lowers that to 102. February 2024 has 29 days, so days = 29 - 20 + 10 = 19. Result: 8
        // years 6 months 19 days.
        int totalMonths = (on.Year - dob.Year) * 12 + (on.Month - dob.Month);
        int days;
        if (on.Day >= dob.Day) days = on.Day - dob.Day;
        else
        {
            totalMonths--;
            var prevMonth = on.AddMonths(-1);
            days = DateTime.DaysInMonth(prevMonth.Year, prevMonth.Month) - dob.Day + on.Day;
            // This goes negative when the birth day is past the end of the previous month.
            // Example: DOB 31-01-2023 on 01-03-2023 gives 28 - 31 + 1 = -2, so the day of the
            // month (1) is used instead, for 0 y 1 m 1 d.
            if (days < 0) days = on.Day;
        }
        return (totalMonths / 12, totalMonths % 12, days);
    }

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        var on = AgeDate(d);
        Top(h, d, "Age-wise list of Learners");               // subtitle defaults to the semester + year
        h.Append($"<div class=\"meta\">Ages as of: <b>{on:dd-MM-yyyy}</b></div><table class=\"list\"><thead>"
              + "<tr><th style=\"width:34px\">Sl.No</th><th>Name of the Learner</th>"
              + "<th style=\"width:42px\">Caste</th><th style=\"width:40px\">Gender</th>"
              + "<th style=\"width:80px\">DOB</th><th colspan=\"3\" style=\"width:74px\">Age</th></tr></thead><tbody>");

        // Keyed by age in whole years, so the summary columns come out ascending. Learners without
        // a DOB, or with one after the age date, are still listed but are left out of the tally.
        var byClass = new SortedDictionary<int, (int Boys, int Girls)>();
        foreach (var st in d.Students)
        {
            var age = st.Dob is { } dob ? Age(dob, on) : null;
            if (age != null)
            {
                // For an age not yet seen, c stays (0, 0).
                byClass.TryGetValue(age.Value.Years, out var c);
                // The tally splits on IsGirl, while the Gender column prints from Gender.
                byClass[age.Value.Years] = st.IsGirl ? (c.Boys, c.Girls + 1) : (c.Boys + 1, c.Girls);
            }
            h.Append($"<tr><td>{st.RollNo(d.Sem)}</td><td>{Report.H(st.StudentName)}</td>"
                  + $"<td>{Report.H(d.CasteShort(st.CastCat))}</td><td style=\"text-align:center\">{Gender(st)}</td>"
                  + $"<td style=\"text-align:center\">{st.Dob?.ToString("dd-MM-yyyy") ?? "—"}</td>"
                  + (age != null
                      ? $"<td class=\"num\">{age.Value.Years}</td><td class=\"num\">{age.Value.Months}</td><td class=\"num\">{age.Value.Days}</td>"
                      : "<td class=\"num\" colspan=\"3\">—</td>")
                  + "</tr>");
        }
        h.Append("</tbody></table>");

        // class-wise age–sex distribution
        if (byClass.Count > 0)
        {
            h.Append("<div class=\"meta\">Class-wise age–sex distribution:</div><table class=\"list\"><thead><tr><th></th>");
            foreach (var y in byClass.Keys) h.Append($"<th style=\"width:64px\">{y}</th>");
            h.Append("<th style=\"width:64px\">Total</th></tr></thead><tbody>");
            void row(string label, Func<(int Boys, int Girls), int> f)
            {
                h.Append($"<tr><th style=\"text-align:left\">{label}</th>");
                // SortedDictionary enumerates Values in key order, the same order as the age
                // headers written above.
                foreach (var v in byClass.Values) h.Append($"<td class=\"num\">{f(v)}</td>");
                // The last cell of each row sums that row across all ages. The Total row's last
                // cell is therefore the class total of learners with an age.
                h.Append($"<td class=\"num\">{byClass.Values.Sum(f)}</td></tr>");
            }
            row("Boys", v => v.Boys);
            row("Girls", v => v.Girls);
            row("Total", v => v.Boys + v.Girls);
            h.Append("</tbody></table>");
        }

        Bottom(h, d);
    }
}

/// <summary>Height &amp; weight list: each learner's measurements at Half-yearly and Annual, plus the gain.</summary>
public class HeightWeightReport : ClassListReport
{
    public override string Title => "Height and Weight List";
    public override string Description => "Height and weight at Half-yearly and Annual, and the gain between them.";
    public override string Icon => "\ue84e";
    protected override string ExtraCssFile => "Reports_Lists.css";

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        // Measurements span the whole year, so the semester subtitle is replaced.
        Top(h, d, "Height and Weight List", "Academic Year  ·  " + d.YearText);
        h.Append("<table class=\"list\"><thead>"
              + "<tr><th rowspan=\"2\" style=\"width:34px\">Sl.No</th><th rowspan=\"2\">Name of the Learner</th>"
              + "<th rowspan=\"2\" style=\"width:34px\">Sex</th><th colspan=\"2\">Half-Yearly</th><th colspan=\"2\">Annual</th>"
              + "<th colspan=\"2\">Gain</th></tr>"
              + "<tr><th style=\"width:54px\">Height</th><th style=\"width:54px\">Weight</th>"
              + "<th style=\"width:54px\">Height</th><th style=\"width:54px\">Weight</th>"
              + "<th style=\"width:54px\">Height</th><th style=\"width:54px\">Weight</th></tr></thead><tbody>");

        foreach (var st in d.Students)
            h.Append($"<tr><td>{st.RollNo(d.Sem)}</td><td>{Report.H(st.StudentName)}</td>"
                  + $"<td style=\"text-align:center\">{Gender(st)}</td>"
                  + $"<td style=\"text-align:center\">{Report.N(st.Height)}</td><td style=\"text-align:center\">{Report.N(st.Weight)}</td>"
                  + $"<td style=\"text-align:center\">{Report.N(st.Height2)}</td><td style=\"text-align:center\">{Report.N(st.Weight2)}</td>"
                  + $"<td style=\"text-align:center\">{Gain(st.Height, st.Height2)}</td><td style=\"text-align:center\">{Gain(st.Weight, st.Weight2)}</td></tr>");

        h.Append("</tbody></table>");
        Bottom(h, d);
    }

    /// <summary>Annual minus Half-yearly; <c>—</c> while either is unset.</summary>
    internal static string Gain(int? hy, int? annual)
        => hy is { } a && annual is { } b ? (b - a).ToString() : "—";
}

/// <summary>Blank, printable class list — names pre-filled, twelve open columns plus attendance and remarks for the class teacher to fill by hand; the one list that's landscape.</summary>
public class BlankListReport : ClassListReport
{
    public override string Title => "Blank List with Pre-Populated";
    public override string Description => "Blank grid with names pre-filled — open columns for attendance and remarks; landscape.";
    public override string Icon => "\ue8ad";
    public override bool Landscape => true;
    protected override string ExtraCssFile => "Reports_Lists.css";

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        Top(h, d, "Blank List with Pre-Populated", "Academic Year  ·  " + d.YearText);
        h.Append("<table class=\"list\"><thead>"
              + "<tr><th rowspan=\"2\" style=\"width:34px\">Sl.No</th><th rowspan=\"2\">Name of the Learner</th>"
              + "<th rowspan=\"2\" style=\"width:42px\">Caste</th><th rowspan=\"2\" style=\"width:40px\">Gender</th>"
              + "<th colspan=\"12\">Scholastic Areas</th>"
              + "<th rowspan=\"2\" style=\"width:78px\">Attendance</th><th rowspan=\"2\" style=\"width:96px\">Remark</th></tr>"
              + "<tr>");
        // The twelve header cells must match colspan="12" above and the twelve body cells per row.
        for (int i = 0; i < 12; i++) h.Append("<th style=\"width:27px\"></th>");    // blank header cell for each of 1-12
        h.Append("</tr></thead><tbody>");

        const string cells = "<td style=\"padding:0\"></td>";
        foreach (var st in d.Students)
            h.Append($"<tr><td>{st.RollNo(d.Sem)}</td><td>{Report.H(st.StudentName)}</td>"
                  + $"<td>{Report.H(d.CasteShort(st.CastCat))}</td><td style=\"text-align:center\">{Gender(st)}</td>"
                  + string.Concat(Enumerable.Repeat(cells, 12))    // 1-12, filled in by the class teacher
                  + "<td class=\"gap\"></td><td class=\"gap\"></td></tr>");

        h.Append("</tbody></table>");
        Bottom(h, d);
    }
}
