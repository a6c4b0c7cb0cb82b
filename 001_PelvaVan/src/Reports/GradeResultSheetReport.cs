/*
 * Builds the grade result sheet as HTML for one semester or for semesters 1 and 2 in turn. For
 * each semester it writes the school and class header, a two-row subject header, and one row per
 * student. Each row holds attendance, a mark and grade per subject, and the overall obtained
 * marks, percentage and grade from the shared ReportData. CclAnnual then adds the annual view with
 * the same students and subjects before the closing footer.
 */
using System.Linq;
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

/// <summary>
/// Grade result sheet: per-student mark and grade per subject, followed by the
/// overall obtained marks, percentage and grade. Follows the selected
/// semester(s) and appends the annual view after each semester's table.
/// </summary>
public class GradeResultSheetReport : Report
{
    public override string Title => ajf.atd.ZC();
    public override string Category => ajf.atd.tH();
    public override string Description => ajf.atd.Zc();
    public override string Icon => ajf.atd.th();
    public override bool Landscape => true;
    public override bool SupportsBothSemesters => true;
    protected override string ExtraCssFile => ajf.atd.Wr();

    protected override void Body(StringBuilder sb, ReportData data, ReportOptions opts)
    {
        // With BothSemesters set, semesters 1 and 2 are written in that order, each as a full
        // table with its annual view; otherwise only data.Sem is written.
        foreach (var sem in opts.BothSemesters ? new[] { 1, 2 } : new[] { data.Sem })
            WriteSemester(sb, data, sem);
    }

    private static void WriteSemester(StringBuilder sb, ReportData data, int sem)
    {
        var students = data.StudentsFor(sem);
        var subjects = data.AllSubjects;

        sb.Append(ajf.atd.Ws());
        sb.Append($"{ajf.atd.WT()}{H(data.School.UDISE)}{ajf.atd.Wt()}{H(data.School.SchoolName)}{ajf.atd.xD()}{H(data.School.sanstha)}{ajf.atd.ZD()}{sem}{ajf.atd.Zd()}{H(data.YearText)}{ajf.atd.Wu()}{H(data.ClassTeacherTitle(sem))}{ajf.atd.WV()}{H(data.ClassTeacherFor(sem))}{ajf.atd.Wv()}{H(data.ClassName)}{ajf.atd.WW()}{H(data.DivText)}{ajf.atd.Ww()}");

        var cols = new StringBuilder(ajf.atd.ZE());
        // The column group adds one entry per subject between the fixed leading and trailing
        // entries, so the layout stays in step with the subject list.
        foreach (var _ in subjects) cols.Append(ajf.atd.Ze());
        cols.Append(ajf.atd.ZF());
        sb.Append($"{ajf.atd.Zf()}{cols}{ajf.atd.WZ()}");

        sb.Append(ajf.atd.ZG());
        foreach (var s in subjects) sb.Append($"{ajf.atd.wA()}{H(s.Name)}{ajf.atd.nc()}");
        sb.Append(ajf.atd.wa());
        // This second header row adds one cell per subject, matching the paired mark and grade
        // written in each subject cell of a student row.
        foreach (var _ in subjects) sb.Append(ajf.atd.Zg());
        sb.Append(ajf.atd.ZH());

        foreach (var stu in students)
        {
            sb.Append($"{ajf.atd.nd()}{stu.RollNo(sem)}{ajf.atd.wD()}{H(stu.StudentName)}{ajf.atd.ne()}");
            sb.Append($"{ajf.atd.nF()}{H(data.Genders.FirstOrDefault(g => g.ID == stu.Gender)?.Short)}{ajf.atd.ne()}");
            sb.Append($"{ajf.atd.nF()}{H(CastLabel(data, stu.CastCat))}{ajf.atd.ne()}");
            sb.Append($"{ajf.atd.nF()}{N(CclAnnual.FullYearAttendanceText(data, stu, sem))}{ajf.atd.ne()}");

            foreach (var subj in subjects) {
                // For a subject that data.Teaches rejects, no mark is looked up; the mark slot
                // stays empty and the grade shows the fallback text.
                var m = data.Teaches(subj.SubjectID) ? data.Mark(sem, stu.StudentID, subj.SubjectID) : null;
                sb.Append($"{ajf.atd.nF()}{m?.Cent}{ajf.atd.wd()}{(m == null || m.Grd == null ? ajf.atd.eP() : H(data.GradeText(m.Grd)))}{ajf.atd.ne()}");
            }

            var (obt, max, pct) = data.Overall(sem, stu.StudentID);
            // A max of zero means there is nothing to total, so a placeholder is shown instead of
            // an obtained figure.
            sb.Append($"{ajf.atd.wE()}{(max == 0 ? ajf.atd.aG() : obt.ToString())}{ajf.atd.ne()}");
            // Invariant culture keeps the decimal separator the same whatever the machine's
            // locale.
            sb.Append($"{ajf.atd.nF()}{(pct == null ? ajf.atd.aG() : pct.Value.ToString(ajf.atd.Jt(), System.Globalization.CultureInfo.InvariantCulture))}{ajf.atd.ne()}");
            // The overall grade comes from the percentage through GradeFor, not from the subject
            // grades.
            sb.Append($"{ajf.atd.we()}{(pct == null ? ajf.atd.eP() : H(data.GradeText(data.GradeFor(pct.Value))))}{ajf.atd.nf()}");
        }
        sb.Append(ajf.atd.wF());

        // The annual view gets the same semester, student list and subject list as the table above
        // it.
        CclAnnual.Append(sb, data, sem, students, subjects);

        sb.Append($"{ajf.atd.wg()}{H(data.ClassName)}{ajf.atd.Zh()}{sem}{ajf.atd.ZI()}");
        sb.Append(ajf.atd.wh());
    }

    // The cast column shows the category code rather than the long label.
    private static string CastLabel(ReportData data, int? catId)
        => data.CasteCodes.TryGetValue(catId ?? 0, out var code) ? code : ajf.atd.aG();
}
