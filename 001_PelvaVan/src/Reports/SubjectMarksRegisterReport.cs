/*
 * Renders one register page per chosen semester and per subject in d.Subjects. Each page has a
 * header, captions for 8 unit components, FET, 3 further components and SET, a row of maximum
 * marks, then one row per student. When a stored value is missing it is filled in from Parts: the
 * first 8 parts sum to FET and the remaining parts sum to SET. The percentage falls back to the
 * rounded ratio of total to maximum total, and the grade falls back to d.GradeFor of that
 * percentage.
 */
using System.Linq;
using System.Text;

namespace PelvaVan.Reports
{
    /// <summary>
    /// Unit-Wise Term Register — one per subject and semester: 8 unit
    /// assessments + FET + 3 further units + SET, then the total, the
    /// percentage and the grade.
    /// </summary>
    public class SubjectMarksRegisterReport : Report
    {
        public override bool UsesAngled => true;

        public override string Title => TX.tf.aHy();

        public override bool PageFooter => true;
        public override string Description => TX.tf.aHZ();

        public override string Icon => TX.tf.aHz();

        public override bool SupportsBothSemesters => true;

        protected override string ExtraCssFile => TX.tf.ahA();

        protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
        {
            // The counter spans both semesters, so the fallback text appears only when d.Subjects
            // is empty.
            int subjectsDrawn = 0;
            foreach (var sem in (o.BothSemesters ? new[] { 1, 2 } : new[] { d.Sem }))
            {
                foreach (var subj in d.Subjects)
                {
                    SubjectPage(h, d, sem, subj, o);
                    subjectsDrawn++;
                }
            }
            if (subjectsDrawn == 0)
                h.Append(TX.tf.aha());
        }

        /// <summary>graph cell value — blank when absent / zero</summary>
        private static string V(int? v)
            => (v == null || v <= 0) ? TX.tf.aG() : v.Value.ToString();

        private static void SubjectPage(StringBuilder h, ReportData d, int sem, PelvaVan.Models.Subject subj,
            ReportOptions o)
        {
            var students = d.StudentsFor(sem);
            var max = d.MaxFor(sem, subj.SubjectID);
            var comps = d.ComponentNames;
            // Indices past the end of ComponentNames get TX.tf.aG() instead of throwing.
            string C(int i) => i < comps.Length ? comps[i] : TX.tf.aG();

            h.Append($"{TX.tf.ahB()}{H(d.School.SchoolName)}{TX.tf.ahb()}{H(d.YearText)}"
                + $"{TX.tf.ahC()}{H(d.ClassName)}{TX.tf.aEq()}{H(d.DivText)}"
                + $"{TX.tf.ahc()}{H(subj.Name)}{TX.tf.Zn()}{H(d.SemText(sem))}"
                + $"{TX.tf.ahD()}{string.Concat(Enumerable.Repeat(TX.tf.ahd(), 16))}"
                + $"{TX.tf.ahE()}{9}{TX.tf.ahe()}{4}{TX.tf.ahF()}"
                + $"{Rot(TX.tf.ahf(), o, TX.tf.ahG(), 2)}{Rot(TX.tf.ahg(), o, TX.tf.aG(), 3)}{Rot(TX.tf.sG(), o, TX.tf.aG(), 3)}"
                + $"{TX.tf.ahH()}");

            // column captions: 8 unit assessments, FET, 3 further units, SET
            for (int i = 0; i < 8; i++)
                h.Append(Rot(C(i), o, TX.tf.aG(), 1));
            h.Append(Rot(TX.tf.Lj(), o, TX.tf.aEs(), 1));
            for (int i = 0; i < 3; i++)
                h.Append(Rot(C(8 + i), o, TX.tf.aG(), 1));
            h.Append(Rot(TX.tf.Lj(), o, TX.tf.aEs(), 1)).Append(TX.tf.aEt());

            // max/total graph row
            if (max == null || max.Total == 0)
                h.Append(string.Concat(Enumerable.Repeat(TX.tf.ahh(), 14)));
            else
            {
                var mp = max.Parts;
                // Null parts count as 0, and setMax takes every part from index 8 on. The total
                // column is always fetMax + setMax, even when max.FET or max.SET overrides the
                // shown value; for example, parts of 10 give 80 and 30, so the total is 110.
                int fetMax = mp.Take(8).Sum(p => p ?? 0);
                int setMax = mp.Skip(8).Sum(p => p ?? 0);
                for (int i = 0; i < 8; i++)
                    h.Append($"{TX.tf.nC()}{V(mp[i])}{TX.tf.nc()}");
                h.Append($"{TX.tf.ahI()}{max.FET ?? fetMax}{TX.tf.nc()}");
                for (int i = 0; i < 3; i++)
                    h.Append($"{TX.tf.nC()}{V(mp[8 + i])}{TX.tf.nc()}");
                h.Append($"{TX.tf.ahI()}{max.SET ?? setMax}{TX.tf.ahi()}{fetMax + setMax}{TX.tf.nc()}");
            }
            h.Append(TX.tf.Yi());

            foreach (var s in students)
            {
                var ev = d.Mark(sem, s.StudentID, subj.SubjectID);
                h.Append($"{TX.tf.nd()}{s.RollNo(sem)}{TX.tf.wD()}{H(s.StudentName)}{TX.tf.ne()}");
                // A student with no evaluation or no marks gets 16 placeholder cells: 13 mark
                // columns plus total, percentage and grade.
                if (ev == null || !ev.HasAnyMark)
                {
                    h.Append(string.Concat(Enumerable.Repeat(TX.tf.ahJ(), 16))).Append(TX.tf.XV());
                    continue;
                }
                var mp = ev.Parts;
                // Here fetMax and setMax are the student's own sums, used when ev.FET or ev.SET is
                // null.
                int fetMax = mp.Take(8).Sum(p => p ?? 0);
                int setMax = mp.Skip(8).Sum(p => p ?? 0);
                for (int i = 0; i < 8; i++)
                    h.Append($"{TX.tf.nF()}{Report.N(mp[i])}{TX.tf.ne()}");
                h.Append($"{TX.tf.wE()}{ev.FET ?? fetMax}{TX.tf.ne()}");
                for (int i = 0; i < 3; i++)
                    h.Append($"{TX.tf.nF()}{Report.N(mp[8 + i])}{TX.tf.ne()}");
                // The student's total is ev.TET when present, else the sum of all parts.
                int setMaxV = ev.TET ?? (fetMax + setMax);      // total column
                // totV is the maximum obtainable total and is 0 when there is no max row.
                int totV = max?.TotalFor(ev) ?? 0;
                // The percentage is rounded half up, for example 73 of 110 gives 66.36 + 0.5,
                // floored to 66. With totV 0 and no stored Cent it stays null.
                int? cent = ev.Cent ?? (totV > 0 ? (int?)System.Math.Floor((double)setMaxV * 100.0 / totV + 0.5) : null);
                // The grade is null only when both the stored grade and the percentage are
                // missing.
                int? gid = ev.Grd ?? (cent != null ? d.GradeFor(cent.Value) : null);
                h.Append($"{TX.tf.wE()}{ev.SET ?? setMax}{TX.tf.ahj()}{setMaxV}{TX.tf.nE()}{Report.N(cent)}{TX.tf.nE()}{H(d.GradeText(gid))}{TX.tf.nf()}");
            }

            // A semester without students still gets one fallback row after the maximum row.
            if (students.Count == 0)
                h.Append($"{TX.tf.ahK()}{18}{TX.tf.ahk()}");
            h.Append(TX.tf.abI());
        }
    }
}
