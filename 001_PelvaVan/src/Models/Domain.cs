namespace PelvaVan.Models;

public static class Grading
{
    /// <summary>Grade a percentage: the highest band whose floor it reaches.
    /// Below the lowest band it still gets the lowest band; with no bands → null.</summary>
    public static int? GradeFor(IReadOnlyList<Grade> grades, double percent)
    {
        // The highest floor is checked first, so the first match is the right band. Example: with
        // floors 90, 75 and 60, a score of 80 gets the 75 band.
        foreach (var g in grades.OrderByDescending(b => b.marks))
            if (percent >= g.marks) return g.ID;
        // Scores below every floor, including NaN, get the lowest band.
        return grades.Count > 0
            ? grades.OrderBy(g => g.marks).First().ID   /* “fail” — to the lowest band */
             : null;
    }

    /// <summary>
    /// A null ID or an ID with no matching band gives "".
    /// </summary>
    public static string Text(IReadOnlyList<Grade> grades, int? gradeId)
        => (gradeId is { } id ? grades.FirstOrDefault(g => g.ID == id)?.gradeText : null) ?? "";

    public static string Range(IReadOnlyList<Grade> grades, Grade g)
    {
        // A band ends one below the next floor, and the top band ends at 100. Example: with floors
        // 60, 75 and 90, the 75 band reads "75–89" and the 90 band reads "90–100".
        var next = grades.Where(b => b.marks > g.marks).OrderBy(b => b.marks).FirstOrDefault();
        return $"{g.marks}–{(next is null ? 100 : next.marks - 1)}";
    }
}

/// <summary>Domain table and capacity table.</summary>
public sealed class HpcDomain { public int No { get; set; } public string Label { get; set; } = ""; public string Title { get; set; } = ""; public string Summary { get; set; } = ""; }
public sealed class HpcCapacity { public int Domain { get; set; }
    public string Code { get; set; } = "";
    public string Text { get; set; } = ""; public string Display => Code + " — " + Text; }

/// <summary>One Sub-Indicator row for a semester.</summary>
public sealed class HpcRubric
{
    public int Sem { get; set; }
    public int Girl { get; set; }
    public string Code { get; set; } = "";
    public string Goal { get; set; } = "";
    public string Capacity { get; set; } = "";
    public string[][] Activities { get; set; } = [];
    public string[] Questions { get; set; } = [];
    public string[][] Levels { get; set; } = [];
}

/// <summary>Remark catalogue row. Girl may be blank — the caller falls back to Boy.</summary>
public sealed class HpcRemark
{
    public int Id { get; set; }
    public int Domain { get; set; }
    public string Code { get; set; } = "";
    public string Boy { get; set; } = "";
    public string Girl { get; set; } = "";
    /// <summary>
    /// The fallback happens here: Boy is used whenever Girl is empty or girl is false.
    /// </summary>
    public string For(bool girl) => girl && Girl.Length > 0 ? Girl : Boy;
}

/// <summary>Strength or weakness statement. Girl may be blank — the caller falls back to Boy.</summary>
public sealed class HpcStatement
{
    public int Id { get; set; }
    public int Domain { get; set; }
    public string Type { get; set; } = "";   /* "Strength" | "Weakness" */
    public string Boy { get; set; } = "";
    public string Girl { get; set; } = "";
    public string For(bool girl) => girl && Girl.Length > 0 ? Girl : Boy;
    /// <summary>
    /// This is an exact, case-sensitive match, so any other Type counts as a weakness.
    /// </summary>
    public bool IsStrength => Type == "Strength";
}
