namespace PelvaVan.Data;

/// <summary>
/// Academic-year math. The academic year starts in June; <c>yearId</c> 0 is
/// the year starting in June 2016.
/// </summary>
public static class AcademicYear
{
    private const int Base = 2016; // yearId 0 starts in June 2016

    /// <summary>
    /// For yearId 8 this gives "2024-25", and for yearId 0 it gives "2016-17".
    /// </summary>
    public static string Text(int yearId) =>
        $"{Base + yearId}-{((Base + yearId + 1) % 100):D2}";

    /// <summary>Calendar year in which academic year <paramref name="yearId"/> starts.</summary>
    public static int StartYear(int yearId) => Base + yearId;

    /// <summary>Year id for the academic year containing <paramref name="date"/>.</summary>
    public static int IdFor(DateTime date) =>
        (date.Month >= 6 ? date.Year : date.Year - 1) - Base;
}
