/*
 * Turns a filled class workbook into a preview of database changes, then carries that preview out
 * on request. Read opens the file, finds the class and the data sheets, either from a control
 * sheet or by sheet names, and checks that the class exists. It then passes each sheet to a reader
 * chosen by its kind, with students first. Each reader compares the sheet's rows with stored
 * records, collects row issues, and queues one closure per changed row; nothing is written during
 * Read. Apply later runs the queued closures of the included sections, in order.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Services.Laser;
using ClosedXML.Excel;

namespace PelvaVan.Services.Excel;

/// <summary>
/// Reads the teacher-filled class workbook and pours it into the database.
///
/// The flow is two-phase: <see cref="Read"/> only inspects the workbook and reports what
/// would change (add / change / issues), so the teacher gets a preview before anything is
/// committed; <see cref="Apply"/> then runs the collected changes of the included sections.
/// Students are matched by the ID in the first column, falling back to the enrolment
/// number (RegNo).
/// </summary>
public static class ExcelImport
{
    /// <summary>What one workbook sheet contains, found from the sheet itself.</summary>
    private record SheetInfo(
        IXLWorksheet Sheet, string Kind, string Key, string Cols, string Maxes, string MaxState);

    /// <summary>
    /// Always returns a plan, even on failure paths. An unknown class gives a single excluded
    /// section and stops before any sheet is read. A reader that throws becomes an excluded section
    /// carrying the exception message, so one unreadable sheet does not stop the others.
    /// </summary>
    public static ImportPlan Read(string file, ClassKey current)
    {
        // FileShare.ReadWrite lets the workbook be read while another process still has it open
        // for writing.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var wb = new XLWorkbook(stream);

        // If the control sheet's class cells cannot be read, the caller's class is kept and
        // ClassFromFile stays false.
        var classKey = current;   // becomes the workbook's own class when its sheet identifies it
        bool classFromFile = false;

        // The class and every data sheet are identified from the control sheet, not from
        // sheet names. Workbooks without the control sheet (older or hand-made ones) fall
        // back to a name scan.
        var sheets = new List<SheetInfo>();
        // The control sheet counts only when cell A1 holds the marker text. A sheet with that name
        // but without the marker falls through to the name scan.
        if (wb.Worksheets.TryGetWorksheet(T.Ctrl, out var ctrl)
            && ctrl.Cell(1, 1).CellText() == T.CtrlMagic)
        {
            // All four cells A2 to D2 must read successfully and be non-null. One bad or empty
            // cell keeps the caller's class for the whole workbook.
            if (ctrl.Cell(2, 1).TryRead(out int? y)
                && ctrl.Cell(2, 2).TryRead(out int? std)
                && ctrl.Cell(2, 3).TryRead(out int? div)
                && ctrl.Cell(2, 4).TryRead(out int? sem)
                && y is not null && std is not null && div is not null && sem is not null)
            {
                classKey = new ClassKey(y.Value, std.Value, div.Value, sem.Value);
                classFromFile = true;
            }
            // From row 4 down, each control row describes one data sheet. Column A is the sheet
            // name, B its kind, C a key, D a column snapshot, and E and F the maxima fields.
            // Missing cells take T.Aa.
            for (int r = 4; r <= ctrl.LastRowNumber(); r++)
            {
                string? name = ctrl.Cell(r, 1).CellText();
                // Rows with no name, or naming a sheet that is not in the workbook, are skipped
                // without an issue.
                if (name is null || !wb.Worksheets.TryGetWorksheet(name, out var ws)) continue;
                sheets.Add(new SheetInfo(ws,
                    ctrl.Cell(r, 2).CellText() ?? T.Aa,
                    ctrl.Cell(r, 3).CellText() ?? T.Aa,
                    ctrl.Cell(r, 4).CellText() ?? T.Aa,
                    ctrl.Cell(r, 5).CellText() ?? T.Aa,
                    ctrl.Cell(r, 6).CellText() ?? T.Aa));
            }
        }
        else
        {
            // The first matching test wins. Exact names, in the local or English form, identify
            // the student, note and attendance sheets. Name prefixes identify marks and group
            // sheets. Sheets that match nothing are ignored.
            foreach (var ws in wb.Worksheets)
            {
                string name = ws.Name.Trim();
                if (name == T.STUD)
                    sheets.Add(new SheetInfo(ws, T.kS, T.Aa, T.Aa, T.Aa, T.Aa));
                else if (name == T.NOTE || name == T.NOTE_gj)
                    sheets.Add(new SheetInfo(ws, T.kN, T.Aa, T.Aa, T.Aa, T.Aa));
                else if (name == T.HOSIARI)
                    sheets.Add(new SheetInfo(ws, T.kA, T.Aa, T.Aa, T.Aa, T.Aa));
                else if (name == L.English(T.STUD)) sheets.Add(new SheetInfo(ws, T.kS, T.Aa, T.Aa, T.Aa, T.Aa));
                else if (name == L.English(T.NOTE)) sheets.Add(new SheetInfo(ws, T.kN, T.Aa, T.Aa, T.Aa, T.Aa));
                else if (name == L.English(T.HOSIARI)) sheets.Add(new SheetInfo(ws, T.kA, T.Aa, T.Aa, T.Aa, T.Aa));
                else if (name.StartsWith(T.SHET)) sheets.Add(new SheetInfo(ws, T.kM, T.Aa, T.Aa, T.Aa, T.Aa));
                else if (name.StartsWith(T.NIDAN)) sheets.Add(new SheetInfo(ws, T.kH, T.Aa, T.Aa, T.Aa, T.Aa));
                else if (name.StartsWith(T.Sher)) sheets.Add(new SheetInfo(ws, T.kM, T.Aa, T.Aa, T.Aa, T.Aa));
                else if (name.StartsWith(T.Nidan)) sheets.Add(new SheetInfo(ws, T.kH, T.Aa, T.Aa, T.Aa, T.Aa));
            }
        }

        // Only the file name goes into the plan, not the full path.
        var plan = new ImportPlan { FileName = Path.GetFileName(file), Class = classKey, ClassFromFile = classFromFile };

        // The workbook's class must exist in this database, otherwise rows cannot be
        // matched to students at all — say so once instead of listing every row as missing.
        if (!LookupRepo.StdDivs(classKey.YearId).Any(d => d.Std == classKey.Std && d.Div == classKey.Div))
        {
            // The section is created excluded. Because Read returns right after, the sheets of an
            // unknown class are never read.
            var section = new ImportSection { Title = T.ClassTitle, Include = false };
            section.Issues.Add(new ImportIssue(T.ClassNotSet, 0, classKey.Text + T.NoSuchClass));
            plan.Sections.Add(section);
            return plan;
        }

        // OrderBy is stable, so only the student sheet moves to the front and the others keep
        // their order. Apply runs sections in plan order, so student inserts and updates run
        // before marks, notes, attendance and group changes.
        foreach (var info in sheets.OrderBy(s => s.Kind == T.kS ? 0 : 1))
        {
            ImportSection section;
            try
            {
                // An unrecognised kind gives an empty section titled after the sheet, with no
                // changes and no issues.
                section = info.Kind switch
                {
                    var k when k == T.kS => ReadStudents(info, classKey),
                    var k when k == T.kM => ReadMarks(info, classKey),
                    var k when k == T.kN => ReadNote(info, classKey),
                    var k when k == T.kA => ReadAttendance(info, classKey),
                    var k when k == T.kH => ReadSanchika(info, classKey),
                    _ => new ImportSection { Title = info.Sheet.Name, Include = false },
                };
            }
            catch (Exception ex)
            {
                section = new ImportSection { Title = info.Sheet.Name, Include = false };
                section.Issues.Add(new ImportIssue(info.Sheet.Name, 0, T.CouldNotRead + ex.Message));
            }
            // This overwrites the Include value set by a reader or by the catch block above,
            // including the false set on error sections.
            section.Include = section.HasChanges;   // include safe changes by default
            plan.Sections.Add(section);
        }

        // Reached only when no data sheet was identified at all: the control sheet listed none
        // that exist, or no sheet name matched.
        if (plan.Sections.Count == 0)
            plan.Sections.Add(new ImportSection { Title = T.ClassNotSet, Include = false,
                Issues = { new ImportIssue(T.ClassNotSet, 0, T.CellControl) } });

        return plan;
    }

    /// <summary>
    /// Runs closures section by section, and within a section in queue order. A closure that throws
    /// is recorded as its section title plus the message, and the loop carries on. The method
    /// itself undoes nothing, so a run can be partial. The count includes only closures that
    /// completed.
    /// </summary>
    public static (int changesApplied, List<string> errors) Apply(ImportPlan plan)
    {
        int done = 0;
        var errors = new List<string>();
        foreach (var section in plan.Sections.Where(s => s.Include))
        {
            foreach (var change in section.Changes)
            {
                try { change(); done++; }
                catch (Exception ex) { errors.Add(section.Title + T.ColonSpace + ex.Message); }
            }
        }
        return (done, errors);
    }

    // ---- Students -----------------------------------------------------------

    private static ImportSection ReadStudents(SheetInfo info, ClassKey cls)
    {
        // Headers are looked up by key through Hdr, which returns 0 for a missing column. Data
        // rows start at row 4.
        var ws = info.Sheet;
        var section = new ImportSection { Title = T.STUD, Part = ExcelParts.Students };
        var hdr = ws.HeaderColumns();
        int colEnr = Hdr(hdr, T.Enrl), colName = Hdr(hdr, T.StudentName);
        // Without the enrolment and name columns no row can be matched, so the sheet gets one
        // issue and nothing is queued.
        if (colEnr == 0 || colName == 0)
        {
            section.Issues.Add(new ImportIssue(ws.Name, 3, T.NoRegNameCol));
            return section;
        }

        // Column 1 always holds the student ID. It is a fixed position, not found by header.
        int colRoll = 1;
        var castes = LookupRepo.Castes();
        var all = StudentRepo.AllInClass(cls.YearId, cls.Std, cls.Div);
        // ToDictionary throws on a repeated StudentID. Read's catch then turns that into a
        // sheet-level issue.
        var existing = all.ToDictionary(s => s.StudentID);   // StudentID → student
        // Keys are trimmed enrolment numbers. If two stored students share one, only the first is
        // kept for lookup.
        var byReg = all.Where(s => s.RegNo is not null)
            .GroupBy(s => s.RegNo!.Trim()).ToDictionary(g => g.Key, g => g.First());
        // An enrolment number may appear only once in the workbook.
        var regsSeen = new Dictionary<string, int>();
        // New students get the default mother tongue and medium.
        var defaults = LookupRepo.StudentDefaults();

        for (int r = 4; r <= ws.LastRowNumber(); r++)
        {
            var row = ws.Row(r);
            // A row is skipped when every cell from column 1 to the right-most header column is
            // blank. DefaultIfEmpty(1) keeps Max from throwing on an empty header map.
            if (Enumerable.Range(1, hdr.Values.DefaultIfEmpty(1).Max()).All(c => row.Cell(c).IsBlank())) continue;

            var issues = new List<string>();

            // Assigns whatever CellText returns, null included, whenever the column exists. A
            // blank cell in a present column can therefore clear the stored value, while an absent
            // column leaves it untouched.
            void SetText(string label, Action<string?> set)
            {
                int c = Hdr(hdr, label);
                if (c > 0) set(row.Cell(c).CellText());
            }

            // An absent column leaves the field alone. An unreadable value or one outside min..max
            // adds an issue and sets nothing. A value that reads as null passes the range test and
            // is assigned, which clears the field. Example: a roll number of 0 against 1..500
            // gives an out-of-range issue.
            void SetInt(string label, Action<int?> set, int min, int max)
            {
                int c = Hdr(hdr, label);
                if (c <= 0) return;
                if (!row.Cell(c).TryRead(out int? v))
                {
                    issues.Add(label.HeaderKey() + T.ValueOpen + row.Cell(c).CellText() + T.ValueNotNumber);
                    return;
                }
                if (v is int n && (n < min || n > max))
                {
                    issues.Add(label.HeaderKey() + T.ColonSpace + n + T.OutOfRange + min + T.RangeTo + max + T.CloseParen);
                    return;
                }
                set(v);
            }

            string? id = row.Cell(colRoll).CellText();
            string? reg = row.Cell(colEnr).CellText();
            string? name = row.Cell(colName).CellText();
            // A missing enrolment number or name is recorded here but does not stop the checks
            // below. All issues for the row are reported together at the end.
            if (reg is null) issues.Add(T.MissingEnrlNo);
            if (name is null) issues.Add(T.MissingNameEn);

            if (reg is not null)
            {
                // The first row with an enrolment number claims it. Example: the same number on
                // rows 5 and 9 leaves row 5 valid and gives row 9 an issue that names row 5.
                if (regsSeen.TryGetValue(reg, out int firstAt))
                    issues.Add(T.EnrlPrefix + reg + T.EnrlAlsoRow + firstAt + T.AlsoRowTail);
                else
                    regsSeen[reg] = r;
            }

            bool isNew = false;
            Student s;
            // Students are matched by ID first. An ID not found in this class is reported and the
            // row skipped; such a row never creates a student.
            if (id is not null)
            {
                if (!existing.TryGetValue(id, out var found))
                {
                    section.Issues.Add(new ImportIssue(ws.Name, r, T.IdNotFound + id + T.IdNotFoundTail));
                    continue;
                }
                // Edits go to a clone, so the objects held in existing and byReg keep their stored
                // values.
                s = Snap(found);
                // matched — the enrolment number must not belong to another student
                if (reg is not null && byReg.TryGetValue(reg, out var dup) && dup.StudentID != id)
                    issues.Add(T.EnrlPrefix + reg + T.EnrlOnRecordAs + dup.StudentName + T.AlsoOrOtherName);
            }
            else if (reg is not null && byReg.TryGetValue(reg, out var byRegNo))
            {
                // A row without an ID but with a known enrolment number updates that student. Its
                // number is not checked against other IDs, because the match itself came from that
                // number.
                s = Snap(byRegNo);
            }
            else
            {
                isNew = true;
                // The class fields come from the workbook's class. Gender 1 and minority 0 are
                // starting values that the columns below may replace.
                s = new Student
                {
                    YearID = cls.YearId,
                    Std = cls.Std,
                    Div = cls.Div,
                    Gender = 1,
                    Minority = 0,
                    MotherTongue = defaults.Item1,
                    Medium = defaults.Item2,
                };
            }

            // Taken before any workbook value is applied. It is compared with a second snapshot at
            // the end to decide between changed and unchanged.
            string before = Snapshot(s);
            if (reg is not null) s.RegNo = reg;

            if (name is not null) s.StudentName = name;
            SetInt(T.RollNo1, x => s.RollNo1 = x, 1, 500);
            SetInt(T.RollNo2, x => s.RollNo2 = x, 1, 500);

            int cGen = Hdr(hdr, T.Gender);
            if (cGen > 0)
            {
                string? g = row.Cell(cGen).CellText();
                // A blank gender keeps the stored value for existing students. For new students it
                // keeps 1.
                if (g is null) { if (isNew) s.Gender = 1; }
                else if (g == T.m || g == T.m_gj || g == T.mdfs || g == T.MfS || g == T.msc || g == T.mpcv_type
                      || g.Equals(T.Male_r, StringComparison.OrdinalIgnoreCase) || g.Equals(T.m_en, StringComparison.OrdinalIgnoreCase))
                    s.Gender = 1;
                else if (g == T.f || g == T.f_gj || g == T.fmnb || g == T.MyS || g == T.asc || g == T.mater_owrn
                      || g.Equals(T.Female_r, StringComparison.OrdinalIgnoreCase) || g.Equals(T.f_en, StringComparison.OrdinalIgnoreCase))
                    s.Gender = 2;
                else issues.Add(T.UnrecGender + g + T.Keys);
            }

            // Caste: matched on the short form or text (also in English), then on the
            // numeric code.
            int cCast = Hdr(hdr, T.cstcat);
            if (cCast > 0)
            {
                string? cs = row.Cell(cCast).CellText();
                // A blank caste cell clears the stored category, unlike a blank gender.
                if (cs is null) s.CastCat = null;
                else
                {
                    // Text forms are tried across all castes before the numeric codes, so a text
                    // match always beats a code match. The issue message lists the short forms.
                    var hit = castes.FirstOrDefault(c => SameText(c.Short, cs) || SameText(c.Text, cs)
                                                      || SameText(L.English(c.Short), cs) || SameText(L.English(c.Text), cs))
                           ?? castes.FirstOrDefault(c => SameText(CasteCode(c.ID), cs));   // numeric code
                    if (hit is null) issues.Add(T.UnrecCaste + cs + T.CasteKeys + string.Join(T.Comma, castes.Select(c => c.Short)) + T.CloseParen);
                    else s.CastCat = hit.ID;
                }
            }

            int cDob = Hdr(hdr, T.Dob);
            if (cDob > 0)
            {
                // An unreadable date is an issue. A date before 1990 or after today is also an
                // issue; for example, a 1985 birth date is rejected. A blank cell that reads as
                // null clears Dob.
                if (!row.Cell(cDob).TryRead(out DateTime? d)) issues.Add(T.UnrecDate + row.Cell(cDob).CellText() + T.OrDDMMYYYY);
                else if (d is not null && (d.Value.Year < 1990 || d.Value > DateTime.Today))
                    issues.Add(T.DateRangeOff + d.Value.ToString(T.FmtDMY) + T.CheckDDMMYYYY);
                else s.Dob = d;
            }

            SetText(T.MthNm, x => s.MotherName = x);
            SetText(T.FthNm, x => s.FatherName = x);
            SetText(T.FthWk, x => s.FatherWork = x);
            SetText(T.MthWk, x => s.MotherWork = x);
            SetText(T.MTongue, x => s.MotherTongue = x);
            SetText(T.Medium, x => s.Medium = x);
            SetText(T.Addrs, x => s.Address = x);
            SetText(T.StudentSaralKey, x => s.StudentSaralID = x);
            SetText(T.StdUniqueNumber, x => s.Pen = x);
            SetText(T.APAARID, x => s.Apaar = x);

            int cMin = Hdr(hdr, T.EthnicMinority);
            if (cMin > 0)
            {
                string? v = row.Cell(cMin).CellText();
                // A blank cell counts as no, so a blank minority cell resets an existing student
                // to 0.
                if (v is null || v == T.no || v == T.no_gj || v == T.NO || v == T.ma
                    || v.Equals(T.sh, StringComparison.OrdinalIgnoreCase)) s.Minority = 0;
                else if (v == T.yes || v == T.yes_gj || v == T.YES || v == T.mpcv_type
                    || v.Equals(T.yes_en, StringComparison.OrdinalIgnoreCase)) s.Minority = 1;
                else issues.Add(T.UnrecVal + v + T.inMnrCol);
            }

            // Heights must be 30 to 250 and weights 5 to 150. Values outside those ranges become
            // row issues.
            SetInt(T.Hieg, x => s.Height = x, 30, 250);
            SetInt(T.Wieg, x => s.Weight = x, 5, 150);
            SetInt(T.Hieg2, x => s.Height2 = x, 30, 250);
            SetInt(T.Wieg2, x => s.Weight2 = x, 5, 150);

            // Any issue drops the whole row, so none of its values reach the database, even the
            // valid ones.
            if (issues.Count > 0)
            {
                section.Issues.Add(new ImportIssue(ws.Name, r, string.Join(T.Semicolon, issues)));
                continue;
            }

            // The closure captures this row's Student object. Added is counted now, at preview
            // time, not when Apply runs.
            if (isNew)
            {
                section.Added++;
                section.Changes.Add(() => StudentRepo.Insert(s));
            }
            else if (Snapshot(s) != before)
            {
                section.Changed++;
                section.Changes.Add(() => StudentRepo.Update(s));
            }
            else section.Unchanged++;
        }

        // Added once per sheet when at least one new student is queued.
        if (section.Added > 0)
            section.Notes.Add(T.NewStudentCredentials);
        return section;
    }

    /// <summary>
    /// Only caste IDs 1 to 6 have a numeric code. Any other ID gives null, which SameText never
    /// matches.
    /// </summary>
    private static string? CasteCode(int n) => n switch
    {
        1 => T.Caste1,
        2 => T.Caste2,
        3 => T.Caste3,
        4 => T.Caste4,
        5 => T.Caste5,
        6 => T.Caste6,
        _ => null,
    };

    /// <summary>
    /// A null stored value never matches. Otherwise the comparison ignores case, surrounding spaces
    /// and trailing dots, so "Ab." matches "ab".
    /// </summary>
    private static bool SameText(string? a, string j)
        => a is not null && string.Equals(a.Trim().TrimEnd('.'), j.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase);

    // ---- Marks --------------------------------------------------------------

    private static ImportSection ReadMarks(SheetInfo info, ClassKey cls)
    {
        var ws = info.Sheet;
        var names = LookupRepo.ComponentNames();
        var subjects = LookupRepo.SubjectsFor(cls.Std);
        // A numeric control-sheet key picks the subject by ID among the subjects of this standard.
        // Otherwise the sheet name is compared with the T.Sher-prefixed subject name, in local or
        // English form, after normalising both.
        var subj = int.TryParse(info.Key, out int sid)
            ? subjects.FirstOrDefault(s => s.SubjectID == sid)
            : subjects.FirstOrDefault(s => NormalizeName(T.Sher + s.Name) == NormalizeName(ws.Name)
                                        || NormalizeName(L.English(T.Sher + s.Name)) == NormalizeName(ws.Name));
        // The title falls back to the sheet name, so an unmatched sheet still shows up
        // recognisably in the preview.
        var section = new ImportSection { Title = T.Temp1 + (subj?.Name ?? ws.Name), Part = ExcelParts.Marks };

        if (subj is null)
        {
            section.Issues.Add(new ImportIssue(ws.Name, 0, T.NoSubjectFor + LookupRepo.ClassName(cls.Std) + T.NoSubjectTail));
            return section;
        }

        // Map each numbered marks column to a component.
        var cols = new List<(int col, int part, int max)>();
        // Row 3 carries each marks column's label and maximum. From column 4 onward, cells
        // matching T.pxLvMaxValue give the label in group 1 and the maximum in group 2. Total
        // columns are skipped.
        var maxRow = ws.Row(3);
        var headerParts = new List<(int col, string part, int num)>();
        // When row 3 has no used cell, the bound is 0 and no column is mapped.
        for (int c = 4; c <= (maxRow.LastCellUsed()?.Address.ColumnNumber ?? 0); c++)
        {
            string raw = maxRow.Cell(c).CellText() ?? T.Aa;
            var mm = Regex.Match(raw, T.pxLvMaxValue);
            if (!mm.Success) continue;
            string lbl = mm.Groups[1].Value.Trim();
            if (lbl.StartsWith(T.TotalPrefix)) continue;
            headerParts.Add((c, lbl, int.Parse(mm.Groups[2].Value)));
        }

        // The sheet's own snapshot of this subject's columns is used when it still fits the
        // current sheet; otherwise the columns are matched by name.
        var sheetCols = info.Cols.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => int.TryParse(x, out int n) ? n : -1).ToList();
        // The snapshot is used only when it has exactly one entry per header and every entry is a
        // valid component index. Headers and entries are then paired by position. Example: Cols
        // "0,2,5" with three headers maps them to components 0, 2 and 5. An entry that cannot be
        // parsed becomes -1 and fails the check.
        if (sheetCols.Count == headerParts.Count
            && sheetCols.All(a => a >= 0 && a < names.Length))
        {
            cols.AddRange(headerParts.Zip(sheetCols, (h, a) => (h.col, a, h.num)));
        }
        else
        {
            // No usable snapshot (hand-made workbook) — match by name.
            foreach (var h in headerParts)
            {
                // Three tries, from strictest to loosest: the exact trimmed name, then the header
                // key, then the English name ignoring case. Headers that match no component are
                // dropped without an issue.
                int part = Array.FindIndex(names, n => n.Trim() == h.part);
                if (part < 0)
                    part = Array.FindIndex(names, n => n.HeaderKey() == h.part.HeaderKey());
                if (part < 0)
                    part = Array.FindIndex(names, n => string.Equals(L.English(n), h.part, StringComparison.OrdinalIgnoreCase));
                if (part >= 0) cols.Add((h.col, part, h.num));
            }
        }

        if (cols.Count == 0)
        {
            section.Issues.Add(new ImportIssue(ws.Name, 3, T.NoMrksNote));
            return section;
        }

        // Maxima: if maxima are already stored, differences with the workbook are noted;
        // if not, the workbook's maxima are taken over.
        var existingMax = EvaluationRepo.GetMax(cls.YearId, cls.Std, cls.Div, cls.Sem, subj.SubjectID);
        bool createMax = false;
        // When maxima are already stored, they stay in force. Differing workbook maxima only add a
        // note, and marks are checked against the stored values.
        if (existingMax is not null)
        {
            foreach (var (col, part, max) in cols)
                if ((existingMax.Parts[part] ?? 0) != max)
                    section.Notes.Add(T.MrkLine + names[part] + T.MMax_is + (existingMax.Parts[part] ?? 0) + T.workbook + max + T.WBCorrect);
        }
        else
        {
            existingMax = new EvalMax { YearID = cls.YearId, StdDivID = Ids.StdDiv(cls.YearId, cls.Std, cls.Div),
                                        SubjectID = subj.SubjectID, Semister = cls.Sem };
            // Components that are not on the sheet keep a null maximum, which is read as 0 below.
            int?[] parts = new int?[11];
            foreach (var (col, part, max) in cols) parts[part] = max;
            existingMax.Parts = parts;
            createMax = true;
        }

        // Only students active in this semester are matched. Everyone else's rows are reported
        // below if they carry marks.
        var students = StudentRepo.ActiveInClass(cls.YearId, cls.Std, cls.Div, cls.Sem)
            .ToDictionary(s => s.StudentID);
        var existing = EvaluationRepo.ClassSemester(cls.YearId, cls.Std, cls.Div, cls.Sem);
        // Students whose unchanged marks lie above the maximum.
        var raisedAbove = new HashSet<string>();

        for (int r = 4; r <= ws.LastRowNumber(); r++)
        {
            var row = ws.Row(r);
            // A row is skipped only when both the ID cell and every mapped marks cell are blank.
            if (cols.All(c => row.Cell(c.col).IsBlank()) && row.Cell(1).IsBlank()) continue;
            string? id = row.Cell(1).CellText();
            if (id is null || !students.TryGetValue(id, out var s))
            {
                // Unmatched rows are reported only when they hold marks. The message shows column
                // 3, the enrolment number.
                if (cols.Any(c => !row.Cell(c.col).IsBlank()))
                    section.Issues.Add(new ImportIssue(ws.Name, r, id is not null
                        ? T.EnrlNo_ + row.Cell(3).CellText() + T.NotOnClassLst + cls.Sem + T.NothingSaved
                        : T.NoIdMarks));
                continue;
            }

            // A student with no stored evaluation for this subject gets a new one, with its ID
            // built from student, semester and subject.
            if (!existing.TryGetValue(id, out var pupil) || !pupil.TryGetValue(subj.SubjectID, out var ev))
                ev = new Evaluation { ID = Ids.Evaluation(id, cls.Sem, subj.SubjectID),
                                      YearID = cls.YearId, Semister = cls.Sem, SubjectID = subj.SubjectID,
                                      StudentID = id, Std = cls.Std, Div = cls.Div };

            int?[] next = ev.Parts;
            var problems = new List<string>();

            foreach (var (col, part, _) in cols)
            {
                int max = existingMax.Parts[part] ?? 0;
                if (!row.Cell(col).TryRead(out int? v))
                {
                    problems.Add(names[part] + T.ValueOpen + row.Cell(col).CellText() + T.ValueNotNumber);
                    continue;
                }

                // A value equal to the stored one is accepted without checks, even above the
                // maximum. Such students are collected for a single note. Two nulls also count as
                // equal.
                if (v == ev.Parts[part]) { if (v > max) raisedAbove.Add(s.StudentName ?? id); continue; }

                if (v < 0)
                {
                    problems.Add(names[part] + T.NegativeMark);
                    continue;
                }
                // A maximum of 0 means the component is not part of this exam. Any number there is
                // rejected, while a blank is allowed.
                if (v is not null && max == 0)
                {
                    problems.Add(names[part] + T.NotExamPrt);
                    continue;
                }

                // Example: with a maximum of 20, a mark of 23 becomes an issue and the stored mark
                // stays. A blank cell that reads as null skips these tests and clears the mark.
                if (v > max)
                {
                    problems.Add(names[part] + T.ColonSpace + v + T.MaxTail + max + T.HigherMxSaved);
                    continue;
                }
                next[part] = v;
            }

            // One bad component drops the whole row. The problems are joined into a single issue
            // under the student's name.
            if (problems.Count > 0)
            {
                section.Issues.Add(new ImportIssue(ws.Name, r, s.StudentName + T.ColonSpace + string.Join(T.Semicolon, problems)));
                continue;
            }
            bool same = next.SequenceEqual(ev.Parts);
            if (same) { section.Unchanged++; continue; }

            section.Changed++;
            // Parts is assigned inside the closure, so the evaluation object changes only when
            // Apply runs.
            section.Changes.Add(() => { ev.Parts = next; EvaluationRepo.Save(ev, existingMax); });
        }

        if (raisedAbove.Count > 0)
            section.Notes.Add(T.StdGetMoreLimit_ + raisedAbove.Count + T.RecounderJeha);

        // New maxima are saved only together with marks, and before them.
        if (createMax && section.HasChanges)
        {
            // Reports the total of the maxima that are about to be created from the workbook.
            section.Notes.Add(T.MaximumMarks_Changed + existingMax.Total + T.IfAnyYouWant);
            // Inserted at position 0, so during Apply the maxima are saved before any marks
            // closure of this section.
            section.Changes.Insert(0, () => EvaluationRepo.SaveMax(existingMax));
        }

        return section;
    }

    /// <summary>
    /// Strips every match of T.NameNoise, so sheet and subject names compare on their remaining
    /// characters.
    /// </summary>
    private static string NormalizeName(string s) => Regex.Replace(s, T.NameNoise, T.Aa);

    // ---- Note to parents ----------------------------------------------------

    private static ImportSection ReadNote(SheetInfo info, ClassKey cls)
    {
        var ws = info.Sheet;
        var section = new ImportSection { Title = T.NOTE, Part = ExcelParts.Notes };
        var subjects = ExcelExport.NoteSubjects(cls.Std);   // the notes sheet's subject columns
        var hdr = ws.HeaderColumns();
        // A subject counts only if its header key is present. The rest of the note subjects are
        // ignored for this sheet.
        var cols = subjects.Where(s => hdr.ContainsKey(s.Name.HeaderKey()))
                           .Select(s => (col: hdr[s.Name.HeaderKey()], s.SubjectID, s.Name))
                           .ToList();
        if (cols.Count == 0)
        {
            section.Issues.Add(new ImportIssue(ws.Name, 3, T.NoColsNote));
            return section;
        }

        var students = StudentRepo.ActiveInClass(cls.YearId, cls.Std, cls.Div, cls.Sem)
            .ToDictionary(s => s.StudentID);
        var notes = NoteRepo.LoadClassReadOnly(cls.YearId, cls.Std, cls.Div, cls.Sem);

        for (int r = 4; r <= ws.LastRowNumber(); r++)
        {
            var row = ws.Row(r);
            if (cols.All(c => row.Cell(c.col).IsBlank()) && row.Cell(1).IsBlank()) continue;
            string? id = row.Cell(1).CellText();
            if (id is null || !students.TryGetValue(id, out var s))
            {
                // As for marks: an unmatched row is reported only when it has text in a note
                // column.
                if (cols.Any(c => !row.Cell(c.col).IsBlank()))
                    section.Issues.Add(new ImportIssue(ws.Name, r, id is not null
                        ? T.EnrlNo_ + row.Cell(3).CellText() + T.NotOnClassLst + cls.Sem + T.NothingSaved
                        : T.NoIdRow));
                continue;
            }

            // A student with no stored note gets a new one, with its ID built from student and
            // semester.
            if (!notes.TryGetValue(id, out var note))
                note = new DesNote { NoteID = Ids.Note(id, cls.Sem), YearID = cls.YearId, Std = cls.Std,
                                     Div = cls.Div, Semister = cls.Sem, StudentID = id };

            var settings = new List<(int subjectId, string? text)>();
            foreach (var (col, subjectId, _) in cols)
            {
                string? v = row.Cell(col).CellText();
                string cur = note.Get(subjectId) ?? T.Aa;
                // The stored text is trimmed before comparing, and a blank cell compares as T.Aa.
                // Only subjects that differ are queued, and a blank cell queued here clears the
                // note.
                if (cur.Trim() != (v ?? T.Aa)) settings.Add((subjectId, v));
            }
            if (settings.Count == 0) { section.Unchanged++; continue; }

            section.Changed++;
            section.Changes.Add(() =>
            {
                foreach (var (subjectId, text) in settings) note.Set(subjectId, text);
                // SaveCells receives only the changed subject IDs, so other subjects' notes are
                // left as stored.
                NoteRepo.SaveCells(note, settings.Select(x => x.subjectId));
            });
        }

        return section;
    }

    // ---- Attendance ---------------------------------------------------------

    /// <summary>
    /// Reads the attendance sheet: the month columns are found by their headers, the
    /// working-days row by its label, and each student's row is checked against the
    /// working days of each month.
    /// </summary>
    private static ImportSection ReadAttendance(SheetInfo info, ClassKey cls)
    {
        var ws = info.Sheet;
        var section = new ImportSection
        {
            Title = T.HOSIARI,
            Part = ExcelParts.Attendance,
        };

        var hdr = ws.HeaderColumns();
        // monthCols is aligned with Presenty.MonthNames, with 0 for a month that has no column.
        // Index 0 is June and index 11 is May, as FillMonths shows.
        var monthCols = Presenty.MonthNames
            .Select(m => hdr.TryGetValue(m.HeaderKey(), out int c) ? c : 0)
            .ToArray();
        if (monthCols.All(c => c == 0))
        {
            section.Issues.Add(new ImportIssue(ws.Name, 3, T.C_ManthColumns));
            return section;
        }

        var workingDays = LookupRepo.WorkingDays(cls.YearId).Months;
        int last = ws.LastRowNumber();

        // ── Working days: the row carrying the total label
        for (int r = 4; r <= last; r++)
        {
            var rr = ws.Row(r);
            if (rr.Cell(1).CellText() != T.T_Total && rr.Cell(3).CellText() != T.Total2
                && rr.Cell(3).CellText() != L.English(T.Total2)) continue;
            // Works on a copy, so the stored values remain the comparison base. Months without a
            // column keep their stored value.
            var wrk = (double?[])workingDays.Clone();
            var issues = new List<string>();
            for (int m = 0; m < 12; m++)
            {
                if (monthCols[m] == 0) continue;
                bool ok = rr.Cell(monthCols[m]).TryRead(out double? v);
                // Valid values run from 0 to 31. A blank that reads as null passes both
                // comparisons and clears that month's working days.
                if (ok && (v < 0 || v > 31)) ok = false;
                if (!ok)
                {
                    issues.Add(Presenty.MonthNames[m] + T.ValueOpen + rr.Cell(monthCols[m]).CellText()
                               + T.NotValidValue);
                    continue;
                }
                wrk[m] = v;
            }

            // A bad working-days row is reported and none of its months are used. Students are
            // then checked against the stored working days.
            if (issues.Count > 0)
            {
                section.Issues.Add(new ImportIssue(ws.Name, r, T.WorkingDaysIssue + string.Join(T.Comma, issues)));
                break;
            }
            if (wrk.SequenceEqual(workingDays)) break;

            // Student rows below are checked against these new working days, not the stored ones.
            workingDays = wrk;
            var wdRow = new WorkingDays { YearID = cls.YearId };
            FillMonths(wdRow, wrk);
            section.Changes.Add(() => LookupRepo.SaveWorkingDays(wdRow));
            section.Notes.Add(T.WorkingDaysWillUpdate);
            break;
        }

        // ── Per student
        var students = StudentRepo.ActiveInClass(cls.YearId, cls.Std, cls.Div, cls.Sem)
            .ToDictionary(s => s.StudentID);
        var existing = AttendanceRepo.ClassMap(cls.YearId, cls.Std, cls.Div);
        for (int r = 4; r <= last; r++)
        {
            var row = ws.Row(r);
            string? id = row.Cell(1).CellText();
            // Skips the total row, so it is not mistaken for a student.
            if (id == T.T_Total || row.Cell(3).CellText() == T.Total2) continue;

            bool allBlank = monthCols.Where(c => c > 0).All(c => row.Cell(c).IsBlank());
            if (id is null || !students.TryGetValue(id, out var s))
            {
                if (!allBlank)
                    section.Issues.Add(new ImportIssue(ws.Name, r, id is not null
                        ? T.EnrlNo_ + row.Cell(3).CellText() + T.NotOnClassLst + cls.Sem + T.NothingSaved
                        : T.NoIdRow));
                continue;
            }

            if (!existing.TryGetValue(id, out var rec))
                rec = new Presenty { PresentyID = Ids.Presenty(id), YearID = cls.YearId, Std = cls.Std,
                                     Div = cls.Div, StudentID = id };

            double?[] months = rec.Months;
            var issues = new List<string>();
            for (int m = 0; m < 12; m++)
            {
                if (monthCols[m] == 0) continue;
                // An unreadable or negative value is an issue. A blank that reads as null is
                // accepted and clears the month.
                if (!row.Cell(monthCols[m]).TryRead(out double? raw) || raw < 0)
                {
                    issues.Add(Presenty.MonthNames[m] + T.ValueOpen + row.Cell(monthCols[m]).CellText() + T.Minus03Days);
                    continue;
                }
                // Present days cannot exceed the month's working days.
                if (raw > workingDays[m])
                {
                    issues.Add(Presenty.MonthNames[m] + T.ColonSpace + raw + T.OutOfSlashPart
                               + workingDays[m] + T.Max);
                    continue;
                }
                months[m] = raw;
            }
            // Any issue drops the whole row.
            if (issues.Count > 0) { section.Issues.Add(new ImportIssue(ws.Name, r, s.StudentName + T.ColonSpace + string.Join(T.Semicolon, issues))); continue; }
            if (months.SequenceEqual(rec.Months)) { section.Unchanged++; continue; }

            section.Changed++;
            // Months is assigned inside the closure, so the record object changes only when Apply
            // runs.
            section.Changes.Add(() => { rec.Months = months; AttendanceRepo.Upsert(rec); });
        }

        return section;
    }

    private static void FillMonths(WorkingDays row, double?[] months)
    {
        // Index 0 is June and index 11 is May. The array must follow the same order as
        // Presenty.MonthNames and monthCols.
        row.Jun_ = months[0]; row.Jul_ = months[1]; row.Aug_ = months[2]; row.Sep_ = months[3];
        row.Oct_ = months[4]; row.Nov_ = months[5]; row.Dec_ = months[6]; row.Jan_ = months[7];
        row.Feb_ = months[8]; row.Mar_ = months[9]; row.Apr_ = months[10]; row.May_ = months[11];
    }

    // ---- Sanchika (group sheets) --------------------------------------------

    private static ImportSection ReadSanchika(SheetInfo info, ClassKey cls)
    {
        var ws = info.Sheet;
        // A control-sheet key is matched against group prefixes first. Otherwise the sheet name is
        // compared with the T.Nidan-prefixed group title, in local or English form, after
        // normalising both.
        var group = SanchikaItems.All.FirstOrDefault(g => g.Prefix == info.Key)
                    ?? SanchikaItems.All.FirstOrDefault(g =>
                        NormalizeName(T.Nidan + g.Title) == NormalizeName(ws.Name)
                     || NormalizeName(L.English(T.Nidan + g.Title)) == NormalizeName(ws.Name));
        var section = new ImportSection
        {
            Title = T.SANCHIKA + (group?.Title ?? ws.Name),
            Part = ExcelParts.Sanchika,
        };
        if (group is null)
        {
            section.Issues.Add(new ImportIssue(ws.Name, 0, T.PanintaNotIdentified));
            return section;
        }

        var itemCount = group.Items.Length;
        var students = StudentRepo.ActiveInClass(cls.YearId, cls.Std, cls.Div, cls.Sem)
            .ToDictionary(s => s.StudentID);
        var existing = SanchikaRepo.ForClass(cls.YearId, cls.Std, cls.Div);

        for (int r = 4; r <= ws.LastRowNumber(); r++)
        {
            var row = ws.Row(r);
            // There is one item per column, starting at column 4. The range has the same length as
            // the group's Items.
            bool allBlank = Enumerable.Range(4, itemCount).All(c => row.Cell(c).IsBlank());
            string? id = row.Cell(1).CellText();
            if (id is null || !students.TryGetValue(id, out var s))
            {
                if (!allBlank)
                    section.Issues.Add(new ImportIssue(ws.Name, r, id is not null
                        ? T.EnrlNo_ + row.Cell(3).CellText() + T.NotOnClassLst + cls.Sem + T.NothingSaved
                        : T.NoIdRow));
                continue;
            }

            // A student without a stored record has every value treated as null, so every non-null
            // item is queued.
            existing.TryGetValue(id, out var rec);
            var settings = new List<(string column, string? norm)>();
            var issues = new List<string>();
            for (int i = 0; i < itemCount; i++)
            {
                string? raw = row.Cell(4 + i).CellText();
                // TryNormalize decides what is valid and gives the stored form. Invalid items are
                // reported by their 1-based position.
                if (!SanchikaItems.TryNormalize(group, raw, out string? norm))
                {
                    issues.Add((i + 1) + T.ValueOpen + raw + T.NotValidValue);
                    continue;
                }
                // Rating groups and text groups read different accessors. An empty stored value
                // counts as null, so it matches a blank cell.
                string? cur = rec is null ? null
                    : group.IsRating ? rec.Rating(group.Column(i)) : rec.Text(group.Column(i));
                if (string.IsNullOrEmpty(cur)) cur = null;
                if (cur != norm) settings.Add((group.Column(i), norm));
            }

            if (issues.Count > 0) { section.Issues.Add(new ImportIssue(ws.Name, r, s.StudentName + T.ColonSpace + (group.IsRating ? T.RatingColon : T.ItemColon) + string.Join(T.Comma, issues))); continue; }
            if (settings.Count == 0) { section.Unchanged++; continue; }
            section.Changed++;
            section.Changes.Add(() =>
            {
                // Each changed column is saved in its own call, for this one student.
                foreach (var (column, norm) in settings) SanchikaRepo.SetValue(new[] { s }, column, norm);
            });
        }

        return section;
    }

    // ---- Shared helpers -----------------------------------------------------

    /// <summary>A shallow copy of a stored record, so changes stay off the original until applied.</summary>
    private static T Snap<T>(T o) where T : class => (T)SnapshotMethod.Invoke(o, null)!;

    /// <summary>
    /// Found once by the name in T.MemberwiseClone among object's non-public instance methods. Snap
    /// invokes it on any record to get a field-by-field copy.
    /// </summary>
    private static readonly MethodInfo SnapshotMethod =
        typeof(object).GetMethod(T.MemberwiseClone, BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// All writable fields of a student as one string, compared before and after the
    /// workbook's fields are applied; reflection keeps it in step with <see cref="Student"/>.
    /// </summary>
    private static string Snapshot(Student s) => string.Join(T.Is89,
        typeof(Student).GetProperties()
            .Where(p => p.CanWrite && p.Name != T.StudentIdProp)
            .Select(p =>
            {
                // Values are converted with the invariant culture and trimmed. Edits that only add
                // or remove spaces therefore count as unchanged, and a null becomes T.Aa.
                var v = p.GetValue(s);
                return Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? T.Aa;
            }));

    /// <summary>
    /// Looks a label up by its header key. It returns 0 when the column is absent, and 0 is never a
    /// real column because columns are numbered from 1.
    /// </summary>
    private static int Hdr(Dictionary<string, int> h, string label)
        => h.TryGetValue(label.HeaderKey(), out int v) ? v : 0;
}
