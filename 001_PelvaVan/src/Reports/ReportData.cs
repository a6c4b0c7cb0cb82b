/*
 * Gathers what report renderers need for one class and semester: school header, per-semester
 * rosters, subjects, marks, maximums, notes, attendance and lookup tables. Most accessors return a
 * fallback (null, a dash, an empty list or a new record) instead of throwing when a semester,
 * student or subject is missing. SchoolData calls SchoolLoader on its first read and caches the
 * result, so the loader must be set before then. Overall totals one student's marks over Subjects
 * through Mark and MaxFor.
 */
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.Reports;

public class ReportData
{
    /// <summary>
    /// Cache behind SchoolData; once it is filled, later changes to SchoolLoader have no effect.
    /// </summary>
    private List<ReportData> drt;

    // ---- School header ----
    public School School { get; set; } = new();
    public int YearId { get; set; }
    // Loads every division of the selected standard; without it the report covers only this one.
    public Func<List<ReportData>?>? SchoolLoader { get; set; }
    /// <summary>
    /// The first read stores the loader's list; with no loader, or a loader that returns null, the
    /// cached list holds only this object.
    /// </summary>
    public List<ReportData> SchoolData => drt ??= SchoolLoader?.Invoke() ?? [this];
    /// <summary>
    /// No classes gives ClassName, one gives that entry, and more give the first and last joined by
    /// a dash, each passed through L.T when L.En is set.
    /// </summary>
    public string SchoolClassRange =>
        SchoolClasses.Count switch { 0 => ClassName, 1 => SchoolClasses[0],
            _ => L.En ? $"{L.T(SchoolClasses[0])} {KsvmText.Dash} {L.T(SchoolClasses[^1])}"
                      : $"{SchoolClasses[0]} {KsvmText.Dash} {SchoolClasses[^1]}" };
    public string SemText(int sem) => sem == 1 ? KsvmText.S1 : KsvmText.S2;
    public YearInfo Year { get; set; } = new();
    public int Sem { get; set; } = 1;
    public int Std { get; set; } = 1;
    public int Div { get; set; } = 1;
    public string ClassName { get; set; } = KsvmText.Dash;
    public List<string> SchoolClasses { get; set; } = new();
    public string? DivLabel { get; set; }
    public string? ClassTeacher { get; set; }
    // A class teacher per semester; falls back on `ClassTeacher` when a semester has none.
    public Dictionary<int, string> ClassTeachers { get; set; } = new();
    /// <summary>
    /// A semester with no entry returns ClassTeacher as it stands.
    /// </summary>
    public string ClassTeacherFor(int sem) => ClassTeachers.TryGetValue(sem, out var n) ? n : ClassTeacher!;
    public Dictionary<int, bool> ClassTeacherFemale { get; set; } = new();
    /// <summary>
    /// A missing semester or a false entry both give MenTeacher.
    /// </summary>
    public string ClassTeacherTitle(int sem) => (ClassTeacherFemale.TryGetValue(sem, out var f) && f)
        ? KsvmText.WomenTeacher : KsvmText.MenTeacher;
    public string HeadMaster => HeadMasterFor(Sem);
    // Headmaster of each semester; the second falls back on the first.
    public string HeadMasterFor(int sem) => (sem == 1 ? Year.hm1 : Year.hm2 ?? Year.hm1) ?? KsvmText.Dash;

    // ---- The class roster ----
    // Each term has its own list, because the class can change between the two semesters.
    public List<Student> Students { get; set; } = new();
    public Dictionary<int, List<Student>> Roster { get; set; } = new();
    /// <summary>
    /// The Roster entry comes first; Students is used only for the selected Sem, and any other
    /// semester gets a new empty list that is not stored.
    /// </summary>
    public List<Student> StudentsFor(int sem) =>
        Roster.TryGetValue(sem, out var s) ? s : sem == Sem ? Students : new();

    // ---- Subjects ----
    public List<Subject> Subjects { get; set; } = new();          // the administered subjects of the class & semester
    public List<Subject> NoteHeads { get; set; } = new();
    /// <summary>
    /// Builds a new list on each read.
    /// </summary>
    public List<Subject> AllSubjects => NoteHeads.Where(c => c.SubjectID < 10).ToList();
    public bool Teaches(int subjectId) => Subjects.Any(c => c.SubjectID == subjectId);
    public string[] ComponentNames { get; set; } = Array.Empty<string>();
    public List<PelvaVan.Models.Subject> GeneralSubjects { get; set; } = new();
    /// <summary>
    /// GeneralSubjects wins whenever it has any entries.
    /// </summary>
    public List<PelvaVan.Models.Subject> SchoolSubjects => GeneralSubjects.Count > 0 ? GeneralSubjects : AllSubjects;
    public List<Grade> Grades { get; set; } = new();

    // ---- Lookups ----
    public List<Lookup> Genders { get; set; } = new();
    public List<Lookup> Castes { get; set; } = new();
    public Dictionary<int, string> CasteCodes { get; set; } = new();

    // ---- Marks & attendance for the selected semester and class ----
    public Dictionary<int, Dictionary<string, Dictionary<int, Evaluation>>> Marks { get; set; } = new();
    public Dictionary<int, Dictionary<int, EvalMax>> Max { get; set; } = new();
    public Dictionary<int, Dictionary<string, DesNote>> Notes { get; set; } = new();
    public Dictionary<string, Presenty> Attendance { get; set; } = new();
    public WorkingDays WorkingDays { get; set; } = new();

    /// <summary>
    /// Returns null as soon as any of the three keys is absent.
    /// </summary>
    public Evaluation? Mark(int sem, string studentId, int subjectId) =>
        Marks.TryGetValue(sem, out var s) && s.TryGetValue(studentId, out var e) &&
        e.TryGetValue(subjectId, out var eval) ? eval : null;

    public EvalMax? MaxFor(int sem, int subjectId) =>
        Max.TryGetValue(sem, out var m) && m.TryGetValue(subjectId, out var mx) ? mx : null;
    public DesNote? Note(int sem, string studentId) =>
        Notes.TryGetValue(sem, out var notes) && notes.TryGetValue(studentId, out var note) ? note : null;

    // ---- Nursery supplements ----
    public Dictionary<string, StudentExtra> Extras { get; set; } = new();
    public Dictionary<string, SanchikaEntry> Sanchika { get; set; } = new();
    public Dictionary<string, HpcRecord> Hpc { get; set; } = new();
    /// <summary>
    /// A missing student gets a new empty record that is not added to Hpc.
    /// </summary>
    public HpcRecord HpcFor(string studentId) => Hpc.TryGetValue(studentId, out var h) ? h : new();
    /// <summary>
    /// By default every student has no photo.
    /// </summary>
    public Func<Student, string?> Photo { get; set; } = static _ => null;

    // ---- Lookups for text that has no column ----
    public string GradeText(int? id) => Grading.Text(Grades, id);
    public int? GradeFor(double percent) => Grading.GradeFor(Grades, percent);
    public string GenderShort(int? id) => Genders.FirstOrDefault(c => c.ID == id)?.Text ?? KsvmText.Dash;
    public string CasteShort(int? id) => Castes.FirstOrDefault(c => c.ID == id)?.Short ?? KsvmText.Dash;

    public Dictionary<int, string> NumberWords { get; set; } = new();
    public Dictionary<int, string> MonthWords { get; set; } = new();
    public Dictionary<string, string> Images { get; set; } = new();

    // ---- Helpers shared by the renderers ----
    public string YearText => AcademicYear.Text(YearId);
    /// <summary>
    /// A blank or "-" label falls back to the number, so Div 2 with label "-" gives "2".
    /// </summary>
    public string DivText => string.IsNullOrWhiteSpace(DivLabel) || DivLabel == "-" ? Div.ToString() : DivLabel!;

    // Teacher of one subject, falling back on the class teacher.
    public Dictionary<int, Dictionary<int, string>> SubjectTeachers { get; set; } = new();
    /// <summary>
    /// Lookup order is the subject's teacher, then the class teacher for that semester, then a dash
    /// when that is null.
    /// </summary>
    public string SubjectTeacherFor(int sem, int subjectId) =>
        SubjectTeachers.TryGetValue(sem, out var m) && m.TryGetValue(subjectId, out var n) ? n
            : ClassTeacherFor(sem) ?? KsvmText.Dash;

    // Sum of one student's totals over the subjects: (total, max, percent?) — a zero max has no percent.
    public (int Total, int Max, double? Percent) Overall(int sem, string studentId)
    {
        int total = 0, max = 0;
        foreach (var sub in Subjects)
        {
            var m = Mark(sem, studentId, sub.SubjectID);
            var mx = MaxFor(sem, sub.SubjectID);
            // A subject counts only when the mark has TET, a maximum exists and that maximum is
            // nonzero for this mark, so partial data never inflates max.
            if (m?.TET is null || mx is null || mx.TotalFor(m) == 0) continue;
            total += m.TET!.Value;
            max += mx.TotalFor(m);
        }
        // E.g. 45 out of 60 gives 75.0, rounded to two places; when every subject is skipped the
        // result is (0, 0, null).
        return (total, max, max == 0 ? null : Math.Round(total * 100.0 / max, 2));
    }
}
