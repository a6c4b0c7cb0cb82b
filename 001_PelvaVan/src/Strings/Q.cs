// SQL of EvaluationRepo, written for the schema of Resources/001_v1.sql (eval_result, EVALUATION_MAX and the
// calculation stamp in settings). Values always come in as parameters.
namespace PelvaVan.Services;

public static class Q
{
    private const string Parts = "FE1, FE2, FE3, FE4, FE5, FE6, FE7, FE8, SE1, SE2, SE3, FET, \"SET\"";

    private const string PartValues = "@FE1, @FE2, @FE3, @FE4, @FE5, @FE6, @FE7, @FE8, @SE1, @SE2, @SE3, @FET, @SET";

    /// <summary>{id} → EvalMax.</summary>
    public const string EvalMaxGet = "SELECT * FROM EVALUATION_MAX WHERE EvluationID = @id";

    /// <summary>{subj, sem, year, sdPref = year and class followed by %} → the maximum of another division.</summary>
    public const string EvalMaxAnyOther = "SELECT * FROM EVALUATION_MAX WHERE SubjectID = @subj AND Semister = @sem " +
        "AND YearID = @year AND StdDivID LIKE @sdPref ORDER BY StdDivID LIMIT 1";

    /// <summary>An EvalMax, replaced whole.</summary>
    public const string EvalMaxSave = "INSERT OR REPLACE INTO EVALUATION_MAX (EvluationID, StdDivID, YearID, SubjectID, Semister, " +
        Parts + ") VALUES (@EvluationID, @StdDivID, @YearID, @SubjectID, @Semister, " + PartValues + ")";

    /// <summary>An EvalMax → the evaluations of its division, term and subject.</summary>
    public const string EvalBySemSubj = "SELECT * FROM eval_result WHERE YearID = @YearID AND Semister = @Semister " +
        "AND SubjectID = @SubjectID AND (YearID || Std || Div) = @StdDivID";

    /// <summary>{yid, std, div, sem, subj} → Evaluation rows.</summary>
    public const string EvalClassLoad = "SELECT * FROM eval_result WHERE YearID = @yid AND Std = @std AND Div = @div " +
        "AND Semister = @sem AND SubjectID = @subj";

    /// <summary>{yid, std, div, sem} → Evaluation rows.</summary>
    public const string EvalClassSemester = "SELECT * FROM eval_result WHERE YearID = @yid AND Std = @std AND Div = @div " +
        "AND Semister = @sem";

    /// <summary>A blank Evaluation, kept out when its row is there.</summary>
    public const string EvalInsertIfMissing = "INSERT OR IGNORE INTO eval_result (ID, StudentID, YearID, Std, Div, Semister, " +
        "SubjectID) VALUES (@ID, @StudentID, @YearID, @Std, @Div, @Semister, @SubjectID)";

    /// <summary>An Evaluation with its marks and derived values, replaced whole.</summary>
    public const string EvalSave = "INSERT OR REPLACE INTO eval_result (ID, StudentID, YearID, Std, Div, Semister, SubjectID, " +
        Parts + ", TET, Cent, Grd, ExMark) VALUES (@ID, @StudentID, @YearID, @Std, @Div, @Semister, @SubjectID, " +
        PartValues + ", @TET, @Cent, @Grd, @ExMark)";

    public const string EvalSaveAll = EvalSave;

    /// <summary>{yid, std, div, sem} → (subject, evaluations with a mark).</summary>
    public const string EvalProgress = "SELECT SubjectID, COUNT(*) FROM eval_result WHERE YearID = @yid AND Std = @std " +
        "AND Div = @div AND Semister = @sem AND COALESCE(FE1, FE2, FE3, FE4, FE5, FE6, FE7, FE8, SE1, SE2, SE3) IS NOT NULL " +
        "GROUP BY SubjectID";

    public const string MetaAllEvals = "SELECT * FROM eval_result";

    public const string MetaAllMax = "SELECT * FROM EVALUATION_MAX";

    /// <summary>1 once the totals were calculated by this CalcVersion (or a later one).</summary>
    public static string MetaCalcCount =>
        $"SELECT COUNT(*) FROM settings WHERE key = 'calc_version' AND CAST(value AS INTEGER) >= {EvaluationRepo.CalcVersion}";

    /// <summary>Records the version the stored totals were calculated by.</summary>
    public static string MetaStamp(int version) =>
        $"INSERT OR REPLACE INTO settings (key, value) VALUES ('calc_version', '{version}')";
}
