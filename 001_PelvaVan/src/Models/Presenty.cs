/*
 * Holds one student's monthly attendance for a year, standard and division as twelve nullable
 * fields, and exposes them in June-to-May order through Months. RecalcTotals reads that array to
 * fill sem1 and total, so it must be called again after any month changes if the totals are to
 * match.
 */
namespace PelvaVan.Models;

/// <summary>
/// The monthly presenty saved per student for a year-standard-division.
/// Months run June→May — the academic-year order.
/// </summary>
public class Presenty
{
    // Jun … May. Months 1–5 (Jun–Oct) count toward the first-term (सत्र १) total.
    public const int Sem1Months = 5;

    public int YearID { get; set; }
    public string PresentyID { get; set; } = "";
    public string StudentID { get; set; } = "";
    public int Std { get; set; }
    public int Div { get; set; }

    public double? Jun_ { get; set; }
    public double? Jul_ { get; set; }
    public double? Aug_ { get; set; }
    public double? Sep_ { get; set; }
    public double? Oct_ { get; set; }
    public double? Nov_ { get; set; }
    public double? Dec_ { get; set; }
    public double? Jan_ { get; set; }
    public double? Feb_ { get; set; }
    public double? Mar_ { get; set; }
    public double? Apr_ { get; set; }
    public double? May_ { get; set; }

    public double? sem1 { get; set; }
    public double? total { get; set; }

    /// <summary>
    /// Index i here, in MonthNames and in the Months array refers to the same month; for example,
    /// index 7 is Jan_ / January.
    /// </summary>
    public static readonly string[] MonthColumns =
        ["Jun_", "Jul_", "Aug_", "Sep_", "Oct_", "Nov_", "Dec_", "Jan_", "Feb_", "Mar_", "Apr_", "May_"];

    public static readonly string[] MonthNames =
        ["June", "July", "August", "September", "October", "November", "December", "January", "February", "March", "April", "May"];

    public double?[] Months
    {
        get => [Jun_, Jul_, Aug_, Sep_, Oct_, Nov_, Dec_, Jan_, Feb_, Mar_, Apr_, May_];
        // Copies the first twelve elements by position; a shorter array throws
        // IndexOutOfRangeException partway through, after the earlier months have already been
        // assigned.
        set
        {
            Jun_ = value[0]; Jul_ = value[1]; Aug_ = value[2]; Sep_ = value[3];
            Oct_ = value[4]; Nov_ = value[5]; Dec_ = value[6]; Jan_ = value[7];
            Feb_ = value[8]; Mar_ = value[9]; Apr_ = value[10]; May_ = value[11];
        }
    }

    /// <summary>
    /// Blank months count as zero: with Jun 20, Jul 22, Nov 18 and the rest null, sem1 is 42 and
    /// total is 60.
    /// </summary>
    public void RecalcTotals()
    {
        var m = Months;
        sem1 = m.Take(Sem1Months).Sum(b => b ?? 0);
        total = m.Sum(b => b ?? 0);
    }
}
