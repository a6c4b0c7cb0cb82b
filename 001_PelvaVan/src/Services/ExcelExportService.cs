/*
 * Shared helpers that fix the workbook layout and read cells leniently for export and import
 * alike. Every sheet uses the same rows: title in row 1, info in row 2, headers in row 3 and data
 * from row 4. The numeric and date readers return false only for content they cannot parse; a
 * blank cell returns true with a null value. Ids maps normalised header text to column numbers so
 * columns are found by name. CellReading exposes these helpers as extension methods.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ClosedXML.Excel;

namespace PelvaVan.Services
{
    /// <summary>
    /// Shared helpers for the DRARINIX workbooks: sheet naming, header keys and
    /// tolerant cell reading (text / number / date, Devanagari digits).
    /// </summary>
    internal static class ExcelExportService
    {
        public const string Tag = "_drarinix";
        public const string BackupXml = "DRARINIX-EXCEL";
        public const int TitleRow = 1, InfoRow = 2, HdrRow = 3, FirstData = 4;
        public const string ColA = "#WD";
        public const string StudentSheet = "विद्यार्थी";
        public const string DescSheet = "वर्णनात्मक नोंदी";
        public const string AttSheet = "उपस्थिती";
        public const string Pfx = "गुण-";
        public const string PfxAnec = "संचयिका-";
        public const string SEX_M = "मुलगा", SEX_F = "मुलगी", YES = "होय", NO = "नाही";

        // workbook + sheet naming
        internal static string SafeSheetName(XLWorkbook wb, string c)
        {
            var n = c;
            // Strips the characters Excel forbids in sheet names, then removes control and format
            // characters and trims dashes and spaces.
            n = System.Text.RegularExpressions.Regex.Replace(n, @"[:\\/?*\[\]]", "").Trim();
            n = System.Text.RegularExpressions.Regex.Replace(n, @"\p{C}", "").Trim('-', ' ');
            // Excel caps sheet names at 31 characters.
            if (n.Length > 31) n = n.Substring(0, 31);
            var taken = n;
            var k = 2;
            // The comparison ignores case. A clash tries "_2", "_3" and so on, each built from n
            // again, so if "Marks" exists the result is "Marks_2".
            while (wb.Worksheets.Any(ws => ws.Name.Equals(taken, StringComparison.OrdinalIgnoreCase)))
            {
                // Cutting to 28 leaves room for the suffix.
                taken = n.Length > 28 ? n.Substring(0, 28) : n;
                taken = taken + "_" + k;
                k++;
            }
            return taken;
        }
        /// <summary>
        /// Drops one trailing "(...)" group, turns each "&lt;...&gt;" tag into "_", then trims;
        /// "Total (100)" becomes "Total" and null becomes "".
        /// </summary>
        internal static string KeyOf(string? header) =>
            System.Text.RegularExpressions.Regex
                .Replace(System.Text.RegularExpressions.Regex.Replace(header ?? "", @"\([^)]*\)\s*$", ""),
                         @"<[^>]+>", "_")
                .Trim();

        // ───────── header probing + robust value reading (text/number/date) ─────────
        internal static bool Blank(IXLCell c)
        {
            var v = c.Value;
            // Text holding only whitespace also counts as blank.
            return v.IsBlank || (v.IsText && string.IsNullOrWhiteSpace(v.GetText()));
        }

        internal static string? Str(IXLCell c)
        {
            var v = c.Value;
            if (v.IsBlank) return null;
            // Numbers are written in invariant culture and dates as yyyy-MM-dd; other values fall
            // back to the formatted string.
            var s = v.IsText ? v.GetText()
                : v.IsNumber ? v.GetNumber().ToString(System.Globalization.CultureInfo.InvariantCulture)
                : v.IsDateTime ? v.GetDateTime().ToString("yyyy-MM-dd")
                : c.GetFormattedString();
            s = s.Trim();
            return s.Length == 0 ? null : s;
        }
        internal static bool Real(IXLCell c, out double? v)
        {
            v = null;
            // True with null: blank is valid but empty. False is left only for text that cannot be
            // parsed.
            if (Blank(c)) return true;                       // blank cell = no value
            if (c.Value.IsNumber) { v = c.Value.GetNumber(); return true; }
            // Devanagari digits are converted first, so "१२.५" parses as 12.5.
            var t = Digits(Str(c) ?? "");
            if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out var d)) { v = d; return true; }
            return false;
        }
        internal static bool Int(IXLCell c, out int? v)
        {
            v = null;
            if (!Real(c, out var d)) return false;
            if (d == null) return true;
            // Allows 1e-4 of error, so 3.00001 reads as 3 but 3.5 is rejected.
            if (Math.Abs(d.Value - Math.Round(d.Value)) > 1e-4) return false;
            v = (int)Math.Round(d.Value);
            return true;
        }
        internal static bool TryReadDate(IXLCell c, out DateTime? d)
        {
            d = null;
            if (Blank(c)) return true;
            if (c.Value.IsDateTime) { d = c.Value.GetDateTime().Date; return true; }
            // A number is taken as an OLE Automation date serial; an out-of-range serial throws
            // and yields false.
            if (c.Value.IsNumber) { try { d = DateTime.FromOADate(c.Value.GetNumber()).Date; return true; } catch { return false; } }
            var t = Digits(Str(c) ?? "");  // text cell
            // Formats are tried in order, so an ambiguous "03/04/2024" is read day-first as 3
            // April.
            if (DateTime.TryParseExact(t, new[] { "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "dd-MMM-yyyy", "d MMM yyyy", "dd.MM.yyyy", "MM/dd/yyyy" },
                     System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var x)) { d = x; return true; }
            return false;
        }

        // Devanagari digits → Latin digits
        internal static string Digits(string s)
            => new string(s.Select(c => c is >= '०' and <= '९' ? (char)('0' + (c - '०')) : c).ToArray());
        internal static Dictionary<string, int> Ids(IXLWorksheet ws)
        {
            // Keys ignore case; only the header row is scanned, up to its last used cell, and an
            // empty header row gives an empty map.
            var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var hdr = ws.Row(HdrRow);
            var last = hdr.LastCellUsed()?.Address.ColumnNumber ?? 0;
            for (var c = 1; c <= last; c++)
            {
                var h0 = Str(hdr.Cell(c)) ?? "";
                var h = KeyOf(h0);                       // trailing "(...)" dropped
                // When headers repeat, the first column keeps the key.
                if (h.Length > 0 && !d.ContainsKey(h)) d[h] = c;
                var mr = PelvaVan.Services.L.Marathi(h0);  // also key the Marathi form of the header
                // The text returned by L.Marathi, when not null, is keyed to the same column.
                if (mr != null) { var a = KeyOf(mr); if (a.Length > 0 && !d.ContainsKey(a)) d[a] = c; }
            }
            return d;
        }
        /// <summary>
        /// An empty sheet gives 0.
        /// </summary>
        internal static int LastRow(IXLWorksheet ws) => ws.LastRowUsed()?.RowNumber() ?? 0;
    }
}

namespace PelvaVan.Services.Laser
{
    /// <summary>The import's names for the cell helpers of <see cref="ExcelExportService"/>.</summary>
    internal static class CellReading
    {
        public static string? CellText(this IXLCell c) => ExcelExportService.Str(c);
        public static bool IsBlank(this IXLCell c) => ExcelExportService.Blank(c);
        /// <summary>
        /// The out parameter's type selects the overload: int, double or DateTime.
        /// </summary>
        public static bool TryRead(this IXLCell c, out int? v) => ExcelExportService.Int(c, out v);
        public static bool TryRead(this IXLCell c, out double? v) => ExcelExportService.Real(c, out v);
        public static bool TryRead(this IXLCell c, out DateTime? v) => ExcelExportService.TryReadDate(c, out v);
        public static int LastRowNumber(this IXLWorksheet ws) => ExcelExportService.LastRow(ws);
        public static Dictionary<string, int> HeaderColumns(this IXLWorksheet ws) => ExcelExportService.Ids(ws);
        public static string HeaderKey(this string header) => ExcelExportService.KeyOf(header);
    }
}
