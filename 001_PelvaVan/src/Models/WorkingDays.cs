namespace PelvaVan.Models;

/// <summary>
/// Working days per month for a server year (विद्यार्थ्यांची उपस्थिती sheet).
/// One row per yearId — every section of the year shares them.
/// Same Jun_…May_ order as <see cref="Presenty"/>.
/// </summary>
public class WorkingDays
{
    /// <summary>
    /// The only key: one row per year, shared by every standard and division.
    /// </summary>
    public int YearID { get; set; }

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

    /// <summary>
    /// Index 0 is June, matching Presenty.Months. The getter returns a new array on every call. The
    /// setter needs at least 12 entries.
    /// </summary>
    public double?[] Months
    {
        get => [Jun_, Jul_, Aug_, Sep_, Oct_, Nov_, Dec_, Jan_, Feb_, Mar_, Apr_, May_];
        set
        {
            Jun_ = value[0]; Jul_ = value[1]; Aug_ = value[2]; Sep_ = value[3];
            Oct_ = value[4]; Nov_ = value[5]; Dec_ = value[6]; Jan_ = value[7];
            Feb_ = value[8]; Mar_ = value[9]; Apr_ = value[10]; May_ = value[11];
        }
    }
}
