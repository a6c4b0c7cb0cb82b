using System.Linq;
using PelvaVan.Data;
using ClosedXML.Excel;
using Dapper;

namespace PelvaVan.Services.Excel;

/// <summary>
/// Import / export of the editable note bank (the notes table) as an Excel workbook,
/// or as a CSV file in the grid layout.
/// Imports are merge-only: a row already in the bank (by std+column+lang+text) is left
/// untouched, the same row with a new girls' version is an <i>update</i>, and anything
/// else — including a row that was deleted before — is added.
/// </summary>
public static class NoteBankExcel
{
    // column headers of the notes sheet
    private const string Cstd = "इयत्ता";          // 1..8
    private const string Ccol = "विषय";        // column number 1..13 (or the name)
    private const string Clang = "भाषा";        // code or name
    private const string Csem = "सत्र";       // term
    private const string Ctext = "नोंद (मुलगा)"; // the remark as written for a boy
    private const string Cgirl = "नोंद (मुलगी) — रिकामी ठेवल्यास आपोआप"; // a girl's version

    private static readonly string[] kSems = ["NPQ", "1", "2"]; // value list for the term column

    /// <summary>Column number → «N · name», the name taken from the columns table.</summary>
    public static Dictionary<int, string> ColumnNames()
    {
        using var cn = Db.Connect();
        var master = cn.Query<(long Id, string? NameEn, string NameMr)>(
            "SELECT id, name_en, name_mr FROM columns").ToDictionary(x => (int)x.Id, x =>
        {
            var s = NoteBank.Clean(x.NameEn ?? x.NameMr);
            var i = s.IndexOf('(');   // drop the «(…)» parenthetical
            // The parenthetical is dropped only when it starts after index 3, so a name that
            // begins with «(» is kept whole.
            return (i > 3 ? s[..i] : s).Trim().TrimEnd(',');
        });
        // Always exactly 13 entries; a column missing from the table becomes «N · #N», which the
        // importer still reads by its leading number.
        return Enumerable.Range(1, 13).ToDictionary(n => n,
            n => $"{n} · {(master.TryGetValue(n, out var e) && e.Length > 0 ? e : "#" + n)}");
    }

    /// <summary>Export the bank rows to a sheet, with a hidden legend sheet feeding its dropdowns and a guide sheet.</summary>
    public static void Write(string file, IEnumerable<NoteBankEntry> notes)
    {
        var colNames = ColumnNames(); // «N · name» for every column
        using var wb = new XLWorkbook();
        wb.Style.Font.FontName = AppPaths.Font;
        wb.Style.Font.FontSize = 11;
        var ws = wb.Worksheets.Add(AppPaths.SheetNoteBank);
        string[] hdr = [Cstd, Ccol, Clang, Csem, Ctext, Cgirl];
        for (int i = 0; i < hdr.Length; i++) ws.Cell(1, i + 1).Value = L.T(hdr[i]);
        var r = ws.Range(1, 1, 1, hdr.Length);
        r.Style.Font.SetBold().Font.SetFontColor(XLColor.White).Fill.SetBackgroundColor(XLColor.FromHtml(AppPaths.ColHead));
        r.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center).Alignment.SetWrapText();
        ws.Row(1).Height = 32;

        int r2 = 2;
        foreach (var n in notes)
        {
            ws.Cell(r2, 1).Value = n.Std;
            // the human-readable name, so the file can be read/edited standalone — the
            // importer reads the leading number (or looks the name up)
            ws.Cell(r2, 2).Value = colNames.GetValueOrDefault(n.Col, n.Col.ToString());
            ws.Cell(r2, 3).Value = NoteBank.LangName(n.Lang);
            // Term 0 is written as the first list value, and Build maps anything other than "1" or
            // "2" back to 0, so the round trip is stable.
            ws.Cell(r2, 4).Value = n.Sem == 0 ? kSems[0] : n.Sem.ToString();
            ws.Cell(r2, 5).Value = n.Text;
            // Left blank when there is no girls' version, so a re-import reads it as null and does
            // not report a change.
            if (!string.IsNullOrWhiteSpace(n.TextGirl))
                ws.Cell(r2, 6).Value = n.TextGirl;
            r2++;
        }
        ws.Column(1).Width = 8;
        ws.Column(2).Width = 26;
        ws.Column(3).Width = 11;
        ws.Column(4).Width = 9;
        ws.Column(5).Width = 70;
        ws.Column(6).Width = 55;
        ws.Columns(5, 6).Style.Alignment.SetWrapText();
        ws.SheetView.FreezeRows(1);
        ws.RangeUsed().SetAutoFilter();

        // legend — drives the dropdowns (per-column data validation into the sheet above)
        var lk = wb.Worksheets.Add(AppPaths.SheetLegend);
        // Legend layout must match the AddList ranges below: standards in A1:A8, the 13 column
        // names in B1:B13, languages in C, terms in D.
        for (int std = 1; std <= 8; std++) lk.Cell(std, 1).Value = std;
        int m = 1;
        foreach (var name in colNames.Values) lk.Cell(m++, 2).Value = name;
        m = 1;
        foreach (var (_, nameMr) in NoteBank.Languages) lk.Cell(m++, 3).Value = nameMr; // the language dropdown is the Marathi names
        for (int i = 0; i < kSems.Length; i++) lk.Cell(i + 1, 4).Value = kSems[i];
        lk.Visibility = XLWorksheetVisibility.Hidden;
        // Validation reaches 2000 rows past the last note, and never stops before row 3000. For
        // example, 500 notes leave r2 at 502, so 2502 is raised to 3000, while 1500 notes give
        // 3502.
        int lastRow = Math.Max(r2 + 2000, 3000);
        AddList(ws, 1, lk.Range(1, 1, 8, 1), Cstd, lastRow);
        AddList(ws, 2, lk.Range(1, 2, 13, 2), Ccol, lastRow);
        AddList(ws, 3, lk.Range(1, 3, NoteBank.Languages.Length, 3), Clang, lastRow);
        AddList(ws, 4, lk.Range(1, 4, kSems.Length, 4), Csem, lastRow);

        // guide sheet
        var p1 = wb.Worksheets.Add(AppPaths.SheetPahilit);
        string[] guide =
        [
            AppPaths.S.NbpIntro1,
            "",
            AppPaths.S.NbpIntro3,
            AppPaths.S.NbpIntro4,
            AppPaths.S.NbpIntro5,
            AppPaths.S.NbpIntro6,
            AppPaths.S.NbpIntro7,
            AppPaths.S.NbpIntro8,
            AppPaths.S.NbpIntro9,
            AppPaths.S.NbpIntro10
        ];
        for (int i = 0; i < guide.Length; i++) p1.Cell(i + 1, 1).Value = L.T(guide[i]);
        p1.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(14);
        p1.Column(1).Width = 120;

        wb.SaveAs(file);
    }

    /// <summary>Adds a dropdown (values from the legend sheet) to one column of the notes sheet.</summary>
    private static void AddList(IXLWorksheet ws, int col, IXLRange allowed, string title, int lastRow)
    {
        var dv = ws.Range(2, col, lastRow, col).CreateDataValidation();
        dv.List(allowed, true);
        dv.IgnoreBlanks = true;
        // Information style only warns, so a typed value outside the list is still kept, and the
        // importer also accepts bare names and «#N».
        dv.ErrorStyle = XLErrorStyle.Information;
        dv.ErrorTitle = L.T(title);
        dv.ErrorMessage = L.T(AppPaths.S.NbAllowed);
        dv.ShowErrorMessage = true;
    }

    /// <summary>What a file would change in the bank, classified: new rows and rows whose
    /// only difference is the girls' version. The UI shows this and asks before
    /// applying: a row matched by std+column+language+text is never touched at all.</summary>
    public sealed class ImportPlan
    {
        public List<NoteBankEntry> New { get; } = [];          // to be added
        // an existing row that gained/changed its girl's version (no wording was touched)
        public List<NoteBankEntry> GirlChanged { get; } = [];
        public int Existing { get; set; }                      // already in the bank (matched → untouched)
        public List<string> Errors { get; } = [];
        /// <summary>
        /// Errors and matched rows do not count here; a file with only bad rows is still Empty.
        /// </summary>
        public bool Empty => New.Count == 0 && GirlChanged.Count == 0;
        public string Summary() =>
            $"New: {New.Count}, girls' version changed: {GirlChanged.Count}, already in the bank: {Existing}"
            + (Errors.Count > 0 ? $"\r\nRows with errors: {Errors.Count}\r\n"
                + string.Join("\r\n", Errors.Take(8)) : "");
    }

    /// <summary>Parse a file the user picked (.xlsx / .csv). Rows already in the bank
    /// (matched by std+column+language+text) are only counted; the same row with a new
    /// girls' version becomes a <see cref="ImportPlan.GirlChanged"/> entry;
    /// everything else lands in <see cref="ImportPlan.New"/>.</summary>
    public static ImportPlan Read(string file)
    {
        var rows = System.IO.Path.GetExtension(file).Equals(".csv", StringComparison.OrdinalIgnoreCase)
            ? ReadCsv(file) : ReadXlsx(file);
        var plan = new ImportPlan();
        // the comparison set includes hidden (deleted) rows, so a deleted one can be brought back
        var existing = NoteBank.All(true)
            .GroupBy(n => (n.Std, n.Col, n.Lang, n.Text))
            .ToDictionary(g => g.Key, g => g.First());
        var seen = new HashSet<(int, int, string, string)>();
        foreach (var (rowNo, entry, error) in rows)
        {
            if (error != null) { plan.Errors.Add($"Row {rowNo}: {error}"); continue; }
            // The file text is cleaned before keying, so spacing differences alone do not create a
            // new row.
            entry!.Text = NoteBank.Clean(entry.Text);
            var key = (entry.Std, entry.Col, entry.Lang, entry.Text);
            // Only the first occurrence of a key in the file is classified; a later copy, even
            // with a different girls' version, is only counted.
            if (!seen.Add(key)) { plan.Existing++; continue; } // a duplicate line in the same file
            if (existing.TryGetValue(key, out var ex))
            {
                // same wording — the only thing this can add is a girls' version
                var girl = NoteBank.Clean(entry.TextGirl);
                if (!ex.Hidden && girl.Length > 0 && girl != NoteBank.Clean(ex.TextGirl))
                {
                    // This edits the bank entry object itself, which Apply then passes to
                    // NoteBank.Update.
                    ex.TextGirl = girl;
                    plan.GirlChanged.Add(ex);
                }
                else if (ex.Hidden) plan.New.Add(entry); // deleted once, back in the file → bring it back
                else plan.Existing++;               // already there — NEVER touched
            }
            else plan.New.Add(entry);
        }
        return plan;
    }

    /// <summary>
    /// Returns how many Add or Update calls reported success, not the size of the plan.
    /// </summary>
    public static int Apply(ImportPlan plan)
    {
        int n = 0;
        foreach (var e in plan.New)
            if (NoteBank.Add(e.Std, e.Col, e.Lang, e.Sem, e.Text, e.TextGirl)) n++;
        foreach (var e in plan.GirlChanged)
            if (NoteBank.Update(e)) n++;
        return n;
    }

    // ---------- reading ----------
    private static IEnumerable<(int Row, NoteBankEntry? Entry, string? Error)> ReadXlsx(string file)
    {
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); // readable while open in Excel
        using var wb = new XLWorkbook(fs);
        // Falls back to the first sheet when neither sheet name is present.
        var ws = wb.Worksheets.FirstOrDefault(s => s.Name == AppPaths.SheetNoteBank || s.Name == "Note Bank") ?? wb.Worksheet(1);
        var used = ws.RangeUsed();
        if (used == null) yield break;
        int lastRow = used.LastRow().RowNumber(), lastCol = used.LastColumn().ColumnNumber();
        var headers = Enumerable.Range(1, lastCol).Select(c => ws.Cell(1, c).GetString().Trim()).ToList();
        // A «grid» header anywhere in row 1 switches to the one-column-per-subject layout and
        // ignores the header names below.
        if (headers.Any(h => h.Equals("grid", StringComparison.OrdinalIgnoreCase))) { // grid layout — one column per subject
            var grid = new List<string[]>();
            for (int r = 1; r <= lastRow; r++) grid.Add(Enumerable.Range(1, lastCol).Select(c => ws.Cell(r, c).GetString()).ToArray());
            foreach (var x in byGrid(grid)) yield return x;
            yield break;
        }
        int iStd = HeaderIndex(headers, Cstd, "std");
        int iCol = HeaderIndex(headers, Ccol, "कलम"), iLang = HeaderIndex(headers, Clang, "Language"), iSem = HeaderIndex(headers, Csem, "Term"), iText = HeaderIndex(headers, Ctext, "Text");
        // Matched by prefix, because the exported girls' header carries extra text after this
        // part.
        int iGirl = HeaderIndex(headers, "नोंद (मुलगी)", "Girl");
        // Language, term and girls' version are optional; a missing one is passed as empty and
        // defaults in Build.
        if (iStd == 0 || iCol == 0 || iText == 0) throw new InvalidDataException("The sheet needs the standard, subject and note columns.");
        var names = ColumnNames();
        for (int r = 2; r <= lastRow; r++)
        {
            string text = ws.Cell(r, iText).GetString().Trim();
            // Rows with no remark are skipped silently rather than reported as errors.
            if (text.Length == 0) continue;
            yield return Build(r, ws.Cell(r, iStd).GetString(), ws.Cell(r, iCol).GetString(), iLang == 0 ? "" : ws.Cell(r, iLang).GetString(),
                iSem == 0 ? "" : ws.Cell(r, iSem).GetString(), text, iGirl == 0 ? "" : ws.Cell(r, iGirl).GetString(), names);
        }
    }

    /// <summary>1-based index of the first header starting with one of the names (or their English form); 0 if none.</summary>
    private static int HeaderIndex(List<string> headers, params string[] names) =>
        headers.FindIndex(h => names.Any(n => h.StartsWith(n, StringComparison.OrdinalIgnoreCase)
            || h.StartsWith(L.English(n), StringComparison.OrdinalIgnoreCase))) + 1;

    private static IEnumerable<(int Row, NoteBankEntry? Entry, string? Error)> ReadCsv(string file)
    {
        var grid = new List<string[]>();
        foreach (var line in ParseCsv(File.ReadAllText(file, System.Text.Encoding.UTF8))) grid.Add(line);
        // An empty file gives no rows and so an empty plan, not an error.
        if (grid.Count == 0) return [];
        // A leading byte-order mark would otherwise keep the first header from matching.
        var first = grid[0].Select(h => h.Trim().TrimStart('\uFEFF')).ToArray();
        if (!first.Any(h => h.Equals("grid", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("The first row must hold the column headers.");
        grid[0] = first;
        // Materialised here so a missing standard column throws while the file is being read.
        return byGrid(grid).ToList();
    }

    private static IEnumerable<(int Row, NoteBankEntry? Entry, string? Error)> byGrid(List<string[]> grid)
    {
        var names = grid[0].Select(h => h.Trim()).ToArray();
        int iStd = Array.FindIndex(names, h => h.Equals("std", StringComparison.OrdinalIgnoreCase) || h == Cstd);
        int iSem = Array.FindIndex(names, h => h.StartsWith("Term", StringComparison.OrdinalIgnoreCase));
        if (iStd < 0) throw new InvalidDataException("The first row has no standard column.");
        for (var row = 1; row < grid.Count; row++)
        {
            var c = grid[row];
            // A wholly blank line is skipped; any other line with a bad standard becomes an error.
            if (!int.TryParse(Cell(iStd, c), out var std) || std is < 1 or > 8) // empty std: skip a blank row, otherwise flag it
            { if (c.Any(v => v.Trim().Length > 0)) yield return (row + 1, null, "The standard must be 1 to 8");
                continue; }
            // Without a Term column Cell returns "", so the term is 0; only 1 and 2 are kept.
            var sem = int.TryParse(Cell(iSem, c), out var s) && s is 1 or 2 ? s : 0;
            for (int col = 1; col <= 13; col++)
            {
                // Subject N is read from the column headed «#N»; a missing header gives index -1
                // and an empty cell.
                var text = NoteBank.Clean(Cell(Array.FindIndex(names, h => h.Equals("#" + col, StringComparison.OrdinalIgnoreCase)), c));
                if (text.Length == 0) continue;
                // Grid rows have no girls' version; column 2 is Semi (as NoteBank.LangFor reads it),
                // column 3 English, others Marathi if any Devanagari appears.
                string lang = col == 2 ? NoteBank.Semi : col == 3 ? "en" : IsUtf8(text) ? "mr" : "en";
                yield return (row + 1, new NoteBankEntry { Std = std, Col = col, Lang = lang, Sem = sem, Text = text }, null);
            }
        }
    }

    private static (int Row, NoteBankEntry? Entry, string? Error) Build(int row, string stdText, string colText, string langText,
        string semText, string text, string girl, Dictionary<int, string> names)
    {
        if (!int.TryParse(stdText.Trim(), out var std) || std is < 1 or > 8)
            return (row, null, "The standard must be 1 to 8");
        var raw = colText.Trim();
        int col = 0;
        var digits = new string(raw.TakeWhile(char.IsDigit).ToArray());
        // Only the leading digits count, so «5 · name» gives 5; a failed parse leaves col 0, which
        // is reported below.
        if (digits.Length > 0) int.TryParse(digits, out col);                       // «N · name» → N
        else if (raw.StartsWith("#", StringComparison.OrdinalIgnoreCase)) int.TryParse(raw[1..], out col);
        else if (raw.Length > 0) col = names.FirstOrDefault(kv => kv.Value.EndsWith(raw)).Key; // a bare name
        if (col is < 1 or > 13)
            return (row, null, "Unknown subject «" + raw + "»");
        string lang = langText.Trim().ToLowerInvariant() switch
        {
            "" => col == 2 ? NoteBank.Semi : col == 3 ? "en" : IsUtf8(text) ? "mr" : "en",
            "en" or "english" or "इंग्रजी" => "en",
            "hi" or "hindi" or "हिंदी" => "hi",
            "mr" or "marathi" or "मराठी" => "mr",
            "semi" or "सेमी" => "semi",
            _ => ""
        };
        if (lang == "")
            return (row, null, "Unknown language «" + langText + "»");
        // Blank, «NPQ» or any other value all give term 0.
        int sem = semText.Trim() == kSems[1] ? 1 : semText.Trim() == kSems[2] ? 2 : 0;
        // Text is not cleaned here; Read cleans it before matching.
        return (row, new NoteBankEntry { Std = std, Col = col, Lang = lang, Sem = sem, Text = text, TextGirl = string.IsNullOrWhiteSpace(girl) ? null : girl.Trim() }, null);
    }

    /// <summary>
    /// Returns "" for a missing column (-1) and for a short row.
    /// </summary>
    private static string Cell(int i, string[] row) => i < 0 || i >= row.Length ? "" : row[i].Trim();

    private static bool IsUtf8(string s) // any Devanagari char
    {
        // U+0900 to U+097F is the Devanagari block.
        foreach (var ch in s) if (ch >= 0x900 && ch <= 0x97F) return true;
        return false;
    }

    /// <summary>A tolerant CSV reader: quoted fields may contain commas, escaped quotes («""») or
    /// line breaks.</summary>
    private static IEnumerable<string[]> ParseCsv(string text)
    {
        var row = new List<string>(); var cur = new System.Text.StringBuilder(); bool q = false; int i = 0;
        while (i < text.Length)
        {
            char ch = text[i];
            // Inside quotes a doubled quote stands for one quote; a single quote closes the field.
            if (q) { if (ch == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { cur.Append('"'); i++; } else q = false; } else cur.Append(ch); }
            else if (ch == '"') q = true;
            else if (ch == ',') { row.Add(cur.ToString()); cur.Clear(); }
            else if (ch == '\n' || ch == '\r') { if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; row.Add(cur.ToString()); cur.Clear(); yield return row.ToArray(); row.Clear(); }
            else cur.Append(ch);
            i++;
        }
        // Emits a final row that has no trailing newline, but adds no extra row after one.
        if (cur.Length > 0 || row.Count > 0) { row.Add(cur.ToString()); yield return row.ToArray(); }
    }
}
