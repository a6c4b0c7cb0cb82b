// SQL of the repositories (SanchikaRepo, HpcRepo, GraceMarks, ReportDataLoader), written for the schema of
// Resources/001_v1.sql. Values always come in as parameters.
namespace PelvaVan.Services;

public static class Sql
{
    private const string ExtraColumns =
        "id, student_id, year_id, std, div, birth_place, blood_group, permanent_address, religion, cast, handicap, " +
        "handicap_type, adhaar, father_qualification, father_contact, mother_qualification, mother_contact, is_bpl, " +
        "if_bpl_no, parent_name, parent_address, parent_qualification, parent_work, parent_contact, relation, person1, " +
        "person1_contact, person2, person2_contact, account_no, bank_name, branch, ifsc, school_entry, arogya_tapasani";

    /// <summary>A StudentExtra: the student's extra-details row, replaced whole.</summary>
    public const string UpsertExtra = "INSERT OR REPLACE INTO student_extra (" + ExtraColumns + ") VALUES (@" +
        "id, @student_id, @year_id, @std, @div, @birth_place, @blood_group, @permanent_address, @religion, @cast, @handicap, " +
        "@handicap_type, @adhaar, @father_qualification, @father_contact, @mother_qualification, @mother_contact, @is_bpl, " +
        "@if_bpl_no, @parent_name, @parent_address, @parent_qualification, @parent_work, @parent_contact, @relation, @person1, " +
        "@person1_contact, @person2, @person2_contact, @account_no, @bank_name, @branch, @ifsc, @school_entry, @arogya_tapasani)";

    /// <summary>A StudentExtra: its student gets an academic-file (Sanchika, the photo cover) row in the record's class.</summary>
    public const string AttachExtraPhoto =
        "INSERT OR IGNORE INTO sanchika (StudentID, YearID, Std, Div) VALUES (@student_id, @year_id, @std, @div)";

    /// <summary>{studentId} → StudentExtra.</summary>
    public const string GetExtra = "SELECT * FROM student_extra WHERE student_id = @studentId";

    /// <summary>{YearId, Std, Div} → StudentExtra rows.</summary>
    public const string ExtrasForClass = "SELECT * FROM student_extra WHERE year_id = @YearId AND std = @Std AND div = @Div";

    /// <summary>{YearId, Std, Div} → Presenty rows.</summary>
    public const string AttendanceForClassSemester =
        "SELECT * FROM presenty_de WHERE YearID = @YearId AND Std = @Std AND Div = @Div";

    /// <summary>(id, number word, month word).</summary>
    public const string AuthDataTexts = "SELECT id, it, mt FROM auth_data ORDER BY id";

    /// <summary>(caste id, its short code).</summary>
    public const string CasteCodes = "SELECT ID, COALESCE(CASTEBELONG, CASTETEXT) FROM CASTE ORDER BY ID";

    /// <summary>{Id} → the HPC text kept on the student's row.</summary>
    public const string GetHpc = "SELECT HpcData FROM drarinix_students WHERE StudentID = @Id";

    /// <summary>{Y, Std, Div} → (StudentID, HpcData).</summary>
    public const string ClassHpc = "SELECT StudentID, HpcData FROM drarinix_students WHERE YearID = @Y AND Std = @Std AND Div = @Div";

    /// <summary>{Id, Data}.</summary>
    public const string SetHpc = "UPDATE drarinix_students SET HpcData = @Data WHERE StudentID = @Id";

    /// <summary>{Key = StdDivID, S = term} → EvalMax rows.</summary>
    public const string MaxForClass = "SELECT * FROM EVALUATION_MAX WHERE StdDivID = @Key AND Semister = @S";

    /// <summary>{YearId, Std, Div, S} → DesNote rows.</summary>
    public const string NotesForClass =
        "SELECT * FROM desnotes WHERE YearID = @YearId AND Std = @Std AND Div = @Div AND Semister = @S";

    /// <summary>{YearId, Std, Div} → the class's Sanchika rows (column StudentID holds the student).</summary>
    public const string SanchikaForClass = "SELECT * FROM sanchika WHERE YearID = @YearId AND Std = @Std AND Div = @Div";

    /// <summary>{studentId, year, std, div}.</summary>
    public const string EnsureSanchika =
        "INSERT OR IGNORE INTO sanchika (StudentID, YearID, Std, Div) VALUES (@studentId, @year, @std, @div)";

    /// <summary>SanchikaValuePrefix + column + SetSanchikaValue, with {v, studentId}.</summary>
    public const string SanchikaValuePrefix = "UPDATE sanchika SET ";

    public const string SetSanchikaValue = " = @v WHERE StudentID = @studentId";

    /// <summary>{EX_MARK = grace or null, Id = evaluation id}.</summary>
    public const string SetExMark = "UPDATE eval_result SET ExMark = @EX_MARK WHERE ID = @Id";
}
