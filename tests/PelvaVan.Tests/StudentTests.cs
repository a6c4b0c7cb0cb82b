using System.Globalization;
using Microsoft.Data.Sqlite;
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.Tests;

/// <summary>The student jobs (class list, add and edit, column entry, change class, delete, roll order,
/// photos) through the repositories that StudentsView, StudentDialog, ColumnEntryWindow, ChangeClassWindow
/// and PhotoView call, on a fresh data file in the session's class.</summary>
public class StudentTests
{
    /// <summary>A fresh file and the session read from it, as the program starts.</summary>
    static void Fresh()
    {
        TestDb.Fresh();
        Session.Load();
    }

    /// <summary>A new student the way StudentDialog makes one: the next reg no and roll of the class, then Insert.</summary>
    static Student Add(string name, string? mother = null)
    {
        int roll = StudentRepo.NextRollNo(Session.YearId, Session.Std, Session.Div);
        var s = new Student { YearID = Session.YearId, Std = Session.Std, Div = Session.Div, RegNo = StudentRepo.NextRegNo(),
                              RollNo1 = roll, RollNo2 = roll, Gender = 1, StudentName = name, MotherName = mother };
        StudentRepo.Insert(s);
        return s;
    }

    static List<Student> Class() => StudentRepo.AllInClass(Session.YearId, Session.Std, Session.Div);

    /// <summary>Marks, a note, attendance, a Sanchika answer, personal details and an own medium for the student,
    /// each through the repository of its page.</summary>
    static void Fill(Student s)
    {
        var max = EvaluationRepo.SuggestMax(s.YearID, s.Std, s.Div, 1, 1);
        EvaluationRepo.SaveMax(max);
        var e = EvaluationRepo.LoadClass(s.YearID, s.Std, s.Div, 1, 1).Single(m => m.Student.StudentID == s.StudentID).Eval!;
        e.FE2 = 15;
        EvaluationRepo.Save(e, max);
        var n = NoteRepo.LoadClass(s.YearID, s.Std, s.Div, 1).Single(x => x.Student.StudentID == s.StudentID).Note;
        n.Set(1, "वाचन छान");
        NoteRepo.SaveCells(n, [1]);
        var p = AttendanceRepo.LoadClass(s.YearID, s.Std, s.Div, 1).Single(x => x.Student.StudentID == s.StudentID).Presenty;
        p.Jun_ = 20;
        AttendanceRepo.Save(p);
        SanchikaRepo.SetValue([s], "E1", "होय");
        SanchikaRepo.SaveExtra(new StudentExtra { id = s.StudentID, student_id = s.StudentID, year_id = s.YearID, std = s.Std, div = s.Div, birth_place = "पुणे" });
        NoteBank.SetStudentMedium(s.StudentID, "en");
    }

    [Fact]
    public void AddTwoStudents_ListsThem_WithSearchAndTheInactiveFilter()
    {
        Fresh();
        var ravi = Add("Ravi More", "Sunita");
        var asha = Add("Asha Patil", "Kavita");
        Assert.Equal(("1", 1, "2", 2), (ravi.RegNo, ravi.RollNo1, asha.RegNo, asha.RollNo1));
        Assert.Equal(Ids.Student(Session.YearId, Session.Std, Session.Div, "2"), asha.StudentID);

        // Asha has no roll this term: listed, but not active (StudentsView shows her only with "inactive").
        asha.RollNo1 = null;
        StudentRepo.Update(asha);
        var all = Class();
        Assert.Equal(["Asha Patil", "Ravi More"], all.Select(s => s.StudentName).Order());
        Assert.Equal(["Ravi More"], all.Where(s => s.RollNo(Session.Sem) != null).Select(s => s.StudentName));
        Assert.Equal(["Ravi More"], StudentRepo.ActiveInClass(Session.YearId, Session.Std, Session.Div, 1).Select(s => s.StudentName));
        Assert.Equal(2, StudentRepo.ActiveInClass(Session.YearId, Session.Std, Session.Div, 2).Count);
        // The search box matches the mother's name too.
        Assert.Equal("Asha Patil", all.Single(s => s.MotherName.Contains("kavita", StringComparison.CurrentCultureIgnoreCase)).StudentName);
    }

    [Fact]
    public void EditStudent_SavesMainFormPersonalDetailsAndOwnMedium_AndARegNoChangeKeepsThem()
    {
        CultureInfo.CurrentCulture = new CultureInfo("en-US");     // a PC that reads dates month first
        Fresh();
        var s = Add("Asha Patil");
        var obc = new Caste { castCatShort = "OBC" };
        LookupRepo.SaveCaste(obc);
        s.FatherName = "Ramesh"; s.CastCat = obc.ID; s.Gender = 2; s.Dob = new DateTime(2015, 6, 5); s.Pen = "P1";
        StudentRepo.Update(s);
        SanchikaRepo.SaveExtra(new StudentExtra { id = s.StudentID, student_id = s.StudentID, year_id = s.YearID, std = s.Std, div = s.Div,
                                                  birth_place = "पुणे", adhaar = "123456789012" });
        NoteBank.SetStudentMedium(s.StudentID, "en");

        var back = StudentRepo.Get(s.StudentID)!;
        Assert.Equal(("Ramesh", true, "5/6/2015", "P1", new DateTime(2015, 6, 5)), (back.FatherName, back.IsGirl, back.BirthDate, back.Pen, back.Dob));
        // Column entry shows the birth date as Dob reads it, and what it sets Dob reads back.
        var dob = ColumnEntry.FieldOf(nameof(Student.BirthDate));
        Assert.Equal("15.06.05", ColumnEntry.Get(dob, back, new StudentExtra()));
        ColumnEntry.Set(dob, back, new StudentExtra(), "15.06.13");
        StudentRepo.Update(back);
        Assert.Equal(new DateTime(2015, 6, 13), StudentRepo.Get(s.StudentID)!.Dob);
        Assert.Equal("OBC", LookupRepo.Castes().Single(c => c.ID == back.CastCat).Short);   // the list's caste column
        Assert.Equal("पुणे", SanchikaRepo.GetExtra(s.StudentID).birth_place);
        Assert.Equal("en", NoteBank.StudentMedium(s.StudentID));
        // The notes page reads the class's own media under the same key.
        Assert.Equal("en", NoteBank.StudentMediums(s.YearID, s.Std, s.Div)[s.StudentID]);

        // A new reg no (StudentDialog.Save: ChangeRegNo, then Update) gives a new id that keeps everything.
        var id = StudentRepo.ChangeRegNo(s.StudentID, "41");
        Assert.Null(StudentRepo.Get(s.StudentID));
        Assert.Equal(("41", "Ramesh", 1), (StudentRepo.Get(id)!.RegNo, StudentRepo.Get(id)!.FatherName, StudentRepo.Get(id)!.RollNo1));
        Assert.Equal("123456789012", SanchikaRepo.GetExtra(id).adhaar);
        Assert.Equal("en", NoteBank.StudentMedium(id));
    }

    [Fact]
    public void DuplicateRegNo_AndEmptyRegNo_AreRefused()
    {
        Fresh();
        var a = Add("A");
        var b = Add("B");
        // StudentDialog.Validate refuses a reg no whose id exists; the file refuses it too.
        Assert.True(StudentRepo.Exists(Ids.Student(Session.YearId, Session.Std, Session.Div, a.RegNo)));
        Assert.ThrowsAny<SqliteException>(() => StudentRepo.Insert(new Student { YearID = a.YearID, Std = a.Std, Div = a.Div, RegNo = a.RegNo, StudentName = "C" }));
        Assert.Throws<InvalidOperationException>(() => StudentRepo.ChangeRegNo(b.StudentID, a.RegNo));
        Assert.Throws<InvalidOperationException>(() => StudentRepo.ChangeRegNo(b.StudentID, "  "));
        Assert.Equal(["A", "B"], Class().Select(s => s.StudentName));
    }

    [Fact]
    public void ColumnEntry_SetsOneColumnForTheWholeClass_AndRejectsABadValue()
    {
        Fresh();
        Add("A"); Add("B");
        var f = ColumnEntry.FieldOf(nameof(StudentExtra.adhaar));
        Assert.NotNull(ColumnEntry.Check(f, "1234-5678"));
        Assert.NotNull(ColumnEntry.Check(ColumnEntry.FieldOf(nameof(Student.RollNo1)), "-3"));

        // As ColumnEntryWindow.Save: checked, set on the model, then SaveExtra with the student's keys.
        var rows = StudentRepo.ActiveInClass(Session.YearId, Session.Std, Session.Div, Session.Sem);
        foreach (var s in rows)
        {
            var x = SanchikaRepo.GetExtra(s.StudentID) ?? new StudentExtra();
            Assert.Null(ColumnEntry.Check(f, "1234-5678-9012"));
            ColumnEntry.Set(f, s, x, "1234-5678-9012");
            (x.id, x.student_id, x.year_id, x.std, x.div) = (s.StudentID, s.StudentID, s.YearID, s.Std, s.Div);
            SanchikaRepo.SaveExtra(x);
        }
        Assert.All(rows, s => Assert.Equal("123456789012", ColumnEntry.Get(f, s, SanchikaRepo.GetExtra(s.StudentID))));
    }

    [Fact]
    public void ChangeClass_MovesTheStudentWithMarksNotesAttendanceAndSanchika()
    {
        Fresh();
        Add("A");
        var s = Add("B");
        Fill(s);
        var id = StudentRepo.ChangeClass(s.StudentID, 2, 2);

        Assert.Equal(Ids.Student(s.YearID, 2, 2, "2"), id);
        var moved = StudentRepo.Get(id)!;
        Assert.Equal((2, 2, 1, 1), (moved.Std, moved.Div, moved.RollNo1, moved.RollNo2));   // first roll of the new class
        Assert.Equal(["A"], Class().Select(x => x.StudentName));
        Assert.Equal(15, EvaluationRepo.ClassSemester(s.YearID, 2, 2, 1)[id][1].FE2);
        Assert.Equal("वाचन छान", NoteRepo.LoadClassReadOnly(s.YearID, 2, 2, 1)[id].s1);
        Assert.Equal(20, AttendanceRepo.ClassMap(s.YearID, 2, 2)[id].Jun_);
        Assert.True(SanchikaRepo.ForClass(s.YearID, 2, 2).ContainsKey(id));
        Assert.Equal("पुणे", SanchikaRepo.GetExtra(id).birth_place);
        Assert.Equal("en", NoteBank.StudentMediums(s.YearID, 2, 2)[id]);
        Assert.DoesNotContain(s.StudentID, EvaluationRepo.ClassSemester(s.YearID, s.Std, s.Div, 1).Keys);
    }

    [Fact]
    public void DeleteStudent_RemovesItsRows_AndLeavesTheOthers()
    {
        Fresh();
        var a = Add("A");
        var b = Add("B");
        Fill(a); Fill(b);
        StudentRepo.Delete(a.StudentID);

        Assert.Equal(["B"], Class().Select(x => x.StudentName));
        Assert.Equal([b.StudentID], EvaluationRepo.ClassSemester(a.YearID, a.Std, a.Div, 1).Keys);
        Assert.Equal([b.StudentID], NoteRepo.LoadClassReadOnly(a.YearID, a.Std, a.Div, 1).Keys);
        Assert.Equal([b.StudentID], AttendanceRepo.ClassMap(a.YearID, a.Std, a.Div).Keys);
        Assert.Equal([b.StudentID], SanchikaRepo.ForClass(a.YearID, a.Std, a.Div).Keys);
        Assert.Null(SanchikaRepo.GetExtra(a.StudentID));
        Assert.Null(NoteBank.StudentMedium(a.StudentID));
    }

    [Fact]
    public void RollOrder_RenumbersTheActiveStudentsInNameOrder()
    {
        Fresh();
        Add("सुनील"); Add("अमित"); Add("मीरा");
        var left = Add("गणेश");
        left.RollNo1 = null;
        StudentRepo.Update(left);

        // As StudentsView.Sort_Click: the active students, by name, under the program's culture.
        var cmp = StringComparer.Create(new CultureInfo(Views.tr.LocCulture), true);
        var active = Class().Where(s => s.RollNo(Session.Sem) != null).OrderBy(s => s.StudentName, cmp).Select(s => s.StudentID).ToList();
        StudentRepo.SetRollOrder(active, Session.Sem);

        Assert.Equal(["अमित", "मीरा", "सुनील"], StudentRepo.ActiveInClass(Session.YearId, Session.Std, Session.Div, 1).Select(s => s.StudentName));
        Assert.Equal([1, 2, 3], StudentRepo.ActiveInClass(Session.YearId, Session.Std, Session.Div, 1).Select(s => s.RollNo1!.Value));
        Assert.Null(StudentRepo.Get(left.StudentID)!.RollNo1);
    }

    [Fact]
    public void Photo_IsSetFoundMatchedRenamedWithTheRegNoAndRemoved()
    {
        Fresh();
        var s = Add("Asha");
        int y = Session.YearId;
        Assert.Null(Photos.Find(y, s));

        // PhotoView.Save: the file goes to the year's folder under the reg no.
        Directory.CreateDirectory(Photos.Folder(y));
        File.WriteAllBytes(Photos.TargetPath(y, s), [1, 2, 3]);
        Assert.Equal(Path.Combine(Photos.Folder(y), "1.jpg"), Photos.Find(y, s));

        // A new reg no renames the photo.
        var moved = StudentRepo.Get(StudentRepo.ChangeRegNo(s.StudentID, "7"))!;
        Assert.Equal(Path.Combine(Photos.Folder(y), "7.jpg"), Photos.Find(y, moved));

        // A folder of photos is matched by the students' numbers, ignoring case.
        var dir = TestDb.Folder();
        File.WriteAllBytes(Path.Combine(dir, "7.PNG"), [1]);
        File.WriteAllBytes(Path.Combine(dir, "99.png"), [1]);
        Assert.Equal(Path.Combine(dir, "7.PNG"), Photos.Match(dir, Class()).Single().Path);

        Photos.Remove(y, moved);
        Assert.Null(Photos.Find(y, moved));
    }
}
