/*
 * Collects candidate paths for the old database from three places: rows of a log in each school
 * folder under matching Documents folders, up to five numbered copy folders per school, and a
 * depth-first walk of drives or given root folders. FromLogs gathers the first two and ranks them.
 * SearchDrives and SearchFolders return unranked scan hits, and Merge adds them to the log results
 * before ranking. Ranking in Best removes duplicate paths case-insensitively, puts existing files
 * first and then the newest, and flags at most one existing file as best. DocumentsOverride is the
 * only shared state, and it moves the Documents root for every log-based method.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace PelvaVan.Services;

/// <summary>
/// Finds old Access (<c>DRARINIX_be.accdb</c>) files. It uses three sources: the rows of the old
/// app's logs, the numbered automatic copies beside them, and a scan of the fixed and removable
/// drives. It finds and ranks the files for a person to choose from. It never acts on them.
/// </summary>
public static class LegacyFinder
{
    /// <summary>The file name, whole — <b>never</b> by extension.</summary>
    public const string FileName = "DRARINIX_be.accdb";

    /// <summary>
    /// Best prefers existing candidates in this order: Used, then AutoCopy, then any other existing
    /// one.
    /// </summary>
    public enum Source { Used, AutoCopy, Search }

    public sealed class Found
    {
        public string Path { get; init; } = "";
        public Source Source { get; init; }
        public string Udise { get; init; } = "";
        public string Year { get; init; } = "";
        /// <summary>
        /// Null when the log row's last field has no student count, and always null for copies and
        /// scan hits.
        /// </summary>
        public int? Students { get; init; }
        /// <summary>
        /// Null only for a log row whose first field does not parse as a date and whose file no
        /// longer exists.
        /// </summary>
        public DateTime? When { get; init; }
        public bool Exists { get; init; }

        /// <summary>The one candidate marked as best. At most one per ranking.</summary>
        public bool Best { get; set; }

        public string SourceText => Source switch
        {
            Source.Used => ajf.atd.uv(),
            Source.AutoCopy => ajf.atd.uW(),
            _ => ajf.atd.uw(),
        };

        /// <summary>
        /// Empty when When is null, and the fixed format is applied with the invariant culture.
        /// </summary>
        public string WhenText => When?.ToString(ajf.atd.Bq(), CultureInfo.InvariantCulture) ?? "";

        public string StudentsText => Students?.ToString(CultureInfo.InvariantCulture) ?? "";

        public string StatusText => Exists ? ajf.atd.ux() : ajf.atd.uX();

        /// <summary>
        /// GetDirectoryName returns null for a drive root, so a root path falls back to itself.
        /// </summary>
        public string Folder => System.IO.Path.GetDirectoryName(Path) ?? Path;
    }

    /// <summary>
    /// Group 1 of this match becomes the default Year for every candidate under that root folder.
    /// </summary>
    private static readonly Regex RxFolder = new(ajf.atd.gR(), RegexOptions.IgnoreCase);
    private static readonly Regex RxUdise = new(ajf.atd.gr());
    private static readonly Regex RxYear = new(ajf.atd.gS(), RegexOptions.IgnoreCase);
    private static readonly Regex RxStudents = new(ajf.atd.gs(), RegexOptions.IgnoreCase);

    /// <summary>
    /// Matched by folder name alone, case-insensitively and at any depth, and a matched folder's
    /// whole subtree is left unwalked.
    /// </summary>
    private static readonly string[] SkipFolders =
    {
        ajf.atd.gT(), ajf.atd.gt(), ajf.atd.gU(), ajf.atd.gu(), ajf.atd.gV(), ajf.atd.gv(),
        ajf.atd.gW(), ajf.atd.gw(), ajf.atd.gX(), ajf.atd.gx(), ajf.atd.gY(), ajf.atd.gy(),
    };

    /// <summary>
    /// When non-null, it replaces the user's Documents folder for FromLogs, LastFolder and Hint.
    /// </summary>
    public static string? DocumentsOverride { get; set; }       // test seam

    private static string Documents =>
        DocumentsOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    /// <summary>Every candidate named by a log or found as an automatic copy, ranked.</summary>
    public static List<Found> FromLogs()
    {
        var found = new List<Found>();
        try
        {
            if (!Directory.Exists(Documents)) return found;
            foreach (var root in new DirectoryInfo(Documents).GetDirectories(ajf.atd.gK()))
            {
                var m = RxFolder.Match(root.Name);
                if (!m.Success) continue;

                // Subdirectories turns an unreadable folder into an empty list, so one bad school
                // folder does not stop the loop.
                foreach (var school in Subdirectories(root).Where(d => RxUdise.IsMatch(d.Name)))
                {
                    found.AddRange(ReadLog(Path.Combine(school.FullName, ajf.atd.gk()), school.Name, m.Groups[1].Value));
                    // Folders 1 to 5 are each checked on their own, so gaps are allowed, and a
                    // copy's date is its last write time.
                    for (int i = 1; i <= 5; i++)
                    {
                        var c = new FileInfo(Path.Combine(
                            school.FullName, i.ToString(CultureInfo.InvariantCulture), ajf.atd.gL()));
                        if (c.Exists) found.Add(new Found
                            { Path = c.FullName, Source = Source.AutoCopy, Udise = school.Name,
                              Year = m.Groups[1].Value, When = c.LastWriteTime, Exists = true });
                    }
                }
            }
        }
        catch { }
        // Any exception leaves the remaining folders unread, but whatever was found before it is
        // still ranked and returned.
        return Best(found);
    }

    /// <summary>One candidate per database path named in the log's rows; the last row wins.</summary>
    internal static List<Found> ReadLog(string log, string udise, string year)
    {
        // Keyed by path case-insensitively, so if one path appears in rows 3 and 9, only row 9's
        // year, count and date remain.
        var at = new Dictionary<string, Found>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(log)) return new List<Found>();
        string[] lines;
        // An unreadable log gives no candidates instead of an exception.
        try { lines = File.ReadAllLines(log); } catch { return new List<Found>(); }
        foreach (var raw in lines)
        {
            var line = raw.Replace(ajf.atd.cL(), "");
            // A row counts only if it contains the file pattern text and at least one pipe.
            if (!line.Contains(ajf.atd.gL(), StringComparison.OrdinalIgnoreCase) || !line.Contains('|')) continue;

            var parts = line.Split('|', StringSplitOptions.None).Select(s => s.Trim()).ToArray();
            // The path is the first pipe field that ends with the pattern text, after trimming.
            var p = parts.FirstOrDefault(s => s.EndsWith(ajf.atd.gL(), StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(p)) continue;

            // Year and student count are read only from the last field, and the folder's year is
            // used when no year is found there.
            var tail = parts.LastOrDefault() ?? "";
            var y = RxYear.Match(tail);
            var s = RxStudents.Match(tail);
            // The first field is tried as a timestamp, and if it does not parse, the file's last
            // write time is used when the file exists.
            at[p] = new Found
            {
                Path = p, Source = Source.Used, Udise = udise,
                Year = y.Success ? y.Groups[1].Value : year,
                Students = s.Success ? int.Parse(s.Groups[1].Value, CultureInfo.InvariantCulture) : null,
                When = TryWhen(parts[0]) ?? (File.Exists(p) ? File.GetLastWriteTime(p) : default(DateTime?)),
                Exists = File.Exists(p),
            };
        }
        return [.. at.Values];
    }

    private static DateTime? TryWhen(string text)
    {
        text = text.Trim();
        string[] formats =
        {
            ajf.atd.Gl(), ajf.atd.gl(), ajf.atd.gM(), ajf.atd.gm(), ajf.atd.gN(),
            ajf.atd.gn(), ajf.atd.gO(), ajf.atd.go(), ajf.atd.EX(),
        };
        // Exact invariant formats are tried first, then a lenient parse with the current culture,
        // so the same text can parse differently under other regional settings.
        if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var when))
            return when;
        return DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out when) ? when : null;
    }

    /// <summary>
    /// FromLogs runs again on every call, and the result is null when no candidate exists on disk,
    /// because Best flags only existing files.
    /// </summary>
    public static string? LastFolder() =>
        FromLogs().FirstOrDefault(f => f.Best)?.Folder;

    public static string? Hint()
    {
        var existing = FromLogs().Where(f => f.Exists).ToList();
        if (existing.Count == 0) return null;
        // Empty IDs are dropped, so five distinct schools give a count of 5 in the message while
        // only the first three IDs are listed.
        var ids = existing.Select(f => f.Udise).Where(u => u.Length > 0).Distinct().ToList();
        if (ids.Count != 0)
            return $"{ajf.atd.gP()}{ids.Count}{ajf.atd.gp()}{string.Join(ajf.atd.fQ(), ids.Take(3))}{ajf.atd.CU()}";
        // Existing files were found but none has a school ID.
        return ajf.atd.gQ();
    }

    /// <summary>
    /// Only ready fixed and removable drives are walked.
    /// </summary>
    public static List<Found> SearchDrives(IProgress<string>? progress, CancellationToken cancel) =>
        SearchFolders(
            DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable)
                .Select(d => d.RootDirectory)
                .ToList(),
            progress, cancel);

    public static List<Found> SearchFolders(
        List<DirectoryInfo> roots, IProgress<string>? progress, CancellationToken cancel)
    {
        var found = new List<Found>();
        // Roots are pushed in reverse, and subfolders too, so they are popped in their listed
        // order and the walk runs depth-first.
        var stack = new Stack<DirectoryInfo>(Enumerable.Reverse(roots.AsEnumerable()));

        // Inaccessible entries are ignored, and skipping reparse points keeps junctions from
        // leading the walk into loops or other trees.
        var opts = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
        // Cancellation is checked once per folder, and the hits found so far are returned with no
        // exception.
        while (stack.Count > 0 && !cancel.IsCancellationRequested)
        {
            var dir = stack.Pop();
            progress?.Report(dir.FullName);
            try
            {
                // Scan hits have no school ID, year or student count.
                foreach (var f in dir.EnumerateFiles(ajf.atd.gL(), opts))
                    found.Add(new Found { Path = f.FullName, Source = Source.Search, When = f.LastWriteTime, Exists = true });
                foreach (var sub in dir.EnumerateDirectories(ajf.atd.gq(), opts).Reverse())
                    if (!SkipFolders.Contains(sub.Name, StringComparer.OrdinalIgnoreCase)) stack.Push(sub);
            }
            catch { /* access denied is not nothing, but it is not a crash */ }
        }
        return found;
    }

    /// <summary>Log rows first, then any scan hit not already named by a log; ranked and the
    /// single best one flagged.</summary>
    public static List<Found> Merge(List<Found> known, List<Found> searched)
    {
        // Log entries stay when a scan hit has the same path, and the path test ignores case.
        var all = known.ToList();
        foreach (var f in searched)
            if (!all.Any(k => string.Equals(k.Path, f.Path, StringComparison.OrdinalIgnoreCase)))
                all.Add(f);

        return Best(all);
    }

    private static List<Found> Best(List<Found> all)
    {
        // Within one path the row with the newest When is kept, with null as oldest, and then
        // existing files come first, newest first.
        var rows = all
            .GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(f => f.When).First())
            .OrderByDescending(f => f.Exists)
            .ThenByDescending(f => f.When ?? DateTime.MinValue)
            .ToList();

        // Clears any flag from an earlier ranking, since Found objects can be reused.
        foreach (var f in rows) f.Best = false;

        // An existing auto copy is flagged only when no existing log entry is left, and a scan hit
        // is flagged only when neither is.
        var best = rows.FirstOrDefault(f => f.Exists && f.Source == Source.Used)
            ?? rows.FirstOrDefault(f => f.Exists && f.Source == Source.AutoCopy)
            ?? rows.FirstOrDefault(f => f.Exists);
        if (best != null) best.Best = true;
        return rows;
    }

    private static IEnumerable<DirectoryInfo> Subdirectories(DirectoryInfo dir)
    {
        try { return dir.GetDirectories(); }
        catch { return Array.Empty<DirectoryInfo>(); }
    }
}
