/*
 * Builds and applies the year-end promotion of one class. Load gathers a class's students with
 * their combined annual result and flags any already registered in the next year. The caller can
 * change each row's action, then pass the rows to Apply. Apply creates the next year if needed,
 * rechecks registrations, and groups the picked students by target standard and division. It then
 * inserts copies with continuing roll numbers, plus their extra form data, inside one
 * Db.InTransaction call, matching students across years by trimmed registration number.
 */
using System.Data;
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Reports;
using PelvaVan.ViewModels;
using Dapper;

namespace PelvaVan.Services;

public static class Promotion
{
    /// <summary>Whether the given academic year exists already.</summary>
    public static bool YearExists(int yearId)
        => LookupRepo.Years().Any(z => z.YearID == yearId);

    /// <summary>Builds the promotion rows for one class of the given year.</summary>
    public static List<PromoteRow> Load(int yearId, int std, int div)
    {
        // A year with no top class set counts as top class 8, and rows at or above it are marked
        // as top.
        var topClass = LookupRepo.Year(yearId).topClass ?? 8;
        var nextRegs = NextYearRegNos(yearId + 1);          // already-admitted students in the next year
        var data = ReportDataLoader.Load(yearId, std, div, 2);

        // The sort key is RollNo2 when present, else 1000 plus RollNo1, so a student with no
        // RollNo2 and RollNo1 5 sorts as 1005, after anyone whose RollNo2 is below 1000.
        var rows = new List<PromoteRow>();
        // Only students with a roll number are listed, and those without RollNo2 default to
        // Left.
        foreach (var s in StudentRepo.AllInClass(yearId, std, div).Where(x => x.RollNo1.HasValue || x.RollNo2.HasValue)
                                                          .OrderBy(x => x.RollNo2 ?? 1000 + (x.RollNo1 ?? 0)))
        {
            // A null pct means the student has no overall percentage, and the row gets a fixed
            // result text instead of the percentage and grade.
            var (hf, hfp, pct, grade) = AnnualCombined.OverallResult(data, s);
            // A registration number already found in the next year yields a label naming that
            // student's class there; a missing RegNo is looked up under a fixed fallback key.
            rows.Add(new PromoteRow(
                s, std, div,
                isTop: std >= topClass,
                result: pct != null ? $"{pct:0.##}accuracy {data.GradeText(grade)}" : "moaa",
                alreadyIn: nextRegs.TryGetValue(s.RegNo?.Trim() ?? "DST", out var existing)
                    ? $"gh {LookupRepo.ClassName(existing.Std)}"
                    : null,
                action: s.RollNo2 == null ? PromoteAction.Left : PromoteAction.Next));
        }
        return rows;
    }

    /// <summary>
    /// Maps each trimmed registration number in the given year to one student; when several rows
    /// share a number the first is kept, so ToDictionary does not throw on duplicates.
    /// </summary>
    private static Dictionary<string, Student> NextYearRegNos(int nextYear)
    {
        using var conn = Db.Connect();
        return conn.Query<Student>(
                "SELECT * FROM drarinix_students WHERE YearID=@y AND RegNo <> '' AND RegNo IS NOT NULL", new { y = nextYear })
            .Where(s => s.RegNo != null)
            .GroupBy(s => s.RegNo!.Trim())
            .ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>
    /// Copies the selected students of this year into the next year.
    /// Roll numbers continue after the students already in each target class, in the given <paramref name="order"/>.
    /// </summary>
    public static (int admitted, int skipped, int nextYear) Apply(
        int yearId, IReadOnlyList<PromoteRow> rows, RollOrder order)
    {
        var nextYear = yearId + 1;
        if (!YearExists(nextYear))
        {
            // The next year is added only when missing, and the id returned must equal yearId + 1,
            // or Apply throws before any student is copied.
            var added = LookupRepo.AddNextYear();
            if (added != nextYear) throw new InvalidOperationException(
                $"{nextYear} — we have to nist. future at {added} y/last all the students go it. The next year's name allruled check 9c.");
        }

        // With top class 8, a Next row at std 8 is dropped while a Same row at std 8 is still
        // copied.
        var topClass = LookupRepo.Year(yearId).topClass ?? 8;
        var already = NextYearRegNos(nextYear);
        // Rows are rechecked against a fresh lookup, so students added to the next year after Load
        // are still left out. Only Same rows, and Next rows below the top class, go forward.
        var picked  = rows.Where(r => r.AlreadyIn == null && !already.ContainsKey(r.Student.RegNo?.Trim() ?? "DST"))   // already-in-next-year students are never picked
                          .Where(r => r.Action == PromoteAction.Same || (r.Action == PromoteAction.Next && r.Std < topClass))
                          .Select(r => (Row: r, Std: r.Action == PromoteAction.Next ? r.Std + 1 : r.Std))
                          .ToList();
        // The next year's standard-division pairs, which Std uses to choose each student's target
        // division.
        var targets = LookupRepo.StdDivs(nextYear);
        int admitted = 0;

        Db.InTransaction((conn, tx) =>
        {
            // Grouping by target std and division gives each new class one roll counter; Next rows
            // have already been moved up one std.
            foreach (var g in picked.GroupBy(z => (z.Std, Std(targets, z.Std, z.Row.Div))))
            {
                var (from, to) = g.Key;
                // INSERT OR IGNORE creates the std_div row only when that id is missing, so a
                // second batch into the same class keeps the existing row.
                conn.Execute(
                    @"INSERT OR IGNORE INTO std_div (StdDivID, YearID, Std, DIV)
                      VALUES (@id, @y, @std, @div)",
                    new { id = Ids.StdDiv(nextYear, from, to), y = nextYear, std = from, div = to }, tx);
                // Roll numbers continue from the count already in the class: with 12 present, the
                // first admitted student gets 13 as RollNo1 and RollNo2.
                var roll = conn.ExecuteScalar<int?>(
                    "SELECT COUNT(*) FROM drarinix_students WHERE YearID=@y AND Std=@std AND Div=@div",
                    new { y = nextYear, std = from, div = to }, tx) ?? 0;        // students already in this std-div

                // Next rows come before Same rows, and the chosen order sorts within each of those
                // two sets.
                var ordered = g.OrderBy(z => z.Row.Action == PromoteAction.Same ? 1 : 0);
                // BoysThenGirls places a student whose IsGirl is null among the girls, and both
                // roll-based orders put students with no previous roll last.
                ordered = order switch
                {
                    RollOrder.BoysThenGirls =>
                        ordered.ThenBy(z => z.Row.Student.IsGirl != false ? 1 : 0).ThenBy(z => z.Row.Roll ?? int.MaxValue),
                    RollOrder.ByName =>
                        ordered.ThenBy(z => z.Row.Student.StudentName, StringComparer.Create(new("mr-IN"), false)),
                    _ => ordered.ThenBy(z => z.Row.Roll ?? int.MaxValue),
                };
                foreach (var z in ordered)
                {
                    var p = z.Row.Student;
                    var s = new Student
                    {
                        YearID = nextYear, Std = from, Div = to,
                        RegNo = p.RegNo?.Trim(),
                        StudentName = p.StudentName,
                        RollNo1 = ++roll, RollNo2 = roll,
                        Gender = p.Gender, CastCat = p.CastCat,
                        FatherName = p.FatherName, FatherWork = p.FatherWork,
                        MotherName = p.MotherName, MotherWork = p.MotherWork,
                        MotherTongue = p.MotherTongue, Medium = p.Medium,
                        BirthDate = p.BirthDate, Address = p.Address,
                        StudentSaralID = p.StudentSaralID, Minority = p.Minority,
                        Pen = p.Pen, Apaar = p.Apaar,
                    };
                    s.StudentID = Ids.Student(nextYear, from, to, s.RegNo ?? "DST");
                    // The RollNo column is filled from RollNo1 as well.
                    conn.Execute(
                        @"INSERT INTO drarinix_students (StudentID,YearID,Std,Div,RegNo,StudentName,RollNo,
                                               RollNo1,RollNo2,Gender,CastCat,FatherName,FatherWork,
                                               MotherName,MotherWork,MotherTongue,Medium,BirthDate,Address,
                                               StudentSaralID,Minority,Pen,Apaar)
                          VALUES (@StudentID,@YearID,@Std,@Div,@RegNo,@StudentName,@RollNo1,@RollNo1,@RollNo2,
                                  @Gender,@CastCat,@FatherName,@FatherWork,@MotherName,@MotherWork,@MotherTongue,
                                  @Medium,@BirthDate,@Address,@StudentSaralID,@Minority,@Pen,@Apaar)",
                        s, tx);
                    // Extra form data is read by the old StudentID and rewritten under the new
                    // one, with the new year, std and division.
                    var extra = conn.QueryFirstOrDefault<StudentExtra>("SELECT * FROM student_extra WHERE student_id=@id", new { id = p.StudentID }, tx);
                    if (extra != null)
                    {
                        extra.id = extra.student_id = s.StudentID;
                        extra.year_id = nextYear; extra.std = from; extra.div = to;
                        // arogya_tapasani is cleared rather than carried into the new year.
                        extra.arogya_tapasani = null;
                        // Any row already stored under the new id is removed before the copy is
                        // written.
                        conn.Execute("DELETE FROM student_extra WHERE id=@id", new { id = s.StudentID }, tx);
                        SanchikaRepo.Copy(conn, extra, tx);   // Form data propagated into new year
                    }
                    admitted++;
                }
            }
        });

        // skipped counts every passed row not admitted, including Left rows, top-class Next rows
        // and students already in the next year.
        return (admitted, rows.Count - admitted, nextYear);
    }

    /// <summary>
    /// Keeps the student's division if the next year has it for that std, else takes the lowest
    /// division there, else 1; for example, std 6 with divisions 2 and 3 sends a division-1 student
    /// to 2.
    /// </summary>
    private static int Std(List<StdDiv> targets, int std, int div)
    {
        var options = targets.Where(t => t.Std == std).Select(t => t.Div).ToList();
        return options.Contains(div) ? div : options.Count > 0 ? options.Min() : 1;
    }
}
