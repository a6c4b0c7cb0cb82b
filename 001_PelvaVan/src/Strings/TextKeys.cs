// Stand-in for the key-based text table that the sources hide: a lookup returns a placeholder,
// the key itself (never the hidden text). See README, "Hidden strings".
namespace PelvaVan.Views;

/// <summary>Key-based UI texts of the settings page.</summary>
public static partial class U
{
    public static string T(string key, params object?[] args) => Loc.T(key, args);
}

/// <summary>Key-based UI texts; the same table as U.T.</summary>
public static class Loc
{
    public static string T(string key, params object?[] args) => key switch
    {
        // A working value: a file-dialog filter (the dialog refuses a bare key), of the given extensions or of all files.
        "common.imagefilter" or "common.databasefilter" => key + "|" + (args.Length == 0 ? "*.*" : string.Join(";", args.Select(a => "*" + a))),
        _ => key,
    };
}
