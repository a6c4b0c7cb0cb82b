// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
namespace PelvaVan.Reports;

/// <summary>
/// Every member is a static property evaluated on each access. All but footDateFmt call
/// Placeholder.Name, whose CallerMemberName parameter receives the property's own name, so
/// absCellDash yields "absCellDash".
/// </summary>
public static class R
{
    public static string absCellDash => Placeholder.Name();
    public static string absDotCss => Placeholder.Name();
    public static string absRowRtOpen => Placeholder.Name();
    public static string absSheetOpen => Placeholder.Name();
    public static string absTableGradesWrapOpen => Placeholder.Name();
    public static string absThBeginTrOpen => Placeholder.Name();
    public static string abstractCat => Placeholder.Name();
    public static string argNoStudents => Placeholder.Name();
    /// <summary>
    /// Because these are properties rather than constants, they work in interpolated strings and
    /// concatenation but cannot appear as switch case labels or attribute arguments.
    /// </summary>
    public static string centZero => Placeholder.Name();
    public static string clsRowClose => Placeholder.Name();
    public static string clsTotalLabel => Placeholder.Name();
    public static string divClose => Placeholder.Name();
    public static string examGradesDivBeginTotal => Placeholder.Name();
    public static string footClassTeacher => Placeholder.Name();
    public static string footClose => Placeholder.Name();
    /// <summary>
    /// In a .NET custom format, "/" is the culture's date separator, not a literal slash. The
    /// printed separator can therefore differ under a culture that uses another one. dd and MM
    /// always give two digits.
    /// </summary>
    public static string footDateFmt => "dd/MM/yyyy";   // today's date as BonafideReport prints it
    public static string footSigns => Placeholder.Name();
    public static string gaTrClose => Placeholder.Name();
    public static string gaTrOpen => Placeholder.Name();
    public static string gradeAbstractSubjectDesc => Placeholder.Name();
    public static string gradeAbstractSubjectTitle => Placeholder.Name();
    public static string headOrgClose => Placeholder.Name();
    public static string headOrgNameClose => Placeholder.Name();
    public static string headTitleClose => Placeholder.Name();
    public static string historyHeadingPrefix => Placeholder.Name();
    public static string repEmojiSubject => Placeholder.Name();
    public static string repTitleGradeSubject => Placeholder.Name();
    public static string tableClose => Placeholder.Name();
    public static string textCloseDiv => Placeholder.Name();
    public static string udiseAcademicEnd => Placeholder.Name();
    /// <summary>
    /// The last entry follows the same pattern, so a new entry added here only needs the
    /// Placeholder.Name body to return its own name.
    /// </summary>
    public static string udiseDateClose => Placeholder.Name();
}
