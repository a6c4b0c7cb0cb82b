using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System;

namespace PelvaVan.Services;

/// <summary>
/// All backup logic, in one place.
///
/// Three kinds of backup sit in the backup folder:
///
///   • AUTO — made when DRARINIX closes, if anything has changed. Thinned to the newest five plus
///     one per day for a week plus one per month for a year.
///
///   • SAFE — made on request before work that changes data. The oldest are dropped once
///     more than ten exist. Never counted with Auto.
///
///   • MANUAL — made on request and never thinned.
/// </summary>
public static class Backups
{
    public const int KeepNewest = 5;
    public const int KeepDays = 7;
    public const int KeepMonths = 12;
    public const int KeepSafe = 10;

    static readonly Regex Name = new(@"^DRARINIX_(auto|manual|safe)_(\d{8}_\d{6})\.db$",
                                     RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// With a shared backup folder, each school gets a subfolder named after its own folder, so
    /// schools' backups never mix.
    /// </summary>
    public static string Folder =>
        string.IsNullOrWhiteSpace(AppSettings.Current.BackupFolder)
            ? Path.Combine(Path.GetDirectoryName(Data.Db.FilePath)!, "School Backups")
            : Path.Combine(AppSettings.Current.BackupFolder!, Path.GetFileName(SchoolFolders.Current));

    public enum Kind
    {
        Auto,
        Safe,
        Manual,
    }

    /// <summary>One backup — the file, which kind it is, and the time in its name.</summary>
    public sealed record Item(FileInfo File, Kind Kind, DateTime Time);

    /// <summary>DRARINIX's own backups only; any other file gives null.</summary>
    public static Item? Parse(FileInfo f)
    {
        var m = Name.Match(f.Name);
        if (!m.Success) return null;

        var kind = m.Groups[1].Value.ToLowerInvariant() switch
        {
            "safe" => Kind.Safe,
            "manual" => Kind.Manual,
            _ => Kind.Auto,
        };
        var when = DateTime.TryParseExact(m.Groups[2].Value, "yyyyMMdd_HHmmss",
                                          System.Globalization.CultureInfo.InvariantCulture,
                                          System.Globalization.DateTimeStyles.None, out var t)
            ? t : f.LastWriteTime;

        return new Item(f, kind, when);
    }

    public static List<Item> All()
    {
        if (!Directory.Exists(Folder)) return new();
        // The wildcard is only a first filter. Parse rejects any name outside the pattern.
        return new DirectoryInfo(Folder).GetFiles("DRARINIX_*.db")
                                        .Select(Parse).OfType<Item>()
                                        .OrderByDescending(c => c.Time).ToList();
    }

    /// <summary>The newest backup of any kind.</summary>
    public static Item? LatestItem() => All().FirstOrDefault();

    public static FileInfo? Latest() => LatestItem()?.File;

    /// <summary>A backup made on request.</summary>
    public static string CreateManual()
    {
        var path = Data.Db.Backup(Folder, "manual");
        MarkClean();
        return path;
    }

    /// <summary>
    /// A safety copy. The oldest are dropped once more than ten exist.
    /// </summary>
    public static string CreateSafety()
    {
        var path = Data.Db.Backup(Folder, "safe");
        MarkClean();
        // All() is newest first and runs after the new copy is made, so Skip keeps the ten newest
        // safety copies, including this one.
        foreach (var c in All().Where(c => c.Kind == Kind.Safe).Skip(KeepSafe))
            Delete(c.File);
        return path;
    }

    /// <summary>
    /// Backed up when DRARINIX closes, if anything has changed since the last one.
    /// </summary>
    public static string? CreateOnCloseIfChanged()
    {
        if (!HasChangesSinceBackup()) return null;
        var path = Data.Db.Backup(Folder, "auto");
        MarkClean();
        // Pruning runs after the new copy exists, so it is counted among the newest five.
        PruneAuto(DateTime.Now);
        return path;
    }

    /// <summary>
    /// Where the "something has changed" memory lives, inside the backup folder.
    /// </summary>
    static string StateFile => Path.Combine(Folder, "_changed.txt");

    /// <summary>Notes the data's current change time as backed up.</summary>
    public static void MarkClean()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(StateFile, LastDataChange().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { /* a note we could not keep changes nothing */ }
    }

    /// <summary>
    /// Is there anything in the register left out of a backup? The note written by MarkClean
    /// decides; without it, the data must be more than a second newer than the newest backup.
    /// </summary>
    public static bool HasChangesSinceBackup()
    {
        try
        {
            // Ticks are written with the invariant culture in MarkClean, so they parse back the
            // same on any machine.
            if (File.Exists(StateFile) &&
                long.TryParse(File.ReadAllText(StateFile).Trim(), System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out var t))
                return LastDataChange().Ticks > t;
        }
        catch { }

        var newest = LatestItem();
        // File names hold whole seconds only, and the backup time is taken before the data is
        // copied, so one second of slack keeps a fresh backup from reading as stale.
        return newest == null || LastDataChange() > newest.Time.AddSeconds(1);
    }

    /// <summary>
    /// The file's own modified time is not enough in WAL mode: committed changes live in the
    /// database's -wal companion until a checkpoint. Where the companion is carrying data its
    /// time counts too.
    /// </summary>
    public static DateTime LastDataChange() => LastDataChange(Data.Db.FilePath);

    /// <summary>
    /// Taken against a specific database file.
    /// </summary>
    public static DateTime LastDataChange(string dbPath)
    {
        var times = new List<DateTime>();
        if (File.Exists(dbPath)) times.Add(File.GetLastWriteTime(dbPath));

        var wal = new FileInfo(dbPath + "-wal");
        // An empty companion carries nothing, so its time is left out.
        if (wal.Exists && wal.Length > 0) times.Add(wal.LastWriteTime);

        // With neither file present, MaxValue reads as later than any real file time, so a missing
        // database always looks changed.
        return times.Count > 0 ? times.Max() : DateTime.MaxValue;
    }

    /// <summary>
    /// Thinning rules for Auto backups:
    ///   • the newest 5
    ///   • the newest of each day over the last 7 days
    ///   • the newest of each month over the last 12 months
    ///   • everything else is dropped
    /// </summary>
    public static void PruneAuto(DateTime now)
    {
        foreach (var c in AutoToDelete(All().Where(c => c.Kind == Kind.Auto).ToList(), now))
            Delete(c.File);
    }

    /// <summary>
    /// The thinning as a pure calculation: which of the given Auto backups, newest first,
    /// the rules above let go.
    /// </summary>
    public static List<Item> AutoToDelete(List<Item> autoNewestFirst, DateTime now)
    {
        // The three rules add to one set, so a copy kept by any rule survives. The newest five are
        // kept even when they all fall on one day.
        var keep = new HashSet<Item>(autoNewestFirst.Take(KeepNewest));

        // KeepDays counts today, so the cutoff falls six days back: on day 10 of a month, days 4
        // to 10 each keep their newest copy.
        var dayCutoff = now.Date.AddDays(-(KeepDays - 1));
        // The input is newest first and GroupBy keeps that order, so g.First() is the newest copy
        // of each day.
        foreach (var g in autoNewestFirst.Where(c => c.Time.Date >= dayCutoff)
                                         .GroupBy(c => c.Time.Date))
            keep.Add(g.First());

        // KeepMonths counts the current month, so the cutoff is the first of the month eleven
        // months back: in month 3, it is the first of month 4 of the previous year.
        var monthCutoff = new DateTime(now.Year, now.Month, 1).AddMonths(-(KeepMonths - 1));
        foreach (var g in autoNewestFirst.Where(c => c.Time >= monthCutoff)
                                         .GroupBy(c => (c.Time.Year, c.Time.Month)))
            keep.Add(g.First());

        return autoNewestFirst.Where(c => !keep.Contains(c)).ToList();
    }

    /// <summary>
    /// A copy that cannot be deleted now stays, and the next thinning tries again.
    /// </summary>
    static void Delete(FileInfo f) { try { f.Delete(); } catch { } }
}

/// <summary>
/// Carrying the register on a pen drive between computers.
///
/// Each bundle holds a stamp with its id, save time, school code, machine and app version.
/// This machine keeps a note of the last bundle it saved or brought in, which is compared
/// with a bundle's stamp to judge which side is newer. A bundle under another school's code
/// is never let through.
/// </summary>
public static class Carry
{
    /// <summary>Carry-across files.</summary>
    public const string Extension = ".drarinix";

    /// <summary>Inside a carry-across file. Its name is decoration; this is the truth.</summary>
    public const string StampEntry = "carry.json";

    /// <summary>The folder a carry-across file lives in on a pen drive.</summary>
    public const string DriveFolder = "DRARINIX";

    // ---- What this machine remembers about the last carry. ----

    static string StateFile(string? schoolFolder = null) =>
        Path.Combine(schoolFolder ?? SchoolFolders.Current, "_carry.json");

    public static State? LoadState(string? schoolFolder = null)
    {
        try
        {
            var f = StateFile(schoolFolder);
            return File.Exists(f) ? System.Text.Json.JsonSerializer.Deserialize<State>(File.ReadAllText(f)) : null;
        }
        catch { return null; }
    }

    static void SaveState(State s, string? schoolFolder = null)
    {
        try { File.WriteAllText(StateFile(schoolFolder), System.Text.Json.JsonSerializer.Serialize(s, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })); }
        catch { /* a note we could not keep changes nothing */ }
    }

    /// <summary>What a bundle says about itself.</summary>
    public sealed class Stamp
    {
        public string Id { get; set; } = "";
        public DateTime SavedUtc { get; set; }
        public string Udise { get; set; } = "";
        public string School { get; set; } = "";
        public string PcName { get; set; } = "";
        public string App { get; set; } = "";
        /// <summary>
        /// Stored in UTC and shown in this machine's local time.
        /// </summary>
        public string SavedText => SavedUtc.ToLocalTime().ToString("dd-MMM-yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class State
    {
        public string LastId { get; set; } = "";
        public DateTime LastSavedUtc { get; set; }
        public long LocalTicks { get; set; }
        public string? LastPath { get; set; }
        public bool Saved { get; set; }
    }

    /// <summary>Has this machine ever carried this register?</summary>
    public static bool InUse => LoadState() != null;

    /// <summary>Has this register changed since the last carry? True when there was none.</summary>
    public static bool ChangedHere(State? s = null)
    {
        s ??= LoadState();
        // With no note, the register counts as changed.
        return s == null || Backups.LastDataChange().Ticks > s.LocalTicks;
    }

    public static void MarkClean()
    {
        var s = LoadState();
        // The note is only updated, never created, so InUse stays false until a first save or
        // bring-in.
        if (s == null) return;
        s.LocalTicks = Backups.LastDataChange().Ticks;
        SaveState(s);
    }

    /// <summary>Removable drives that are reachable now.</summary>
    public static List<System.IO.DriveInfo> PenDrives()
    {
        try
        {
            return System.IO.DriveInfo.GetDrives().Where(d => d.DriveType == System.IO.DriveType.Removable && d.IsReady).ToList();
        }
        catch { return new List<System.IO.DriveInfo>(); }
    }

    /// <summary>One file per school under this school's UDISE code. Two schools sharing a
    /// pendrive must never stamp over each other.</summary>
    public static string FileName(string udise) => "DRARINIX_" + (string.IsNullOrWhiteSpace(udise) ? "unknown" : udise.Trim()) + Extension;

    public static string PathOn(System.IO.DriveInfo drive, string udise) => Path.Combine(drive.RootDirectory.FullName, DriveFolder, FileName(udise));

    /// <summary>Carry-across files from THIS school found on pen drives that are there — newest first.</summary>
    public static List<string> FilesOnPenDrives(string udise) =>
        PenDrives().Select(d => PathOn(d, udise)).Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).ToList();

    /// <summary>Write the bundle with a new stamp, and note it as this machine's last carry.</summary>
    public static Stamp Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var school = LookupRepo.School();
        var stamp = new Stamp
        {
            Id = Guid.NewGuid().ToString("N"),
            SavedUtc = DateTime.UtcNow,
            Udise = school.UDISE?.Trim() ?? "",
            School = school.SchoolName?.Trim() ?? "",
            PcName = Environment.MachineName,
            App = typeof(Carry).Assembly.GetName().Version?.ToString(3) ?? "",
        };

        // The bundle is built beside the target first, so a failed write leaves the existing
        // bundle as it was. A .part left from an earlier failure is cleared.
        var part = path + ".part";
        if (File.Exists(part)) File.Delete(part);
        SchoolFolders.CreateZip(part, z =>
        {
            using var w = new StreamWriter(z.CreateEntry(StampEntry).Open());
            w.Write(System.Text.Json.JsonSerializer.Serialize(stamp));
        });

        // Move the previous bundle aside and switch the new one in.
        if (File.Exists(path))
        {
            // The previous bundle is kept as DRARINIX_<code>.drarinix.bak, replacing any older one.
            var bak = Path.ChangeExtension(path, Extension + ".bak");
            if (File.Exists(bak)) File.Delete(bak);
            File.Move(path, bak);
        }
        File.Move(part, path);

        // The data's change time is recorded with the new id, so ChangedHere is false straight
        // after a save.
        SaveState(new State { LastId = stamp.Id, LastSavedUtc = stamp.SavedUtc, LocalTicks = Backups.LastDataChange().Ticks, LastPath = path, Saved = true });
        return stamp;
    }

    /// <summary>A bundle that was made elsewhere and has work here this machine has not sent on.</summary>
    public static Stamp? UnseenWorkAt(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var p = new SchoolFolders.Package(path);
            var s = ReadStamp(p);
            if (s == null) return null;

            var here = LoadState();
            // A bundle counts as unseen only when it is a different bundle and was saved after the
            // last one this machine knows.
            if (here != null) return s.Id != here.LastId && s.SavedUtc > here.LastSavedUtc ? s : null;
            // Never carried here, but not from here either.
            return !string.Equals(s.PcName, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? s : null;
        }
        catch { return null; } // not a readable school bundle
    }

    public static Stamp? ReadStamp(SchoolFolders.Package p)
    {
        try
        {
            var text = p.ReadEntry(StampEntry);
            return text != null ? System.Text.Json.JsonSerializer.Deserialize<Stamp>(text) : null;
        }
        catch { return null; }
    }

    public static Check Compare(SchoolFolders.Package p, string currentUdise)
    {
        var stamp = ReadStamp(p);
        var here = LoadState();
        // The stamp's school code is preferred. The package's own code is used only when the stamp
        // has none.
        var udise = stamp?.Udise is { Length: >0 } u ? u : p.Udise ?? "";

        if (udise.Length > 0 && currentUdise.Length > 0 && udise != currentUdise.Trim())
            return new Check { Situation = Situation.OtherSchool, Stamp = stamp, State = here };

        if (stamp == null)
            return new Check { Situation = Situation.NoStamp, State = here };

        var changedHere = ChangedHere(here);

        // The same bundle this machine last saved or brought in. Whether local work followed
        // decides the outcome.
        if (here != null && stamp.Id == here.LastId)
            return new Check { Situation = changedHere ? Situation.HereIsNewer : Situation.AlreadyHere, Stamp = stamp, State = here };

        // Never carried across here.
        if (here == null)
        {
            // SavedUtc is UTC, so the local change time is converted before comparing.
            var dataSaved = Backups.LastDataChange().ToUniversalTime();
            return new Check { Situation = stamp.SavedUtc > dataSaved ? Situation.FileIsNewer : Situation.BothChanged, Stamp = stamp, State = null };
        }

        // A bundle saved no later than the last carry is older, whether or not there is work here.
        var situation = stamp.SavedUtc > here.LastSavedUtc
            ? (changedHere ? Situation.BothChanged : Situation.FileIsNewer)
            : Situation.FileIsOlder;

        return new Check { Situation = situation, Stamp = stamp, State = here };
    }

    /// <summary>Replace the open school's data with the bundle's, and note it as the last carry.</summary>
    public static void BringIn(SchoolFolders.Package p, Stamp stamp, string? sourcePath = null)
    {
        SchoolFolders.RestoreIntoCurrent(p);
        // Pooled connections can keep the old database file open. Clearing them makes the next
        // open read the restored data.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Remember(stamp, sourcePath, false);
    }

    /// <summary>Note a bundle that was merged in; the merged data counts as changed here.</summary>
    public static void Merged(Stamp stamp, string? sourcePath = null)
    {
        Remember(stamp, sourcePath, true);
    }

    /// <summary>Note a bundle installed as a school folder of its own.</summary>
    public static void Installed(string schoolFolder, Stamp? stamp, string? sourcePath)
    {
        // Without a stamp, there is nothing to note.
        if (stamp == null) return;
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        SaveState(new State
        {
            LastId = stamp.Id,
            LastSavedUtc = stamp.SavedUtc,
            LastPath = sourcePath,
            LocalTicks = Backups.LastDataChange(SchoolFolders.DbIn(schoolFolder)).Ticks,
        }, schoolFolder);
    }

    static void Remember(Stamp? stamp, string? sourcePath, bool merged)
    {
        var previous = LoadState();
        // Without a stamp, the note gets an empty id and the current time.
        var s = new State { LastId = stamp?.Id ?? "", LastSavedUtc = stamp?.SavedUtc ?? DateTime.UtcNow };
        // Zero is below any real change time, so ChangedHere stays true after a merge until the
        // next carry records the data.
        s.LocalTicks = merged ? 0 : Backups.LastDataChange().Ticks;
        // A note made without a source path keeps the previous one.
        s.LastPath = sourcePath ?? previous?.LastPath;
        SaveState(s);
    }

    public sealed class Check
    {
        public Situation Situation { get; init; }
        public Stamp? Stamp { get; init; }
        public State? State { get; init; }
    }

    public enum Situation
    {
        /// <summary>A bundle from another school. Never let it through.</summary>
        OtherSchool,
        /// <summary>Looks like a bundle but carries no stamp.</summary>
        NoStamp,
        /// <summary>The same bundle, with nothing saved since.</summary>
        AlreadyHere,
        /// <summary>The same bundle, but work has been saved since it was brought over.</summary>
        HereIsNewer,
        /// <summary>This machine has saved nothing since the last carry, and the bundle is a
        /// newer one.</summary>
        FileIsNewer,
        /// <summary>The bundle is no newer than the last carry.</summary>
        FileIsOlder,
        /// <summary>This machine has changes AND a different bundle has turned up.</summary>
        BothChanged,
    }
}
