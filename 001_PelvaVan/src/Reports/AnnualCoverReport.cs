using System;
using System.Linq;
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports
{
    /// <summary>
    /// Cover page for the combined annual report: logo, sanstha, year, the school's UDISE digits, the school
    /// name, cluster, block and class range. Landscape, one page.
    /// </summary>
    public class AnnualCoverReport : Report
    {
        public override string Title => ajf.atd.wI();
        public override string Category => ajf.atd.tJ();
        public override string Description => ajf.atd.wi();
        public override string Icon => ajf.atd.wJ();
        public override bool Landscape => true;
        protected override string ExtraCssFile => ajf.atd.WS();

        /// <summary>
        /// The standalone cover uses the same markup as the cover embedded in the combined sheet.
        /// </summary>
        protected override void Body(StringBuilder h, ReportData d, ReportOptions o) => Cover(h, d);

        /// <summary>Size class for the cover title, chosen by the trimmed length of the school name.</summary>
        private static string SizeClass(string name)
        {
            // A null name is treated as the default text. Names of up to 55 characters get the
            // default class, 56 to 85 the middle class, and longer ones the third. For example, a
            // 60-character name gets the middle class.
            int length = (name ?? ajf.atd.aG()).Trim().Length;
            if (length <= 85)
            {
                return length > 55 ? ajf.atd.wK() : ajf.atd.aG();
            }
            return ajf.atd.wj();
        }

        public static void Cover(StringBuilder h, ReportData d)
        {
            string logo = Report.ImageDataUri(ajf.atd.wk(), ajf.atd.jB());
            var udise = new StringBuilder();
            // Each trimmed UDISE character is encoded and wrapped separately, so every digit gets
            // its own box.
            foreach (char c in (d.School.UDISE ?? ajf.atd.aG()).Trim()) udise.Append($"{ajf.atd.NX()}{H(c.ToString())}{ajf.atd.wL()}");
            h.Append($"{ajf.atd.wl()}{logo}{ajf.atd.wM()}{H(d.School.sanstha)}{ajf.atd.wm()}{H(d.YearText)}" +
                     $"{ajf.atd.wN()}{udise}{ajf.atd.wn()}{SizeClass(d.School.SchoolName)}" +
                     $"{ajf.atd.wO()}{H(d.School.SchoolName)}{ajf.atd.wo()}{H(d.School.Cluster)}" +
                     $"{ajf.atd.wP()}{H(d.School.Block)}{ajf.atd.wp()}{H(d.SchoolClassRange)}{ajf.atd.wQ()}");
        }
    }
}
