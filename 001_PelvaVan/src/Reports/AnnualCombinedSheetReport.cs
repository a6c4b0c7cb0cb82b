/*
 * Writes the combined annual sheet as HTML into the given builder: an optional cover, a header
 * block, subject column headings with combined maximum marks, one row per student, a grade-band
 * summary and a signature footer. Marks, maxima and grades come from AnnualCombined, which sums
 * both classes. The student loop must run before the summary, because it fills the per-subject
 * band lists and the overall grade list that the summary counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports
{
    /// <summary>
    /// The combined annual sheet: one row per student over both classes with per-subject marks and grades,
    /// the overall total, percentage and grade, followed by a grade-band summary table.
    /// </summary>
    public class AnnualCombinedSheetReport : Report
    {
        public override string Title => ajf.atd.Wq();
        public override string Category => ajf.atd.tJ();
        public override string Description => ajf.atd.WR();
        public override string Icon => ajf.atd.th();
        public override bool Landscape => true;
        public override bool SupportsCover => true;

        protected override string ExtraCssFile => ajf.atd.Wr();

        protected override string ExtraCss(ReportData d, ReportOptions o)
        {
            // The cover stylesheet is loaded only when the cover is printed, matching the check in
            // Body.
            if (!o.WithCover) return ajf.atd.aG();
            return Report.LoadText(ajf.atd.WS());
        }

        protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
        {
            if (o.WithCover) AnnualCoverReport.Cover(h, d);

            var subjects = d.AllSubjects;
            var students = AnnualCombined.CombinedStudents(d);
            // The class whose staff head the sheet and sign the footer is 2 if class 2 has any
            // students, otherwise 1.
            int heading = d.StudentsFor(2).Count > 0 ? 2 : 1;
            string teacher = d.ClassTeacherTitle(heading);

            h.Append(ajf.atd.Ws());
            h.Append($"{ajf.atd.WT()}{H(d.School.UDISE)}{ajf.atd.Wt()}{H(d.School.SchoolName)}" +
                     $"{ajf.atd.WU()}{H(d.YearText)}{ajf.atd.Wu()}{H(teacher)}" +
                     $"{ajf.atd.WV()}{H(d.ClassTeacherFor(heading))}{ajf.atd.Wv()}{H(d.ClassName)}" +
                     $"{ajf.atd.WW()}{H(d.DivText)}{ajf.atd.Ww()}");

            var subjGroup = new StringBuilder(ajf.atd.WX());
            // One column fragment is added per subject, so the column group has as many entries as
            // the subject headings written below.
            foreach (var s in subjects) subjGroup.Append(ajf.atd.Wx());
            subjGroup.Append(ajf.atd.WY());
            h.Append($"{ajf.atd.Wy()}{subjGroup}{ajf.atd.WZ()}");
            h.Append(ajf.atd.Wz());
            foreach (var s in subjects) h.Append($"{ajf.atd.wA()}{H(s.Name)}{ajf.atd.nc()}");

            h.Append(ajf.atd.wa());
            foreach (var s in subjects) h.Append(ajf.atd.wB());
            h.Append(ajf.atd.wb());

            // Subjects that are not taught add 0. For example, maxima of 100 and 50 give a total
            // of 150, and a zero total prints the placeholder.
            int totalMaxAll = 0;
            foreach (var s in subjects)
            {
                int max = AnnualCombined.SubjectMax(d, s.SubjectID);
                totalMaxAll += max;
                h.Append($"{ajf.atd.wC()}{(max == 0 ? ajf.atd.eP() : max.ToString())}{ajf.atd.nc()}");
            }
            h.Append($"{ajf.atd.wC()}{(totalMaxAll == 0 ? ajf.atd.eP() : totalMaxAll.ToString())}{ajf.atd.wc()}");

            // Per-student data, and per-subject grade-band aggregation for the summary table.
            int slno = 0;
            // A list is created for every subject before the loop, so the lookups in the student
            // loop and in the summary always find a key.
            var bandCount = new Dictionary<int, List<int?>>();
            foreach (var s in subjects) bandCount[s.SubjectID] = new List<int?>();
            var overall = new List<int?>();
            foreach (var st in students)
            {
                h.Append($"{ajf.atd.nd()}{++slno}{ajf.atd.wD()}{H(st.StudentName)}{ajf.atd.nE()}{(st.IsGirl ? ajf.atd.lD() : ajf.atd.lA())}{ajf.atd.ne()}");
                h.Append($"{ajf.atd.nF()}{H(d.CasteCodes.TryGetValue(st.CastCat ?? 0, out var cc) ? cc : ajf.atd.aG())}{ajf.atd.nE()}{N(AnnualCombined.AnnualPercent(d, st))}{ajf.atd.ne()}");
                foreach (var s in subjects)
                {
                    var (tet, max, band) = AnnualCombined.SubjectResult(d, st, s.SubjectID);
                    // Null bands are stored as well, so each list holds exactly one entry per
                    // student. SummaryRow's last cell counts only the non-null entries.
                    bandCount[s.SubjectID].Add(band);
                    h.Append($"{ajf.atd.nF()}{(max == 0 ? ajf.atd.aG() : tet.ToString())}{ajf.atd.wd()}{(band == null ? ajf.atd.eP() : H(d.GradeText(band)))}{ajf.atd.ne()}");
                }
                var (sTotTet, sTotMax, sTotPct, sTotGrade) = AnnualCombined.OverallResult(d, st);
                overall.Add(sTotGrade);
                h.Append($"{ajf.atd.wE()}{(sTotMax == 0 ? ajf.atd.aG() : sTotTet.ToString())}{ajf.atd.ne()}");
                // Invariant culture keeps the decimal separator the same whatever the machine's
                // locale.
                h.Append($"{ajf.atd.nF()}{(sTotPct == null ? ajf.atd.aG() : sTotPct.Value.ToString(ajf.atd.Jt(), CultureInfo.InvariantCulture))}{ajf.atd.ne()}");
                h.Append($"{ajf.atd.we()}{(sTotGrade == null ? ajf.atd.eP() : H(d.GradeText(sTotGrade)))}{ajf.atd.nf()}");
            }
            h.Append(ajf.atd.wF());

            // Subject-wise summary (grade-band counts) + the overall summary.
            var grades = d.Grades.OrderByDescending(x => x.marks).ToList();
            h.Append(ajf.atd.wf());
            foreach (var g in grades) h.Append($"{ajf.atd.nC()}{H(g.gradeText)}{ajf.atd.nc()}");
            h.Append(ajf.atd.nD());
            int summarySlno = 0;
            foreach (var s in subjects) { SummaryRow(s.Name, bandCount[s.SubjectID], grades, ref summarySlno, ref h); }
            // The overall row comes after the subject rows and continues the same serial number.
            SummaryRow(ajf.atd.Lj(), overall, grades, ref summarySlno, ref h);
            h.Append(ajf.atd.nG());

            // The signatures use the same heading class chosen for the header.
            h.Append($"{ajf.atd.ng()}{H(teacher)}{ajf.atd.Nu()}{H(d.ClassTeacherFor(heading))}{ajf.atd.NV()}" +
                     $"{ajf.atd.nH()}{H(d.HeadMasterFor(heading))}{ajf.atd.wG()}");
            h.Append($"{ajf.atd.wg()}{H(d.ClassName)}{ajf.atd.wH()}");
            h.Append(ajf.atd.wh());
        }

        /// <summary>
        /// Writes one summary row: a serial number, the label, a count for each grade (the entries
        /// equal to that grade's ID), then the count of students with any grade. For example, bands
        /// [1, 1, null, 2] and grade IDs 2 and 1 give cells 1, 2, then 3.
        /// </summary>
        private static void SummaryRow(string subject, List<int?> bands, List<Grade> grades, ref int slNo, ref StringBuilder h)
        {
            h.Append($"{ajf.atd.nd()}{++slNo}{ajf.atd.nE()}{H(subject)}{ajf.atd.ne()}");
            foreach (var g in grades) h.Append($"{ajf.atd.nF()}{bands.Count(b => b == g.ID)}{ajf.atd.ne()}");
            h.Append($"{ajf.atd.nF()}{bands.Count(b => b.HasValue)}{ajf.atd.nf()}");
        }
    }
}
