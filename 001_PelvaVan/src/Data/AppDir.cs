using PelvaVan.Services;

namespace PelvaVan.Data;

/// <summary>Where the data file lives before a school is chosen, and the name of its backups folder.</summary>
public static class AppDir
{
    /// <summary>A school folder under the installation's root; SchoolFolders.Settle renames it to the UDISE.</summary>
    public static string DataFile => SchoolFolders.DbIn(Path.Combine(SchoolFolders.Root, "school"));

    /// <summary>Beside the data file; Backups.Folder names the same folder.</summary>
    public static string BackupsFolderName => "School Backups";
}
