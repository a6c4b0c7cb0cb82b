namespace PelvaVan.Models;

/// <summary>
/// One student's संचिका fields, keyed by db column name.
/// A key missing from <see cref="Values"/> (or null) means the field is
/// blank.
/// </summary>
public class SanchikaEntry
{
    /// <summary>
    /// The keys match without regard to case, so a column name returns the same value whatever its
    /// casing.
    /// </summary>
    public Dictionary<string, object?> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Trimmed string value, or null when the field is blank.</summary>
    public string? Text(string column) =>
        Values.TryGetValue(column, out var v) && v != null ? Convert.ToString(v)?.Trim() : null;

    /// <summary>Numeric rating as text, or "" when blank or not a number.</summary>
    public string Rating(string column) =>
        Values.TryGetValue(column, out var v) &&
        v != null && double.TryParse(Convert.ToString(v), out var n)
            ? n.ToString("0.##")
            : "";
}
