/*
 * Renders an HTML grade-distribution table with one column per grade, ordered by descending marks,
 * and one row per subject. Each cell counts the students whose mark for the semester has that
 * grade, and a total ends each row. A line with the class teacher and head master names follows
 * the table. SemesterAttendance separately sums monthly attendance for one semester.
 */
namespace PelvaVan.Reports.Templates
{
    internal static class GradeSummaryHtml
    {
        /// <summary>
        /// A null input is replaced by fixed text before HTML encoding.
        /// </summary>
        private static string Enc(string s) { return System.Net.WebUtility.HtmlEncode(s ?? ajf.atd.aG()); }
        /// <summary>
        /// Semester 1 takes the first five months and any other value takes the rest. It returns
        /// null when there is no record or every month in that part is null; otherwise null months
        /// count as 0.
        /// </summary>
        public static double? SemesterAttendance(PelvaVan.Reports.ReportData data, PelvaVan.Models.Student student, int sem) { if (!data.Attendance.TryGetValue(student.StudentID, out PelvaVan.Models.Presenty p)) return null; var m = p.Months; var part = sem == 1 ? m.Take(5) : m.Skip(5); return part.All(x => x == null) ? null : part.Sum(x => x.GetValueOrDefault()); }
        public static void AppendGradeSummary(System.Text.StringBuilder sb, PelvaVan.Reports.ReportData data, int sem, System.Collections.Generic.List<PelvaVan.Models.Student> students, System.Collections.Generic.List<PelvaVan.Models.Subject> subjects)
        {
            var r = data; string teacherTitle = r.ClassTeacherTitle(sem);
            sb.Append(ajf.atd.nB());
            // The header and every row iterate this same list, so the columns stay aligned.
            var grades = r.Grades.OrderByDescending(x => x.marks).ToList();
            sb.Append(ajf.atd.nb());
            foreach (var grade in grades) { sb.Append(ajf.atd.nC()).Append(Enc(grade.gradeText)).Append(ajf.atd.nc()); }
            sb.Append(ajf.atd.nD());
            int sno = 0;
            foreach (var subject in subjects)
            {
                sno++;
                sb.Append(ajf.atd.nd()).Append(sno).Append(ajf.atd.nE()).Append(Enc(subject.Name)).Append(ajf.atd.ne());
                int rowTot = 0;
                foreach (var grade in grades)
                {
                    // Untaught subjects show 0 in every cell, and students with no mark or an
                    // unmatched grade count nowhere, so rowTot can be below students.Count.
                    int n = r.Teaches(subject.SubjectID) ? students.Count(st => r.Mark(sem, st.StudentID, subject.SubjectID)?.Grd == grade.ID) : 0;
                    rowTot += n;
                    sb.Append(ajf.atd.nF()).Append(n).Append(ajf.atd.ne());
                }
                sb.Append(ajf.atd.nF()).Append(rowTot).Append(ajf.atd.nf());
            }
            sb.Append(ajf.atd.nG());
            // Every name is HTML-encoded.
            sb.Append(ajf.atd.ng()).Append(Enc(teacherTitle)).Append(ajf.atd.Nu()).Append(Enc(r.ClassTeacherFor(sem))).Append(ajf.atd.NV()).Append(ajf.atd.nH()).Append(Enc(r.HeadMasterFor(sem))).Append(ajf.atd.nh());
            sb.Append(ajf.atd.NM());
        }
    }
}
