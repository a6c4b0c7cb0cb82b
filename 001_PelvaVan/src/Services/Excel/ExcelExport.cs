/*
 * Builds an Excel workbook for one class with ClosedXML and saves it to the given path. Write
 * always adds the info sheet, then in a fixed order only the sheets whose ExcelParts flags are
 * set. Each sheet builder fills rows from the repositories and appends a registry row (sheet name,
 * kind tag, keys) to a list shared through Write. Every data sheet is made by Sheet, so title,
 * subtitle and header fill rows 1 to 3, column A holds the hidden student ID and data starts at
 * row 4. The registry and the class key go on a very hidden meta sheet that is added last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using PelvaVan.Models;

namespace PelvaVan.Services.Excel;

/// <summary>
/// Exports the active class to an Excel book:
///   • an info sheet with title, school/class line and numbered tips
///   • the student sheet (all students of the class, with dropdowns and number checks)
///   • one marks sheet per subject with per-component caps and a total formula
///   • the descriptive notes sheet (one column per subject)
///   • the attendance sheet with the expected-days row and three formula columns
///   • one sheet per record-book group with rating / yes-no dropdowns
/// A very hidden registry sheet lists every generated sheet with its kind and keys.
/// </summary>
public static class ExcelExport
{
    // Header texts
    internal const string HdrId = "आयडी (बदलू नका)";
    internal const string HdrRegNo = "जनरल रजि. क्र. *";
    internal const string HdrFullName = "विद्यार्थ्याचे पूर्ण नाव *";
    internal const string HdrRoll1 = "हजेरी क्र. सत्र 1";
    internal const string HdrRoll2 = "हजेरी क्र. सत्र 2";
    internal const string HdrGender = "लिंग";
    internal const string HdrCategory = "प्रवर्ग";
    internal const string HdrDob = "जन्म दिनांक";
    internal const string HdrMother = "आईचे नाव";
    internal const string HdrFather = "वडिलांचे नाव";
    internal const string HdrFatherWork = "वडिलांचा व्यवसाय";
    internal const string HdrMotherWork = "आईचा व्यवसाय";
    internal const string HdrMotherTongue = "मातृभाषा";
    internal const string HdrMedium = "माध्यम";
    internal const string HdrAddress = "पत्ता";
    internal const string HdrSaralId = "स्टुडंट आयडी - सरल";
    internal const string HdrPen = "PEN";
    internal const string HdrApaar = "APAAR आयडी";
    internal const string HdrMinority = "अल्पसंख्याक";
    internal const string HdrHeight1 = "उंची सत्र 1 (सें.मी.)";
    internal const string HdrWeight1 = "वजन सत्र 1 (कि.ग्रॅ.)";
    internal const string HdrHeight2 = "उंची सत्र 2 (सें.मी.)";
    internal const string HdrWeight2 = "वजन सत्र 2 (कि.ग्रॅ.)";
    internal const string ColRoll = "हजेरी क्र.";
    internal const string ColName = "विद्यार्थ्याचे नाव";
    internal const string ColGender = "लिंग";

    /// <summary>
    /// Green styles titles and headers, LightGreen shades the identity columns, and Head fills the
    /// formula columns on the marks and attendance sheets.
    /// </summary>
    static readonly XLColor Green = XLColor.FromHtml("#015A07"), LightGreen = XLColor.FromHtml("#E8F6E8"), Head = XLColor.FromHtml("#0F9B0F");
    /// <summary>
    /// Rows 4 to DataTo + 4 (4 to 304) get the text and date formats, centring, wrapping and the
    /// dropdowns set by Valid, so rows typed in below the exported students still get them.
    /// </summary>
    const int DataTo = 300;  // editable data rows carry formatting and validation

    public static void Write(string file, ClassKey k, ExcelParts parts)
    {
        // The workbook is disposed when Write returns, after SaveAs has written it.
        using var wb = new XLWorkbook();
        wb.Style.Font.FontName = "Noto Sans Devanagari";
        wb.Style.Font.FontSize = 11;

        // Every sheet builder appends one row here, not only the student sheet: sheet name, kind
        // tag and, for some kinds, keys.
        var studentRows = new List<string[]>();   // sheet registry, written on the hidden meta sheet

        // Info runs first, so it becomes worksheet 1, the tab activated before saving. It is
        // written whatever flags are passed.
        Info(wb, k, parts);
        if (parts.HasFlag(ExcelParts.Students)) StudentsSheet(wb, k, studentRows);
        if (parts.HasFlag(ExcelParts.Marks)) MarksSheet(wb, k, studentRows);
        if (parts.HasFlag(ExcelParts.Notes)) NotesSheet(wb, k, studentRows);
        if (parts.HasFlag(ExcelParts.Attendance)) AttendanceSheet(wb, k, studentRows);
        if (parts.HasFlag(ExcelParts.Sanchika)) SanchikaSheet(wb, k, studentRows);

        // Added after all flagged sheets, so the registry lists exactly the sheets created in this
        // call.
        var meta = wb.AddWorksheet(S.SheetMeta); // hidden registry
        // Row 1 holds the meta version marker with value 1. Row 2 holds year, std, div and
        // semester of the class key.
        meta.Cell(1, 1).Value = S.MetaVersion; meta.Cell(1, 2).Value = 1;
        meta.Cell(2, 1).Value = k.YearId; meta.Cell(2, 2).Value = k.Std; meta.Cell(2, 3).Value = k.Div; meta.Cell(2, 4).Value = k.Sem;
        // Registry rows start at row 4, one per sheet, each string in its own column. Rows differ
        // in length, e.g. two cells for the student sheet and six for a marks sheet.
        for (int i = 0; i < studentRows.Count; i++)
            for (int j = 0; j < studentRows[i].Length; j++)
                meta.Cell(4 + i, 1 + j).Value = studentRows[i][j];
        // A VeryHidden sheet does not appear in Excel's normal Unhide dialog.
        meta.Visibility = XLWorksheetVisibility.VeryHidden;

        wb.Worksheet(1).SetTabActive();
        wb.SaveAs(file);
    }

    /// <summary>Title, school/class line and the numbered tips (no grid).</summary>
    static void Info(XLWorkbook wb, ClassKey k, ExcelParts parts)
    {
        // Column A is narrow for the tip numbers and column B wide for the wrapped tip text.
        var ws = wb.AddWorksheet(L.T(S.SheetInfo));
        ws.Column(1).Width = 4; ws.Column(2).Width = 110;

        ws.Cell(1, 2).Value = L.T(S.InfoTitle);
        ws.Cell(1, 2).Style.Font.SetBold().Font.SetFontSize(16).Font.SetFontColor(Green);
        // School name from LookupRepo.School() joined to the translated class text.
        ws.Cell(2, 2).Value = LookupRepo.School().SchoolName + " — " + L.T(k.Text);
        ws.Cell(2, 2).Style.Font.SetFontSize(12).Font.SetBold();

        string[] tips =
        {
            S.InfoTip1, S.InfoTip2, S.InfoTip3, S.InfoTip4, S.InfoTip5,
            S.InfoTip6, S.InfoTip7, S.InfoTip8, S.InfoTip9, S.InfoTip10, S.InfoTip11
        };
        // The count 11 matches the tips array. Tips go to rows 4 to 14, with the number in column
        // A and the translated text in column B, top-aligned and 34 points tall so wrapped text
        // shows.
        for (int i = 0; i < 11; i++)
        {
            ws.Cell(4 + i, 1).Value = i + 1;
            ws.Cell(4 + i, 1).Style.Font.SetBold().Font.SetFontColor(Green)
                .Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            ws.Cell(4 + i, 2).Value = L.T(tips[i]);
            ws.Cell(4 + i, 2).Style.Alignment.SetWrapText().Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            ws.Row(4 + i).Height = 34;
        }
        ws.ShowGridLines = false;
    }

    /// <summary>One visually formatted sheet: merged title, subtitle, styled header row, hidden ID column, frozen panes.</summary>
    static IXLWorksheet Sheet(XLWorkbook wb, string name, string title, string sub,
        IList<string> headers, IList<double> widths, int marksFrom)
    {
        // All visible texts go through L.T here, so callers pass keys and get translated sheet
        // names, titles and headers.
        name = L.T(name); title = L.T(title); sub = L.T(sub);
        headers = headers.Select(L.T).ToList();
        // The translated name is passed with the workbook through ExcelExportService.SafeSheetName
        // before the sheet is added.
        var ws = wb.AddWorksheet(ExcelExportService.SafeSheetName(wb, name));
        // last is the header count, which sets the width of the merged title and subtitle rows.
        // widths must hold at least that many entries, or the loop below throws.
        int last = headers.Count;
        var t = ws.Range(1, 1, 1, last).Merge(); t.Value = title;
        t.Style.Font.SetBold().Font.SetFontSize(14).Font.SetFontColor(Green);
        var s = ws.Range(2, 1, 2, last).Merge(); s.Value = sub;
        s.Style.Font.SetItalic().Font.SetFontColor(XLColor.FromHtml("#367E4C")).Alignment.SetWrapText();
        ws.Row(2).Height = 32;

        for (int i = 0; i < last; i++)
        {
            ws.Cell(3, i + 1).Value = headers[i];
            ws.Column(i + 1).Width = widths[i];
        }
        ws.Range(3, 1, 3, last).Style
            .Fill.SetBackgroundColor(Green).Font.SetFontColor(XLColor.White).Font.SetBold()
            .Alignment.SetWrapText().Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
            .Alignment.SetVertical(XLAlignmentVerticalValues.Center)
            .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
            .Border.SetInsideBorder(XLBorderStyleValues.Thin)
            .Border.SetOutsideBorderColor(XLColor.White).Border.SetInsideBorderColor(XLColor.White);
        ws.Row(3).Height = 48;       // accommodate wrapped devanagari headers
        ws.Column(1).Hide();         // hidden ID column in every sheet
        // Rows 1 to 3 and the first marksFrom columns stay fixed while scrolling. Callers pass 3
        // to keep ID, number and name in view; the notes sheet passes 4 to keep gender too.
        ws.SheetView.Freeze(3, marksFrom);
        return ws;
    }

    /// <summary>
    /// Draws thin green borders over rows 4 to last and columns 1 to cols. With last below 4 there
    /// are no data rows and nothing is drawn.
    /// </summary>
    static void Border(IXLWorksheet ws, int last, int cols)
    {
        if (last < 4) return;
        ws.Range(4, 1, last, cols).Style
            .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
            .Border.SetInsideBorder(XLBorderStyleValues.Thin)
            .Border.SetOutsideBorderColor(XLColor.FromHtml("#96C596"))
            .Border.SetInsideBorderColor(XLColor.FromHtml("#96C596"));
    }

    /// <summary>
    /// Fills one column from row from to last with the light identity shade. Does nothing when the
    /// range is empty, e.g. a class with no students gives last = 3.
    /// </summary>
    static void Shade(IXLWorksheet ws, int from, int last, int col)
    {
        if (last < from) return;
        ws.Range(from, col, last, col).Style.Fill.SetBackgroundColor(LightGreen).Font.SetFontColor(XLColor.FromHtml("#016E10"));
    }

    /// <summary>
    /// Adds an in-cell dropdown to rows 4 to 304 of column col. The quoted string joined with
    /// S.Delim is Excel's inline list form. Blanks are allowed, and any other entry is refused with
    /// a message listing the values joined by S.ListSep.
    /// </summary>
    static void Valid(IXLWorksheet ws, int col, string errTitle, params string[] values)
    {
        var dv = ws.Range(4, col, DataTo + 4, col).CreateDataValidation();
        dv.List("\"" + string.Join(S.Delim, values) + "\"", inCellDropdown: true);
        dv.IgnoreBlanks = true; dv.ErrorStyle = XLErrorStyle.Stop; dv.ErrorTitle = L.T(errTitle);
        dv.ErrorMessage = L.T(S.ErrInvalid + string.Join(S.ListSep, values));
        dv.ShowErrorMessage = true;
    }

    /// <summary>
    /// Limits rows 4 to last of column col to 0..max: whole numbers when whole is set (max cast to
    /// int), decimals otherwise. Math.Max keeps row 4 covered when there are no students. The
    /// student sheet passes DataTo + 4; marks and attendance pass their last filled row.
    /// </summary>
    static void Max(IXLWorksheet ws, int col, int last, double max, bool whole, string errTitle)
    {
        var dv = ws.Range(4, col, Math.Max(last, 4), col).CreateDataValidation();
        if (whole) dv.WholeNumber.Between(0, (int)max); else dv.Decimal.Between(0, max);
        dv.IgnoreBlanks = true; dv.ErrorStyle = XLErrorStyle.Stop; dv.ErrorTitle = L.T(errTitle);
        dv.ErrorMessage = L.T(S.MustBe + max + (whole ? S.ErrWholeSuffix : S.ErrDecimalSuffix));
        dv.ShowErrorMessage = true;
    }

    /// <summary>Centre the editable data rows of the columns from..to.</summary>
    static void CenterData(IXLWorksheet ws, int from, int to)
        => ws.Range(4, from, DataTo + 4, to).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

    /// <summary>
    /// Lists every student from StudentRepo.AllInClass, one per row from row 4. The order of
    /// headers, widths and the cell writes below must stay aligned, at 23 columns each.
    /// </summary>
    static void StudentsSheet(XLWorkbook wb, ClassKey k, List<string[]> reg)
    {
        // Caste categories feed both the category cell, looked up by the student's CastCat ID, and
        // the category dropdown.
        var cats = LookupRepo.Castes();
        string[] headers = { S.Id, S.StudReg, S.StudName, S.StudRoll1, S.StudRoll2,
            S.StudGender, S.StudCategory, S.StudDob, S.StudMother, S.StudFather, S.StudFatherWork, S.StudMotherWork,
            S.StudMotherTongue, S.StudMedium, S.StudAddress, S.StudSaral, S.StudPen, S.StudApaar, S.StudMinority, S.StudHeight, S.StudWeight, S.StudHeight2, S.StudWeight2 };
        double[] widths = { 12, 11, 32, 9, 9, 9, 10, 13, 18, 20, 16, 16, 11, 11, 34, 16, 14, 16, 11, 10, 10, 10, 10 };
        var ws = Sheet(wb, S.SheetStudents, S.TitleStudents + k.Text, S.StudentsSub, headers, widths, 3);
        // The registry row holds only the sheet name and the students kind tag.
        reg.Add(new[] { ws.Name, S.RegStudents });

        int r = 4;
        foreach (var x in StudentRepo.AllInClass(k.YearId, k.Std, k.Div))
        {
            ws.Cell(r, 1).Value = x.StudentID;
            ws.Cell(r, 2).Value = x.RegNo;
            ws.Cell(r, 3).Value = x.StudentName;
            ws.Cell(r, 4).Value = x.RollNo1;
            ws.Cell(r, 5).Value = x.RollNo2;
            // Gender is written as the same translated words the gender dropdown offers, so
            // exported values pass its check.
            ws.Cell(r, 6).Value = L.T(x.IsGirl ? S.Female : S.Male);
            // Short name of the category whose ID equals CastCat. With no match the lookup gives
            // null.
            ws.Cell(r, 7).Value = L.T(cats.FirstOrDefault(c => c.ID == x.CastCat)?.Short);
            // Date of birth is written only when present; otherwise the cell stays blank.
            if (x.Dob is { } d) ws.Cell(r, 8).Value = d;
            ws.Cell(r, 9).Value = x.MotherName;
            ws.Cell(r, 10).Value = x.FatherName;
            ws.Cell(r, 11).Value = x.FatherWork;
            ws.Cell(r, 12).Value = x.MotherWork;
            ws.Cell(r, 13).Value = x.MotherTongue;
            ws.Cell(r, 14).Value = x.Medium;
            ws.Cell(r, 15).Value = x.Address;
            ws.Cell(r, 16).Value = x.StudentSaralID;
            ws.Cell(r, 17).Value = x.Pen;
            ws.Cell(r, 18).Value = x.Apaar;
            // Minority value 1 becomes yes and any other value no, matching the yes/no dropdown on
            // this column.
            ws.Cell(r, 19).Value = L.T(x.Minority == 1 ? S.Yes : S.No);
            ws.Cell(r, 20).Value = x.Height;
            ws.Cell(r, 21).Value = x.Weight;
            ws.Cell(r, 22).Value = x.Height2;
            ws.Cell(r, 23).Value = x.Weight2;
            r++;
        }
        // text columns must not drop the leading zero of edited values
        foreach (var col in new[] { 2, 16, 17, 18 })
            ws.Range(4, col, DataTo + 4, col).Style.NumberFormat.Format = "@";
        // The date of birth column displays year-month-day across all editable rows.
        ws.Range(4, 8, DataTo + 4, 8).Style.NumberFormat.Format = "yyyy-mm-dd";
        CenterData(ws, 2, 2); CenterData(ws, 4, 8); CenterData(ws, 19, 23); // reg-no, short values and numbers centred

        Valid(ws, 6, S.StudGender, L.T(S.Male), L.T(S.Female));
        // The dropdown offers each category's short name, falling back to its full text when it
        // has none.
        Valid(ws, 7, S.StudCategory, cats.Select(c => L.T(c.Short ?? c.Text)).ToArray());
        Valid(ws, 19, S.StudMinority, L.T(S.Yes), L.T(S.No));
        // Both semester roll numbers are limited to whole numbers 0 to 500 over all 301 editable
        // rows.
        foreach (var col in new[] { 4, 5 })
            Max(ws, col, DataTo + 4, 500, true, S.ErrRange);
        // Borders cover at least rows 4 to 24 even for a small class: with 5 students r ends at 9,
        // so last is max(8, 24) = 24.
        Border(ws, Math.Max(r - 1, 24), headers.Length);
    }

    static void MarksSheet(XLWorkbook wb, ClassKey k, List<string[]> reg)
    {
        // Component names are indexed 0 to 10, the same indices as cap.Parts and the stored Parts.
        var names = LookupRepo.ComponentNames();
        // Active students for the semester; stored marks are keyed by student ID, then by subject
        // ID.
        var list = StudentRepo.ActiveInClass(k.YearId, k.Std, k.Div, k.Sem);
        var stored = EvaluationRepo.ClassSemester(k.YearId, k.Std, k.Div, k.Sem);
        foreach (var su in LookupRepo.SubjectsFor(k.Std))
        {
            var saved = EvaluationRepo.GetMax(k.YearId, k.Std, k.Div, k.Sem, su.SubjectID);
            // Saved caps for the subject take priority. Without them SuggestMax supplies caps, and
            // the subtitle and registry tag record which source was used.
            var cap = saved ?? EvaluationRepo.SuggestMax(k.YearId, k.Std, k.Div, k.Sem, su.SubjectID);
            // A component gets a column when its cap is positive or any active student already has
            // a mark for it. Stored marks therefore reach the sheet even when their cap is missing
            // or zero.
            var cols = Enumerable.Range(0, 11).Where(i => (cap.Parts[i] is > 0) || list.Any(x =>
                stored.TryGetValue(x.StudentID, out var m) && m.TryGetValue(su.SubjectID, out var e) && e.Parts[i] != null)).ToList();
            // Example: caps 20, null and 30 on components 0 to 2, with a stored mark on component
            // 1, give cols 0, 1, 2 and total 20 + 0 + 30 = 50, shown in the total header.
            int total = cols.Sum(i => cap.Parts[i] ?? 0);
            var headers = new List<string> { S.Id, S.RollNo, S.StudentName };
            headers.AddRange(cols.Select(i => names[i] + " (" + (cap.Parts[i] ?? 0) + S.CloseParen));
            headers.Add(S.MarksTotal + total + S.CloseParen);
            var widths = new List<double> { 12, 8, 30 };
            widths.AddRange(cols.Select(i => 11.0));
            widths.Add(10);
            string sub = S.MarksSub + (saved == null ? S.MarksSubA : S.MarksSubB);
            var ws = Sheet(wb, S.SheetMarksPrefix + su.Name, S.TitleMarks + su.Name + S.PartSep + k.Text, sub, headers, widths, 3);
            // Registry row: sheet name, marks tag, subject ID, the component index of each column
            // in order, their caps (a null cap joins as an empty entry), and whether the caps were
            // saved or suggested.
            reg.Add(new[] { ws.Name, S.RegMarks,
                su.SubjectID.ToString(),
                string.Join(S.Delim, cols),
                string.Join(S.Delim, cols.Select(i => (int?)cap.Parts[i])),   // caps per column at export time
                saved == null ? S.RegLoadRow : S.RegOverride });

            // dc is the first marks column (D). With three components, marks fill D to F, n is 6
            // and the total goes in column 7 (G).
            int r = 4, dc = 4;
            int n = 3 + cols.Count, tot = n + 1;      // last marks column, then the total column
            foreach (var x in list)
            {
                ws.Cell(r, 1).Value = x.StudentID;
                ws.Cell(r, 2).Value = x.RollNo(k.Sem);
                ws.Cell(r, 3).Value = x.StudentName;
                // ed is null when the student has no stored marks for this subject, which leaves
                // every mark cell blank.
                var ed = stored.TryGetValue(x.StudentID, out var map) && map.TryGetValue(su.SubjectID, out var v) ? v : null;
                for (int i = 0; i < cols.Count; i++)
                {
                    var val = ed?.Parts[cols[i]];
                    if (val != null) ws.Cell(r, dc + i).Value = val.GetValueOrDefault();
                }
                // The total stays blank while no cell in the row holds a number and shows the sum
                // otherwise, so an untouched student shows empty rather than 0. With no
                // components, no formula is written.
                if (cols.Count > 0)
                    ws.Cell(r, tot).FormulaA1 =
                        $"IF(COUNT({ws.Cell(r, dc).Address}:{ws.Cell(r, n).Address})=0,\"\",SUM({ws.Cell(r, dc).Address}:{ws.Cell(r, n).Address}))";
                r++;
            }
            int last = r - 1;
            Shade(ws, 4, last, 2); Shade(ws, 4, last, 3);     // roll number + name
            // The shading needs at least one student row, because a range from row 4 to row 3
            // would be inverted.
            if (last >= 4)
                ws.Range(4, tot, last, tot).Style.Fill.SetBackgroundColor(Head).Font.SetBold();  // formula column shaded
            for (int i = 0; i < cols.Count; i++)              // per-component cap
            {
                var max = cap.Parts[cols[i]];
                // Only components with a positive cap get a whole-number check from 0 to the cap
                // over the filled rows. Columns kept only for stored marks have no check.
                if (max is > 0) Max(ws, dc + i, last, max!.Value, true, names[cols[i]]);
            }
            CenterData(ws, 2, 2); CenterData(ws, dc, tot);    // roll number, marks and total centred
            Border(ws, last, headers.Count);
        }
    }

    /// <summary>Subjects shown for a std plus the subjects 10..13.</summary>
    internal static List<Subject> NoteSubjects(int std)
    {
        var shown = LookupRepo.SubjectsFor(std).Select(x => x.SubjectID).ToHashSet();
        // IDs below 10 are kept only when the std shows that subject. IDs 10 to 13 are kept for
        // every std, and IDs above 13 are dropped.
        return LookupRepo.Subjects(std)
            .Where(x => x.SubjectID < 10 ? shown.Contains(x.SubjectID) : x.SubjectID <= 13).ToList();
    }

    static void NotesSheet(XLWorkbook wb, ClassKey k, List<string[]> reg)
    {
        var subs = NoteSubjects(k.Std);
        var headers = new List<string> { S.Id, S.RollNo, S.StudentName, S.StudGender };
        headers.AddRange(subs.Select(x => x.Name));
        var widths = new List<double> { 12, 8, 28, 8 };
        widths.AddRange(subs.Select(x => 42.0));
        var ws = Sheet(wb, S.SheetDes, S.TitleNotes + k.Text, S.NotesMark, headers, widths, 4);
        // The empty third field keeps the subject ID list in the fourth slot, where a marks row
        // holds its component list.
        reg.Add(new[] { ws.Name, S.RegNotes, "", string.Join(S.Delim, subs.Select(x => x.SubjectID)) });

        // Notes are keyed by student ID, so students without notes get blank subject cells.
        var map = NoteRepo.LoadClassReadOnly(k.YearId, k.Std, k.Div, k.Sem);
        int r = 4;
        foreach (var x in StudentRepo.ActiveInClass(k.YearId, k.Std, k.Div, k.Sem))
        {
            ws.Cell(r, 1).Value = x.StudentID;
            ws.Cell(r, 2).Value = x.RollNo(k.Sem);
            ws.Cell(r, 3).Value = x.StudentName;
            ws.Cell(r, 4).Value = L.T(x.IsGirl ? S.Female : S.Male);
            // nt stays null when the student has no notes, and each subject cell then receives
            // null.
            map.TryGetValue(x.StudentID, out var nt);
            for (int i = 0; i < subs.Count; i++)
                ws.Cell(r, 5 + i).Value = nt?.Get(subs[i].SubjectID);
            // Taller rows give room for the wrapped note text.
            ws.Row(r).Height = 36;
            r++;
        }
        int last = r - 1;
        for (int c = 2; c <= 4; c++) Shade(ws, 4, last, c);  // number + identity
        // Wrapping and top alignment cover all editable rows of every subject column, from column
        // 5 to 4 + subject count.
        ws.Range(4, 5, DataTo + 4, 4 + subs.Count).Style.Alignment.SetWrapText().Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        CenterData(ws, 2, 2); CenterData(ws, 4, 4);       // roll + gender centred
        Border(ws, last, headers.Count);
    }

    static void AttendanceSheet(XLWorkbook wb, ClassKey k, List<string[]> reg)
    {
        var headers = new List<string> { S.Id, S.RollNo, S.StudentName };
        // Columns are ID, roll and name, then the months in D to O, then total P, shortfall Q and
        // percentage R, 18 in all. The formulas below use these letters directly.
        headers.AddRange(Presenty.MonthNames);
        headers.AddRange(new[] { S.AttTotal, S.AttWasted, S.AttPresent });
        var widths = new List<double> { 12, 8, 30 };
        widths.AddRange(Enumerable.Repeat(8.5, 12));
        widths.AddRange(new double[] { 9, 9, 9 });
        var ws = Sheet(wb, S.SheetAttendance, S.TitleAttendance + k.Text, S.AttendanceSub, headers, widths, 3);
        reg.Add(new[] { ws.Name, S.RegAttendance });

        // Months holds one nullable working-day count per month, in the same order as the month
        // columns.
        var wd = LookupRepo.WorkingDays(k.YearId).Months;
        int r = 4;
        // Row 4 is the expected-days row: its ID cell holds S.AttExpectedId instead of a student
        // ID, and its month cells hold the year's working days.
        ws.Cell(r, 1).Value = S.AttExpectedId;
        ws.Cell(r, 3).Value = L.T(S.AttExpectedLabel);
        for (int m = 0; m < 12; m++) if (wd[m] is { } days) ws.Cell(r, 4 + m).Value = days;
        ws.Range(r, 2, r, 18).Style.Fill.SetBackgroundColor(XLColor.FromHtml("#B9D7B9")).Font.SetBold();
        // Student rows start at row 5, below the expected-days row.
        r++;
        var map = AttendanceRepo.ClassMap(k.YearId, k.Std, k.Div);
        foreach (var x in StudentRepo.ActiveInClass(k.YearId, k.Std, k.Div, k.Sem))
        {
            ws.Cell(r, 1).Value = x.StudentID;
            ws.Cell(r, 2).Value = x.RollNo(k.Sem);
            ws.Cell(r, 3).Value = x.StudentName;
            if (map.TryGetValue(x.StudentID, out var p))
                for (int m = 0; m < 12; m++)
                    if (p.Months[m] is { } days) ws.Cell(r, 4 + m).Value = days;
            r++;
        }
        int last = r - 1;
        // The loop starts at row 4, so the expected-days row gets the same three formula columns
        // as the student rows: the row's total, the working days it falls short of the expected
        // total, and that total as a percentage of the expected one (blank with no working days).
        for (int row = 4; row <= last; row++)        // totals recomputed from the month columns
        {
            ws.Cell(row, 16).FormulaA1 = $"SUM(D{row}:O{row})";
            // Example: an expected total of 200 in P4 and a student total of 180 give 20 in Q and
            // 90 in R. Row 4 itself gets 0 and 100.
            ws.Cell(row, 17).FormulaA1 = $"$P$4-P{row}";
            ws.Cell(row, 18).FormulaA1 = $"IF($P$4>0,ROUND(P{row}*100/$P$4,2),\"\")";
        }
        // Identity and formula shading starts at row 5 and is applied only when at least one
        // student row exists, because row 4 keeps its own fill.
        if (last > 4)
        {
            Shade(ws, 5, last, 2); Shade(ws, 5, last, 3);   // roll number + name
            ws.Range(5, 16, last, 18).Style.Fill.SetBackgroundColor(Head).Font.SetBold();   // the three formula columns
        }
        // Each month column accepts decimals from 0 to 31, including the expected-days row 4.
        for (int m = 0; m < 12; m++) Max(ws, 4 + m, last, 31, false, Presenty.MonthNames[m]);  // columns D..O
        CenterData(ws, 2, 2); CenterData(ws, 4, 18);   // roll number, months and totals centred
        // last is at least 4 here because the expected row always exists, so its borders are
        // always drawn.
        Border(ws, last, headers.Count);
    }

    static void SanchikaSheet(XLWorkbook wb, ClassKey k, List<string[]> reg)
    {
        // Students and stored records are loaded once and reused for every group sheet.
        var students = StudentRepo.ActiveInClass(k.YearId, k.Std, k.Div, k.Sem);
        var data = SanchikaRepo.ForClass(k.YearId, k.Std, k.Div);
        foreach (var g in SanchikaItems.All)
        {
            var headers = new List<string> { S.Id, S.RollNo, S.StudentName };
            // Item headers are numbered from 1 and joined to the item text with S.ItemNumberSep.
            headers.AddRange(g.Items.Select((x, i) => (i + 1) + S.ItemNumberSep + g.Item(i, false)));
            var widths = new List<double> { 12, 8, 28 };
            widths.AddRange(g.Items.Select(x => g.IsRating ? 13.0 : 14.0));
            string sub = g.IsRating ? S.SanchikaRatingSub : S.SanchikaBhavSub;
            var ws = Sheet(wb, S.SanchikaSheetPrefix + g.Title, S.TitleSanchika + g.Title + S.PartSep + k.Text, sub, headers, widths, 3);
            // Rating groups get a taller header row than yes/no groups.
            if (g.IsRating) ws.Row(3).Height = 110; else ws.Row(3).Height = 62;
            // Only the item headers, from column 4 on, get the smaller font.
            ws.Range(3, 4, 3, 3 + g.Items.Length).Style.Font.SetFontSize(9.5);
            // The registry row stores the group's Prefix as its key.
            reg.Add(new[] { ws.Name, S.RegSanchika, g.Prefix });

            int r = 4;
            foreach (var x in students)
            {
                ws.Cell(r, 1).Value = x.StudentID;
                ws.Cell(r, 2).Value = x.RollNo(k.Sem);
                ws.Cell(r, 3).Value = x.StudentName;
                // m stays null when the student has no record, so all items stay blank.
                data.TryGetValue(x.StudentID, out var m);
                for (int i = 0; i < g.Items.Length; i++)
                {
                    // Rating groups read each item column's rating and the other groups its text.
                    // An empty or missing value leaves the cell blank.
                    var raw = m == null ? null : g.IsRating ? m.Rating(g.Column(i)) : m.Text(g.Column(i));
                    if (string.IsNullOrEmpty(raw)) continue;       // stay blank
                    // The rating is parsed to int so the cell holds a number for the rating list;
                    // yes/no texts are translated instead.
                    if (g.IsRating) ws.Cell(r, 4 + i).Value = int.Parse(raw);
                    else ws.Cell(r, 4 + i).Value = L.T(raw);
                }
                r++;
            }
            int last = r - 1;
            Shade(ws, 4, last, 2); Shade(ws, 4, last, 3);
            for (int i = 0; i < g.Items.Length; i++)
            {
                // Unlike Valid, this dropdown covers only rows 4 to the last student (at least row
                // 4). It offers S.RatingList for rating groups and the translated yes/no pair
                // otherwise.
                var dv = ws.Range(4, 4 + i, Math.Max(last, 4), 4 + i).CreateDataValidation();
                dv.List(g.IsRating ? S.RatingList : "\"" + L.T(S.Yes) + S.Delim + L.T(S.No) + "\"", true);
                dv.IgnoreBlanks = true; dv.ErrorStyle = XLErrorStyle.Stop; dv.ErrorTitle = L.T(g.Title);
                dv.ErrorMessage = L.T(g.IsRating ? S.ErrRatingRange : S.ErrBhavRange);
                dv.ShowErrorMessage = true;
            }
            CenterData(ws, 2, 2); CenterData(ws, 4, 3 + g.Items.Length);
            Border(ws, last, headers.Count);
        }
    }
}
