/*
 * Builds, for each chosen semester, a table that counts how many boys and how many girls got each
 * grade in each subject, with per-subject totals and a footer with class strength and
 * graded-student counts. Body picks the semesters and calls GradeTableForSem once per semester,
 * appending every table to the same builder. Grade columns are ordered by descending marks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelvaVan.Reports
{
    /// <summary>
    /// Subject-Wise Grade Table (per semester). For each subject and grade:
    /// number of boys / girls whose grade is that, plus their totals. Shows for
    /// each semester chosen.
    /// </summary>
    public class SubjectGradeTableReport : Report
    {
        public override string Title => TX.tf.aHq();

        public override string Category => TX.tf.tK();

        public override string Description => TX.tf.aHR();

        public override string Icon => TX.tf.tk();

        public override bool Landscape => true;

        public override bool SupportsBothSemesters => true;

        protected override string ExtraCssFile => TX.tf.Wr();

        protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
        {
            // With BothSemesters set, semester 1 then semester 2 are drawn and d.Sem is ignored;
            // otherwise only d.Sem is drawn.
            foreach (var sem in (o.BothSemesters ? new[] { 1, 2 } : new[] { d.Sem }))
            {
                GradeTableForSem(h, d, sem);
            }
        }

        private static void GradeTableForSem(StringBuilder h, ReportData d, int sem)
        {
            var all = d.StudentsFor(sem);
            // Every student from StudentsFor(sem) lands in exactly one of boys or girls, split on
            // IsGirl.
            var boys = all.Where(s => !s.IsGirl).ToList();
            var girls = all.Where(s => s.IsGirl).ToList();

            // students that have at least one subject with a grade in this sem
            var gradeStudents = all.Where(s => d.Subjects.Any(sub => d.Mark(sem, s.StudentID, sub.SubjectID)?.Grd != null)).ToList();

            // Columns run from the highest marks threshold down; for example, grades with marks
            // 60, 90 and 75 appear in the order 90, 75, 60.
            var grades = d.Grades.OrderByDescending(g => g.marks).ToList();
            h.Append(TX.tf.Ws());
            h.Append($"{TX.tf.Yb()}{H(d.School.UDISE)}{TX.tf.Wt()}{H(d.School.SchoolName)}{TX.tf.xD()}{H(d.School.sanstha)}"
                + $"{TX.tf.aHr()}{sem}{TX.tf.Zd()}{H(d.YearText)}"
                + $"{TX.tf.Wu()}{H(d.ClassTeacherTitle(sem))}{TX.tf.WV()}{H(d.ClassTeacherFor(sem))}"
                + $"{TX.tf.Wv()}{H(d.ClassName)}{TX.tf.WW()}{H(d.DivText)}{TX.tf.Ww()}");

            // header row 1: one caption cell per grade
            var capt = new StringBuilder(TX.tf.aHS());
            foreach (var g in grades)
                capt.Append(TX.tf.aHs());
            capt.Append(TX.tf.aHT());
            h.Append($"{TX.tf.aHt()}{capt}{TX.tf.WZ()}");

            // header row 2: grade text under each grade
            h.Append(TX.tf.aHU());
            foreach (var g in grades)
                h.Append($"{TX.tf.wA()}{H(g.gradeText)}{TX.tf.nc()}");
            h.Append(TX.tf.aHu());

            // header row 3: one cell per grade plus the total
            for (int i = 0; i <= grades.Count; i++)
            {
                // The loop runs grades.Count + 1 times, so 5 grades give 6 cells.
                h.Append(TX.tf.Ys());
            }
            h.Append(TX.tf.Yi());

            // body: per subject counts per grade
            int sr = 0;
            foreach (var subj in d.AllSubjects)
            {
                // For a subject that Teaches rejects, no marks are read and every count and total
                // in its row is 0.
                bool teaches = d.Teaches(subj.SubjectID);
                h.Append($"{TX.tf.nd()}{++sr}{TX.tf.aHV()}{H(subj.Name)}{TX.tf.ne()}");
                int totB = 0, totG = 0;
                foreach (var g in grades)
                {
                    // A student counts for grade g only when their mark's Grd equals g.ID; a
                    // missing mark gives a null Grd and is never counted.
                    int cnt(List<PelvaVan.Models.Student> list) => teaches
                        ? list.Count(s => d.Mark(sem, s.StudentID, subj.SubjectID)?.Grd == g.ID)
                        : 0;
                    int bCnt = cnt(boys), gCnt = cnt(girls);
                    // Totals only add the grade columns, so ungraded students drop out; for
                    // example, 3 boys with A, 2 with B and 1 without a grade give totB 5.
                    totB += bCnt; totG += gCnt;
                    h.Append($"{TX.tf.nF()}{bCnt}{TX.tf.nE()}{gCnt}{TX.tf.ne()}");
                }
                h.Append($"{TX.tf.aHv()}{totB}{TX.tf.aHW()}{totG}{TX.tf.nf()}");
            }
            h.Append(TX.tf.wF());

            // footer totals
            int tg = boys.Count, tgi = girls.Count;
            // tg/tgi count every student by sex, while tpb/tpg count only those with a grade in at
            // least one subject of d.Subjects.
            int tpb = gradeStudents.Count(s => !s.IsGirl), tpg = gradeStudents.Count(s => s.IsGirl);
            string tt = d.ClassTeacherTitle(sem);
            h.Append(TX.tf.aHw());
            h.Append(TX.tf.aHX());
            h.Append($"{TX.tf.aHx()}{tg}{TX.tf.nE()}{tgi}{TX.tf.nE()}{tg + tgi}{TX.tf.nf()}");
            h.Append($"{TX.tf.aHY()}{tpb}{TX.tf.nE()}{tpg}{TX.tf.nE()}{tpb + tpg}{TX.tf.zP()}");
            // The footer closes with the class teacher title and name and the head master for this
            // semester.
            h.Append($"{TX.tf.ng()}{H(tt)}{TX.tf.Nu()}{H(d.ClassTeacherFor(sem))}{TX.tf.NV()}"
                + $"{TX.tf.nH()}{H(d.HeadMasterFor(sem))}{TX.tf.nh()}");
            h.Append(TX.tf.aap());
        }
    }
}
