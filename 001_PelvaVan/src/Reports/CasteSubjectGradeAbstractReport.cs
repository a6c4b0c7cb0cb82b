/*
 * Builds an HTML abstract of subject grades per semester and student group, split by caste and by
 * boys and girls. For each group it writes one table: subjects with ID up to 9 as column pairs,
 * and for each caste present a block with one row per grade. Each cell counts the caste's students
 * of that sex who got that grade in that subject. Counts feed both a per-caste subtotal row and a
 * group total row, and TotalRow writes both kinds of row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PelvaVan.Models;
using PelvaVan.Services;
using static ajf.I;

namespace PelvaVan.Reports;

public class CasteSubjectGradeAbstractReport : GradeAbstractReport
{
    public override string Title => a(457);
    public override string Description => a(616);
    public override string Icon => g();

    protected override void Body(StringBuilder sb, ReportData d, ReportOptions o)
    {
        // Sorted by marks descending, so the highest-marked grade comes first and index 0 opens
        // each caste block.
        var grades = d.Grades.OrderByDescending(f => f.marks).ToList();
        // Column index i in the totals arrays follows this SubjectID order.
        var subs = d.SchoolSubjects.Where(f => f.SubjectID <= 9).OrderBy(f => f.SubjectID).ToList();
        foreach (var sem in Sems(d, o))
        {
            var groups = Groups(d, sem);
            foreach (var group in groups)
            {
                sb.Append(a(954));
                Head(sb, d, sem, a(932) + group.Name);
                sb.Append(a(561));
                foreach (var s in subs)
                    sb.Append($"<th colspan='2'>{Report.H(s.Name)}</th>");
                sb.Append(a(1693));
                foreach (var _ in subs)
                    sb.Append(a(1208));
                sb.Append(a(1965));
                // Only castes held by at least one group student are kept, so a caste with no
                // students produces no block.
                var castes = d.Castes.Where(f => group.Students.Any(x => x.s.CastCat == f.ID)).ToList();
                // Column 0 holds boys and column 1 girls, summed over every caste block plus
                // students without a listed caste.
                int[,] totals = new int[subs.Count, 2];

                foreach (var caste in castes)
                {
                    var cstds = group.Students.Where(x => x.s.CastCat == caste.ID).ToList();
                    int[,] stot = new int[subs.Count, 2];
                    sb.Append(a(1205));
                    for (int gi = 0; gi < grades.Count; gi++)
                    {
                        sb.Append(a(522));
                        // The caste cell spans grades.Count + 1 rows, covering the grade rows and
                        // the subtotal row; with 5 grades the rowspan is 6.
                        if (gi == 0)
                            sb.Append($"<td rowspan='{grades.Count + 1}' class='l fb'>{Report.H(caste.Text)}{ajf.atd.aiK()}{cstds.Count(x => !x.s.IsGirl)}{ajf.atd.Nq()}{cstds.Count(x => x.s.IsGirl)}{ajf.atd.aid()}");
                        sb.Append($"{ajf.atd.aiE()}{Report.H(grades[gi].gradeText)}</td>");
                        for (int i = 0; i < subs.Count; i++)
                        {
                            int sid = subs[i].SubjectID;
                            // If no student's record teaches the subject, a single placeholder
                            // cell stands in for both counts and nothing is tallied.
                            if (!group.Students.Any(x => x.d.Teaches(sid))) { sb.Append(a(1829)); continue; }
                            for (int g = 0; g < 2; g++)
                            {
                                // A student counts only when their grade ID equals this row's
                                // grade, so a student with no grade adds nothing.
                                int cnt = cstds.Count(x => x.s.IsGirl == (g == 1) && SubjectGrade(x.d, sem, x.s, sid) == grades[gi].ID);
                                stot[i, g] += cnt; totals[i, g] += cnt;
                                sb.Append($"{ajf.atd.nF()}{Z(cnt)}</td>");
                            }
                        }
                        sb.Append(a(602));
                    }
                    TotalRow(sb, a(1473), subs, group, stot, ajf.atd.aiL());
                    sb.Append(ajf.atd.xM());
                }
                // A student with no caste, or one missing from the list, has no block but still
                // counts in the group total.
                foreach (var x in group.Students.Where(x => !castes.Any(f => f.ID == x.s.CastCat)))
                    for (int i = 0; i < subs.Count; i++)
                        if (SubjectGrade(x.d, sem, x.s, subs[i].SubjectID) is { } gid && grades.Any(f => f.ID == gid))
                            totals[i, x.s.IsGirl ? 1 : 0]++;
                sb.Append(a(1205));
                // A colspan of 2 lets the label span both the caste column and the grade column.
                TotalRow(sb, a(812) + group.Name + ajf.atd.ail(), subs, group, totals, a(5), 2);
                sb.Append(a(2603));
                Signs(sb, d, sem);
                Footnote(sb, d);
                sb.Append(a(487));
            }
            // A semester with no groups still gets one headed page.
            if (groups.Count == 0)
            {
                sb.Append(a(954));
                Head(sb, d, sem, a(936));
                sb.Append(a(2120));
            }
        }
    }

    /// <summary>
    /// Untaught subjects get the same placeholder cell as the body rows, which keeps the total
    /// columns aligned with the columns above.
    /// </summary>
    private static void TotalRow(StringBuilder sb, string label, List<Subject> subs, StdGroup group, int[,] t, string cls, int colspan = 1)
    {
        // A colspan attribute is written only when more than one column is spanned.
        sb.Append($"<tr class='{cls}{ajf.atd.ain()}{(colspan > 1 ? $" colspan='{colspan}'" : a(4))}>{Report.H(label)}</td>");
        for (int i = 0; i < subs.Count; i++)
            sb.Append(!group.Students.Any(x => x.d.Teaches(subs[i].SubjectID)) ? a(1829) : $"{ajf.atd.nF()}{t[i, 0]}{ajf.atd.nE()}{t[i, 1]}</td>");
        sb.Append(a(602));
    }
}
