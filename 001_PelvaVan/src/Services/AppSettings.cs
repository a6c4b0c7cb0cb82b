using System.Text.Json;

namespace PelvaVan.Services;

/// <summary>
/// The user's own settings: one JSON file per user in the application-data folder, read when first
/// asked for. The pictures stay in the open school's folder, so they go with its backups.
/// </summary>
public static class AppSettings
{
    /// <summary>The user's settings folder (AppLock keeps the password here too).</summary>
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRARINIX");

    static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>Uploaded images (the school image, taluka_logo.*): the school folder's "images".</summary>
    public static string ImagesFolder => Path.Combine(SchoolFolders.Current, "images");

    /// <summary>Root of the student photos, one folder a year; inside "images", like every picture.</summary>
    public static string PhotosFolder => ImagesFolder;

    /// <summary>The school image is kept in one of these three formats.</summary>
    public const string SchoolImageStd = ".png", SchoolImageFull = ".jpg", SchoolImageOld = ".jpeg";

    static Settings? _current;
    static string? _readFrom;

    /// <summary>
    /// The settings of the user whose folder is in effect; defaults when there is no file or it
    /// cannot be read. Read again only when the folder changes.
    /// </summary>
    public static Settings Current
    {
        get
        {
            if (_current != null && _readFrom == FilePath) return _current;
            _readFrom = FilePath;
            try { _current = File.Exists(_readFrom) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(_readFrom)) : null; }
            catch { _current = null; }
            return _current ??= new Settings();
        }
    }

    /// <summary>Writes Current to the file; an I/O failure is thrown to the caller.</summary>
    public static void Save()
    {
        var s = Current;
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
    }

    public sealed class Settings
    {
        public bool SidebarCompact { get; set; }
        /// <summary>"en" or "mr".</summary>
        public string Language { get; set; } = "mr";
        /// <summary>The data file opened at start; "" starts a new school.</summary>
        public string? DatabasePath { get; set; }
        public string? PreviousDatabasePath { get; set; }
        /// <summary>Blank: backups go next to the data file.</summary>
        public string? BackupFolder { get; set; }
        public bool BackupOnExit { get; set; }
        public string? DismissedNotice { get; set; }
        public bool FeminineNotesForGirls { get; set; }
        public string ReportAccent { get; set; } = new Reports.ReportOptions().Accent;
        public string? WhatsApp { get; set; }
        /// <summary>Chosen style index by report StyleKey.</summary>
        public Dictionary<string, int> Styles { get; set; } = new();

        public int StyleFor(string styleKey) => Styles.GetValueOrDefault(styleKey);
        public void SetStyle(string styleKey, int index) => Styles[styleKey] = index;
    }
}
