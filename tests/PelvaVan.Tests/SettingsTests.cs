/*
 * Drives the settings page's jobs through LookupRepo and the services it calls. Each test starts
 * from TestDb.Fresh(), saves through the repository, then reads back through the same or a
 * neighbouring call. Along the way it covers the school profile, year settings and the step to the
 * next year, student defaults, teachers, divisions, subject teachers, subjects and castes. Year is
 * the academic-year ID for today, so every row the tests make belongs to the current year.
 */
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Services;
using PelvaVan.Services.Licensing;

namespace PelvaVan.Tests;

/// <summary>The settings page's jobs through LookupRepo and the services it calls, on a fresh data file.
/// (The password is in SettingsLockTests.)</summary>
public class SettingsTests
{
    static readonly int Year = AcademicYear.IdFor(DateTime.Today);

    [Fact]
    public void SchoolProfile_IsSavedAndReadBack_AndActivationAndTheSchoolListSeeTheUdise()
    {
        // Fresh returns the data file's path, which Db.ReadSchool later opens directly, as the
        // school list does.
        var file = TestDb.Fresh();
        // A UDISE must be eleven digits: ten digits fail, and so does an eleventh character that
        // is not a digit.
        Assert.False(LegacyCodes.ValidUdise("2725010010"));
        Assert.False(LegacyCodes.ValidUdise("2725010010X"));
        Assert.True(LegacyCodes.ValidUdise("27250100101"));

        LookupRepo.SaveSchool(new School { SchoolName = "ZP School", sanstha = "ZP Pune", UDISE = "27250100101", Cluster = "Kendra",
                                           Bit = "Beat 2", Block = "Haveli", District = "Pune", address = "Main road" });
        var s = LookupRepo.School();
        Assert.Equal(("ZP School", "ZP Pune", "27250100101", "Kendra", "Beat 2", "Haveli", "Pune", "Main road"),
                     (s.SchoolName, s.sanstha, s.UDISE, s.Cluster, s.Bit, s.Block, s.District, s.address));
        // Invalidate comes before the read, so Activation.Udise reflects the school just saved and
        // not an earlier value.
        Activation.Invalidate();
        Assert.Equal("27250100101", Activation.Udise);
        Assert.Equal(("ZP School", "27250100101"), (Db.ReadSchool(file)!.SchoolName, Db.ReadSchool(file)!.UDISE));
    }

    [Fact]
    public void YearSettings_AreSaved_AndTheNextYearCarriesTeachersDivisionsAndMaxima()
    {
        TestDb.Fresh();
        var y = LookupRepo.Year(Year);
        (y.hm1, y.hm2, y.resultDate, y.proCardMsg, y.bottomClass, y.topClass) = ("HM One", "HM Two", "2026-04-30", "Well done", 2, 7);
        LookupRepo.SaveYear(y);
        y = LookupRepo.Year(Year);
        // bottomClass and topClass come back as nullable ints, hence .Value.
        Assert.Equal(("HM One", "HM Two", "2026-04-30", "Well done", 2, 7), (y.hm1, y.hm2, y.resultDate, y.proCardMsg, y.bottomClass!.Value, y.topClass!.Value));

        var t = new Teacher { TeacherName = "Old Teacher", YearID = Year, Gender = 2 };
        LookupRepo.SaveTeacher(t);
        LookupRepo.SaveStdDiv(new StdDiv { YearID = Year, Std = 3, Div = 1, DivLabel = "A", TeacherID_1 = t.TeacherID, Medium = "semi" });
        // SuggestMax gives the maximum row for std 3, div 1, term 1, subject 4; only FE1 is
        // changed before saving.
        var max = EvaluationRepo.SuggestMax(Year, 3, 1, 1, 4);
        max.FE1 = 40;
        EvaluationRepo.SaveMax(max);

        // AddNextYear returns the new year's ID, here one more than the current one.
        var next = LookupRepo.AddNextYear();
        Assert.Equal(Year + 1, next);
        var copy = Assert.Single(LookupRepo.Teachers(next));
        Assert.Equal(("Old Teacher", 2), (copy.TeacherName, copy.Gender!.Value));
        Assert.NotEqual(t.TeacherID, copy.TeacherID);
        var sd = Assert.Single(LookupRepo.StdDivs(next));
        Assert.Equal((3, 1, "A", copy.TeacherID, "semi"), (sd.Std, sd.Div, sd.DivLabel, sd.TeacherID_1!.Value, sd.Medium));
        // The maximum is carried over under the same class, term and subject.
        Assert.Equal(40, EvaluationRepo.GetMax(next, 3, 1, 1, 4)!.FE1);
        Assert.Equal((2, 7), (LookupRepo.Year(next).bottomClass!.Value, LookupRepo.Year(next).topClass!.Value));
        // The old year keeps its own single teacher, so the copy does not move it.
        Assert.Single(LookupRepo.Teachers(Year));
    }

    [Fact]
    public void StudentDefaults_FillOnlyBlankFields_EachWithItsOwnValue()
    {
        TestDb.Fresh();
        // "blank" has none of the default fields; "filled" already has a mother tongue and a
        // father's work.
        var (blank, filled) = (new Student { YearID = Year, Std = 1, Div = 1, RegNo = "1", StudentName = "Blank" },
                               new Student { YearID = Year, Std = 1, Div = 1, RegNo = "2", StudentName = "Filled", MotherTongue = "हिंदी", FatherWork = "शेती" });
        StudentRepo.Insert(blank);
        StudentRepo.Insert(filled);

        // Arguments in the order the asserts read them: mother tongue, medium, address, father's
        // work, mother's work.
        LookupRepo.SaveStudentDefaults("मराठी", "mr", "पुणे", "नोकरी", "गृहिणी");

        (blank, filled) = (StudentRepo.Get(blank.StudentID)!, StudentRepo.Get(filled.StudentID)!);
        Assert.Equal(("मराठी", "mr", "पुणे", "नोकरी", "गृहिणी"), (blank.MotherTongue, blank.Medium, blank.Address, blank.FatherWork, blank.MotherWork));
        // Filled keeps its own two values and takes the other three from the defaults.
        Assert.Equal(("हिंदी", "mr", "पुणे", "शेती", "गृहिणी"), (filled.MotherTongue, filled.Medium, filled.Address, filled.FatherWork, filled.MotherWork));
        // What the settings boxes show again: the first student's tongue and medium, the latest works.
        Assert.Equal(("मराठी", "mr", "पुणे", "शेती", "गृहिणी"), LookupRepo.StudentDefaults());
    }

    [Fact]
    public void Teacher_IsAddedEditedAndDeleted_WithItsClassAndSubjectAssignments()
    {
        TestDb.Fresh();
        var (a, b) = (new Teacher { TeacherName = "A", YearID = Year, Gender = 1 }, new Teacher { TeacherName = "B", YearID = Year, Gender = 2 });
        LookupRepo.SaveTeacher(a);
        LookupRepo.SaveTeacher(b);
        a.TeacherName = "A Patil";
        LookupRepo.SaveTeacher(a);
        Assert.Equal(["A Patil", "B"], LookupRepo.Teachers(Year).Select(x => x.TeacherName));
        // Genders() has an entry for b's gender (2) with non-empty text.
        Assert.Contains(LookupRepo.Genders(), g => g.ID == b.Gender && g.Text.Length > 0);

        LookupRepo.SaveStdDiv(new StdDiv { YearID = Year, Std = 4, Div = 1, TeacherID_1 = a.TeacherID, TeacherID_2 = b.TeacherID });
        LookupRepo.SaveSubjectTeacher(Year, 4, 1, 1, a.TeacherID, null);
        LookupRepo.SaveSubjectTeacher(Year, 4, 1, 3, b.TeacherID, a.TeacherID);
        LookupRepo.SaveSubjectTeacher(Year, 4, 1, 4, b.TeacherID, null);
        // a is removed from subjects 1 and 3 even though subject 3 also names b, so only subject 4
        // stays; the division clears TeacherID_1 and keeps b as TeacherID_2.
        LookupRepo.DeleteTeacher(a.TeacherID);

        Assert.Equal(["B"], LookupRepo.Teachers(Year).Select(x => x.TeacherName));
        Assert.Equal([4], LookupRepo.SubjectTeachers(Year, 4, 1).Keys);
        var sd = LookupRepo.StdDiv(Year, 4, 1);
        Assert.Null(sd.TeacherID_1);
        Assert.Equal(b.TeacherID, sd.TeacherID_2);
    }

    [Fact]
    public void Division_IsAddedSavedWithItsMediumAndDeleted()
    {
        TestDb.Fresh();
        // A division saved with only std and div, then read back by StdDiv to be edited.
        LookupRepo.SaveStdDiv(new StdDiv { YearID = Year, Std = 5, Div = 2 });
        var sd = LookupRepo.StdDiv(Year, 5, 2);
        (sd.DivLabel, sd.Medium) = ("ब", "en");
        LookupRepo.SaveStdDiv(sd);
        sd = Assert.Single(LookupRepo.StdDivs(Year));
        Assert.Equal((5, 2, "ब", "en"), (sd.Std, sd.Div, sd.DivLabel, sd.Medium));
        Assert.Equal([2], LookupRepo.Divisions(Year, 5));

        // Deletion goes by StdDivID, not by std and div.
        LookupRepo.DeleteStdDiv(sd.StdDivID);
        Assert.Empty(LookupRepo.StdDivs(Year));
    }

    [Fact]
    public void SubjectTeachers_AreReplacedClearedAndNamedPerTerm()
    {
        TestDb.Fresh();
        var (a, b) = (new Teacher { TeacherName = "A", YearID = Year }, new Teacher { TeacherName = "B", YearID = Year });
        LookupRepo.SaveTeacher(a);
        LookupRepo.SaveTeacher(b);
        LookupRepo.SaveSubjectTeacher(Year, 2, 1, 1, a.TeacherID, null);
        // A second save for the same subject replaces the pair instead of adding a row.
        LookupRepo.SaveSubjectTeacher(Year, 2, 1, 1, a.TeacherID, b.TeacherID);
        LookupRepo.SaveSubjectTeacher(Year, 2, 1, 3, b.TeacherID, null);
        LookupRepo.SaveSubjectTeacher(Year, 2, 1, 4, b.TeacherID, null);
        // Saving two nulls removes subject 4, so only subjects 1 and 3 remain.
        LookupRepo.SaveSubjectTeacher(Year, 2, 1, 4, null, null);

        Assert.Equal((a.TeacherID, b.TeacherID), LookupRepo.SubjectTeachers(Year, 2, 1)[1]);
        // Keys are sorted before comparing, so the order SubjectTeachers returns is not relied on.
        Assert.Equal([1, 3], LookupRepo.SubjectTeachers(Year, 2, 1).Keys.Order());
        Assert.Equal("A", LookupRepo.SubjectTeacherNames(Year, 2, 1, 1)[1]);
        // Term 2 names the second teacher: B for subject 1; subject 3 has no second, so it shows
        // its first, also B.
        Assert.Equal(("B", "B"), (LookupRepo.SubjectTeacherNames(Year, 2, 1, 2)[1], LookupRepo.SubjectTeacherNames(Year, 2, 1, 2)[3]));
    }

    [Fact]
    public void Subject_IsSavedWithItsClasses_AndTakesAClassOwnName()
    {
        TestDb.Fresh();
        // Hindi (ID 2) starts off for std 4.
        var hindi = LookupRepo.Subjects().Single(s => s.SubjectID == 2);
        Assert.DoesNotContain(LookupRepo.SubjectsFor(4), s => s.SubjectID == 2);
        hindi.SetAppliesTo(4, true);
        hindi.ShortSubjectName = "Hindi";
        LookupRepo.SaveSubject(hindi);
        Assert.Equal("Hindi", LookupRepo.SubjectsFor(4).Single(s => s.SubjectID == 2).Name);
        Assert.DoesNotContain(LookupRepo.SubjectsFor(3), s => s.SubjectID == 2);

        // The padded name is stored trimmed and used as Name and CardName(4) for std 4 only; std 5
        // keeps "Hindi".
        LookupRepo.SaveSubjectStdName(4, 2, " राष्ट्रभाषा ", "हिंदी टीप");
        var own = LookupRepo.SubjectsFor(4).Single(s => s.SubjectID == 2);
        Assert.Equal(("राष्ट्रभाषा", "राष्ट्रभाषा", "हिंदी टीप"), (own.Name, own.CardName(4), own.SubNameNote));
        Assert.Equal("Hindi", LookupRepo.SubjectsFor(5).Single(s => s.SubjectID == 2).Name);

        // A blank name with a null note removes std 4's own-name row.
        LookupRepo.SaveSubjectStdName(4, 2, " ", null);
        Assert.Empty(LookupRepo.SubjectStdNames(4));
    }

    [Fact]
    public void Caste_IsAddedSavedAndDeleted_ButOneInUseIsCounted()
    {
        TestDb.Fresh();
        var c = new Caste { castCatWord = "इतर", castCatShort = "OTH", castCat = "Other" };
        LookupRepo.SaveCaste(c);
        // On a fresh file the first caste saved gets ID 1.
        Assert.Equal(1, c.ID);
        c.castCatShort = "OT";
        LookupRepo.SaveCaste(c);
        Assert.Equal(("इतर", "OT", "Other"), LookupRepo.CasteRows().Where(x => x.ID == 1).Select(x => (x.castCatWord, x.castCatShort, x.castCat)).Single());
        Assert.Equal("OT", LookupRepo.Castes().Single(x => x.ID == 1).Short);

        // Both students use caste 9 but sit in different classes; CasteUseCount counts both.
        StudentRepo.Insert(new Student { YearID = Year, Std = 1, Div = 1, RegNo = "1", StudentName = "S", CastCat = 9 });
        StudentRepo.Insert(new Student { YearID = Year, Std = 2, Div = 1, RegNo = "2", StudentName = "T", CastCat = 9 });
        Assert.Equal((2, 0), (LookupRepo.CasteUseCount(9), LookupRepo.CasteUseCount(1)));
        // Caste 1 has no students, so deleting it is expected to remove its row.
        LookupRepo.DeleteCaste(1);
        Assert.DoesNotContain(LookupRepo.CasteRows(), x => x.ID == 1);
    }
}
