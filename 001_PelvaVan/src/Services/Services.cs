using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows;
using PelvaVan.Data;
using PelvaVan.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace PelvaVan.Services;

/// <summary>
/// Global working context: which year, semester, class, division and subject we are working on now.
/// Changing any part fires Changed so every page refreshes itself.
/// </summary>
public static class Session
{
    public static int YearId { get; private set; }
    public static int Sem { get; private set; } = 1;
    public static int Std { get; private set; } = 1;
    public static int Div { get; private set; } = 1;
    public static int SubjectId { get; private set; } = 1;

    public static event Action? Changed;

    /// <summary>year+std+div combined id.</summary>
    public static string StdDivId => Ids.StdDiv(YearId, Std, Div);

    public static string YearText => AcademicYear.Text(YearId);

    /// <summary>Loads last-used values from the Presenty table, or defaults.</summary>
    public static void Load()
    {
        using var c = Db.Connect();
        var p = c.QueryFirstOrDefault("SELECT * FROM Presenty;");
        if (p == null) return;
        // SQLite integers arrive as long or null, so the fallback is also long before narrowing to
        // int. A null year becomes today's academic year.
        YearId = (int)(p.Year ?? (long)AcademicYear.IdFor(DateTime.Today));
        Sem = (int)(p.Sem ?? 1L);
        Std = (int)(p.Std ?? 1L);
        Div = (int)(p.Div ?? 1L);
        // Subj is stored as text, and null or non-numeric text falls back to subject 1.
        SubjectId = int.TryParse((string)p.Subj, out int s) ? s : 1;
    }

    /// <summary>Change one or more context values; persists and notifies if changed (or forced).</summary>
    public static void Set(int? yearId = null, int? sem = null, int? std = null,
                           int? div = null, int? subjectId = null, bool force = false)
    {
        var changed = Update(yearId, sem, std, div, subjectId);
        if (changed) Save();
        // force fires Changed even when nothing changed, but then nothing is saved.
        if (changed || force) Changed?.Invoke();
    }

    /// <summary>Change context values and persist them WITHOUT notifying.</summary>
    public static void SetQuiet(int? yearId = null, int? sem = null, int? std = null,
                                int? div = null, int? subjectId = null)
    {
        if (Update(yearId, sem, std, div, subjectId)) Save();
    }

    private static bool Update(int? yearId, int? sem, int? std, int? div, int? subjectId)
    {
        bool changed = false;
        Apply(yearId, YearId, v => YearId = v, ref changed);
        Apply(sem, Sem, v => Sem = v, ref changed);
        Apply(std, Std, v => Std = v, ref changed);
        Apply(div, Div, v => Div = v, ref changed);
        Apply(subjectId, SubjectId, v => SubjectId = v, ref changed);
        return changed;
    }

    private static void Save()
    {
        using var c = Db.Connect();
        // UPDATE has no WHERE and no insert, so it relies on Presenty holding exactly one row.
        c.Execute("UPDATE Presenty SET Year=@Y, Sem=@S, Std=@T, Div=@D, Subj=@J;",
            new { Y = YearId, S = Sem, T = Std, D = Div, J = SubjectId.ToString() });
    }

    /// <summary>Fire Changed without modifying context (for pages that renamed labels etc.).</summary>
    public static void RaiseChanged() => Changed?.Invoke();

    private static void Apply(int? value, int current, Action<int> setter, ref bool changed)
    {
        // Null means leave unchanged. An equal value is not a change, so repeating the current
        // values neither saves nor notifies.
        if (value.HasValue && value.Value != current) { setter(value.Value); changed = true; }
    }
}

/// <summary>Spec-mandated composite ids.</summary>
public static class Ids
{
    public static string StdDiv(int year, int std, int div) => $"{year}{std}{div}";
    /// <summary>
    /// regNo is trimmed, so Student(2024, 5, 2, " 17 ") gives "20245217".
    /// </summary>
    public static string Student(int year, int std, int div, string regNo) =>
        $"{year}{std}{div}{regNo.Trim()}";
    /// <summary>
    /// Evaluation("20245217", 1, 3) gives "2024521713".
    /// </summary>
    public static string Evaluation(string studentId, int sem, int subjectId) =>
        $"{studentId}{sem}{subjectId}";
    public static string EvalMax(string stdDivId, int sem, int subjectId) =>
        $"{stdDivId}{sem}{subjectId}";
    public static string Note(string studentId, int sem) => $"{studentId}{sem}";
    public static string Presenty(string studentId) => studentId;                               // no suffix
}

/// <summary>
/// One running window per user: a per-user mutex, plus a named pipe that hands
/// later launches' file arguments to the running window.
/// </summary>
public static class SingleInstance
{
    private static Mutex? _mutex;
    private const string PenDriveFile = "DRARINIX.PenDriveFile";

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);

    // Per-user, so multi-user Windows terminals don't collide.
    private static string UserKey =>
        new((Environment.UserDomainName + '-' + Environment.UserName)
            .Select(ch => char.IsLetterOrDigit(ch) ? ch : '-')
            .ToArray());

    /// <summary>
    /// Non-alphanumerics in the user key become '-'. For example, SCHOOL and teacher.1 give
    /// "DRARINIX.PenDriveFile.SCHOOL-teacher-1", with no backslash in the name.
    /// </summary>
    private static string PipeName => PenDriveFile + "." + UserKey;

    /// <summary>True if this process won the mutex; call before building the main window.</summary>
    public static bool Claim(TimeSpan wait)
    {
        try
        {
            // The Global prefix makes the mutex visible across Windows sessions, and the user key
            // keeps separate users from blocking each other.
            _mutex = new Mutex(false, @"Global\DRARINIX.Csc." + UserKey);
            return _mutex.WaitOne(wait);
        }
        catch (AbandonedMutexException) { return true; }   // previous owner died — we own it now
        catch { return true; }                             // can't create a mutex: don't block startup
    }

    /// <summary>Hand a .drarinix file path to the running window. False if it isn't running.</summary>
    public static bool SendToRunning(string? file)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to 4000 ms for a listener. A timeout falls to the catch, so false means
            // nothing accepted the path.
            client.Connect(4000);
            using var w = new StreamWriter(client);
            // A null file is sent as an empty line, so the running window is still reached without
            // a file.
            w.WriteLine(file ?? "");
            w.Flush();
            return true;
        }
        catch { return false; }
    }

    /// <summary>Call from the running instance to accept later launches.</summary>
    public static void Listen(Action<string> onFile)
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // Allows one server instance, and a fresh one is created after each client, so
                    // launches are handled one at a time.
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync();
                    using var r = new StreamReader(server);
                    var file = (await r.ReadLineAsync())?.Trim() ?? "";
                    // onFile runs on a thread-pool thread, not the WPF UI thread, so the handler
                    // must dispatch before touching windows. An empty string means a launch
                    // without a file.
                    onFile(file);
                }
                catch { await Task.Delay(1000); }
            }
        });
    }

    public static string? FileArg(string[] args) =>
        args.FirstOrDefault(a => a.EndsWith(Db.FileExtension, StringComparison.OrdinalIgnoreCase)
                              && File.Exists(a));

    /// <summary>Per-user .drarinix association. Never fatal, no admin rights.</summary>
    public static void RegisterFileType()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var exe = Environment.ProcessPath;
            if (exe is null) return;
            // Quoting %1 passes paths with spaces as a single argument.
            var command = $"\"{exe}\" \"%1\"";
            using var classes = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes");
            using (var existing = classes.OpenSubKey(Db.ProgId + @"\shell\open\command"))
                if (existing?.GetValue(null) as string == command) return;   // already pointed at us
            using (var ext = classes.CreateSubKey(Db.FileExtension)) ext.SetValue(null, Db.ProgId);
            using var prog = classes.CreateSubKey(Db.ProgId);
            prog.SetValue(null, Db.ProductName + " Backup");
            using (var icon = prog.CreateSubKey("DefaultIcon")) icon.SetValue(null, $"\"{exe}\",0");
            using (var cmd = prog.CreateSubKey(@"shell\open\command")) cmd.SetValue(null, command);
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); // SHCNE_ASSOCCHANGED
        }
        catch { /* registry write failed — the app still works, just without the association */ }
    }

    public static void UnregisterFileType()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var classes = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);
            if (classes is null) return;
            using var ext = classes.OpenSubKey(Db.FileExtension);
            // The extension key is removed only while it still maps to our ProgId, so another
            // program's association is kept.
            if (ext?.GetValue(null) as string == Db.ProgId) classes.DeleteSubKeyTree(Db.FileExtension, false);
            classes.DeleteSubKeyTree(Db.ProgId, false);
        }
        catch { }
    }
}
