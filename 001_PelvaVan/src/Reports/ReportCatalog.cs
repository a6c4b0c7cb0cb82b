/*
 * Keeps one shared list of report instances and derives the list of categories from it. Each
 * report object is created once, when the class is first used, and is then reused by every caller.
 * The order of the array is the order callers see in All, and Categories keeps one entry per
 * distinct Category value among those reports.
 */
#pragma warning disable
using System.Collections.Generic;
using System.Linq;

namespace PelvaVan.Reports;

/// <summary>
/// Every printable report, and the categories they fall into.
/// </summary>
public static class ReportCatalog
{
    /// <summary>
    /// Adding a report means adding an instance here; a report left out of this list does not
    /// appear in All and does not contribute a category.
    /// </summary>
    public static IReadOnlyList<Report> All { get; } = new Report[]
    {
        new NondvahiReport(),
        new NondvahiWideReport(),
        new ProgressBookletReport(),
        new ProgressCardReport(),
        new ProgressCardModernReport(),
        new Sem1CardReport(),
        new AnnualExamCardReport(),
        new HpcReport(),
        new ResultSheetReport(),
        new ResultSheetBothReport(),
        new GradeResultSheetReport(),
        new ResultSheetModernReport(),
        new AnnualCoverReport(),
        new AnnualResultSheetReport(),
        new AnnualGradeSheetReport(),
        new AnnualCombinedSheetReport(),
        new MeritListReport(),
        new SanchikaCoverReport(),
        new StudentFileReport(),
        new CompletionCertificateReport(),
        new BonafideReport(),
        new IdCardModernSaralReport(),
        new IdCardModernPenReport(),
        new IdCardVerticalPenReport(),
        new IdCardSaralReport(),
        new IdCardPenReport(),
        new SubjectGradeTableReport(),
        new CasteGradeTableReport(),
        new SchoolSubjectSummaryReport(),
        new SchoolResultSummaryReport(),
        new SubjectGradeAbstractReport(),
        new CasteSubjectGradeAbstractReport(),
        new OverallGradeAbstractReport(),
        new SubjectMarksRegisterReport(),
        new FormativeRegisterReport(),
        new SummativeRegisterReport(),
        new TestMarksReport(),
        new SubjectNotesRegisterReport(),
        new AttendanceReport(),
        new GradeSummaryReport(),
        new StudentListReport(),
        new AgeListReport(),
        new HeightWeightReport(),
        new EnrolmentReport(),
        new BlankListReport(),
        new MonthlyRegisterReport(),
    };

    /// <summary>
    /// Static initializers run in textual order, so this line must stay below All; moving it above
    /// would read All while it is still null and throw during type initialization.
    /// </summary>
    public static IReadOnlyList<string> Categories { get; } =
        All.Select(a => a.Category).Distinct().ToList();
}
