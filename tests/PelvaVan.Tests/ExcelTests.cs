/*
 * Exports a seeded class to an Excel workbook, edits the file with ClosedXML, then checks what
 * ExcelImport.Read plans and what Apply writes back to the data file. SeededWorkbook makes a fresh
 * database, gives the first student one value in each exported part and writes every part; the
 * second student starts empty and is the one the edits change. Find picks a sheet by name prefix
 * and a student's row by the student ID in column 1, and Edit opens, changes and saves the book.
 * Each test calls SeededWorkbook first, so no test sees another's data.
 */
using ClosedXML.Excel;
using PelvaVan.Models;
using PelvaVan.Services;
using PelvaVan.Services.Excel;

namespace PelvaVan.Tests;

/// <summary>Excel export and import of a class (jobs 25-26): ExcelExport.Write, ExcelImport.Read/Apply.</summary>
public class ExcelTests
{
    /// <summary>
    /// The class every export and import here uses; the class-detection test reads against a copy
    /// with another Std and edits the meta year away from Y.
    /// </summary>
    const int Y = 9, Std = 5, Div = 1, Sem = 1;
    static readonly ClassKey Key = new(Y, Std, Div, Sem);

    /// <summary>A class of two students with a mark, a note, attendance and Sanchika values, exported whole.</summary>
    static (string file, Student a, Student b) SeededWorkbook()
    {
        // The workbook goes in the same folder as the fresh data file TestDb.Fresh returns.
        var file = Path.Combine(Path.GetDirectoryName(TestDb.Fresh())!, "class.xlsx");
        LookupRepo.SaveStdDiv(new StdDiv { YearID = Y, Std = Std, Div = Div });
        foreach (var (reg, name, roll, g) in new[] { ("11", "Asha", 1, 2), ("12", "Ravi", 2, 1) })
            StudentRepo.Insert(new Student { YearID = Y, Std = Std, Div = Div, RegNo = reg, StudentName = name,
                                             RollNo1 = roll, Gender = g, Minority = 0 });
        // The first student of the class list receives all the seeded values below; the second is
        // left blank.
        var (a, b) = (StudentRepo.AllInClass(Y, Std, Div)[0], StudentRepo.AllInClass(Y, Std, Div)[1]);
        var max = EvaluationRepo.SuggestMax(Y, Std, Div, Sem, 1);
        EvaluationRepo.SaveMax(max);
        var ev = EvaluationRepo.LoadClass(Y, Std, Div, Sem, 1)[0].Eval;
        // Every component with a positive maximum gets 5 and the rest keep their value, so the
        // export has a filled marks row to compare against.
        ev.Parts = ev.Parts.Select((p, i) => max.Parts[i] is > 0 ? 5 : p).ToArray();
        EvaluationRepo.Save(ev, max);
        var note = NoteRepo.LoadClass(Y, Std, Div, Sem)[0].Note;
        note.Set(ExcelExport.NoteSubjects(Std)[0].SubjectID, "वाचन चांगले");
        note.Set(ExcelExport.NoteSubjects(Std)[1].SubjectID, "");          // a note typed and cleared
        NoteRepo.SaveCells(note, []);
        // Only June and July have working days, 20 + 25 = 45, which the attendance totals on the
        // sheet are worked out of.
        LookupRepo.SaveWorkingDays(new WorkingDays { YearID = Y, Jun_ = 20, Jul_ = 25 });
        var p = AttendanceRepo.LoadClass(Y, Std, Div, Sem)[0].Presenty;
        p.Months = [18, 24, null, null, null, null, null, null, null, null, null, null];
        AttendanceRepo.Save(p);
        SanchikaRepo.SetValue([a], SanchikaItems.Personal.Column(0), GradeScale.SAsterisk);
        SanchikaRepo.SetValue([a], SanchikaItems.Schemes.Column(0), GradeScale.APlus);
        ExcelExport.Write(file, Key, ExcelParts.Students | ExcelParts.Marks | ExcelParts.Notes | ExcelParts.Attendance | ExcelParts.Sanchika);
        return (file, a, b);
    }

    /// <summary>The sheet whose name starts with the export's name for it, and the row of a student.</summary>
    static (IXLWorksheet ws, int row) Find(XLWorkbook wb, string sheet, Student s)
    {
        var ws = wb.Worksheets.First(w => w.Name.StartsWith(sheet));
        return (ws, ws.RowsUsed().First(r => r.Cell(1).GetString() == s.StudentID).RowNumber());
    }

    static void Edit(string file, Action<XLWorkbook> edit)
    {
        using var wb = new XLWorkbook(file);
        edit(wb);
        wb.Save();
    }

    [Fact]
    public void ExportEditImport_AppliesExactlyTheChanges()
    {
        var (file, a, b) = SeededWorkbook();
        // each value written under a dropdown is an item of its list, the attendance totals are worked out,
        // and the untouched book changes nothing
        using (var book = new XLWorkbook(file))
        {
            // A list validation keeps its items in Value as a quoted, comma-separated string; the
            // quotes are trimmed and the string is split so each used cell can be matched against
            // the items.
            foreach (var dv in book.Worksheets.SelectMany(w => w.DataValidations).Where(v => v.AllowedValues == XLAllowedValues.List))
                Assert.All(dv.Ranges.SelectMany(r => r.CellsUsed()), c => Assert.Contains(c.GetString(), dv.Value.Trim('"').Split(',')));
            var (att, ar) = Find(book, S.SheetAttendance, a);   // 18 + 24 of 20 + 25 working days
            // 93.33 is 42 of 45 days as a percent, rounded to two places.
            Assert.Equal([42, 3, 93.33], Enumerable.Range(16, 3).Select(c => att.Cell(ar, c).Value.GetNumber()));
        }
        // An export read back unchanged must plan nothing.
        Assert.Equal(0, ExcelImport.Read(file, Key).TotalChanges);
        Edit(file, wb =>
        {
            var (st, r) = Find(wb, S.SheetStudents, b);
            st.Cell(r, 10).Value = "Mohan";                       // father's name
            var (marks, mr) = Find(wb, S.SheetMarksPrefix, b);
            marks.Cell(mr, 4).Value = 4;                           // first component
            var (notes, nr) = Find(wb, S.SheetDes, b);
            notes.Cell(nr, 5).Value = "गणित चांगले";
            var (att, ar) = Find(wb, S.SheetAttendance, b);
            att.Cell(ar, 5).Value = 23;                            // July
        });

        var plan = ExcelImport.Read(file, Key);

        Assert.Empty(plan.Sections.SelectMany(s => s.Issues));
        // One edit in each of four parts gives four changes; marks may come in more than one
        // section, so their Changed counts are summed.
        Assert.Equal(4, plan.TotalChanges);
        foreach (var part in new[] { ExcelParts.Students, ExcelParts.Notes, ExcelParts.Attendance })
            Assert.Equal(1, plan.Sections.Single(s => s.Part == part).Changed);
        Assert.Equal(1, plan.Sections.Where(s => s.Part == ExcelParts.Marks).Sum(s => s.Changed));
        Assert.All(plan.Sections.Where(s => s.Part == ExcelParts.Sanchika), s => Assert.False(s.HasChanges));

        // Apply returns how many changes it wrote together with any errors; here all four are
        // written.
        var (done, errors) = ExcelImport.Apply(plan);
        Assert.Equal(4, done);
        Assert.Empty(errors);
        Assert.Equal("Mohan", StudentRepo.Get(b.StudentID)!.FatherName);
        Assert.Equal(4, EvaluationRepo.ClassSemester(Y, Std, Div, Sem)[b.StudentID][1].Parts.First(x => x != null));
        Assert.Equal("गणित चांगले", NoteRepo.Get(b.StudentID, Sem)!.Get(ExcelExport.NoteSubjects(Std)[0].SubjectID));
        Assert.Equal(23, AttendanceRepo.ClassMap(Y, Std, Div)[b.StudentID].Months[1]);
        // The first student's row was not edited, so its values stay as seeded.
        Assert.Equal("Asha", StudentRepo.Get(a.StudentID)!.StudentName);
        // Once applied, the book and the data file agree, so reading it again plans nothing.
        Assert.Equal(0, ExcelImport.Read(file, Key).TotalChanges);   // the book now matches the data file
    }

    [Theory]
    [InlineData("abc")]
    [InlineData(999)]
    public void InvalidMark_IsRefusedWithItsRow(object value)
    {
        var (file, _, b) = SeededWorkbook();
        string sheet = ""; int row = 0;
        Edit(file, wb =>
        {
            (var ws, row) = Find(wb, S.SheetMarksPrefix, b);
            sheet = ws.Name;
            // The value is written as a number or as text, so both a non-number and an
            // out-of-range number are tried.
            ws.Cell(row, 4).Value = value is int n ? n : (string)value;
        });

        var marks = ExcelImport.Read(file, Key).Sections.First(s => s.Part == ExcelParts.Marks);

        // A refused mark gives exactly one issue, tagged with the sheet and row that were edited,
        // and the marks section then has no changes.
        var issue = Assert.Single(marks.Issues);
        Assert.Equal((sheet, row), (issue.Sheet, issue.Row));
        Assert.False(marks.HasChanges);
    }

    [Fact]
    public void WorkbookOfAnotherClassOrYear_IsDetected()
    {
        var (file, _, _) = SeededWorkbook();

        // Read against another standard, the plan takes its class from the file and ends up on Key
        // again.
        var plan = ExcelImport.Read(file, Key with { Std = 6 });
        Assert.True(plan.ClassFromFile);
        Assert.Equal(Key, plan.Class);

        // Cell (2,1) of the meta sheet holds the year; with a different year the plan is a single
        // section, left out of the import, with one issue.
        Edit(file, wb => wb.Worksheet(S.SheetMeta).Cell(2, 1).Value = Y + 1);
        var other = Assert.Single(ExcelImport.Read(file, Key).Sections);
        Assert.False(other.Include);
        Assert.Single(other.Issues);
    }
}
