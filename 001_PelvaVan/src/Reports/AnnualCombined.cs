using System;
using System.Collections.Generic;
using System.Linq;
using PelvaVan.Models;

namespace PelvaVan.Reports
{
    /// <summary>Combined results over both class years, used by the annual reports.</summary>
    internal static class AnnualCombined
    {
        /// <summary>Students of either class, de-duplicated by StudentID (first occurrence kept), ordered by the
        /// class-1 roll number, then the class-2 roll number.</summary>
        public static List<Student> CombinedStudents(ReportData data) =>
            data.StudentsFor(1).Concat(data.StudentsFor(2)).GroupBy(s => s.StudentID).Select(g => g.First())
             .OrderBy(s => s.RollNo1 ?? int.MaxValue).ThenBy(s => s.RollNo2 ?? int.MaxValue).ToList();

        /// <summary>Maximum marks for a subject summed over both classes (0 when not taught).</summary>
        public static int SubjectMax(ReportData data, int subjectId)
        {
            // An untaught subject gets no maximum, so it contributes 0 to the total maximum
            // column.
            if (!data.Teaches(subjectId)) return 0;
            // A class with no maximum record counts as 0 instead of failing.
            return Enumerable.Range(1, 2).Sum(i => data.MaxFor(i, subjectId)?.Total ?? 0);
        }

        /// <summary>Marks obtained and maximum marks in one subject summed over both classes, with the grade for
        /// the combined percentage. Classes without marks or without a maximum are skipped.</summary>
        public static (int Obtained, int Max, int? Grade) SubjectResult(ReportData data, Student student,
                                                                        int subjectId)
        {
            if (!data.Teaches(subjectId)) return (0, 0, null);
            int obtained = 0, max = 0;
            for (int i = 1; i <= 2; i++)
            {
                Evaluation mark = data.Mark(i, student.StudentID, subjectId);
                EvalMax evalMax = data.MaxFor(i, subjectId);
                // A class counts only when the student has a TET mark and the class has a non-zero
                // maximum for that mark. Otherwise the percentage below could divide by zero, or
                // count a maximum the student has no marks against.
                if (mark == null || mark.TET == null || evalMax == null || evalMax.TotalFor(mark) == 0) continue;
                obtained += mark.TET.Value;
                max += evalMax.TotalFor(mark);
            }
            // The grade uses the percentage rounded to a whole number, with ties going to the even
            // value. For example, 145 of 200 gives 72.5, which rounds to 72.
            return max == 0 ? (0, 0, null) : (obtained, max, data.GradeFor(Math.Round(obtained * 100.0 / max)));
        }

        /// <summary>Student's overall result across classes.</summary>
        public static (int Obtained, int Max, double? Percent, int? Grade) OverallResult(ReportData data,
                                                                                         Student student)
        {
            int obtained = 0, max = 0;
            foreach (var subject in data.Subjects)
            {
                // The subject grade is discarded. The overall grade comes from the summed marks,
                // not from the subject grades.
                var (subjectObtained, subjectMax, _) = SubjectResult(data, student, subject.SubjectID);
                obtained += subjectObtained; max += subjectMax;
            }
            if (max == 0) return (0, 0, null, null);
            // Kept to two decimals and graded at that precision, unlike subject grades. For
            // example, 437 of 600 gives 72.83.
            double percent = Math.Round(obtained * 100.0 / max, 2);
            return (obtained, max, percent, data.GradeFor(percent));
        }

        public static double? AnnualPercent(ReportData data, Student student) => AnnualResultSheetReport.AttendanceDays(data, student);
    }
}
