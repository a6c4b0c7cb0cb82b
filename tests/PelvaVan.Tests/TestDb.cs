using PelvaVan.Data;

// Db works on one open file at a time (a static FilePath), so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelvaVan.Tests;

/// <summary>Fresh data files in a temp folder for the tests.</summary>
public static class TestDb
{
    /// <summary>A new temp folder.</summary>
    public static string Folder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pelvavan-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Opens a fresh data file (created, encrypted and seeded by Db.Open) and returns its path.</summary>
    public static string Fresh()
    {
        var file = Path.Combine(Folder(), "school.db");
        Db.Open(file);
        return file;
    }
}
