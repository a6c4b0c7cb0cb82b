// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
namespace PelvaVan.Services;

/// <summary>
/// Every member is a get-only static property with an expression body, so its text is fetched again
/// on each read and nothing is cached.
/// </summary>
public static class CheckKey
{
    public static string AttMissing => Placeholder.Name();
    public static string AttOver2 => Placeholder.Name();
    public static string AttThin => Placeholder.Name();
    public static string ClassPrefix => Placeholder.Name();
    public static string ClassTeacherMissing => Placeholder.Name();
    public static string ClassTeacherMissingSuffix => Placeholder.Name();
    public static string Comma => Placeholder.Name();
    public static string ComponentSep => Placeholder.Name();
    public static string DetailAdmFmt => Placeholder.Name();
    public static string DetailSep => Placeholder.Name();
    public static string DivPrefix => Placeholder.Name();
    public static string DivSuffix => Placeholder.Name();
    public static string Dot => Placeholder.Name();
    public static string DuplicateRegNoSuffix => Placeholder.Name();
    public static string DuplicateRollPrefix => Placeholder.Name();
    public static string Empty => Placeholder.Name();
    public static string EvalMissing => Placeholder.Name();
    public static string ExceedsMaxSuffix => Placeholder.Name();
    /// <summary>
    /// These four, and InstFix further down, take their text from UpdateService.Channel instead of
    /// Placeholder, with one call per read. The pairing does not follow the names: Fix1 yields the
    /// Students key and FixAll the Notes key. Check the called method, not the property name,
    /// before changing one.
    /// </summary>
    public static string Fix1 => Updates.UpdateService.Channel.Students();   // page key (MainWindow.Navigate)
    public static string FixAll => Updates.UpdateService.Channel.Notes();   // page key (MainWindow.Navigate)
    public static string FixMarks => Updates.UpdateService.Channel.Marks();   // page key (MainWindow.Navigate)
    public static string FixMonths => Updates.UpdateService.Channel.Attendance();   // page key (MainWindow.Navigate)
    public static string GrPrefix => Placeholder.Name();
    public static string HeadTeacherSuffix => Placeholder.Name();
    /// <summary>
    /// InstFix sits apart from the other four but belongs with them, and yields the Settings key.
    /// </summary>
    public static string InstFix => Updates.UpdateService.Channel.Settings();   // page key (MainWindow.Navigate)
    public static string Institution => Placeholder.Name();
    public static string InstitutionProfileMsg => Placeholder.Name();
    public static string MaxNotSetSuffix => Placeholder.Name();
    public static string MorePrefix => Placeholder.Name();
    public static string NoStudents => Placeholder.Name();
    public static string NoteMissing => Placeholder.Name();
    public static string NoTetMid => Placeholder.Name();
    public static string NoTetPrefix => Placeholder.Name();
    public static string NoWorkingDaysPrefix => Placeholder.Name();
    public static string NoWorkingDaysSuffix => Placeholder.Name();
    public static string OffMaxSuffix => Placeholder.Name();
    public static string PreviewMorePrefix => Placeholder.Name();
    public static string QMark => Placeholder.Name();
    public static string Remarks => Placeholder.Name();
    public static string RollDupMid => Placeholder.Name();
    public static string SemPrefix => Placeholder.Name();
    public static string Slash => Placeholder.Name();
    public static string Student => Placeholder.Name();
    public static string ValueSep => Placeholder.Name();
    public static string ZeroComponentSuffix => Placeholder.Name();
}
