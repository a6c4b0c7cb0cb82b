/*
 * Builds an HTML report of students' overall grades, with one section per semester returned by
 * Sems. Each section has a main table with a row per caste inside each group, a subtotal row per
 * group and a grand-total row, split into boys and girls for each grade plus an ungraded column. A
 * per-caste summary table follows, then the output of GradeLegend, Signs and Footnote. Group and
 * grand totals are added up while the caste rows are written, so the caste rows must come before
 * the total rows that print them.
 */
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

public class OverallGradeAbstractReport : GradeAbstractReport
{
    public override string Title => BEMN.num;
    public override string Description => BEMN.iSJ;
    public override string Icon => BEMN.iUI;

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        // Grades are ordered from highest marks to lowest, and this order fixes the grade column
        // order in both tables.
        var gradesAsc = d.Grades.OrderByDescending(g => g.marks).ToList();
        foreach (var sem in Sems(d, o))
        {
            var groups = Groups(d, sem);
            // Only castes with at least one student in this semester's groups get rows or summary
            // lines.
            var castes = d.Castes.Where(k => groups.Any(g => g.Students.Any(x => x.Item2.CastCat == k.ID))).ToList();
            h.Append(BEMN.hko);
            Head(h, d, sem, BEMN.num);
            h.Append(BEMN.inv);
            h.Append(BEMN.ikD);
            foreach (var g in gradesAsc)
                h.Append($"<th class=\"num\">{H(g.gradeText)}</th>");
            h.Append(BEMN.ikt);
            foreach (var g in gradesAsc) h.Append(BEMN.imd);
            h.Append(BEMN.HXE);
            // There is one column per grade plus a last column for students without an overall
            // grade, so 4 grades give 5 columns, with index 4 for ungraded.
            int cols = gradesAsc.Count + 1;
            // span holds the grand totals, indexed by column and sex (0 boys, 1 girls), while ts
            // and tg hold the grand boy and girl counts.
            var span = new int[cols, 2]; int ts = 0, tg = 0;
            foreach (var grp in groups)
            {
                var cats = castes.Where(k => grp.Students.Any(x => x.Item2.CastCat == k.ID)).ToList();
                var sub = new int[cols, 2]; int Bs = 0, Gs = 0;
                h.Append(BEMN.iyA);
                bool first = true;
                foreach (var k in cats)
                {
                    var ks = grp.Students.Where(x => x.Item2.CastCat == k.ID).ToList();
                    int b = ks.Count(x => !x.Item2.IsGirl), gi = ks.Count(x => x.Item2.IsGirl);
                    Bs += b; Gs += gi;
                    h.Append(BEMN.ijc);
                    // The group name spans its caste rows plus its subtotal row, so two castes
                    // give rowspan 3.
                    if (first) h.Append($"<td class=\"gcat\" rowspan=\"{cats.Count + 1}\">{H(grp.Name)}</td>");
                    first = false;
                    h.Append($"<td class=\"cat\">{H(k.Text)}</td><td class=\"num\">{b}</td><td class=\"num\">{gi}</td><td class=\"num\">{b + gi}</td>");
                    for (int gi0 = 0; gi0 < cols; gi0++)
                    {
                        for (int s = 0; s < 2; s++)
                        {
                            // For column gi0 and sex s, this counts the caste's students whose
                            // overall grade matches that grade's ID, or who have no overall grade
                            // in the last column; the count also feeds the group and grand totals.
                            int c = ks.Count(x => x.Item2.IsGirl == (s == 1) && (gi0 < gradesAsc.Count ? OverallGrade(x.Item1, sem, x.Item2) == gradesAsc[gi0].ID : !OverallGrade(x.Item1, sem, x.Item2).HasValue));
                            sub[gi0, s] += c; span[gi0, s] += c;
                            h.Append($"<td class=\"num\">{Z(c)}</td>");
                        }
                    }
                    h.Append(BEMN.XVW);
                }
                // A student with no caste, or one missing from the list, has no row but still
                // counts in the group's and the grand totals.
                foreach (var x in grp.Students.Where(x => !cats.Any(k => k.ID == x.Item2.CastCat)))
                {
                    // The grade index is the grade's position in gradesAsc, gradesAsc.Count when
                    // the student is ungraded, or -1 when the grade ID is not in the list.
                    int s = x.Item2.IsGirl ? 1 : 0, gi0 = OverallGrade(x.Item1, sem, x.Item2) is { } og ? gradesAsc.FindIndex(g => g.ID == og) : gradesAsc.Count;
                    if (s == 0) Bs++; else Gs++;
                    // At -1 the student still counts in the boy and girl totals but in no grade
                    // column, so the grade columns can add up to less than the total.
                    if (gi0 >= 0) { sub[gi0, s]++; span[gi0, s]++; }
                }
                ts += Bs; tg += Gs;
                h.Append($"<td class=\"cat\">{BEMN.aji}</td><td class=\"num\">{Bs}</td><td class=\"num\">{Gs}</td><td class=\"num\">{Bs + Gs}</td>");
                for (int gi0 = 0; gi0 < cols; gi0++) h.Append($"<td class=\"num\">{sub[gi0, 0]}</td><td class=\"num\">{sub[gi0, 1]}</td>");
                h.Append(BEMN.aif);
            }
            h.Append($"<td class=\"cat\">{BEMN.iBs}</td><td class=\"num\">{ts}</td><td class=\"num\">{tg}</td><td class=\"num\">{ts + tg}</td>");
            for (int gi0 = 0; gi0 < cols; gi0++) h.Append($"<td class=\"num\">{span[gi0, 0]}</td><td class=\"num\">{span[gi0, 1]}</td>");
            h.Append(BEMN.ais);
            // Per-caste summary block: registered count, each grade and ungraded, after the main table.
            h.Append(BEMN.aiC);
            foreach (var g in gradesAsc) h.Append($"<th class=\"num\">{H(g.gradeText)}</th>");
            h.Append(BEMN.iBt);
            foreach (var k in castes)
            {
                var ks = groups.SelectMany(g => g.Students).Where(x => x.Item2.CastCat == k.ID).ToList();
                h.Append($"<tr><td class=\"cat\">{H(k.Text)}</td><td class=\"num\">{ks.Count}</td>");
                // These counts cover all groups and are not split by sex, and a student whose
                // grade is outside the list counts only in the registered column.
                foreach (var g in gradesAsc) h.Append($"<td class=\"num\">{Z(ks.Count(x => OverallGrade(x.Item1, sem, x.Item2) == g.ID))}</td>");
                h.Append($"<td class=\"num\">{Z(ks.Count(x => !OverallGrade(x.Item1, sem, x.Item2).HasValue))}</td>{BEMN.ifE}");
            }
            h.Append(BEMN.iCh);
            GradeLegend(h, d); Signs(h, d, sem); Footnote(h, d);
            h.Append(BEMN.pUP);
        }
    }
}
