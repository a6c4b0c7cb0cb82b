/*
 * Turns a backup into a reviewable list of row changes and then writes that list into the local
 * database. Analyse first remaps Teacher, Exam, Category and Term rows by their natural columns,
 * so that the backup's foreign keys can be rewritten to local ids. It then walks Tables in order
 * and adds Change records to a Plan, together with Suspect entries. Between Analyse and Apply, the
 * caller may set TakeTheirs on a Change or clear Include on a Suspect, and Apply honours both
 * flags. The Plan owns the extracted Package and must be disposed by the caller; Analyse disposes
 * it itself only when it throws.
 */
using System.Data;
using System.Globalization;
using PelvaVan.Data;
using PelvaVan.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace PelvaVan.Services;

/// <summary>
/// Merges a backup of the school's data, taken on another machine, into this one.
///
/// Analyse copies the backup's database aside, upgrades it and compares it table by table with
/// the local one. Rows missing here become inserts. Where both sides have a row, blank local
/// values are filled from the backup and differing values are reported as conflicts. New
/// students whose name matches a student already in the same class are listed as suspects.
/// Apply writes the plan in one transaction, recomputes the touched evaluations and attendance,
/// extracts the photos and warns about duplicate roll numbers in classes that received students.
/// </summary>
public static class Merge
{
    /// <summary>
    /// FE1 to SE3 line up by index with the component names; Label only searches these eleven,
    /// so TET (the total) never takes a component name.
    /// </summary>
    private static readonly string[] EvalCols =
    {
        "FE1", "FE2", "FE3", "FE4", "FE5", "FE6", "FE7", "FE8", "SE1", "SE2", "SE3", "TET"
    };

    /// <summary>
    /// Attendance month columns. They are the Compare list for presenty_de, so only these columns
    /// are checked for fills and conflicts, and Label maps each one to the name at the same index
    /// in MonthNames.
    /// </summary>
    private static readonly string[] MonthCols =
    {
        "Jun_", "Jul_", "Aug_", "Sep_", "Oct_", "Nov_", "Dec_", "Jan_", "Feb_", "Mar_", "Apr_", "May_"
    };

    /// <summary>
    /// Index-aligned with MonthCols, so Jun_ is shown as June and May_ as May.
    /// </summary>
    private static readonly string[] MonthNames =
    {
        "June", "July", "August", "September", "October", "November", "December", "January", "February", "March", "April", "May"
    };

    /// <summary>
    /// Order matters: changes are queued and applied in this order, after the Remap inserts. Config
    /// rows are only inserted when missing and are never updated. Key identifies a row, StudentCol
    /// ties it to a student, Compare narrows the checked columns and What is the shown description.
    /// </summary>
    private static readonly TableSpec[] Tables =
    {
        new("Component",        new[] { "ID" }, null, null, Kind.Config, ""),
        new("SubjectTitle",     new[] { "ID" }, null, null, Kind.Config, ""),
        new("eval_language",    new[] { "ID" }, null, null, Kind.Config, ""),
        new("Year",             new[] { "Title" }, null, null, Kind.Config, ""),
        new("Subject",          new[] { "SubjectID" }, null, null, Kind.Config, ""),
        new("StandardSubject",  new[] { "Std", "SubjectID" }, null, null, Kind.Config, ""),
        new("YearSetting",      new[] { "YearID" }, null, null, Kind.Config, ""),
        new("SchoolInfo",       new[] { "YearID" }, null, null, Kind.Config, ""),
        new("Class",            new[] { "ClassID" }, null, null, Kind.Config, ""),
        new("ExamSubject",      new[] { "ID" }, null, null, Kind.Config, ""),
        new("Standard",         new[] { "StandardID" }, null, null, Kind.Config, ""),
        new("Division",         new[] { "DivisionName" }, null, null, Kind.Config, ""),
        new("std_type_subject", new[] { "Std", "Language", "SubjectName", "ComponentName" }, null, null, Kind.Config, ""),
        new("drarinix_students", new[] { "StudentID" }, "StudentID", null, Kind.Data, "Student"),
        new("Guardian",         new[] { "RowID" }, "WardID", null, Kind.Data, "Guardian"),
        new("EVALUATION_MAX",   new[] { "EvluationID" }, null, null, Kind.Data, "Maximum marks"),
        new("eval_result",      new[] { "ID" }, "StudentID", EvalCols, Kind.Data, "Evaluation"),
        new("term_result",      new[] { "TermID" }, "StudentID", null, Kind.Data, "Term result"),
        new("presenty_de",      new[] { "PresentyID" }, "StudentID", MonthCols, Kind.Data, "Attendance"),
        new("Remark",           new[] { "RowID" }, "PupilID", null, Kind.Data, "Remark"),
        new("Achievement",      new[] { "RowID" }, "PupilID", null, Kind.Data, "Achievement"),
        new("desnotes",         new[] { "NoteID" }, "StudentID", null, Kind.Data, "Note"),
        new("sanchika",         new[] { "StudentID" }, "StudentID", null, Kind.Data, "Sanchika"),
        new("student_extra",    new[] { "id" }, "student_id", null, Kind.Data, "Personal details"),
    };

    /// <summary>
    /// Readable labels for conflict summaries, matched case-insensitively; any column not listed is
    /// shown under its raw name.
    /// </summary>
    private static readonly Dictionary<string, string> ColumnNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["StudentName"] = "Name",
        ["RollNo"] = "Roll no.",
        ["GRNo"] = "General register no.",
        ["Gender"] = "Gender",
        ["CategoryID"] = "Category",
        ["BirthDate"] = "Date of birth",
        ["FatherName"] = "Father's name",
        ["MotherName"] = "Mother's name",
        ["Address"] = "Address",
        ["Mobile"] = "Mobile",
        ["AadharNo"] = "Aadhaar no.",
        ["Religion"] = "Religion",
        ["Caste"] = "Caste",
        ["SubCaste"] = "Sub-caste",
        ["BirthPlace"] = "Place of birth",
        ["MotherTongue"] = "Mother tongue",
        ["AdmissionDate"] = "Admission date",
        ["Height"] = "Height",
        ["Weight"] = "Weight",
        ["BloodGroup"] = "Blood group",
        ["Remark"] = "Remark",
    };

    // -- Analyse ----------------------------------------------------------------

    public static Plan Analyse(string backupFile)
    {
        // The package supplies TempFolder, DbPath, Udise, Name, Photos and the pictures. The Plan
        // takes ownership of it.
        var package = new SchoolFolders.Package(backupFile);
        var plan = new Plan { Package = package };
        // On any failure the plan, and with it the package, is disposed before rethrowing; on
        // success the caller owns the plan.
        try
        {
            var lookup = new Lookup();
            // The upgrade runs on a copy, not on package.DbPath, so both databases share this
            // program's schema before their columns are intersected.
            var copy = Path.Combine(package.TempFolder, "merge.db");
            Db.CopyTo(package.DbPath, copy);
            Db.Upgrade(copy);
            using var here = Db.Connect();
            using var other = Db.OpenFile(copy);

            // Both student maps are keyed by StudentID. ToDictionary throws on a repeated id, and
            // the catch below then disposes the plan.
            lookup.Mine = here.Query<Student>("SELECT * FROM drarinix_students").ToDictionary(s => s.StudentID);
            lookup.Theirs = other.Query<Student>("SELECT * FROM drarinix_students").ToDictionary(s => s.StudentID);
            // Subject names come from the local side only and are used just to describe evaluation
            // changes.
            lookup.Subjects = here.Query<(long, string)>("SELECT SUBJECT_ID, SubjectName FROM CLASS_SUBJECT_GEN").ToDictionary(x => x.Item1, x => x.Item2);
            lookup.Standards = here.Query<(long, string)>("SELECT StandardID, Name FROM Standard").ToDictionary(x => x.Item1, x => x.Item2);
            lookup.Components = LookupRepo.ComponentNames();

            // Must run before the table loop, because Renumber uses these maps to translate the
            // backup's ids into local ones.
            var teachers = Remap(plan, here, other, "Teacher", "TeacherID", new[] { "Name", "YearID" });
            var exams = Remap(plan, here, other, "Exam", "ExamID", new[] { "Name", "YearID" });
            var categories = Remap(plan, here, other, "Category", "ID", new[] { "CategoryName" });
            Remap(plan, here, other, "Term", "TermID", new[] { "Std", "Semister" });

            foreach (var table in Tables)
            {
                var mine = Rows(here, table.Table);
                var theirs = Rows(other, table.Table);
                // A table that is empty in the backup contributes nothing; a table that is empty
                // locally turns every backup row into an insert.
                if (theirs.Count == 0) continue;

                // Only columns present on both sides are copied or compared, so a column that only
                // one schema has is ignored.
                var shared = Cols(here, table.Table).Intersect(Cols(other, table.Table), StringComparer.OrdinalIgnoreCase).ToList();
                // When a key repeats locally, only the first row with that key is compared
                // against.
                var byKey = mine.GroupBy(r => KeyOf(r, table.Key)).ToDictionary(g => g.Key, g => g.First());

                foreach (var row in theirs)
                {
                    // Ids are renumbered before the key lookup and before values are copied. For
                    // example, if backup Category 3 matched local Category 7, CategoryID 3 becomes
                    // 7 in the row.
                    if (table.Table == "drarinix_students")
                        Renumber(row, "CategoryID", categories);
                    if (table.Table == "Class")
                    {
                        Renumber(row, "ClassTeacherID", teachers);
                        Renumber(row, "SubjectTeacherID", teachers);
                    }
                    if (table.Table == "ExamSubject")
                    {
                        Renumber(row, "ExamID", exams);
                        Renumber(row, "MainExamID", exams);
                    }

                    // A row tied to a student who exists on neither side is dropped. Rows of
                    // tables without StudentCol, or with a null student value, always pass.
                    var studentId = table.StudentCol != null ? Text(row.GetValueOrDefault(table.StudentCol)) : null;
                    if (studentId != null && !lookup.Mine.ContainsKey(studentId) && !lookup.Theirs.ContainsKey(studentId))
                        continue;

                    // Captured after renumbering. Apply uses these values for the UPDATE's WHERE
                    // clause and for its recompute queues.
                    var keyValues = table.Key.Select(k => row.GetValueOrDefault(k)).ToArray();

                    // Builds a labelled Change for this row, preferring the local student's
                    // details over the backup's. An evaluation whose SubjectID is not in the local
                    // subject list is shown with "?".
                    Change NewChange(bool insert)
                    {
                        var change = new Change { Table = table.Table, KeyCols = table.Key, KeyValues = keyValues, StudentId = studentId, Insert = insert };
                        var student = studentId != null
                            ? lookup.Mine.GetValueOrDefault(studentId) ?? lookup.Theirs.GetValueOrDefault(studentId)
                            : null;
                        if (student != null)
                        {
                            change.ClassText = lookup.ClassText(student);
                            change.Student = student.StudentName + " (reg. " + student.RegNo + ")";
                        }
                        change.What = table.Table switch
                        {
                            "eval_result" => $"Evaluation of {lookup.Subjects.GetValueOrDefault(Convert.ToInt64(row.GetValueOrDefault("SubjectID") ?? 0)) ?? "?"}, semester {row.GetValueOrDefault("Semister")}",
                            "term_result" => $"Term result, semester {row.GetValueOrDefault("Semister")}",
                            _ => table.What
                        };
                        return change;
                    }

                    // The key is missing locally, so the row becomes an insert carrying every
                    // shared column.
                    if (!byKey.TryGetValue(KeyOf(row, table.Key), out var ours))
                    {
                        var insert = NewChange(true);
                        foreach (var col in shared)
                        {
                            // std_type_subject is keyed by four name columns, so its ID is left
                            // out and the row does not take the backup's number.
                            if (table.Table != "std_type_subject" || !col.Equals("ID", StringComparison.OrdinalIgnoreCase))
                                insert.Values[col] = row.GetValueOrDefault(col);
                        }
                        plan.Changes.Add(insert);
                    }
                    else if (table.Kind != Kind.Config)
                    {
                        // Uses Compare when the table defines it, otherwise every shared non-key
                        // column; either way, only shared columns are checked.
                        var compare = table.Compare ?? shared.Except(table.Key, StringComparer.OrdinalIgnoreCase).ToArray();
                        Change? update = null;
                        foreach (var col in compare.Where(c => shared.Contains(c, StringComparer.OrdinalIgnoreCase)))
                        {
                            var mineText = Norm(ours.GetValueOrDefault(col));
                            var theirText = Norm(row.GetValueOrDefault(col));
                            // A blank backup value never overwrites anything. Norm makes 12 and
                            // 12.0, or "x" and " x ", count as equal.
                            if (theirText.Length == 0 || mineText == theirText) continue;
                            // The update is created only on the first real difference, so
                            // unchanged rows add nothing to the plan.
                            update ??= NewChange(false);
                            // A blank local value is filled from the backup. A non-blank
                            // difference is recorded as a conflict and is written only if the user
                            // sets TakeTheirs.
                            if (mineText.Length == 0)
                                update.Values[col] = row.GetValueOrDefault(col);
                            else
                                update.Conflicts[col] = (ours.GetValueOrDefault(col), row.GetValueOrDefault(col));
                        }
                        if (update != null)
                        {
                            if (update.Conflicts.Count > 0)
                            {
                                // Summaries are built only for conflicts, one "label: value" pair
                                // per column, with each value cut to 40 characters by Short.
                                update.MineText = string.Join("; ", update.Conflicts.Select(x => Label(table.Table, x.Key, lookup.Components) + ": " + Short(x.Value.mine)));
                                update.TheirsText = string.Join("; ", update.Conflicts.Select(x => Label(table.Table, x.Key, lookup.Components) + ": " + Short(x.Value.them)));
                            }
                            // An update can hold only fills, only conflicts, or both.
                            plan.Changes.Add(update);
                        }
                    }
                }
            }

            // Looks for new students whose name, after collapsing spaces, equals a local student's
            // name in the same year, standard and division. Matching is case-sensitive, so "A  B"
            // matches "A B" but "a b" does not. Blank names never match. ToList takes a snapshot
            // of the query.
            foreach (var change in plan.Changes.Where(c => c.Table == "drarinix_students" && c.Insert).ToList())
            {
                var theirs = lookup.Theirs[change.StudentId!];
                var same = lookup.Mine.Values.FirstOrDefault(s =>
                    s.YearID == theirs.YearID && s.Std == theirs.Std && s.Div == theirs.Div &&
                    Name(s.StudentName) == Name(theirs.StudentName) && Name(theirs.StudentName).Length > 0);
                if (same != null)
                {
                    plan.Suspects.Add(new Suspect
                    {
                        StudentId = theirs.StudentID,
                        ClassText = lookup.ClassText(theirs),
                        Theirs = theirs.StudentName + " (reg. " + theirs.RegNo + ")",
                        Mine = same.StudentName + " (reg. " + same.RegNo + ")"
                    });
                }
            }
            // The caller now owns the plan and must dispose it.
            return plan;
        }
        catch
        {
            // Releases the package's temporary files before the exception propagates.
            plan.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Matches the other side's rows to ours by <paramref name="cols"/>; rows with no match are
    /// planned as inserts under the next free id. Returns their id → our id.
    /// </summary>
    private static Dictionary<long, long> Remap(Plan plan, IDbConnection here, IDbConnection other, string child, string key, string[] cols)
    {
        // A backup id with no entry in the returned map is left unchanged by Renumber.
        var map = new Dictionary<long, long>();
        var mine = Rows(here, child);
        var theirs = Rows(other, child);
        // An empty backup table yields an empty map and plans no inserts.
        if (theirs.Count is 0) return map;

        var shared = Cols(here, child).Intersect(Cols(other, child), StringComparer.OrdinalIgnoreCase).ToList();
        // Builds the natural key by joining the normalised columns with char 1, so surrounding
        // spaces or 5 versus 5.0 do not stop a match.
        string K(Dictionary<string, object?> r) => string.Join((char)1, cols.Select(c => Norm(r.GetValueOrDefault(c))));
        // Maps each natural key to the id of the first local row that has it.
        var byKey = mine.GroupBy(K).ToDictionary(g => g.Key, g => Convert.ToInt64(g.First()[key]));
        // Starts from the highest local id, or 0 when the table is empty. For example, with local
        // ids 1 to 5, two unmatched backup rows get 6 and 7.
        var next = mine.Select(r => Convert.ToInt64(r[key] ?? 0)).DefaultIfEmpty().Max();

        foreach (var r in theirs)
        {
            // A null backup id is treated as 0.
            var theirId = Convert.ToInt64(r[key] ?? 0);
            var k = string.Join((char)1, cols.Select(c => Norm(r.GetValueOrDefault(c))));
            // A match reuses the local id and plans no insert.
            if (byKey.TryGetValue(k, out var ours))
            {
                map[theirId] = ours;
                continue;
            }
            var id = ++next;
            map[theirId] = id;
            // Registering the new key means a second backup row with the same natural key maps to
            // the same new id instead of being inserted again.
            byKey[k] = id;
            var change = new Change { Table = child, KeyCols = new[] { key }, KeyValues = new object?[] { id }, Insert = true };
            foreach (var c in shared) change.Values[c] = r.GetValueOrDefault(c);
            change.Values[key] = id;   // never carried over — has to be main's number, not theirs
            plan.Changes.Add(change);
        }
        return map;
    }

    // -- Apply ------------------------------------------------------------------

    /// <summary>Writes the plan in one transaction, then recomputes what it touched.</summary>
    public static Result Apply(Plan plan)
    {
        // Clearing Include on a suspect skips every change carrying that StudentId, not just the
        // student row itself.
        var skip = plan.Suspects.Where(s => !s.Include).Select(s => s.StudentId).ToHashSet();
        // These sets hold the key texts of touched evaluation, attendance and maximum-marks rows;
        // they are recomputed once the transaction has finished.
        var evals = new HashSet<string?>();
        var presenties = new HashSet<string?>();
        var maxes = new HashSet<string?>();
        // Classes that received new students; only these are checked afterwards for duplicate roll
        // and register numbers.
        var newStudentClasses = new HashSet<(long Year, long Std, long Div)>();
        var students = 0; var classes = 0; var rows = 0; var filled = 0; var conflicts = 0;
        // Every write goes through the connection c and transaction p handed in by
        // Db.InTransaction.
        Db.InTransaction((c, p) => {
        foreach (var change in plan.Changes)
        {
            if (change.StudentId is not null && skip.Contains(change.StudentId)) continue;
            if (change.Insert)
            {
                // Values are bound as @c0, @c1 and so on, in the same order as the columns, and
                // every column name is quoted with Q.
                var cols = change.Values.Keys.ToList();
                var vals = new DynamicParameters();
                for (var i = 0; i < cols.Count; i++) vals.Add("@c" + i, change.Values[cols[i]]);
                // OR IGNORE skips a row that clashes with an existing key or constraint. The rows
                // counter still goes up when that happens.
                c.Execute($"INSERT OR IGNORE INTO [{change.Table}] ({string.Join(", ", cols.Select(Q))}) VALUES ({string.Join(", ", cols.Select((_, i) => "@c" + i))})", vals, p);
                rows++;
                if (change.Table == "drarinix_students")
                {
                    students++;
                    // Records the class that received the student; a missing YearID, Std or Div
                    // counts as 0.
                    newStudentClasses.Add((
                        Convert.ToInt64(change.Values.GetValueOrDefault("YearID") ?? 0),
                        Convert.ToInt64(change.Values.GetValueOrDefault("Std") ?? 0),
                        Convert.ToInt64(change.Values.GetValueOrDefault("Div") ?? 0)));
                }
                if (change.Table == "Class") classes++;
            }
            else
            {
                // Conflicts are written only when the user chose the backup's side.
                var take = change.TakeTheirs && change.Conflicts.Count > 0;
                // Works on a copy, so the plan's own Values are left unchanged.
                var set = new Dictionary<string, object?>(change.Values);
                // Counts changes rather than columns, both for fills here and for taken conflicts
                // below.
                if (change.Values.Count > 0) filled++;
                if (take) { foreach (var (col, v) in change.Conflicts) set[col] = v.them; conflicts++; }
                // A conflict-only change whose conflicts were not taken writes nothing.
                if (set.Count == 0) continue;

                var b = new DynamicParameters();
                var names = set.Keys.ToList();
                for (var i = 0; i < names.Count; i++) b.Add("@c" + i, set[names[i]]);
                for (var i = 0; i < change.KeyCols.Length; i++) b.Add("@k" + i, change.KeyValues[i]);
                // Value parameters (@c) and key parameters (@k) use separate prefixes, and every
                // key column appears in the WHERE clause.
                c.Execute($"UPDATE [{change.Table}] SET {string.Join(", ", names.Select((n, i) => Q(n) + " = @c" + i))} WHERE {string.Join(" AND ", change.KeyCols.Select((k, i) => Q(k) + " = @k" + i))}", b, p);
            }
            // eval_result, presenty_de and EVALUATION_MAX each have a single key column, so
            // KeyValues[0] is the row's id. Both inserts and updates are queued for recomputing;
            // a maximum brings every mark under it.
            if (change.Table == "eval_result") evals.Add(Text(change.KeyValues[0]));
            if (change.Table == "presenty_de") presenties.Add(Text(change.KeyValues[0]));
            if (change.Table == "EVALUATION_MAX") maxes.Add(Text(change.KeyValues[0]));
        }
        });

        // Recomputing runs after the transaction, on a fresh connection. Evaluations are picked
        // when their own id was touched, or when Ids.EvalMax for their class, semester and subject
        // is among the changed maximums. Grouping means GetMax is fetched once per group.
        using (var c = Db.Connect())
        {
            foreach (var group in c.Query<Evaluation>("SELECT * FROM eval_result")
                         .Where(e => evals.Contains(e.ID) || maxes.Contains(Ids.EvalMax(Ids.StdDiv(e.YearID, e.Std, e.Div), e.Semister, e.SubjectID)))
                         .GroupBy(e => (e.YearID, e.Std, e.Div, e.Semister, e.SubjectID)))
            {
                var max = EvaluationRepo.GetMax(group.Key.YearID, group.Key.Std, group.Key.Div, group.Key.Semister, group.Key.SubjectID);
                foreach (var evaluation in group) EvaluationRepo.Save(evaluation, max);
            }
            // Every touched attendance row is saved again through AttendanceRepo.Save.
            foreach (var presenty in c.Query<Presenty>("SELECT * FROM presenty_de").Where(x => presenties.Contains(x.PresentyID)))
                AttendanceRepo.Save(presenty);
        }

        // The number of pictures written is reported as Result.Photos.
        var wrote = plan.Package.ExtractPictures(SchoolFolders.Current, false);
        var misses = new List<string>();
        using (var c = Db.Connect())
        {
            // RollNo is checked before GRNo, and numbers of zero or below are ignored. The break
            // stops at the first column with repeats, so each class gives at most one warning.
            foreach (var (yearId, std, div) in newStudentClasses)
            {
                foreach (var col in new[] { "RollNo", "GRNo" })
                {
                    var dupes = c.Query<long>(
                        $"SELECT {col} FROM drarinix_students WHERE YearID = @Year AND Std = @Std AND Div = @Div AND {col} > 0 GROUP BY {col} HAVING COUNT(*) > 1",
                        new { Year = yearId, Std = std, Div = div }).ToList();
                    if (dupes.Count > 0)
                    {
                        misses.Add($"Std {std}-{div} ({AcademicYear.Text((int)yearId)}): duplicate numbers {string.Join(", ", dupes)}");
                        break;
                    }
                }
            }
        }

        // Students, Classes and Rows count insert attempts, including rows that OR IGNORE skipped.
        return new Result(students, classes, rows, filled, conflicts, wrote, misses);
    }

    // -- Helpers ----------------------------------------------------------------

    private static List<Dictionary<string, object?>> Rows(IDbConnection db, string table) =>
        db.Query("SELECT * FROM " + table).Select(r => ToRow((object)r)).ToList();

    /// <summary>
    /// Dapper's dynamic rows are read as dictionaries. DBNull becomes null, and lookups ignore case
    /// so column-name case never matters.
    /// </summary>
    private static Dictionary<string, object?> ToRow(object r)
    {
        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in (IDictionary<string, object>)r)
            row[kv.Key] = kv.Value is DBNull ? null : kv.Value;
        return row;
    }

    /// <summary>
    /// Reads the column names SQLite reports for the table through table_info.
    /// </summary>
    internal static List<string> Cols(IDbConnection db, string table) =>
        db.Query("PRAGMA table_info('" + table + "')").Select(c => (string)c.name).ToList();

    /// <summary>
    /// Joining with char 1 keeps composite keys apart, so the pairs ("1","23") and ("12","3") give
    /// different keys.
    /// </summary>
    private static string KeyOf(Dictionary<string, object?> r, string[] cols) =>
        string.Join((char)1, cols.Select(c => Norm(r.GetValueOrDefault(c))));

    /// <summary>
    /// Doubles any embedded quotes; for example, a"b becomes "a""b".
    /// </summary>
    internal static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Converts with the invariant culture and returns null for null or DBNull.
    /// </summary>
    private static string? Text(object? v) =>
        v != null && v is not DBNull ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Examples: 12.0 gives "12", 12.5 gives "12.5", " x " gives "x" and null gives "". The 1e15
    /// bound keeps the cast to long in range.
    /// </summary>
    private static string Norm(object? v) => v switch
    {
        null or DBNull => "",
        string s => s.Trim(),
        double d when d == Math.Floor(d) && Math.Abs(d) < 1e15 => ((long)d).ToString(CultureInfo.InvariantCulture),
        double d => d.ToString(CultureInfo.InvariantCulture),
        _ => (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Trim()
    };

    /// <summary>
    /// Collapses runs of spaces and trims the ends, but keeps case.
    /// </summary>
    private static string Name(string? n) =>
        string.Join(" ", (n ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Caps display values at 40 characters and adds an ellipsis when longer.
    /// </summary>
    private static string Short(object? v)
    {
        var s = Norm(v);
        return s.Length <= 40 ? s : s.Substring(0, 40) + "…";
    }

    /// <summary>
    /// Examples: eval_result FE2 gives components[1], TET gives "Total marks", term_result s3 gives
    /// "Part 3", a3 gives "Activity #3", and presenty_de Jun_ gives "June".
    /// </summary>
    private static string Label(string table, string col, string[] components)
    {
        if (table == "eval_result")
        {
            // Only FE1..SE3 are searched. TET, or an index past the known components, falls
            // back to a plain label.
            var i = Array.FindIndex(EvalCols, 0, 11, c => c.Equals(col, StringComparison.OrdinalIgnoreCase));
            if (i < 0 || i >= components.Length)
                return col != "TET" ? col : "Total marks";
            return components[i];
        }
        if (table == "presenty_de")
        {
            var i = Array.FindIndex(MonthCols, c => c.Equals(col, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? col : MonthNames[i];
        }
        if (table == "term_result" && col.Length > 1 && int.TryParse(col.Substring(1), out var n))
            return col[0] != 's' ? $"Activity #{n}" : $"Part {n}";
        return ColumnNames.TryGetValue(col, out var name) ? name : col;
    }

    /// <summary>
    /// A null value, or an id that is not in the map, is left as it is.
    /// </summary>
    internal static void Renumber(Dictionary<string, object?> row, string col, Dictionary<long, long> map)
    {
        if (row.TryGetValue(col, out var v) && v != null && map.TryGetValue(Convert.ToInt64(v), out var ours))
            row[col] = ours;
    }

    // -- Types ------------------------------------------------------------------

    private enum Kind
    {
        /// <summary>
        /// Only Data tables have differing rows compared; Config tables only gain missing rows.
        /// </summary>
        Data = 0,
        Config = 1,
    }

    /// <summary>
    /// Describes one merged table: its key columns, the column naming its student (if any), an
    /// optional compare list, its kind and a label.
    /// </summary>
    private sealed record TableSpec(string Table, string[] Key, string? StudentCol, string[]? Compare, Kind Kind, string What);

    /// <summary>
    /// Shared lookups for labelling changes and suspects; every field is filled at the start of
    /// Analyse before any use.
    /// </summary>
    private sealed class Lookup
    {
        public Dictionary<long, string> Standards = null!;
        public Dictionary<string, Student> Mine = null!;
        public Dictionary<string, Student> Theirs = null!;
        public Dictionary<long, string> Subjects = null!;
        public string[] Components = null!;

        /// <summary>
        /// Falls back to the standard's number when no non-blank name is known for it.
        /// </summary>
        public string ClassText(Student s) =>
            $"{AcademicYear.Text(s.YearID)}, Std {(Standards.TryGetValue(s.Std, out var name) && !string.IsNullOrWhiteSpace(name) ? name : s.Std.ToString())}, Div {s.Div}";
    }

    /// <summary>
    /// For an insert, Values holds the whole row. For an update, Values holds blank-filling values
    /// and Conflicts holds the pairs that differ on both sides.
    /// </summary>
    public sealed class Change
    {
        public string? StudentId { get; init; }
        public bool Insert { get; init; }
        /// <summary>
        /// Set by the user between Analyse and Apply; it only has an effect on updates that have
        /// conflicts.
        /// </summary>
        public bool TakeTheirs { get; set; }
        public string Table { get; init; } = "";
        public string[] KeyCols { get; init; } = Array.Empty<string>();
        public object?[] KeyValues { get; init; } = Array.Empty<object?>();
        public Dictionary<string, object?> Values { get; } = new();
        public Dictionary<string, (object? mine, object? them)> Conflicts { get; } = new();
        public string ClassText { get; set; } = "";
        public string Student { get; set; } = "";
        public string What { get; set; } = "";
        public string MineText { get; set; } = "";
        public string TheirsText { get; set; } = "";
    }

    /// <summary>
    /// A new student whose name matches a student already in the same class.
    /// </summary>
    public sealed class Suspect
    {
        public string StudentId { get; init; } = "";
        public string ClassText { get; init; } = "";
        public string Theirs { get; init; } = "";
        public string Mine { get; init; } = "";
        /// <summary>
        /// Defaults to true, so a suspect is inserted unless the user clears this flag.
        /// </summary>
        public bool Include { get; set; } = true;
    }

    /// <summary>
    /// Disposing the plan disposes the package, so the plan must outlive any use of its pictures,
    /// including Apply.
    /// </summary>
    public sealed class Plan : IDisposable
    {
        public SchoolFolders.Package Package { get; init; } = null!;
        public string OtherUdise => Package.Udise;
        public string OtherName => Package.Name;
        public IEnumerable<Change> Conflicts => Changes.Where(c => c.Conflicts.Count > 0);

        public int Count(string table, bool insert) => Changes.Count(c => c.Table == table && c.Insert == insert);

        public int NewStudents => Count("drarinix_students", true);
        public int NewClasses => Count("Class", true);
        public int Filled => Changes.Count(c => !c.Insert && c.Values.Count > 0);
        /// <summary>
        /// Photos count too, so a backup with no row changes still gives a non-empty plan when it
        /// carries pictures.
        /// </summary>
        public bool Empty => Changes.Count == 0 && Package.Photos == 0;

        public void Dispose() => Package.Dispose();

        public List<Change> Changes { get; } = new();
        public List<Suspect> Suspects { get; } = new();
    }

    /// <summary>
    /// RollWarnings holds one line per class that has duplicate roll or register numbers.
    /// </summary>
    public sealed record Result(int Students, int Classes, int Rows, int Filled, int ConflictsTaken, int Photos, List<string> RollWarnings);
}
