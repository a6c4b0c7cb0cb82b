/*
 * Describes an Excel import preview: which class it targets, the problems found and, for each
 * sheet, a section with counts, notes and queued changes. Each ImportSection holds its changes as
 * deferred actions rather than applying them, and the operator can switch whole sections off
 * through Include. ImportPlan gathers the sections for one file, and TotalChanges counts only the
 * queued actions of included sections.
 */
using System.Collections.Generic;
using System.Linq;
using PelvaVan.Data;

namespace PelvaVan.Services.Excel
{
    /// <summary>
    /// Identifies one class: (year, std, div, sem).
    /// </summary>
    public record ClassKey(int YearId, int Std, int Div, int Sem)
    {
        public string Text
        {
            get
            {
                string? lab = null;
                // Any exception from the lookup is swallowed, so a missing division entry still
                // yields a label.
                try { lab = LookupRepo.StdDiv(YearId, Std, Div).DivLabel; } catch { }
                // When the lookup fails or gives a blank label, the numeric Div is shown instead.
                var divPart = !string.IsNullOrWhiteSpace(lab) && lab != "" ? lab! : Div.ToString();
                return $"{LookupRepo.ClassName(Std)} {divPart} · Sem {Sem} · {AcademicYear.Text(YearId)}";
            }
        }
    }

    /// <summary>One parse / validation problem, located by sheet and row.</summary>
    public record ImportIssue(string Sheet, int Row, string Message)
    {
        /// <summary>
        /// Row 0 or below marks a sheet-level issue: ("X", 5, "m") gives "X · row 5 — m", while
        /// ("X", 0, "m") gives "X — m".
        /// </summary>
        public string Text => Row > 0 ? Sheet + " · row " + Row + " — " + Message : Sheet + " — " + Message;
    }

    /// <summary>One sheet's part of the import preview.</summary>
    public class ImportSection
    {
        public string Title { get; init; } = "";
        public ExcelParts Part { get; init; }
        public bool Include { get; set; } = true;
        public int Added { get; set; }
        public int Changed { get; set; }
        public int Unchanged { get; set; }
        public List<string> Notes { get; } = new();
        public List<ImportIssue> Issues { get; } = new();
        /// <summary>
        /// Queued actions, not yet run; HasChanges and TotalChanges count these, independent of the
        /// Added/Changed/Unchanged counters.
        /// </summary>
        internal List<System.Action> Changes { get; } = new();
        public bool HasChanges => Changes.Count > 0;
        public bool HasIssues => Issues.Count > 0;

        public string Summary
        {
            get
            {
                var p = new List<string>();
                if (Added > 0) p.Add(Added + " नवीन");
                if (Changed > 0) p.Add(Changed + " बदलले");
                if (Unchanged > 0) p.Add(Unchanged + " जसे आहे");
                if (Issues.Count > 0) p.Add(Issues.Count + " अडचण");
                var s = p.Count == 0 ? "बदल नाही" : string.Join(" · ", p);
                // Each note is appended on its own line below the counts.
                return Notes.Count > 0 ? s + "\n" + string.Join("\n", Notes) : s;
            }
        }
        /// <summary>
        /// At most 40 issues are listed; with 45 issues, 40 bullets are followed by one line
        /// carrying the remaining 5.
        /// </summary>
        public string IssuesText => string.Join("\n", Issues.Take(40).Select(i => "• " + i.Text)) +
            (Issues.Count > 40 ? "\n… आणखी " + (Issues.Count - 40) + " अडचणी" : "");
    }

    /// <summary>
    /// Import preview: the per-sheet sections found in a workbook; the operator chooses
    /// which sections to include before the changes are applied.
    /// </summary>
    public class ImportPlan
    {
        public string FileName { get; init; } = "";
        /// <summary>
        /// All-zero key until set.
        /// </summary>
        public ClassKey Class { get; init; } = new(0, 0, 0, 0);
        public bool ClassFromFile { get; init; }
        public List<ImportSection> Sections { get; } = new();
        public int TotalChanges => Sections.Where(b => b.Include).Sum(b => b.Changes.Count);
    }
}
