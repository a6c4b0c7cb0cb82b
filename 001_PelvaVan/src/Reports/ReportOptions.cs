/*
 * Holds the settings a report is rendered with, with detailed marks and percentage output on by
 * default.
 */
namespace PelvaVan.Reports
{
    public class ReportOptions
    {
        public bool Detailed { get; set; } = true;
        public bool BlackAndWhite { get; set; }
        public bool AngledHeaders { get; set; }
        public bool ShowPercent { get; set; } = true;
        public bool BothSemesters { get; set; }
        /// <summary>
        /// A null StudentId is treated by the progress card as all students.
        /// </summary>
        public string? StudentId { get; set; }
        public string Accent { get; set; } = "#1565c0";
        public bool WithCover { get; set; }
        public string? Purpose { get; set; }
        public string? Place { get; set; }
        public int CoverStyle { get; set; }
        public bool ShowTotals { get; set; }
    }
}
