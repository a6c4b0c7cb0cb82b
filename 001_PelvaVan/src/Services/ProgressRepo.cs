/*
 * Builds a per-class progress summary for one year and semester: for each class, it counts how
 * many student-by-subject mark cells, student-by-subject note cells and student-by-month
 * attendance cells are filled, and divides each count by its possible total. Each result becomes a
 * ClassProgress record that also carries head counts and the class teacher's name.
 */
using PelvaVan.Models;

namespace PelvaVan.Services;

public record ClassProgress(int Std, int Div, string Name, int Students, int Boys, int Girls,
    double MarksPct, double NotesPct, double AttendancePct, string Teacher)
{
    /// <summary>
    /// Each ratio is a fraction from 0 to 1; for example, 0.756 × 100 rounds to 76, which is then
    /// followed by the suffix string.
    /// </summary>
    public string MarksText => $"{Math.Round(MarksPct * 100)}{ajf.atd.Gc()}";
    public string NotesText => $"{Math.Round(NotesPct * 100)}{ajf.atd.Gc()}";
    public string AttendanceText => $"{Math.Round(AttendancePct * 100)}{ajf.atd.Gc()}";
    public string StrengthText => $"{Students}{ajf.atd.Gb()}{Boys}{ajf.atd.GC()}{Girls}{ajf.atd.CU()}";
}

/// <summary>
/// School-wide completion per class. Read only: every class is loaded through the
/// read-only repo paths (LoadClassReadOnly / EvaluationRepo.ClassSemester / AttendanceRepo.ClassMap).
/// Denominators: marks = students×LookupRepo.SubjectsFor(std), notes = students×note subjects,
/// attendance = students×semester months (months without working days excluded).
/// </summary>
public static class ProgressRepo
{
    public static List<ClassProgress> School(int yearId, int sem)
    {
        // Working months of this semester. Only months with working days count as denominators.
        var working = LookupRepo.WorkingDays(yearId).Months;
        // Semester 1 takes month indices 0–4, and any other value takes indices 5–11. Only indices
        // whose working-day count is greater than zero are kept.
        var monthIdx = Enumerable.Range(sem == 1 ? 0 : 5, sem == 1 ? 5 : 7)
            .Where(i => working[i] is > 0).ToList();

        var subjects = LookupRepo.Subjects();
        var list = new List<ClassProgress>();

        foreach (var cls in LookupRepo.StdDivs(yearId))
        {
            var std = cls.Std; var div = cls.Div;
            var class_ = StudentRepo.ActiveInClass(yearId, std, div, sem);
            var divisions = LookupRepo.Divisions(yearId, std);
            // The division is appended only when the standard has more than one division.
            string name = LookupRepo.ClassName(std)
                + (divisions.Count > 1 ? $"{ajf.atd.Ct()}{div}{ajf.atd.CU()}" : ajf.atd.aG());
            // A class with no active students gets an all-zero record, and the ratio counting is
            // skipped.
            if (class_.Count == 0)
            {
                list.Add(new ClassProgress(std, div, name, 0, 0, 0, 0, 0, 0,
                    LookupRepo.ClassTeacherName(yearId, std, div, sem)));
                continue;
            }

            var subs = LookupRepo.SubjectsFor(std);
            var ev = EvaluationRepo.ClassSemester(yearId, std, div, sem);
            int markDen = class_.Count * subs.Count;
            // A cell counts as filled only if the student has an evaluation row, the row has an
            // entry for that subject, and that entry's TET is not null.
            int markFilled = class_.Sum(st => subs.Count(s =>
                ev.TryGetValue(st.StudentID, out var row) && row.TryGetValue(s.SubjectID, out var e) && e.TET != null));

            var note = NoteRepo.LoadClassReadOnly(yearId, std, div, sem);
            var elIds = subs.Select(s => s.SubjectID).ToHashSet();
            // Subjects below 10 only when taught in this standard; 10–13 always.
            var elSubs = subjects.Where(s => s.SubjectID < 10 ? elIds.Contains(s.SubjectID) : s.SubjectID <= 13).ToList();
            int noteDen = class_.Count * elSubs.Count;
            // Notes that are empty or whitespace count as unfilled.
            int noteFilled = class_.Sum(st => elSubs.Count(s => note.TryGetValue(st.StudentID, out var d) && !string.IsNullOrWhiteSpace(d.Get(s.SubjectID))));

            var pres = AttendanceRepo.ClassMap(yearId, std, div);
            int attDen = class_.Count * monthIdx.Count;
            // For example, 30 students over 4 working months gives a denominator of 120 cells.
            int attFilled = class_.Sum(st => monthIdx.Count(i => pres.TryGetValue(st.StudentID, out var p) && p.Months[i] != null));

            int boys = class_.Count(s => !s.IsGirl), girls = class_.Count(s => s.IsGirl);

            // If a denominator is zero, the ratio is reported as 0 instead of being divided.
            list.Add(new ClassProgress(std, div, name, class_.Count, boys, girls,
                markDen == 0 ? 0 : (double)markFilled / markDen,
                noteDen == 0 ? 0 : (double)noteFilled / noteDen,
                attDen == 0 ? 0 : (double)attFilled / attDen,
                LookupRepo.ClassTeacherName(yearId, std, div, sem)));
        }
        return list;
    }
}
