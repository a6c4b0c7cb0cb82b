/*
 * Checks one academic year and semester for gaps and inconsistencies and returns them as a sorted
 * list of CheckItem findings. It covers school details, duplicate register numbers, class
 * teachers, student fields, evaluation marks, descriptive notes and attendance. Run reads
 * everything through the repository classes and appends to one shared list, which the per-class
 * local function CheckField also fills; PreviewNames shortens student lists inside messages. The
 * institution and duplicate-register sections run only when onlyStd is null, so onlyDiv by itself
 * narrows just the per-class loop.
 */
using PelvaVan.Models;

namespace PelvaVan.Services;

public static class DataCheck
{
    public static List<CheckItem> Run(int yearId, int sem, int? onlyStd = null, int? onlyDiv = null)
    {
        var school   = LookupRepo.School();
        var yr       = LookupRepo.Year(yearId);
        var workDays = LookupRepo.WorkingDays(yearId).Months;
        // Semester 1 checks month indexes 0–4; any other semester value checks 5–11, so workDays
        // and each attendance record's Months must have at least twelve entries.
        var evalMonths = sem == 1
            ? Enumerable.Range(0, 5).ToArray()
            : Enumerable.Range(5, 7).ToArray();
        var subjects = LookupRepo.Subjects();
        var items    = new List<CheckItem>();
        string[] monthNames = PelvaVan.Models.Presenty.MonthNames;

        // ══ Institution-level (skipped under a class filter) ══
        if (onlyStd == null)
        {
            if (string.IsNullOrWhiteSpace(school.SchoolName) || string.IsNullOrWhiteSpace(school.UDISE))
                items.Add(new CheckItem(CheckLevel.Missing, CheckKey.Institution,
                    0, 0, CheckKey.Institution,
                    CheckKey.InstitutionProfileMsg, CheckKey.InstFix));
            // For a semester other than 1, a null hm2 falls back to hm1; only null triggers the
            // fallback, not a blank string.
            string hm = sem != 1 ? (yr.hm2 ?? yr.hm1) : yr.hm1;
            if (string.IsNullOrWhiteSpace(hm))
                items.Add(new CheckItem(CheckLevel.Warning, CheckKey.Institution,
                    0, 0, CheckKey.Institution,
                    CheckKey.SemPrefix + sem + CheckKey.HeadTeacherSuffix, CheckKey.InstFix));

            // A month counts as lacking working days when its value is null or 0; for example,
            // semester 1 with workDays[3] == 0 lists that month's translated name.
            var noWd = evalMonths.Where(d => workDays[d] is null or 0)
                                 .Select(d => L.T(monthNames[d])).ToList();
            if (noWd.Count > 0)
                items.Add(new CheckItem(CheckLevel.Info, CheckKey.AttMissing,
                    0, 0, CheckKey.Institution,
                    CheckKey.NoWorkingDaysPrefix + string.Join(CheckKey.Comma, noWd) + CheckKey.NoWorkingDaysSuffix, CheckKey.FixMonths));
        }

        // ══ Duplicate register / RegNo (global) ══
        if (onlyStd == null)
        {
            // This uses AllInClass for every class of the year rather than the semester's active
            // roster, so a register number shared across different classes is also caught.
            var studs = LookupRepo.StdDivs(yearId)
                .SelectMany(sd => StudentRepo.AllInClass(yearId, sd.Std, sd.Div)).ToList();
            // RegNo is trimmed before grouping, so "A1" and " A1" collide, while blank numbers are
            // ignored; each duplicate is filed under the first student's standard and division.
            foreach (var dup in studs.Where(s => !string.IsNullOrWhiteSpace(s.RegNo))
                                     .GroupBy(s => s.RegNo!.Trim())
                                     .Where(g => g.Count() > 1))
                items.Add(new CheckItem(CheckLevel.Error, CheckKey.Student,
                    dup.First().Std, dup.First().Div, CheckKey.Institution,
                    CheckKey.GrPrefix + dup.Key + CheckKey.DuplicateRegNoSuffix + PreviewNames(dup) + CheckKey.Dot, CheckKey.Fix1));
        }

        // ══ Per-class ══
        foreach (var sd in LookupRepo.StdDivs(yearId).Where(d =>
            (onlyStd == null || d.Std == onlyStd) && (onlyDiv == null || d.Div == onlyDiv)))
        {
            int std = sd.Std, div = sd.Div;
            // The division suffix is added only when the standard has more than one division,
            // keeping single-division labels short.
            string cls = CheckKey.ClassPrefix + LookupRepo.ClassName(std) +
                (LookupRepo.Divisions(yearId, std).Count > 1 ? CheckKey.DivPrefix + div + CheckKey.DivSuffix : CheckKey.Empty);
            // Every class-level check below uses this active roster for the chosen semester.
            var roster = StudentRepo.ActiveInClass(yearId, std, div, sem).ToList();

            if (LookupRepo.ClassTeacherName(yearId, std, div, sem) == null)
                items.Add(new CheckItem(CheckLevel.Warning, CheckKey.ClassTeacherMissing, std, div, cls,
                    CheckKey.SemPrefix + sem + CheckKey.ClassTeacherMissingSuffix, CheckKey.InstFix));
            if (roster.Count == 0)
                items.Add(new CheckItem(CheckLevel.Missing, CheckKey.Student, std, div, cls,
                    CheckKey.SemPrefix + sem + CheckKey.NoStudents, CheckKey.Fix1));
            else
            {
                // duplicate roll within the class
                foreach (var dr in roster.GroupBy(s => s.RollNo(sem)).Where(g => g.Count() > 1))
                    items.Add(new CheckItem(CheckLevel.Error, CheckKey.Student, std, div, cls,
                        CheckKey.DuplicateRollPrefix + dr.Key + CheckKey.RollDupMid + PreviewNames(dr) + CheckKey.Dot, CheckKey.Fix1));

                // missing key student fields
                bool NoDob(Student s)   => s.Dob == null;
                bool NoCast(Student s)  => s.CastCat == null;
                bool NoMot(Student s)   => string.IsNullOrWhiteSpace(s.MotherName);
                // Only 1 and 2 count as a recorded gender; null or any other number is reported as
                // missing.
                bool NoGen(Student s)   => s.Gender is not (1 or 2);
                // CheckField is declared at the end of the loop body and captures the current
                // iteration's roster, std, div and cls.
                CheckField("Date of birth missing", NoDob);
                CheckField("Cast category missing", NoCast);
                CheckField("Mother name missing", NoMot);
                CheckField("Gender missing", NoGen);

                // evaluation completeness for this class / semester
                var evals = EvaluationRepo.ClassSemester(yearId, std, div, sem);
                string[] compNames = LookupRepo.ComponentNames();
                foreach (var sub in LookupRepo.SubjectsFor(std))
                {
                    var mx = EvaluationRepo.GetMax(yearId, std, div, sem, sub.SubjectID);
                    // Without maximum marks for a subject, its TET, over-limit and zero-cap checks
                    // are skipped.
                    if (mx is null) { items.Add(new CheckItem(CheckLevel.Missing, CheckKey.EvalMissing, std, div, cls,
                        sub.Name + CheckKey.MaxNotSetSuffix, CheckKey.FixMarks)); continue; }
                    // Returns null when the student has no evaluation map or the map lacks this
                    // subject.
                    Evaluation? E(Student s) => evals.TryGetValue(s.StudentID, out var m) && m.TryGetValue(sub.SubjectID, out var v) ? v : null;
                    // Students with no evaluation at all are counted together with those whose TET
                    // is null.
                    var noTet = roster.Where(s => E(s)?.TET is null).ToList();
                    if (noTet.Count > 0)
                        items.Add(new CheckItem(CheckLevel.Warning, CheckKey.EvalMissing, std, div, cls,
                            sub.Name + CheckKey.NoTetPrefix + noTet.Count + CheckKey.NoTetMid + PreviewNames(noTet) + CheckKey.Dot,
                            CheckKey.FixMarks));
                    // over holds one message per offending mark; zero is a set so each component
                    // name appears once per subject.
                    var over = new List<string>(); var zero = new HashSet<string>();
                    foreach (var s in roster)
                    {
                        var v = E(s); if (v is null) continue;
                        // Only entered integer parts are compared; a null cap counts as 0, so a
                        // mark under a component with no maximum goes to zero, while 23 against a
                        // cap of 20 goes to over.
                        for (int i = 0; i < compNames.Length; i++) if (v.Parts[i] is int p)
                        {
                            int cap = mx.Parts[i] ?? 0;
                            if (cap == 0) zero.Add(L.T(compNames[i]));
                            else if (p > cap) over.Add(s.StudentName + CheckKey.DivPrefix + L.T(compNames[i]) + CheckKey.ValueSep + p + CheckKey.Slash + cap + CheckKey.DivSuffix);
                        }
                    }
                    // At most four offenders are spelled out, followed by the total count when
                    // there are more than four.
                    if (over.Count > 0) items.Add(new CheckItem(CheckLevel.Error, CheckKey.EvalMissing, std, div, cls, sub.Name + CheckKey.ExceedsMaxSuffix + string.Join(CheckKey.Comma, over.Take(4)) + (over.Count > 4 ? CheckKey.MorePrefix + over.Count + CheckKey.DivSuffix : CheckKey.Empty) + CheckKey.Dot, CheckKey.FixMarks));
                    if (zero.Count > 0) items.Add(new CheckItem(CheckLevel.Error, CheckKey.EvalMissing, std, div, cls,
                        sub.Name + CheckKey.ZeroComponentSuffix + string.Join(CheckKey.ComponentSep, zero) + CheckKey.OffMaxSuffix,
                        CheckKey.FixMarks));
                }

                // descriptive notes (only entered subject columns)
                var notes = NoteRepo.LoadClassReadOnly(yearId, std, div, sem);
                var noteSubIds = LookupRepo.SubjectsFor(std).Select(s => s.SubjectID).ToHashSet();
                var thinN = new List<string>();
                // Subjects with IDs below 10 are included only when taught in this standard; IDs
                // 10 to 13 are always included.
                foreach (var sub in subjects.Where(s => (s.SubjectID < 10 && noteSubIds.Contains(s.SubjectID))
                                                        || (s.SubjectID >= 10 && s.SubjectID <= 13)))
                {
                    // A student counts as missing a note when they have no notes record or the
                    // note for this subject is blank.
                    int miss = roster.Count(s => string.IsNullOrWhiteSpace(notes.TryGetValue(s.StudentID, out var n) ? n.Get(sub.SubjectID) : null));
                    if (miss > 0) thinN.Add(L.T(sub.Name) + CheckKey.ValueSep + miss);
                }
                if (thinN.Count > 0) items.Add(new CheckItem(CheckLevel.Missing, CheckKey.NoteMissing, std, div, cls,
                    CheckKey.Remarks + string.Join(CheckKey.Comma, thinN) + CheckKey.Dot, CheckKey.FixAll));

                // attendance
                var pres = AttendanceRepo.ClassMap(yearId, std, div);
                var thinP = new List<string>(); var over2 = new List<string>();
                // Months with null or zero working days are skipped here, since a null comparison
                // with 0 is false.
                foreach (var d in evalMonths.Where(d => workDays[d] > 0))
                {
                    // Attendance is missing when a student has no record or that month's value is
                    // null.
                    int miss = roster.Count(s => !pres.TryGetValue(s.StudentID, out var p) || p.Months[d] == null);
                    if (miss > 0) thinP.Add(L.T(monthNames[d]) + CheckKey.DivPrefix + miss + CheckKey.DivSuffix);
                    foreach (var s in roster)
                    {
                        if (!pres.TryGetValue(s.StudentID, out var p)) continue;
                        double? vv = p.Months[d];
                        // workDays[d] is non-null because of the filter above; for example, 23
                        // days present against 22 working days is reported.
                        if (vv is double v && v > workDays[d]!.Value)
                            over2.Add(s.StudentName + CheckKey.DivPrefix + L.T(monthNames[d]) + CheckKey.ValueSep + v + CheckKey.Slash + workDays[d] + CheckKey.DivSuffix);
                    }
                }
                if (thinP.Count > 0) items.Add(new CheckItem(CheckLevel.Missing, CheckKey.AttMissing, std, div, cls, CheckKey.AttThin + string.Join(CheckKey.Comma, thinP) + CheckKey.Dot, CheckKey.FixMonths));
                if (over2.Count > 0) items.Add(new CheckItem(CheckLevel.Error, CheckKey.AttMissing, std, div, cls, CheckKey.AttOver2 + string.Join(CheckKey.Comma, over2.Take(4)) +
                    (over2.Count > 4 ? CheckKey.MorePrefix + over2.Count + CheckKey.DivSuffix : CheckKey.Empty) + CheckKey.Dot, CheckKey.FixMonths));
            }
            // Adds one warning per label, giving the number of matching students and a short name
            // preview.
            void CheckField(string label, Func<Student, bool> missing)
            {
                var bad = roster.Where(missing).ToList();
                if (bad.Count > 0)
                    items.Add(new CheckItem(CheckLevel.Warning, CheckKey.Student, std, div, cls,
                        label + CheckKey.DetailSep + bad.Count + CheckKey.DetailAdmFmt + PreviewNames(bad) + CheckKey.Dot, CheckKey.Fix1));
            }
        }

        // OrderBy is stable, so items that tie on level, standard and division keep their
        // insertion order; institution items use standard 0 and sort first within their level.
        return items.OrderBy(i => i.Level).ThenBy(i => i.Std).ThenBy(i => i.Div).ToList();
    }

    private static string PreviewNames(IEnumerable<Student> ss)
    {
        // Falls back to RegNo and then a placeholder; only three names are shown, so five students
        // appear as three names plus a count of 2.
        var list = ss.Select(s => s.StudentName ?? s.RegNo ?? CheckKey.QMark).ToList();
        return string.Join(CheckKey.Comma, list.Take(3)) + (list.Count > 3 ? CheckKey.PreviewMorePrefix + (list.Count - 3) + CheckKey.DivSuffix : CheckKey.Empty);
    }
}
