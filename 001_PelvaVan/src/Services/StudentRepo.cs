using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelvaVan.Data;
using PelvaVan.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace PelvaVan.Services;

/// <summary>Persistence for students (drarinix_students / drarinix_students_backup).</summary>
public static class StudentRepo
{
    /// <summary>All non-backup students of a class, ordered by roll no.</summary>
    public static List<Student> AllInClass(int yearId, int std, int div)
    {
        using var c = Db.Connect();
        return c.Query<Student>(
            "SELECT * FROM drarinix_students WHERE YearID = @yearId AND Std = @std AND Div = @div " +
            "ORDER BY RollNo", new { yearId, std, div }).ToList();
    }

    /// <summary>
    /// Non-backup students of a class active in the given semester: those that have a roll number
    /// for that semester, ordered by it.
    /// </summary>
    public static List<Student> ActiveInClass(int yearId, int std, int div, int sem)
    {
        // Semester 1 picks RollNo1, and any other value picks RollNo2. Column names can't be
        // parameters, so one of these two fixed names is put into the SQL text.
        var rollCol = sem == 1 ? "RollNo1" : "RollNo2";
        using var c = Db.Connect();
        return c.Query<Student>(
            "SELECT * FROM drarinix_students WHERE YearID = @yearId AND Std = @std AND Div = @div " +
            $"AND {rollCol} IS NOT NULL ORDER BY {rollCol}",
            new { yearId, std, div }).ToList();
    }

    public static Student? Get(string studentId)
    {
        using var c = Db.Connect();
        return c.QueryFirstOrDefault<Student>(
            "SELECT * FROM drarinix_students WHERE StudentID = @studentId",
            new { studentId });
    }

    public static bool Exists(string studentId)
    {
        using var c = Db.Connect();
        // SQLite's COUNT comes back as a 64-bit integer.
        return c.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM drarinix_students WHERE StudentID = @studentId",
            new { studentId }) > 0;
    }

    /// <summary>Next roll number for a class: max(RollNo) + 1 (1 if empty).</summary>
    public static int NextRollNo(int yearId, int std, int div)
    {
        using var c = Db.Connect();
        // MAX is NULL for an empty class, so the first student gets 1; a highest roll of 12 gives
        // 13.
        return (c.ExecuteScalar<int?>(
            "SELECT MAX(RollNo) FROM drarinix_students WHERE YearID = @yearId AND Std = @std AND Div = @div",
            new { yearId, std, div }) ?? 0) + 1;
    }

    /// <summary>
    /// Next student registration number (the RegNo column), counted over all students regardless
    /// of class: max + 1, or 1 when there are none.
    /// </summary>
    public static string NextRegNo()
    {
        using var c = Db.Connect();
        var regNos = c.Query<string>("SELECT RegNo FROM drarinix_students");
        // A RegNo that isn't a number counts as 0. DefaultIfEmpty stops Max from throwing on an
        // empty table. "7", "12" and "A3" give 13, compared as numbers, not text.
        var max = regNos.Select(r => int.TryParse(r, out var n) ? n : 0).DefaultIfEmpty(0).Max();
        return (max + 1).ToString();
    }

    public static void Insert(Student s)
    {
        // The id is built from class and RegNo, with a missing RegNo treated as "0", the same
        // fallback ChangeClass uses.
        s.StudentID = Ids.Student(s.YearID, s.Std, s.Div, s.RegNo ?? "0");
        using var c = Db.Connect();
        c.Execute(
            "INSERT INTO drarinix_students (StudentID, YearID, Std, Div, RollNo, RollNo1, RollNo2, RegNo, " +
            "StudentName, Gender, CastCat, FatherName, FatherWork, MotherName, MotherWork, MotherTongue, Medium, BirthDate, " +
            "Address, Weight, Height, StudentSaralID, Weight2, Height2, Minority, Pen, Apaar) " +
            "VALUES (@StudentID, @YearID, @Std, @Div, @RollNo1, @RollNo1, @RollNo2, @RegNo, " +
            "@StudentName, @Gender, @CastCat, @FatherName, @FatherWork, @MotherName, @MotherWork, @MotherTongue, @Medium, @BirthDate, " +
            "@Address, @Weight, @Height, @StudentSaralID, @Weight2, @Height2, @Minority, @Pen, @Apaar)", s);
        // Keeps the class's stored counts in step with the new row.
        SyncClass(s.YearID, s.Std, s.Div);
    }

    public static void Update(Student s)
    {
        using var c = Db.Connect();
        c.Execute(
            "UPDATE drarinix_students SET RollNo=@RollNo1, RollNo1=@RollNo1, RollNo2=@RollNo2, RegNo=@RegNo, " +
            "StudentName=@StudentName, Gender=@Gender, CastCat=@CastCat, FatherName=@FatherName, FatherWork=@FatherWork, " +
            "MotherName=@MotherName, MotherWork=@MotherWork, MotherTongue=@MotherTongue, Medium=@Medium, " +
            "BirthDate=@BirthDate, Address=@Address, Weight=@Weight, Height=@Height, StudentSaralID=@StudentSaralID, " +
            "Weight2=@Weight2, Height2=@Height2, Minority=@Minority, Pen=@Pen, Apaar=@Apaar " +
            "WHERE StudentID=@StudentID", s);
    }

    /// <summary>
    /// Delete a student together with all associated data (marks, remarks, skills, projects,
    /// achievements, ...) in one transaction.
    /// </summary>
    public static void Delete(string studentId)
    {
        var s = Get(studentId);
        Db.InTransaction((c, t) =>
        {
            var p = new { studentId };
            // Rows that point at the student go first and the student row last, all in one
            // transaction, so a failure part-way leaves everything in place.
            c.Execute("DELETE FROM drarinix_marks WHERE StudentID = @studentId", p, t);
            c.Execute("DELETE FROM drarinix_gradevalue WHERE StudentID = @studentId", p, t);
            c.Execute("DELETE FROM drarinix_remarksdetails WHERE StudentID = @studentId", p, t);
            c.Execute("DELETE FROM drarinix_skillstudent WHERE StudentID = @studentId", p, t);
            c.Execute("DELETE FROM drarinix_projectstudent WHERE StudentID = @studentId", p, t);
            c.Execute("DELETE FROM drarinix_achievementstudent WHERE StudentID = @studentId", p, t);
            foreach (var (table, col, _) in Linked)
                c.Execute($"DELETE FROM {table} WHERE {col} = @studentId", p, t);
            c.Execute("DELETE FROM drarinix_students WHERE StudentID = @studentId", p, t);
        });
        if (s != null) SyncClass(s.YearID, s.Std, s.Div);
    }

    /// <summary>Tables outside drarinix_* that hold rows of one student: the column naming the student, and what else
    /// a class change sets there (row ids that begin with the student id, the class columns).</summary>
    static readonly (string Table, string Col, string Set)[] Linked =
        [("eval_result", "StudentID", ", ID = @newId || substr(ID, @idLen + 1), Std = @newStd, Div = @newDiv"),
         ("desnotes", "StudentID", ", NoteID = @newId || substr(NoteID, @idLen + 1), Std = @newStd, Div = @newDiv"),
         ("presenty_de", "StudentID", ", PresentyID = @newId, Std = @newStd, Div = @newDiv"),
         ("sanchika", "StudentID", ", Std = @newStd, Div = @newDiv"),
         ("student_extra", "student_id", ", id = @newId, std = @newStd, div = @newDiv"),
         ("roster_facts", "teacher_id", "")];

    /// <summary>
    /// Re-generates both ids after a class change: StudentID from the new class plus the student's
    /// registration number (RegNo), and the Alt_StudentID pair id from the new student ID.
    /// Existing roll numbers are replaced by the next free ones in the new class. The student's photo is
    /// renamed to the new ID. Returns the new student ID.
    /// </summary>
    public static string ChangeClass(string studentId, int newStd, int newDiv)
    {
        var s = Get(studentId) ?? throw new InvalidOperationException("Student not found.");
        return ChangeIdentity(s, newStd, newDiv, s.RegNo ?? "0");
    }

    /// <summary>
    /// Moves the student to the same class but a different registration number, regenerating the
    /// student ID and the Alt_StudentID pair id (the same way as a class change) and renaming the
    /// photo; roll numbers stay untouched. Assigning a RegNo that's already used in the same class
    /// and year is rejected, since the student ID is derived from it.
    /// Throws when the registration number is taken. Returns the new student ID.
    /// </summary>
    public static string ChangeRegNo(string studentId, string newRegNo)
    {
        var s = Get(studentId) ?? throw new InvalidOperationException("Student not found.");
        // Trimmed first, so a number made only of spaces is rejected as empty.
        newRegNo = newRegNo.Trim();
        if (newRegNo.Length == 0)
            throw new InvalidOperationException("Registration No can't be empty.");
        return ChangeIdentity(s, s.Std, s.Div, newRegNo);
    }

    /// <summary>
    /// Re-derives the student ID and the Alt_StudentID pair id for the stored student row given a
    /// (possibly new) class and registration number, updates the student + its backup pair and the
    /// rows that refer to the student, and renames the student's photo to the new ID.
    /// If the new ID is already taken by a different student, throws.
    /// Caller is expected to have validated that <paramref name="newRegNo"/> is non-empty.
    /// </summary>
    static string ChangeIdentity(Student s, int newStd, int newDiv, string newRegNo)
    {
        var oldId = s.StudentID;
        // A real class move gives the student new roll numbers at the end of the new class;
        // changing only the registration number keeps the student's roll numbers where they are.
        var classChanged = s.Std != newStd || s.Div != newDiv;

        // Nothing to do when both the class and the registration number are unchanged.
        if (!classChanged && (s.RegNo ?? "0").Trim() == newRegNo) return oldId;

        var newId = Ids.Student(s.YearID, newStd, newDiv, newRegNo);
        // The id is compared first so that an unchanged id is not rejected as taken by the student
        // itself.
        if (newId != oldId && Exists(newId))
        {
            throw new InvalidOperationException(classChanged
                ? $"{s.StudentName} is already in class {newStd}-{newDiv} (with registration no. {newRegNo})."
                : $"{s.StudentName} already has registration no. {newRegNo}.");
        }

        // Looked up from the stored row before the ids change, since the file still carries the
        // old name.
        var photoPath = Photos.Find(s.YearID, s);
        Db.InTransaction((c, t) =>
        {
            // Reads through the open transaction, before the student's own row is moved, so the
            // student is not counted. A new class whose highest RollNo1 is 30 gives 31, and an
            // empty one gives 1.
            int Next(string rollNoCol, ref ChangeClassDbContext ctx)
            {
                var n = ctx.Cn.ExecuteScalar<int?>(
                    $"SELECT MAX({rollNoCol}) FROM drarinix_students WHERE YearID = @yearId AND Std = @std AND Div = @div",
                    new { yearId = s.YearID, std = newStd, div = newDiv }, ctx.Tx);
                return (n ?? 0) + 1;
            }

            var ctx = new ChangeClassDbContext { Cn = c, Tx = t };

            // A null roll stays null, so a term the student wasn't active in stays inactive. A
            // change of registration number alone keeps both rolls.
            int? newRoll1 = s.RollNo1 is null || !classChanged ? s.RollNo1 : Next("RollNo1", ref ctx);
            int? newRoll2 = s.RollNo2 is null || !classChanged ? s.RollNo2 : Next("RollNo2", ref ctx);

            // idLen is the old id's length, which RepointId uses to match and cut off the old
            // prefix.
            var p = new
            {
                oldId, newId, idLen = oldId.Length, newStd, newDiv, newRoll1, newRoll2,
                newRegNo
            };

            // RollNo follows the semester-1 roll here. SetRollOrder instead copies whichever
            // semester it is ordering.
            c.Execute(
                "UPDATE drarinix_students SET StudentID = @newId, Std = @newStd, Div = @newDiv, " +
                "RollNo1 = @newRoll1, RollNo2 = @newRoll2, RegNo = @newRegNo, RollNo = @newRoll1 WHERE StudentID = @oldId", p, t);
            // The backup row is found by Alt_StudentID, which begins with the student ID. Only
            // that prefix is swapped, so the pair keeps its suffix.
            c.Execute(
                "UPDATE drarinix_students_backup SET Std = @newStd, Div = @newDiv, RollNo1 = @newRoll1, RollNo2 = @newRoll2, RegNo = @newRegNo, " +
                RepointId("Alt_StudentID"), p, t);
            c.Execute("UPDATE drarinix_marks SET " + RepointId("StudentID"), p, t);
            c.Execute("UPDATE drarinix_gradevalue SET " + RepointId("StudentID"), p, t);
            c.Execute("UPDATE drarinix_remarksdetails SET " + RepointId("StudentID"), p, t);
            c.Execute("UPDATE drarinix_projectstudent SET " + RepointId("StudentID"), p, t);
            c.Execute("UPDATE drarinix_achievementstudent SET " + RepointId("StudentID"), p, t);
            c.Execute("UPDATE drarinix_skillstudent SET " + RepointId("StudentID"), p, t);
            // The rows the other pages keep under the student (marks, notes, attendance, Sanchika,
            // personal details, own medium) follow to the new id and class.
            foreach (var (table, col, set) in Linked)
                c.Execute($"UPDATE {table} SET {col} = @newId{set} WHERE {col} = @oldId", p, t);
        });

        // Runs after the transaction on its own connection, for both the class the student left
        // and the class it moved into.
        if (classChanged) SyncClass(s.YearID, s.Std, s.Div);
        if (classChanged) SyncClass(s.YearID, newStd, newDiv);

        if (photoPath != null)
        {
            try
            {
                var target = new Student { StudentID = newId, RegNo = newRegNo, YearID = s.YearID };
                var newPath = Path.ChangeExtension(Photos.TargetPath(s.YearID, target), Path.GetExtension(photoPath));
                // Keeps the original extension. The rename is skipped when only letter case
                // differs or a file already sits at the new name, so nothing is overwritten.
                if (!string.Equals(photoPath, newPath, StringComparison.OrdinalIgnoreCase) && !File.Exists(newPath))
                    File.Move(photoPath, newPath);
            }
            catch
            {
                // Photo rename is best-effort; ignore if the file's locked or on a read-only folder.
            }
        }

        return newId;
    }

    private struct ChangeClassDbContext
    {
        public System.Data.IDbConnection Cn;
        public System.Data.IDbTransaction Tx;
    }

    /// <summary>
    /// Sets the roll number for a given semester per the given (already ordered) list of student ids.
    /// </summary>
    public static void SetRollOrder(IList<string> studentIds, int sem)
    {
        var col = sem == 1 ? "RollNo1" : "RollNo2";
        Db.InTransaction((c, t) =>
        {
            // The roll is the list position plus one. Students left out of the list keep their old
            // numbers. An id listed twice ends with its later position, and an empty list changes
            // nothing.
            for (var i = 0; i < studentIds.Count; i++)
                c.Execute($"UPDATE drarinix_students SET {col} = @roll, RollNo = @roll WHERE StudentID = @id",
                    new { roll = i + 1, id = studentIds[i] }, t);
        });
    }

    /// <summary>Re-writes the denormalized StdDiv and per-semester student counts for a class.</summary>
    internal static void SyncClass(int yearId, int std, int div)
    {
        using var c = Db.Connect();
        // A roll that is NULL or empty text does not count. COALESCE makes a class with no such
        // students store 0.
        c.Execute(
            "UPDATE drarinix_classdetails SET StdDiv = @stdDiv, " +
            "\"1_Count\" = COALESCE((SELECT COUNT(*) FROM drarinix_students s WHERE s.YearID = drarinix_classdetails.YearID " +
            "AND s.Std = drarinix_classdetails.Std AND s.Div = drarinix_classdetails.Div " +
            "AND s.RollNo1 IS NOT NULL AND s.RollNo1 <> ''), 0), " +
            "\"2_Count\" = COALESCE((SELECT COUNT(*) FROM drarinix_students s WHERE s.YearID = drarinix_classdetails.YearID " +
            "AND s.Std = drarinix_classdetails.Std AND s.Div = drarinix_classdetails.Div " +
            "AND s.RollNo2 IS NOT NULL AND s.RollNo2 <> ''), 0)" +
            " WHERE YearID = @yearId AND Std = @std AND Div = @div",
            new { yearId, std, div, stdDiv = Ids.StdDiv(yearId, std, div) });
    }

    /// <summary>Counts the active students per standard in a school year for one semester.</summary>
    public static Dictionary<int, int> CountByClass(int yearId, int sem)
    {
        var rollCol = sem == 1 ? "RollNo1" : "RollNo2";
        using var c = Db.Connect();
        // SQLite hands integers back as 64-bit, so they are read as long and narrowed. Standards
        // without active students are missing from the result rather than mapped to 0.
        return c.Query<(long, long)>(
                "SELECT Std, COUNT(*) FROM drarinix_students " +
                $"WHERE YearID = @yearId AND {rollCol} IS NOT NULL GROUP BY Std",
                new { yearId })
            .ToDictionary(x => (int)x.Item1, x => (int)x.Item2);
    }

    /// <summary>Male/female counts of the *active* students in a class for one semester (matches the report's 'Boys: x; Girls: x')
    /// — students with no roll number in the given semester are excluded, as the active filter requires. Gender is 2 = female, anything else = male.</summary>
    public static (int Boys, int Girls) CountGender(int yearId, int std, int div, int sem)
    {
        var students = ActiveInClass(yearId, std, div, sem);
        return (students.Count(c => c.Gender != 2), students.Count(c => c.Gender == 2));
    }

    /// <summary>SQL that moves the id in <paramref name="col"/> from @oldId to @newId, keeping any suffix after it.</summary>
    internal static string RepointId(string col)
    {
        // Matches the exact id or any value that starts with it, and keeps the tail. With idLen =
        // 5, a value of oldId + "-B" becomes newId + "-B". For an exact match, substr returns ''
        // and the result is just newId.
        return $"{col} = @newId || substr({col}, @idLen + 1) WHERE {col} = @oldId OR substr({col}, 1, @idLen) = @oldId";
    }
}
