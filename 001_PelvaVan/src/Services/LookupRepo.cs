using System;
using System.Collections.Generic;
using System.Linq;
using PelvaVan.Data;
using PelvaVan.Models;
using Dapper;

namespace PelvaVan.Services;

/// <summary>The classI-XII list, grades, genders and castes.</summary>
public static class LookupRepo
{
    // ---- classI-XII list ----
    // CLASS_MASTER, ordered as the WinForms classTable DataTable is.
    public static List<ClassInfo> Classes()
    {
        using var c = Db.Connect();
        return c.Query<ClassInfo>(
            "select ID, classText, ClassTextGuj from CLASS_MASTER order by ID COLLATE NOCASE").ToList();
    }

    /// <summary>Display name for a class number; the number itself when the
    /// class is not in the list.</summary>
    public static string ClassName(int std) =>
        Classes().FirstOrDefault(c => c.ID == std)?.classText ?? std.ToString();

    // ---- Grade ----
    // grade1 rows: Grd, GroomName, GJrSrCollege.
    public static List<Grade> Grades()
    {
        using var c = Db.Connect();
        return c.Query<Grade>("select Grd as ID, GroomName as gradeText, GJrSrCollege as marks from grade1").ToList();
    }

    // ---- Gender ----
    // GENDER table.
    public static List<Lookup> Genders()
    {
        using var c = Db.Connect();
        return c.Query<Lookup>("select ID, GenderName as Text, GenderName as Short from GENDER order by ID").ToList();
    }

    // ---- Caste ----
    // CASTE table.
    public static List<Lookup> Castes()
    {
        using var c = Db.Connect();
        return c.Query<Lookup>("select ID, CASTETEXT as Text, CASTEBELONG as Short from CASTE order by ID").ToList();
    }

    public static List<Caste> CasteRows()
    {
        using var c = Db.Connect();
        return c.Query<Caste>(
            "select ID, CASTETEXT as castCatWord, CASTEBELONG as castCatShort, CASTEBELONGGUJ as castCat " +
            "from CASTE order by ID").ToList();
    }

    /// <summary>Upserts one CASTE row (FrmMasterCaste.cs SaveRecord).</summary>
    public static void SaveCaste(Caste c)
    {
        using var conn = Db.Connect();
        // An id of 0 marks a new caste, numbered one above the current highest, or 1 for an empty
        // table. A non-zero id replaces the whole row.
        if (c.ID == 0)
            c.ID = (conn.ExecuteScalar<int?>("select coalesce(max(ID),0) from CASTE") ?? 0) + 1;
        conn.Execute(
            "insert or replace into CASTE (ID, CASTETEXT, CASTEBELONG, CASTEBELONGGUJ) " +
            "values (@ID, @castCatWord, @castCatShort, @castCat)", c);
    }

    /// <summary>How many students have this caste.</summary>
    public static int CasteUseCount(int id)
    {
        using var c = Db.Connect();
        return c.ExecuteScalar<int>("select count(*) from drarinix_students where CastCat = @id", new { id });
    }

    /// <summary>Deletes a CASTE row. FrmMasterCaste.cs (delete button).</summary>
    public static void DeleteCaste(int id)
    {
        using var c = Db.Connect();
        // Students that use this id are not touched. CasteUseCount is there to check first.
        c.Execute("delete from CASTE where ID = @id", new { id });
    }

    // ---- Subject ----
    // CLASS_SUBJECT rows, SubjectId asc. If std is given, the subjects take
    // the names an admin typed for the class in SUBJECT_STD_NAME.
    public static List<Subject> Subjects(int? std = null)
    {
        using var c = Db.Connect();
        var list = c.Query<Subject>(
            "select SUBJECT_ID as SubjectID, ShortSubjectName, SubjectName, SubNameNote, CD, SubPcard678, SubPcard3, " +
            "SubPcard1245, SubHeader31, Subject_HEADER, subject_note_span, SemBitNumber, " +
            "IsPresentation, ShowInQuarter, Std1, std2, Std3, Std4, Std5, std6, std7, std8, FE, SE " +
            "from CLASS_SUBJECT_GEN order by SUBJECT_ID").ToList();
        // Per-class names are applied only when a class is given. Without one, every subject keeps
        // its fixed names.
        if (std != null)
        {
            // ToDictionary throws if one class has two rows for the same subject.
            var names = c.Query<SubjectStdName>(
                "select SubjectID, Name, NoteName from SUBJECT_STD_NAME where Std = @std",
                new { std }).ToDictionary(n => n.SubjectID);

            foreach (var s in list)
                if (names.TryGetValue(s.SubjectID, out var n)) ApplyName(s, n);
        }
        return list;
    }

    /// <summary>The subjects one class chose (SuArr bits), in id order.</summary>
    public static List<Subject> SubjectsFor(int std) =>
        Subjects(std).Where(s => s.SubjectID < 10 && s.AppliesTo(std)).ToList();

    // When the admin typed a name for the class, that name replaces the
    // fixed one on the card.
    private static void ApplyName(Subject s, SubjectStdName n)
    {
        if (!string.IsNullOrWhiteSpace(n.Name))
        {
            // A non-blank Name replaces every printed variant at once. Assigning NoteName
            // afterwards lets it override the SubNameNote set here. Reversing the two steps would
            // lose the NoteName.
            s.ShortSubjectName = s.SubjectName = s.SubNameNote =
            s.SubPCard3 = s.SubPCard678 = s.SubPCard1245 = n.Name.Trim();
        }
        if (!string.IsNullOrWhiteSpace(n.NoteName))
            s.SubNameNote = n.NoteName.Trim();
    }

    // ---- Subject name per class, SUBJECT_STD_NAME ----

    /// <summary>The names one class gave the fixed subjects.</summary>
    public static Dictionary<int, SubjectStdName> SubjectStdNames(int std)
    {
        using var c = Db.Connect();
        return c.Query<SubjectStdName>(
            "select SubjectID, Name, NoteName from SUBJECT_STD_NAME where Std = @std",
            new { std }).ToDictionary(n => n.SubjectID);
    }

    /// <summary>Saves one subject's name(s) for one class; both names empty ⇒
    /// the row is removed, so the subject falls back to its built-in name.</summary>
    public static void SaveSubjectStdName(int std, int subjectId, string? name, string? noteName)
    {
        // Whitespace-only input counts as empty, so it deletes the row rather than storing a blank
        // name.
        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        noteName = string.IsNullOrWhiteSpace(noteName) ? null : noteName.Trim();
        using var c = Db.Connect();
        if (name == null && noteName == null)
        {
            c.Execute("delete from SUBJECT_STD_NAME where Std = @std and SubjectID = @subjectId",
                new { std, subjectId });
            return;
        }
        c.Execute(
            "insert or replace into SUBJECT_STD_NAME (Std, SubjectID, Name, NoteName) " +
            "values (@std, @subjectId, @name, @noteName)",
            new { std, subjectId, name, noteName });
    }

    /// <summary>Component labels: the stored ComponentName for each component
    /// when it is not blank, otherwise the built-in Gujarati default.</summary>
    public static string[] ComponentNames()
    {
        using var c = Db.Connect();
        // ToDictionary throws if two stored rows share a Name.
        var map = c.Query<(string k, string v)>(
                "select Name as k, ComponentName as v from CLASS_MASTER_GEN_CARD_RAW_C")
            .ToDictionary(x => x.k, x => x.v);
        string[] keys = { "કર્મ", "જ્ઞાન વ્યાવહારિક", "જીવનની આવડત", "ચિત્ર સજ્જતા", "કૌશલ્ય",
                          "મૂલ્યો", "વિકાસ પ્રગતિ શ્રેણી", "મુલ્યાકન પ્રવૃત્તિ", "વલણ", "સ્વાસ્થ્ય", "કુલ ગુણ" };
        // The result always has eleven labels in the order of keys. A missing or blank stored
        // label falls back to the key itself.
        return keys.Select(k => map.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v : k).ToArray();
    }

    /// <summary>Upserts one CLASS_SUBJECT_GEN row (FrmMasterSubject.cs SaveRecord).</summary>
    public static void SaveSubject(Subject s)
    {
        using var c = Db.Connect();
        c.Execute(
            "insert or replace into CLASS_SUBJECT_GEN (SUBJECT_ID, ShortSubjectName, SubjectName, " +
            "SubNameNote, SubPcard678, SubPcard3, SubPcard1245, Std1, std2, Std3, Std4, Std5, std6, std7, std8, FE, SE) " +
            "values (@SubjectID, @ShortSubjectName, @SubjectName, @SubNameNote, @SubPCard678, " +
            "@SubPCard3, @SubPCard1245, @Std1, @std2, @Std3, @Std4, @Std5, @std6, @std7, @std8, @FE, @SE)", s);
    }

    // ---- School ----
    // school holds a single row.
    public static School School()
    {
        using var c = Db.Connect();
        // The row with the lowest id comes back. An empty table gives a new School, never null.
        return c.QueryFirstOrDefault<School>(
            "select id as ID, udise_code as UDISE, sanstha, name as SchoolName, Cluster, Bit, Block, District, address " +
            "from school order by id limit 1") ?? new School();
    }

    /// <summary>Upserts the school row.</summary>
    public static void SaveSchool(School s)
    {
        using var c = Db.Connect();
        c.Execute(
            "insert or ignore into school (id) values (@ID); update school set udise_code = coalesce(@UDISE, ''), " +
            "sanstha = @sanstha, name = @SchoolName, Cluster = @Cluster, Bit = @Bit, Block = @Block, District = @District, " +
            "address = @address where id = @ID", s);
    }
    // ---- YEARINFO, per-year class range ----
    // YEARINFO holds the bottom/top classes of each year.

    /// <summary>The YEARINFO rows, ordered by yearStartYear.</summary>
    public static List<YearInfo> Years()
    {
        using var c = Db.Connect();
        return c.Query<YearInfo>(
            "select YearID, yearStartYear, bottomClass, topClass, hm1, hm2, proCardMsg, proCardDate, resultDate, IsFinal from YEARINFO order by yearStartYear").ToList();
    }

    /// <summary>One year's YEARINFO row, defaulting bottomClass/topClass to
    /// 1 and 8 when that year has no row yet.</summary>
    public static YearInfo Year(int yearId)
    {
        using var c = Db.Connect();
        // The 1 to 8 default is only returned, not saved.
        return c.QueryFirstOrDefault<YearInfo>(
            "select YearID, yearStartYear, bottomClass, topClass, hm1, hm2, proCardMsg, proCardDate, resultDate, IsFinal from YEARINFO where YearID = @yearId",
            new { yearId }) ?? new YearInfo { YearID = yearId, bottomClass = 1, topClass = 8 };
    }

    /// <summary>Upserts one YEARINFO row.</summary>
    public static void SaveYear(YearInfo y)
    {
        using var c = Db.Connect();
        c.Execute(
            "insert or replace into YEARINFO (YearID, yearStartYear, bottomClass, topClass, hm1, hm2, proCardMsg, proCardDate, " +
            "resultDate, IsFinal) values (@YearID, @yearStartYear, @bottomClass, @topClass, @hm1, @hm2, @proCardMsg, " +
            "@proCardDate, @resultDate, @IsFinal)", y);
    }

    /// <summary>Adds the year after the newest one in YEARINFO (or after last
    /// year when there is none) and carries the previous year's teachers,
    /// divisions and evaluation maxima forward, all in one transaction.
    /// Returns the new YearID.</summary>
    public static int AddNextYear()
    {
        // next is set inside the transaction callback and read only after it returns.
        var next = 0;
        Db.InTransaction((c, tx) =>
        {
            // With YEARINFO empty, default_ is the year before today's academic year, so the new
            // year becomes the current one. Otherwise it is always the newest stored YearID plus
            // one, even if later years were never filled in.
            var default_ = c.ExecuteScalar<int?>("select max(YearID) from YEARINFO", transaction: tx)
                ?? AcademicYear.IdFor(DateTime.Today) - 1;

            next = default_ + 1;
            var start = AcademicYear.StartYear(next);
            // This copies the previous year's class range. The select yields no row when the
            // previous year has no YEARINFO row, and then the insert-or-ignore below supplies
            // classes 1 to 8. The copy must run first, because insert-or-ignore never overwrites
            // it. yearStartYear is the text of start + 1 followed by "06": a start of 2024 stores
            // "202506".
            c.Execute(
                "insert or replace into YEARINFO (YearID, yearStartYear, bottomClass, topClass) " +
                "select @next, @end, bottomClass, topClass from YEARINFO where YearID = @default_",
                new { next, default_, end = $"{start + 1}06" }, tx);

            c.Execute("insert or ignore into YEARINFO (YearID, bottomClass, topClass) " +
                      "values (@next, 1, 8)", new { next }, tx);

            // The previous year's staff get new ids in the new year; the map
            // lets the divisions keep their class teachers.
            var teachers = c.Query<Teacher>(
                "select TeacherID, TeacherName, Gender from TEACHER_GEN where YearID = @yearId order by TeacherID",
                new { yearId = default_ }, tx).ToList();
            // The max is taken over every year, not just default_, because TeacherID is shared by
            // all years. With a max of 40 and three teachers, the copies get 41, 42 and 43, in old
            // TeacherID order.
            var id = c.ExecuteScalar<int?>("select coalesce(max(TeacherID),0) from TEACHER_GEN", transaction: tx) ?? 0;
            var newIds = new Dictionary<int, int>();
            foreach (var t in teachers)
            {
                newIds[t.TeacherID] = ++id;
                c.Execute(
                    "insert into TEACHER_GEN (TeacherID, TeacherName, YearID, Gender) " +
                    "values (@id, @TeacherName, @next, @Gender)",
                    new { id, t.TeacherName, next, t.Gender }, tx);
            }

            foreach (var sd in c.Query<StdDiv>(
                "select StdDivID, YearID, Std, DIV, DivLabel, TeacherID_1, TeacherID_2, Medium from STD_DIV where YearID = @yearId",
                new { yearId = default_ }, tx).ToList())
            {
                // A class teacher whose old id is not among the previous year's teachers is
                // carried as null, not as the old id.
                c.Execute(
                    "insert or replace into STD_DIV (StdDivID, YearID, Std, DIV, DivLabel, TeacherID_1, TeacherID_2, Medium) " +
                    "values (@id, @next, @Std, @Div, @DivLabel, @t1, @t2, @Medium)",
                    new
                    {
                        id = Ids.StdDiv(next, sd.Std, sd.Div), next, sd.Std, sd.Div, sd.DivLabel, sd.Medium,
                        t1 = sd.TeacherID_1 is int old1 && newIds.TryGetValue(old1, out var new1) ? new1 : (int?)null,
                        t2 = sd.TeacherID_2 is int old2 && newIds.TryGetValue(old2, out var new2) ? new2 : (int?)null,
                    }, tx);
            }

            foreach (var m in c.Query<EvalMax>(
                "select * from EVALUATION_MAX where YearID = @yearId",
                new { yearId = default_ }, tx).ToList())
            {
                // The old StdDivID is read as the old year id's digits, then one character of
                // class, then the rest as the division. With a two-digit year id, "2435" gives
                // class 3 and division 5. Only the shape of the id is relied on here, not the year
                // id's value.
                var prefix = default_.ToString().Length;
                var stdDivId = Ids.StdDiv(next, int.Parse(m.StdDivID.Substring(prefix, 1)),
                    int.Parse(m.StdDivID.Substring(prefix + 1)));
                m.YearID = next;
                m.StdDivID = stdDivId;
                // The evaluation id is rebuilt from the new StdDivID, so the copied row gets its
                // own key in the new year instead of replacing the old year's row.
                m.EvluationID = Ids.EvalMax(stdDivId, m.Semister, m.SubjectID);
                EvaluationRepo.Save(c, m, tx);
            }

            // This gives the new year an empty working-days row. An existing row is kept.
            c.Execute("insert or ignore into SCHOOL_YEAR_COMPLATION (YearID) values (@next)", new { next }, tx);
        });
        return next;
    }

    /// <summary>Divisions of one class that exist in the database; [1] when none.</summary>
    public static List<int> Divisions(int yearId, int std)
    {
        using var c = Db.Connect();
        // The union with Student makes a division that has students but no STD_DIV row still show
        // up.
        var divs = c.Query<int>("select distinct DIV from STD_DIV where YearID = @yearId and Std = @std",
                new { yearId, std })
            .Union(c.Query<int>("select Div from drarinix_students where YearID = @yearId and Std = @std",
                new { yearId, std }))
            .Distinct().OrderBy(d => d).ToList();
        // With no rows at all, division 1 is offered.
        return divs.Count > 0 ? divs : [1];
    }

    /// <summary>Every (std, div) that exists in STD_DIV or Student for one
    /// year, divisions grouped by class in ascending order.</summary>
    public static Dictionary<int, List<int>> DivisionsByStd(int yearId)
    {
        using var c = Db.Connect();
        // SQLite returns integers as Int64, hence the long tuple and the casts. Classes with no
        // rows are absent here, unlike Divisions, which never returns an empty list.
        return c.Query<(long s, long d)>(
                "select Std, DIV from STD_DIV where YearID = @yearId " +
                "union select Std as s, Div as d from drarinix_students where YearID = @yearId",
                new { yearId })
            .GroupBy(r => (int)r.s)
            .ToDictionary(g => g.Key, g => g.Select(r => (int)r.d)
                .Distinct().OrderBy(d => d).ToList());
    }

    public static StdDiv StdDiv(int yearId, int std, int div)
    {
        using var c = Db.Connect();
        // A missing division comes back as an unsaved object with its computed id, never null.
        return c.QueryFirstOrDefault<StdDiv>(
            "select StdDivID, YearID, Std, DIV, DivLabel, TeacherID_1, TeacherID_2, Rsd1, Rsd2, Rsd3, " +
            "Rsd4, Rsd5, ClassEvaluation_AttachmentPath, Medium FROM STD_DIV where StdDivID = @id",
            new { id = Ids.StdDiv(yearId, std, div) }) ?? new StdDiv
            { StdDivID = Ids.StdDiv(yearId, std, div), YearID = yearId, Std = std, Div = div };
    }

    public static List<StdDiv> StdDivs(int yearId)
    {
        using var c = Db.Connect();
        return c.Query<StdDiv>(
            "select StdDivID, YearID, Std, DIV, DivLabel, TeacherID_1, TeacherID_2, Rsd1, Rsd2, Rsd3, " +
            "Rsd4, Rsd5, ClassEvaluation_AttachmentPath, Medium FROM STD_DIV where YearID = @yearId",
            new { yearId }).ToList();
    }

    public static void SaveStdDiv(StdDiv sd)
    {
        // The id is always recomputed from year, class and division. Changing Std or Div writes a
        // row under a new id, and the row under the old id stays.
        sd.StdDivID = Ids.StdDiv(sd.YearID, sd.Std, sd.Div);
        using var c = Db.Connect();
        c.Execute(
            "insert or replace into STD_DIV (StdDivID, YearID, Std, DIV, DivLabel, TeacherID_1, TeacherID_2, Medium) " +
            "values (@StdDivID, @YearID, @Std, @Div, @DivLabel, @TeacherID_1, @TeacherID_2, @Medium)", sd);
    }
    public static void DeleteStdDiv(string stdDivId)
    {
        using var c = Db.Connect();
        c.Execute("delete from STD_DIV where StdDivID = @stdDivId", new { stdDivId });
    }

    // ---- TEACHER ----
    // TEACHER_GEN, rows per year.

    /// <summary>One year's teachers, by TeacherID.</summary>
    public static List<Teacher> Teachers(int yearId)
    {
        using var c = Db.Connect();
        return c.Query<Teacher>(
            "select TeacherID, YearID, Gender, TeacherNo, TeacherName, CasteID, Subject_3_Way, Subject_2_Way, Residenc, " +
            "BooksTeach, Qualification, SubjectForPc1245_1, SubjectForPc1245_2, SubjectForPc1245_3, " +
            "IndustrialTitle, Designation, Designation_Second, Designation_Third, GoodYear, " +
            "AddressForce1, Address1, Address2, City, Pin, Ph, Ph2, Ph3, PhStd1, PhStd2, Ph2Std1, Ph2Std2, " +
            "Ph3Std1, Ph3Std2, payScale, pay, " +
            "postGradPassBoardUniversityYear1, postGradPassCollegName1, " +
            "postGradScore1, postGradClassWithDistinction1, postGradSubject1, postGradFresh1, " +
            "postGradPassBoardUniversityYear2, postGradPassCollegName2, " +
            "postGradScore2, postGradClassWithDistinction2, postGradSubject2, " +
            "postGradFresh2, postGradPassBoardUniversityYear3, postGradPassCollegName3, " +
            "postGradScore3, postGradClassWithDistinction3, postGradSubject3, postGradFresh3, " +
            "postGradPassBoardUniversityYear4, postGradPassCollegName4, " +
            "postGradScore4, postGradClassWithDistinction4, postGradSubject4, postGradFresh4 " +
            "from TEACHER_GEN where YearID = @yearId order by TeacherID", new { yearId }).ToList();
    }

    /// <summary>Inserts a new teacher with the next free TeacherID, or
    /// overwrites an existing row in place for an edit.</summary>
    public static void SaveTeacher(Teacher t)
    {
        using var c = Db.Connect();
        // An id of 0 marks a new teacher. The next id is one above the highest in any year, and 1
        // when the table is empty.
        if (t.TeacherID == 0)
            t.TeacherID = (c.ExecuteScalar<int?>("select coalesce(max(TeacherID),0) from TEACHER_GEN") ?? 0) + 1;
        c.Execute(
            "insert or replace into TEACHER_GEN (TeacherID, TeacherName, YearID, Gender) " +
            "values (@TeacherID, @TeacherName, @YearID, @Gender)", t);
    }

    /// <summary>FrmMasterTeacher.cs (delete button) - also removes the
    /// subject assignments that reference this teacher.</summary>
    public static void DeleteTeacher(int teacherId)
    {
        using var c = Db.Connect();
        // References are cleared before the teacher row is deleted, so no assignment, division or
        // result row keeps pointing at the removed id.
        c.Execute("delete from SUBJECT_TEACHER where DIV_SubjectTeacher = @teacherId or DIV_SubjectTeacher2 = @teacherId", new { teacherId });
        c.Execute("update STD_DIV set TeacherID_1 = NULL where TeacherID_1 = @teacherId", new { teacherId });
        c.Execute("update STD_DIV set TeacherID_2 = NULL where TeacherID_2 = @teacherId", new { teacherId });
        c.Execute("update STD_RES set TeacherID = NULL where TeacherID = @teacherId", new { teacherId });
        c.Execute("delete from TEACHER_GEN where TeacherID = @teacherId", new { teacherId });
    }

    /// <summary>SUBJECT_TEACHER rows of one class division, by SubjectID
    /// (the first row per subject).</summary>
    public static Dictionary<int, (int? T1, int? T2)> SubjectTeachers(int yearId, int std, int div)
    {
        using var c = Db.Connect();
        // If a (class, division, subject) has several rows, only the first returned is used.
        return c.Query<(int s, int? t1, int? t2)>(
                "select DIV_SubjectID, DIV_SubjectTeacher, DIV_SubjectTeacher2 from SUBJECT_TEACHER " +
                "where YearID = @yearId and STD_NO = @std and DIV_NO = @div",
                new { yearId, std, div })
            .GroupBy(r => r.s)
            .ToDictionary(g => g.Key, g => (g.First().t1, g.First().t2));
    }

    /// <summary>Replaces the SUBJECT_TEACHER row for one (year, std, div, subject);
    /// with no teacher given, the row is only removed.</summary>
    public static void SaveSubjectTeacher(int yearId, int std, int div, int subjectId, int? t1, int? t2)
    {
        using var c = Db.Connect();
        // The old row is always removed first, so clearing both teachers leaves no row.
        c.Execute(
            "delete from SUBJECT_TEACHER where YearID = @yearId and STD_NO = @std and DIV_NO = @div " +
            "and DIV_SubjectID = @subjectId",
            new { yearId, std, div, subjectId });
        if (t1 == null && t2 == null) return;
        c.Execute(
            "insert into SUBJECT_TEACHER (SubjectTeacherID, DIV_SubjectID, YearID, STD_NO, DIV_NO, DIV_SubjectTeacher, " +
            "DIV_SubjectTeacher2) values (@id, @subjectId, @yearId, @std, @div, @t1, @t2)",
            new { id = $"{yearId}{std}{div}_{subjectId}", subjectId, yearId, std, div, t1, t2 });
    }

    public static Dictionary<int, string> SubjectTeacherNames(int yearId, int std, int div, int sem)
    {
        var names = Teachers(yearId).ToDictionary(c => c.TeacherID, c => c.TeacherName ?? "");
        var result = new Dictionary<int, string>();
        foreach (var (subjectId, (t1, t2)) in SubjectTeachers(yearId, std, div))
        {
            // ?? binds tighter than ?:, so semester 1 uses t1 only. Any other semester uses t2, or
            // t1 when t2 is null. Subjects whose teacher is unknown or has a blank name are left
            // out of the result.
            var id = sem == 1 ? t1 : t2 ?? t1;
            if (id != null && names.TryGetValue(id.Value, out var n) && !string.IsNullOrWhiteSpace(n))
                result[subjectId] = n;
        }
        return result;
    }

    /// <summary>The class teacher for this year and semester; a semester
    /// other than 1 falls back to the semester-1 teacher.</summary>
    public static string? ClassTeacherName(int yearId, int std, int div, int sem)
    {
        var sd = StdDiv(yearId, std, div);
        // Same precedence as in SubjectTeacherNames: semester 1 uses TeacherID_1 only. Other
        // semesters fall back from TeacherID_2 to TeacherID_1.
        var id = sem == 1 ? sd.TeacherID_1 : sd.TeacherID_2 ?? sd.TeacherID_1;
        if (id == null) return null;
        using var c = Db.Connect();
        return c.QueryFirstOrDefault<string>("select TeacherName from TEACHER_GEN where TeacherID = @id",
            new { id });
    }

    /// <summary>Whether the class teacher is female — <c>Gender=2</c> or a
    /// name starting with <c>ક</c>.</summary>
    public static bool ClassTeacherIsFemale(int yearId, int std, int div, int sem)
    {
        var sd = StdDiv(yearId, std, div);
        var id = sem == 1 ? sd.TeacherID_1 : sd.TeacherID_2 ?? sd.TeacherID_1;
        if (id == null) return false;
        using var c = Db.Connect();
        var t = c.QueryFirstOrDefault<Teacher>(
            "select TeacherID, YearID, Gender, TeacherNo, TeacherName, CasteID, Subject_3_Way, Subject_2_Way, Residenc, " +
            "BooksTeach, Qualification, SubjectForPc1245_1, SubjectForPc1245_2, SubjectForPc1245_3, " +
            "IndustrialTitle, Designation, Designation_Second, Designation_Third, GoodYear, " +
            "AddressForce1, Address1, Address2, City, Pin, Ph, Ph2, Ph3, PhStd1, PhStd2, Ph2Std1, Ph2Std2, " +
            "Ph3Std1, Ph3Std2, payScale, pay, " +
            "postGradPassBoardUniversityYear1, postGradPassCollegName1, " +
            "postGradScore1, postGradClassWithDistinction1, postGradSubject1, postGradFresh1, " +
            "postGradPassBoardUniversityYear2, postGradPassCollegName2, " +
            "postGradScore2, postGradClassWithDistinction2, postGradSubject2, " +
            "postGradFresh2, postGradPassBoardUniversityYear3, postGradPassCollegName3, " +
            "postGradScore3, postGradClassWithDistinction3, postGradSubject3, postGradFresh3, " +
            "postGradPassBoardUniversityYear4, postGradPassCollegName4, " +
            "postGradScore4, postGradClassWithDistinction4, postGradSubject4, postGradFresh4 " +
            "from TEACHER_GEN where TeacherID = @id", new { id });
        // A teacher row that is missing gives false. The name test ignores leading spaces.
        return t?.Gender == 2 || (t?.TeacherName?.TrimStart().StartsWith("ક") ?? false);
    }

    // ---- Working days & student defaults ----

    /// <summary>The SCHOOL_YEAR_COMPLATION working-days row of one year; an
    /// empty row for that year when none is stored.</summary>
    public static WorkingDays WorkingDays(int yearId)
    {
        using var c = Db.Connect();
        // A missing row comes back unsaved, with only YearID set.
        return c.QueryFirstOrDefault<WorkingDays>(
            "select * from SCHOOL_YEAR_COMPLATION where YearID = @yearId", new { yearId })
            ?? new WorkingDays { YearID = yearId };
    }

    public static void SaveWorkingDays(WorkingDays w)
    {
        using var c = Db.Connect();
        c.Execute(
            "insert or replace into SCHOOL_YEAR_COMPLATION (YearID, Jun_, Jul_, Aug_, Sep_, Oct_, Nov_, Dec_, Jan_, " +
            "Feb_, Mar_, Apr_, May_) values (@YearID, @Jun_, @Jul_, @Aug_, @Sep_, @Oct_, @Nov_, @Dec_, @Jan_, @Feb_, " +
            "@Mar_, @Apr_, @May_)", w);
    }

    /// <summary>Student defaults: the first stored mother tongue and medium,
    /// the first address and the latest father/mother occupations.</summary>
    public static (string Mt, string Med, string Add, string Fw, string Mw)
        StudentDefaults()
    {
        using var c = Db.Connect();
        // The select has no FROM, so exactly one row comes back. A subquery over an empty table
        // yields null. Only the address is turned into an empty string; the other four can still
        // be null.
        return c.QueryFirstOrDefault<(string, string, string, string, string)>(@"
            select
              (select MotherTongue    from drarinix_students order by StudentID limit 1),
              (select Medium          from drarinix_students order by StudentID limit 1),
              (select coalesce(Address,'') from drarinix_students order by rowid limit 1),
              (select FatherWork      from drarinix_students order by rowid desc limit 1),
              (select MotherWork      from drarinix_students order by rowid desc limit 1)");
    }

    /// <summary>Writes the five defaults into the student fields that are
    /// still blank.</summary>
    public static void SaveStudentDefaults(string motherTongue, string medium, string address,
        string fatherWork, string motherWork)
    {
        using var c = Db.Connect();
        // Null and '' count as blank and get the default; a value of only spaces is kept. Both
        // statements run in one call.
        c.Execute(@"update drarinix_students set MotherTongue=case when coalesce(MotherTongue,'')='' then @motherTongue else MotherTongue end,
            Medium=case when coalesce(Medium,'')='' then @medium else Medium end
            where coalesce(MotherTongue,'')='' or coalesce(Medium,'')='';
            update drarinix_students set Address=case when coalesce(Address,'')='' then @address else Address end,
            FatherWork=case when coalesce(FatherWork,'')='' then @fatherWork else FatherWork end,
            MotherWork=case when coalesce(MotherWork,'')='' then @motherWork else MotherWork end
            where coalesce(Address,'')='' or coalesce(FatherWork,'')='' or coalesce(MotherWork,'')=''",
            new { motherTongue, medium, address, fatherWork, motherWork });
    }
}
