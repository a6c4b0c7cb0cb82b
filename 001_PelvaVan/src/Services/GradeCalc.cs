using PelvaVan.Models;

namespace PelvaVan.Services;

/// <summary>
/// Derives FET, SET, TET, CENT and GRD from the stored parts.
///
/// Deliberately separate from the Evaluation model: the model stores
/// facts the person typed, this computes what follows from them, so
/// neither layer can be confused with the other.
/// </summary>
public static class GradeCalc
{
    private static List<Grade>? cache;

    /// <summary>
    /// The grade table, read once and kept.
    /// </summary>
    public static IReadOnlyList<Grade> Grades => cache ??= LookupRepo.Grades();

    /// <summary>Drops the kept grade table so it is read again.</summary>
    public static void Reload() => cache = null;

    /// <summary>
    /// Recomputes the totals on an entered record, in place.
    /// </summary>
    public static void Compute(Evaluation e, EvalMax? max)
    {
        var p = e.Parts;

        // With no marks, the derived values are cleared so that old totals do not remain.
        if (!e.HasAnyMark)
        {
            e.FET = e.SET = e.TET = e.Cent = e.Grd = null;
            return;
        }

        // Null parts count as zero in the sums.
        e.FET = p.Take(8).Sum(x => x ?? 0);
        // Parts from the ninth on are SET, and the first eight are FET.
        e.SET = p.Skip(8).Sum(x => x ?? 0);
        e.TET = e.FET + e.SET;

        // CENT and GRD run off the maximum's total for this record.
        var term = max?.TotalFor(e) ?? 0;
        // No usable maximum means no percentage or grade, and no division by zero.
        if (term <= 0)
        {
            e.Cent = e.Grd = null;
            return;
        }
        // Example: TET 73 of 200 is 36.5, which becomes 37 here and would be 36 under the default
        // rounding to even.
        e.Cent = (int)Math.Round((double)e.TET!.Value * 100 / term,
            MidpointRounding.AwayFromZero);
        e.Grd = GradeFor(e.Cent.Value);
    }

    /// <summary>Delegates to the pure rule (Models.Grading.GradeFor).</summary>
    public static int? GradeFor(double percent) => Grading.GradeFor(Grades, percent);

    /// <summary>Gets the display text for a GRD value.</summary>
    public static string GradeText(int? gradeId) => Grading.Text(Grades, gradeId);
}
