/*
 * Tests the Notes page's services against a fresh database per test, for standard 5, division 1 of
 * the current academic year. Add inserts a student, Load reads the class's term-1 notes anew from
 * the database, and Fill runs NoteBank.AutoFill on one column. NoteRow writes are saved as they
 * are made, so each assertion reads back what was stored. Praise and Practice are the two notes
 * autofill is expected to choose for column 1: Praise for a student with no low mark, Practice for
 * a low one. The bank tests add, hide, restore, export and import notes, and check that a girls'
 * wording is kept or derived.
 */
using Dapper;
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Services;
using PelvaVan.Services.Excel;
using PelvaVan.ViewModels;

namespace PelvaVan.Tests;

/// <summary>The Notes page's jobs: typing notes, auto-fill, medium and feminine wording, and the note bank
/// with its Excel, through NoteRepo, NoteBank and NoteBankExcel as NotesView and NoteBankWindow call them.</summary>
public class NotesTests
{
    static readonly int Year = AcademicYear.IdFor(DateTime.Today);
    const string Praise = "त्याचे मराठी वाचन स्पष्ट आहे.", Practice = "मराठी लेखनात अधिक सराव आवश्यक."; // notes.tsv, std 5 column 1

    /// <summary>
    /// Gender defaults to 1; the feminine test passes 2 for the student who gets the girls'
    /// wording.
    /// </summary>
    static Student Add(int roll, int gender = 1)
    {
        var s = new Student { YearID = Year, Std = 5, Div = 1, RegNo = $"{roll}", StudentName = $"S{roll}", RollNo1 = roll, RollNo2 = roll, Gender = gender };
        StudentRepo.Insert(s);
        return s;
    }

    static List<StudentNote> Load() => NoteRepo.LoadClass(Year, 5, 1, 1);

    /// <summary>
    /// Only the given column is filled; existing notes are kept unless overwrite is set.
    /// </summary>
    static NoteBank.FillResult Fill(int col, bool overwrite = false, bool feminine = false) =>
        NoteBank.AutoFill(Load(), Year, 5, 1, 1, [col], overwrite, feminine);

    [Fact]
    public void NotesTypedForTwoStudents_AreReadBack()
    {
        TestDb.Fresh();
        Add(1); var b = Add(2);
        // The rows read the column through a lambda, so after column changes to 4 the same rows
        // read and write column 4.
        int column = 1;
        var rows = Load().Select(n => new NoteRow(n.Student, n.Note, () => column)).ToList();
        rows[0].Text = "वाचन चांगले."; rows[1].Text = "लेखन चांगले.";
        column = 4;
        rows[1].Text = "गणित चांगले.";

        var back = Load();
        Assert.Equal(["वाचन चांगले.", "लेखन चांगले."], back.Select(n => n.Note.Get(1)));
        // The first student typed nothing in column 4, so the cell stays null.
        Assert.Equal([null, "गणित चांगले."], back.Select(n => n.Note.Get(4)));
        Assert.Equal(2, NoteRepo.LoadClassReadOnly(Year, 5, 1, 1).Count);

        // The Excel notes import saves a term whose Notes page was never opened: the row is made.
        var n = new DesNote { NoteID = Ids.Note(b.StudentID, 2), YearID = Year, Std = 5, Div = 1, Semister = 2, StudentID = b.StudentID, s4 = "गणित छान." };
        // Only column 4 (s4) is saved, and the term-2 row is created with the ID built from
        // student and term.
        NoteRepo.SaveCells(n, [4]);
        Assert.Equal("गणित छान.", NoteRepo.LoadClassReadOnly(Year, 5, 1, 2)[b.StudentID].Get(4));
    }

    [Fact]
    public void AutoFill_FillsEmptyCellsOnly_AndALowMarkTakesAnImprovementNote()
    {
        TestDb.Fresh();
        var a = Add(1); var b = Add(2); var c = Add(3);
        new NoteRow(a, Load()[0].Note, () => 1).Text = "स्वतः लिहिलेला शेरा";
        // Gives the third student a Cent of 30 in subject 1, the low mark that makes autofill pick
        // the improvement note; the other two have no result row.
        using (var cn = Db.Connect())
            cn.Execute("INSERT INTO eval_result (ID, StudentID, YearID, Std, Div, Semister, SubjectID, Cent) VALUES ('x', @id, @Year, 5, 1, 1, 1, 30)",
                new { id = c.StudentID, Year });

        var res = Fill(1);

        // Two cells are filled (the second and third students) because the first student's typed
        // note is kept; one column was processed and no student was left without a note.
        Assert.Equal((2, 1, 0), (res.Filled, res.Columns, res.NoNotes));
        Assert.Equal(["स्वतः लिहिलेला शेरा", Praise, Practice], Load().Select(n => n.Note.Get(1)));
        // With overwrite, the first student's own note is replaced by Praise, since that student
        // has no low mark.
        Fill(1, overwrite: true);
        Assert.Equal(Praise, Load()[0].Note.Get(1));
    }

    [Fact]
    public void Feminine_GirlsGetTheGirlsWording_TheBanksOwnOrMadeFromTheBoys()
    {
        TestDb.Fresh();
        Add(1); Add(2, gender: 2);
        // The girl gets Praise in the girls' wording; the second Fill, with overwrite and feminine
        // off, puts back the boys' wording.
        Fill(1, feminine: true);
        Assert.Equal([Praise, "तिचे मराठी वाचन स्पष्ट आहे."], Load().Select(n => n.Note.Get(1)));
        Fill(1, overwrite: true, feminine: false);
        Assert.Equal(Praise, Load()[1].Note.Get(1));

        // A note added with its own girls' text returns that text when For(true) is asked.
        Assert.True(NoteBank.Add(5, 11, "mr", 0, "खूप छान प्रगती केली आहे.", "तिने खूप छान प्रगती केली आहे."));
        var e = NoteBank.For(5, 11, "mr").Single(n => n.Text.StartsWith("खूप"));
        Assert.Equal("तिने खूप छान प्रगती केली आहे.", e.For(true));
        // With no girls' text given, For(true) derives one from the boys' text, e.g. "तो … वाटतो"
        // becomes "ती … वाटते".
        Assert.True(NoteBank.Add(5, 11, "mr", 0, "तो शाळेत आनंदी वाटतो.", null));
        Assert.Equal("ती शाळेत आनंदी वाटते.", NoteBank.For(5, 11, "mr").Single(n => n.Text.StartsWith("तो")).For(true));
    }

    [Fact]
    public void Medium_OfTheClassAndOfAStudent_ChoosesTheNotesLanguage()
    {
        TestDb.Fresh();
        Add(1); var b = Add(2);
        // Settings (OnSaveClasses) saves the class's medium on its STD_DIV row.
        LookupRepo.SaveStdDiv(new StdDiv { YearID = Year, Std = 5, Div = 1, Medium = NoteBank.English });
        // The second student's own medium overrides the class's English, so Fill(4) takes the
        // English list for the first student and the Marathi list for the second.
        NoteBank.SetStudentMedium(b.StudentID, NoteBank.Marathi_);
        Assert.Equal(NoteBank.English, NoteBank.ClassMedium(Year, 5, 1));
        Assert.Equal(NoteBank.Marathi_, NoteBank.StudentMediums(Year, 5, 1)[b.StudentID]);

        Fill(4);
        var notes = Load().Select(n => n.Note.Get(4)).ToList();
        Assert.Contains(notes[0], NoteBank.For(5, 4, "en").Select(n => n.Text));
        Assert.Contains(notes[1], NoteBank.For(5, 4, "mr").Select(n => n.Text));
        // The Notes page's choice is what Settings shows.
        NoteBank.SetClassMedium(Year, 5, 1, NoteBank.Semi);
        Assert.Equal(NoteBank.Semi, LookupRepo.StdDiv(Year, 5, 1).Medium);

        // a Semi class writes English only in its Semi-English columns; columns 1–3 keep their own language
        NoteBank.SetSemiEnglishColumns([4]);
        // With column 4 marked Semi-English, a Semi class writes English in column 4 and Marathi
        // in column 6, while an English class gets Marathi in column 1 and Semi in column 2.
        Assert.Equal(("en", "mr", "mr", "semi"), (NoteBank.LangFor("semi", 4), NoteBank.LangFor("semi", 6), NoteBank.LangFor("en", 1), NoteBank.LangFor("en", 2)));
    }

    [Fact]
    public void Bank_AddForThisClassOnly_HideAndRestoreABuiltInNote()
    {
        TestDb.Fresh();
        var builtIn = NoteBank.For(5, 4, "mr");
        // Standard 5, column 4, Marathi starts out with two built-in notes.
        Assert.Equal(2, builtIn.Count);
        // The added text has doubled spaces, yet it is stored with single spaces, and adding the
        // single-spaced text again is refused as a duplicate.
        Assert.True(NoteBank.Add(5, 4, "mr", 0, "नवीन  सराव  केला."));
        Assert.False(NoteBank.Add(5, 4, "mr", 0, "नवीन सराव केला."));           // the same note once
        Assert.Contains("नवीन सराव केला.", NoteBank.For(5, 4, "mr").Select(n => n.Text));
        // A note added for standard 5 is not in standard 6's list.
        Assert.DoesNotContain("नवीन सराव केला.", NoteBank.For(6, 4, "mr").Select(n => n.Text));

        NoteBank.Remove([builtIn[0].ID]);
        Assert.DoesNotContain(builtIn[0].Text, NoteBank.For(5, 4, "mr").Select(n => n.Text));
        // Removing hides the built-in note; RestoreBuiltIn brings it back and returns the count
        // restored, so the list matches the original.
        Assert.Equal(1, NoteBank.RestoreBuiltIn(5, 4, "mr"));
        Assert.Equal(builtIn.Select(n => n.Text).Order(), NoteBank.For(5, 4, "mr").Select(n => n.Text).Order());
    }

    [Fact]
    public void BankExcel_ExportedAndImportedIntoAnotherFile_PreviewsThenAddsTheNewNotes()
    {
        TestDb.Fresh();
        NoteBank.Add(5, 4, "mr", 0, "नवीन सराव केला.", "तिने नवीन सराव केला.");
        var girl = NoteBank.For(5, 2, "semi")[0];
        girl.TextGirl = "हिंदी की लिखावट सुंदर है।";
        NoteBank.Update(girl);
        var total = NoteBank.All().Count;
        var file = Path.Combine(TestDb.Folder(), "bank.xlsx");
        NoteBankExcel.Write(file, NoteBank.All());

        TestDb.Fresh();
        var plan = NoteBankExcel.Read(file);
        // Read into a fresh database, the file shows one new note and one changed girls' wording;
        // every other note is counted as existing, and there are no errors.
        Assert.Equal((1, 1, total - 2, 0), (plan.New.Count, plan.GirlChanged.Count, plan.Existing, plan.Errors.Count));
        Assert.Equal(2, NoteBankExcel.Apply(plan));
        Assert.Equal("तिने नवीन सराव केला.", NoteBank.For(5, 4, "mr").Single(n => n.Text == "नवीन सराव केला.").TextGirl);
        Assert.Equal(girl.TextGirl, NoteBank.For(5, 2, "semi").Single(n => n.Text == girl.Text).TextGirl);
        // After applying, the same file has nothing left to add.
        Assert.True(NoteBankExcel.Read(file).Empty);

        var grid = Path.Combine(TestDb.Folder(), "grid.csv");      // the grid layout has no language column
        File.WriteAllText(grid, "grid,std,#2\n,5,हिंदी वाचन सुंदर है।\n");
        Assert.Equal(1, NoteBankExcel.Apply(NoteBankExcel.Read(grid)));
        Assert.Contains("हिंदी वाचन सुंदर है।", NoteBank.For(5, 2, "semi").Select(n => n.Text));

        // A deleted note that comes back in a file with a girls' version is brought back with it.
        var back = NoteBank.For(5, 2, "semi").First(n => n.BuiltIn && n.Text != girl.Text);
        // The built-in note is removed before the file is written, so reading the file brings it
        // back along with its girls' wording.
        NoteBank.Remove([back.ID]);
        back.TextGirl = "तिचे हिंदी वाचन छान आहे.";
        NoteBankExcel.Write(file, [back]);
        Assert.Equal(1, NoteBankExcel.Apply(NoteBankExcel.Read(file)));
        Assert.Equal(back.TextGirl, NoteBank.For(5, 2, "semi").Single(n => n.Text == back.Text).TextGirl);
    }
}
