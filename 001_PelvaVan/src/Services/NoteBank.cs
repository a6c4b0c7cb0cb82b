using PelvaVan.Data;
using PelvaVan.Models;
using Dapper;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PelvaVan.Services;

public static class NoteBank
{
    // --- Note banks --------------------------------------------------------

    public static readonly (string Code, string Name)[] Mediums =
        [("mr", "मराठी"), ("semi", "सेमी इंग्रजी"), ("en", "इंग्रजी")];

    /// <summary>The languages a note can be written in, with their labels.</summary>
    public static readonly (string code, string name)[] Languages =
        [("mr", "मराठी"), ("en", "इंग्रजी"), ("semi", "सेमी")];

    public const string Marathi_ = "mr";
    public const string Semi = "semi";
    public const string English = "en";

    /// <summary>
    /// Raising this makes the next SeedBuiltIn call resync the built-in notes.
    /// </summary>
    public const int BuiltInVersion = 5;

    /// <summary>Below this percentage a subject mark counts as low.</summary>
    public const double LowPercent = 45;

    /// <summary>Improvement / remediation detector. Deliberately loose — a
    /// teacher types "नवीन" without thinking about whether it's a proper noun.</summary>
    private static readonly Regex ImprovementPattern =
        new(@"नवीन|सुधार|सुधारणा|प्रयत्न\s*विचा|अजुन\s*विचा|अधिक\s*सराव|परत\s*विचा|किरकोळ\s*चुका|मागची\s*स(त)?ता|विचारणे\s*आवश्यक|मार्गदर्शन\s*आवश्यक|पुनरावृ|प्राविण्यासाठी\s*प्रयत्न", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// An unknown code yields a default tuple whose name is null, so the ?? falls back to Marathi.
    /// </summary>
    public static string MediumName(string code) =>
        Mediums.FirstOrDefault(m => m.Code == code).Name ?? "मराठी";

    public static string LangName(string code) =>
        Languages.FirstOrDefault(m => m.code == code).name ?? "मराठी";

    /// <summary>Brings the built-in bank up to date from the embedded
    /// <c>notes.tsv</c>, once per <see cref="BuiltInVersion"/>.</summary>
    public static void SeedBuiltIn(System.Data.IDbConnection cn)
    {
        // A missing or unparsable version fails TryParse and forces a reseed.
        if (int.TryParse(cn.ExecuteScalar<string>("SELECT value FROM settings WHERE key='built_in_version'"), out var v)
            && v >= BuiltInVersion) return;

        // Read everything BEFORE taking the lock, so the transaction is not
        // held open while the resource is read.
        var entries = ReadBuiltIn();
        using var tx = cn.BeginTransaction();
        // Rows the table rejects as duplicates are skipped instead of aborting the seed.
        foreach (var e in entries)
            cn.Execute(
                @"INSERT OR IGNORE INTO notes(std, col, lang, sem, text, builtin)
                  VALUES(@Std, @Col, @Lang, 0, @Text, 1)", e, tx);

        // Built-in rows are matched on std, column, language and text together. A built-in row
        // whose text was edited no longer matches and is deleted here.
        var builtIn = entries.Select(e => (e.Std, e.Col, e.Lang, e.Text)).ToHashSet();
        var stale = cn.Query<NoteBankEntry>("SELECT * FROM notes WHERE builtin=1", transaction: tx)
            .Where(e => !builtIn.Contains((e.Std, e.Col, e.Lang, e.Text)))
            .Select(e => e.ID).ToList();
        foreach (var id in stale)
            cn.Execute("DELETE FROM notes WHERE rowid=@id", new { id }, tx);

        // The version is written in the same transaction as the rows, so a failed seed is not
        // marked as done and is retried.
        cn.Execute(
            @"INSERT OR REPLACE INTO settings(key, value) VALUES('built_in_version', @v)", new { v = BuiltInVersion.ToString() }, tx);
        tx.Commit();
    }

    public static List<NoteBankEntry> ReadBuiltIn()
    {
        var asm = Assembly.GetExecutingAssembly();
        // First throws if no resource ends in notes.tsv.
        var resource = asm.GetManifestResourceNames().First(n => n.EndsWith("notes.tsv", StringComparison.OrdinalIgnoreCase));
        using var reader = new StreamReader(asm.GetManifestResourceStream(resource)!);
        var list = new List<NoteBankEntry>();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Comment lines, blank lines, lines with fewer than four tab fields and lines with a
            // non-numeric std or column are skipped silently. Fields after the fourth are ignored.
            if (line.StartsWith('#') || line.Length == 0) continue;
            var f = line.Split('\t');
            if (f.Length < 4) continue;
            if (!int.TryParse(f[0], out var std)) continue;
            if (!int.TryParse(f[1], out var col)) continue;
            list.Add(new NoteBankEntry { Std = std, Col = col, Lang = f[2], Text = f[3], BuiltIn = true });
        }
        return list;
    }

    /// <summary>Columns (1–13) that a Semi-medium class writes in English.
    /// Kept in settings; 3 and 5 when unset.</summary>
    public static HashSet<int> SemiEnglishColumns()
    {
        using var cn = Db.Connect();
        var s = cn.ExecuteScalar<string>("SELECT value FROM settings WHERE key='semi_english_cols'")
                ?? "3,5";
        // The default applies only when the key is absent. A stored empty string gives an empty
        // set. Unparsable entries become 0 and are dropped by the 1–13 range check.
        return s.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => int.TryParse(x, out var v) ? v : 0)
                .Where(v => v is >= 1 and <= 13).ToHashSet();
    }

    public static void SetSemiEnglishColumns(IEnumerable<int> cols)
    {
        using var cn = Db.Connect();
        cn.Execute(
            @"INSERT OR REPLACE INTO settings(key, value) VALUES('semi_english_cols', @v)",
            new { v = string.Join(",", cols.OrderBy(c => c)) });
    }

    /// <summary>The language a column's note is written in. Columns 1–3 have
    /// their own language; otherwise an English medium writes English, a Semi
    /// medium writes English in its Semi-English columns and Marathi elsewhere,
    /// and any other medium writes Marathi.</summary>
    public static string LangFor(string medium, int col, ISet<int>? semiEnglish = null) =>
        col switch
        {
            1 => Marathi_,
            2 => Semi,
            3 => English,
            _ when medium == English => English,
            _ when medium == Semi && (semiEnglish ?? SemiEnglishColumns()).Contains(col) => English,
            _ => Marathi_,
        };

    /// <summary>The class's medium — Marathi / Semi / English, held on the
    /// class's STD_DIV row, which Settings edits. Marathi when unset.</summary>
    public static string ClassMedium(int yearId, int std, int div)
    {
        using var cn = Db.Connect();
        var m = cn.ExecuteScalar<string>(
            "SELECT Medium FROM STD_DIV WHERE StdDivID=@id", new { id = Ids.StdDiv(yearId, std, div) });
        // An empty medium is treated the same as no medium.
        return m is { Length: > 0 } ? m : Marathi_;
    }

    public static void SetClassMedium(int yearId, int std, int div, string medium)
    {
        using var cn = Db.Connect();
        var id = Ids.StdDiv(yearId, std, div);
        // A class exists the moment anyone asks.
        cn.Execute("INSERT OR IGNORE INTO STD_DIV (StdDivID, YearID, Std, DIV) VALUES (@id, @yearId, @std, @div)", new { id, yearId, std, div });
        cn.Execute("UPDATE STD_DIV SET Medium=@medium WHERE StdDivID=@id", new { medium, id });
    }

    /// <summary>Students' own media for one class, which override the class's.
    /// Keyed by enrollment id.</summary>
    public static Dictionary<string, string> StudentMediums(int yearId, int std, int div)
    {
        using var cn = Db.Connect();
        return cn.Query<(string, string)>(
            @"SELECT t.teacher_id, t.value FROM roster_facts t
              WHERE t.teacher_id IN (SELECT StudentID FROM drarinix_students WHERE YearID=@yearId AND Std=@std AND Div=@div)
                AND t.key='note_medium' AND t.source='import' AND t.value IS NOT NULL",
            new { yearId, std, div })
            .ToDictionary(x => x.Item1, x => x.Item2);
    }

    /// <summary>A student's own medium, or null if none is set.</summary>
    public static string? StudentMedium(string studentId)
    {
        using var cn = Db.Connect();
        var m = cn.ExecuteScalar<string>(
            @"SELECT value FROM roster_facts
              WHERE teacher_id=@studentId AND key='note_medium' AND source='import'",
            new { studentId });
        return m is { Length: > 0 } ? m : null;
    }

    /// <summary>Set or clear (medium = null / "") a student's medium.</summary>
    public static void SetStudentMedium(string studentId, string? medium)
    {
        using var cn = Db.Connect();
        // An empty medium is stored as NULL, so StudentMedium reports it as unset.
        cn.Execute(
            @"INSERT OR REPLACE INTO roster_facts(teacher_id, key, source, value, updated_at)
              VALUES(@studentId, 'note_medium', 'import',
                     @medium, datetime('now'))",
            new { studentId, medium = string.IsNullOrEmpty(medium) ? null : medium });
    }

    public static List<NoteBankEntry> For(int std, int col, string lang, int sem = 0, bool withHidden = false)
    {
        using var cn = Db.Connect();
        // Term 0 means every term. Any other term also takes the notes that are not tied to a term
        // (sem 0).
        var semFilter = sem == 0 ? "" : " AND sem IN (0, @sem)";
        return cn.Query<NoteBankEntry>(
            $"SELECT *, text_girl AS TextGirl FROM notes WHERE std=@std AND col=@col AND lang=@lang{semFilter} "
            + (withHidden ? "" : "AND hidden=0") + " ORDER BY improvement, sem DESC",
            new { std, col, lang, sem }).ToList();
    }

    public static List<NoteBankEntry> All(bool withHidden = false)
    {
        using var cn = Db.Connect();
        return cn.Query<NoteBankEntry>(
            "SELECT *, text_girl AS TextGirl FROM notes" + (withHidden ? "" : " WHERE hidden=0")
            + " ORDER BY std, col, lang, improvement, sem").ToList();
    }

    /// <summary>Adds a note, or restores a hidden twin rather than littering.</summary>
    public static bool Add(int std, int col, string lang, int sem, string text,
        string? textGirl = null)
    {
        text = Clean(text);
        if (text.Length == 0) return false;
        using var cn = Db.Connect();
        // The lookup uses the cleaned text, so "a  b" and "a b" count as the same note.
        var dupe = cn.QueryFirstOrDefault<NoteBankEntry>(
            @"SELECT * FROM notes WHERE std=@std AND col=@col AND lang=@lang AND text=@text",
            new { std, col, lang, text });
        if (dupe != null)
        {
            // A visible duplicate is refused. A hidden one is revived with the new term and girl's
            // text.
            if (!dupe.Hidden) return false;
            cn.Execute("UPDATE notes SET hidden=0, sem=@sem, text_girl=@textGirl WHERE rowid=@rowid",
                new { sem, textGirl = CleanOrNull(textGirl), rowid = dupe.ID });
            return true;
        }
        cn.Execute(
            @"INSERT INTO notes(std, col, lang, sem, text, text_girl, builtin)
              VALUES(@std, @col, @lang, @sem, @text, @textGirl, 0)",
            new { std, col, lang, sem, text, textGirl = CleanOrNull(textGirl) });
        return true;
    }

    public static bool Update(NoteBankEntry e)
    {
        e.Text = Clean(e.Text);
        if (e.Text.Length == 0) return false;
        using var cn = Db.Connect();
        // Only visible notes block an edit, so an edit may take the same text as a hidden note.
        var taken = cn.ExecuteScalar<long>(
            @"SELECT COUNT(*) FROM notes WHERE std=@Std AND col=@Col AND lang=@Lang
              AND text=@Text AND rowid != @ID AND hidden=0", e);
        if (taken > 0) return false;
        cn.Execute(
            "UPDATE notes SET text=@text, text_girl=@textGirl, sem=@sem WHERE rowid=@rowid",
            new { text = e.Text, textGirl = CleanOrNull(e.TextGirl), sem = e.Sem, rowid = e.ID });
        return true;
    }

    public static void Remove(IEnumerable<long> ids)
    {
        using var cn = Db.Connect();
        foreach (var id in ids)
        {
            // A built-in note is only hidden, so RestoreBuiltIn can bring it back.
            cn.Execute("DELETE FROM notes WHERE rowid=@id AND builtin=0", new { id });
            cn.Execute("UPDATE notes SET hidden=1 WHERE rowid=@id", new { id });
            // Usage rows for the note go with it.
            cn.Execute("DELETE FROM usage WHERE note_id=@id", new { id });
        }
    }

    /// <summary>Puts the built-in bank back exactly as it shipped.</summary>
    public static int RestoreBuiltIn(int std = 0, int col = 0, string? lang = null)
    {
        using var cn = Db.Connect();
        var n = cn.Execute(
            @"DELETE FROM notes WHERE builtin=0 AND (@std=0 OR std=@std) AND (@col=0 OR col=@col)
              AND (@lang IS NULL OR lang=@lang)", new { std, col, lang });
        cn.Execute(
            @"UPDATE notes SET hidden=0 WHERE builtin=1 AND (@std=0 OR std=@std) AND (@col=0 OR col=@col)
              AND (@lang IS NULL OR lang=@lang)", new { std, col, lang });
        return n;
    }

    // --- The engine --------------------------------------------------------

    /// <summary>Whether a note reads as an improvement — 'नवीन', 'सुधार', 'प्रयत्न
    /// विचा'.</summary>
    public static bool IsImprovement(string text) => ImprovementPattern.IsMatch(text);

    public sealed record FillResult(int Filled, int Columns, int NoNotes);

    /// <summary>Fills notes from the bank. Each student gets a note in the
    /// language of their own medium (or the class's), shuffled with a seed fixed
    /// per class and term. A low subject mark (columns 1–9) reaches for an
    /// improvement note rather than a praise one.</summary>
    public static FillResult AutoFill(IList<StudentNote> rows, int yearId, int std, int div,
        int sem, IEnumerable<int> columns, bool overwrite, bool feminine)
    {
        // Class-level: the fallback when a student has no medium of their own.
        var medium = ClassMedium(yearId, std, div);
        // Class-wide, one query: a 40-row class no longer pays 40 of them.
        var mediums = StudentMediums(yearId, std, div);
        // One read for the whole run, not one per cell.
        var semi = SemiEnglishColumns();
        // One batch of marks for the whole class.
        Dictionary<string, Dictionary<int, Evaluation>> marks;
        using (var cn = Db.Connect())
            marks = cn.Query<Evaluation>(
                    @"SELECT * FROM eval_result
                      WHERE YearID=@yearId AND Std=@std AND Div=@div AND Semister=@sem",
                    new { yearId, std, div, sem })
                .GroupBy(m => m.StudentID)
                .ToDictionary(g => g.Key, g => g.GroupBy(m => m.SubjectID).ToDictionary(x => x.Key, x => x.First()));
        // The seed mixes year, class, division and term, so each class and term gets its own
        // shuffle order, while the same inputs give the same seed.
        var rnd = new Random(HashCode.Combine(yearId, std, div, sem));
        int filled = 0, cols = 0, noNotes = 0;
        // The bank is keyed by (column, language, improvement), so the shuffled
        // candidate list is the same for every student in the class. Built
        // once, then each student takes the next slot.
        var pools = new Dictionary<(int col, string lang, bool improve), Queue<NoteBankEntry>>();

        foreach (var col in columns)
        {
            bool any = false;
            foreach (var sr in rows)
            {
                // Cells that already hold text are kept unless overwrite is set.
                if (!overwrite && !string.IsNullOrWhiteSpace(sr.Note.Get(col))) continue;

                // A student's own medium overrides the class medium. The semi-English columns are
                // passed in so LangFor does not read settings once per cell.
                var lang = LangFor(mediums.TryGetValue(sr.Student.StudentID, out var own) ? own : medium, col, semi);
                // Column 12 always counts as low. Pick ignores the flavour for column 12 anyway,
                // so the flag only keys its cache.
                var low = col == 12
                       || (col <= 9 && marks.TryGetValue(sr.Student.StudentID, out var mk)
                           && mk.TryGetValue(col, out var m) && m.Cent is { } cent && cent < LowPercent);
                var e = Pick(pools, rnd, std, col, lang, sem, low);
                if (e == null) { noNotes++; continue; }

                // The girl's form is used only when feminine wording is asked for and the student
                // is a girl.
                sr.Note.Set(col, e.For(feminine && sr.Student.IsGirl));
                filled++; any = true;
            }
            if (any) cols++;
        }
        // This runs after every column is done, so each row is written once for all the requested
        // columns.
        foreach (var sr in rows) NoteRepo.SaveCells(sr.Note, columns);
        return new(filled, cols, noNotes);
    }

    private static NoteBankEntry? Pick(Dictionary<(int, string, bool), Queue<NoteBankEntry>> cache,
        Random rnd, int std, int col, string lang, int sem, bool improve)
    {
        var key = (col, lang, improve);
        // An emptied pool is rebuilt and reshuffled, so a note repeats only after every candidate
        // has been used once. With 5 notes and 12 students, each note goes out twice and two of
        // them a third time.
        if (!cache.TryGetValue(key, out var pool) || pool.Count == 0)
        {
            var cands = For(std, col, lang, sem);
            // Column 12 takes any note; the others prefer the matching flavour,
            // but remain usable if there is none.
            var pref = col == 12 ? cands : cands.Where(c => c.IsImprovement == improve).ToList();
            // With no note of the wanted flavour, any note for the cell is better than leaving it
            // empty.
            if (pref.Count == 0) pref = cands;
            // A null here is counted as NoNotes by the caller and the cell is left untouched.
            if (pref.Count == 0) return null;
            pool = new(pref.OrderBy(_ => rnd.Next()));
            cache[key] = pool;
        }
        return pool.Dequeue();
    }

    // --- Helpers -----------------------------------------------------------

    public static string Clean(string? s) =>
        string.Join(" ", (s ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Blank girl's text is stored as NULL instead of as an empty string.
    /// </summary>
    private static string? CleanOrNull(string? t) => string.IsNullOrWhiteSpace(t) ? null : Clean(t);
}
