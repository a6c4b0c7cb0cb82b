namespace PelvaVan.Reports;

/// <summary>Keys of the uploaded pictures in <see cref="ReportData.Images"/>.</summary>
public static class ReportImageLibrary
{
    /// <summary>Cover art of the modern progress card.</summary>
    public const string Art = nameof(Art);
}
