namespace PelvaVan.Models;

/// <summary>
/// Bulk-mark values of the Sanchika page, in the form SanchikaItems stores them: ratings 3, 2, 1
/// for the rating groups and yes for the yes/no group.
/// </summary>
public static class GradeScale
{
    public const string SAsterisk = "3", A = "2", B = "1", APlus = SanchikaItems.Yes;
}
