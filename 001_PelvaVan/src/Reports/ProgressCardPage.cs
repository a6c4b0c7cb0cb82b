namespace PelvaVan.Reports;

/// <summary>Page rules of the progress cards.</summary>
public static class ProgressCardPage
{
    /// <summary>Closes the cover-art url( left open before the image and sets the page size.</summary>
    public const string LetterSizeCss = ")}@page{size:letter}";
}
