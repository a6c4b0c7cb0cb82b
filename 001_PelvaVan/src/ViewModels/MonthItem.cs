namespace PelvaVan.ViewModels;

/// <summary>One month's working days on the Attendance page (index 0 is June).</summary>
public class MonthItem
{
    public int Index { get; init; }
    public string Label { get; init; } = "";
    public double? Value { get; set; }
}
