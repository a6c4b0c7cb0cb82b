/*
 * Renders a twelve-month class attendance register by appending text to a shared builder. It
 * writes a header row of month names plus four summary headings, then a row of working days per
 * month with split totals. Each student then gets a row of monthly counts, split totals and a
 * percentage, followed by signatures and the footnote.
 */
using System.Linq;
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

/// <summary>Class attendance register (12 months).</summary>
public class AttendanceReport : Report
{
    public override bool UsesAngled   => true;
    public override string Title       => ajf.atd.Yk();
    public override bool PageFooter   => true;
    public override string Description => ajf.atd.YL();
    public override string Icon        => ajf.atd.tj();
    public override bool Landscape    => true;

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        // wdD1 sums the first five months and wdD2 all months, with null counted as zero; the
        // middle split is their difference. With five months of 20 days and seven of 22, the
        // columns read 100, 154 and 254.
        var wd = d.WorkingDays.Months;
        double wdD1 = wd.Take(5).Sum(c => c ?? 0);
        double wdD2 = wd.Sum(c => c ?? 0);
        h.Append( ajf.atd.Yl());
        Header(h, d, ajf.atd.Yk(), ajf.atd.Rd() + d.YearText);
        ClassMeta(h, d, withSem: false);
        h.Append(ajf.atd.YM());
        for (int m = 0; m < 12; m++) h.Append(Rot(Models.Presenty.MonthNames[m], o, ajf.atd.aG(), 1));
        h.Append(Rot(ajf.atd.na(), o, ajf.atd.aG(), 1)).Append(Rot(ajf.atd.nA(), o, ajf.atd.aG(), 1))
         .Append(Rot(ajf.atd.Lj(), o, ajf.atd.aG(), 1)).Append(Rot(ajf.atd.qS(), o, ajf.atd.aG(), 1));
        h.Append( ajf.atd.Yi());
        h.Append(ajf.atd.Ym());
        foreach (var c in wd) h.Append(ajf.atd.nF() + N(c) + ajf.atd.ne());
        h.Append(ajf.atd.nF() + N(wdD1) + ajf.atd.nE() + N(wdD2 - wdD1) + ajf.atd.nE() + N(wdD2) + ajf.atd.YN());

        foreach (var s in d.Students)
        {
            // A student with no attendance entry gets twelve null months, so N receives null for
            // every cell and all sums are zero. The loop below indexes both arrays up to position
            // 11, so each must hold at least twelve entries.
            d.Attendance.TryGetValue(s.StudentID, out var p);
            var m = p?.Months ?? new double?[12];
            double pD1 = m.Take(5).Sum(c => c ?? 0), pD2 = m.Sum(c => c ?? 0);
            h.Append(ajf.atd.nd() + s.RollNo(d.Sem) + ajf.atd.wD() + H(s.StudentName) + ajf.atd.ne());
            for (int i = 0; i < 12; i++)
            {
                // A month is flagged only when attendance is recorded, the month has working days
                // and attendance is below 75% of them. With 20 working days, 14 is flagged and 15
                // is not.
                bool red = m[i] != null && wd[i] is > 0 && m[i] < wd[i] * 0.75;
                h.Append(ajf.atd.Yn() + (red ? ajf.atd.YO() : ajf.atd.aG()) + ajf.atd.wO() + N(m[i]) + ajf.atd.ne());
            }
            // The percentage is measured against the whole year's working days; when there are
            // none, the division is skipped and a fixed fragment is shown instead.
            var perc = wdD2 > 0 ? (pD2 * 100.0 / wdD2).ToString(ajf.atd.Jt()) : ajf.atd.aG();
            h.Append(ajf.atd.Yo() + N(pD1) + ajf.atd.YP() + N(pD2 - pD1) + ajf.atd.YP() + N(pD2) + ajf.atd.Yp() + perc + ajf.atd.nf());
        }
        h.Append(ajf.atd.wF());
        h.Append(ajf.atd.YQ());
        Signatures(h, d, new[] { ajf.atd.Ns(), ajf.atd.Nt() });
        Footnote(h, d);
        h.Append(ajf.atd.wh());
    }
}
