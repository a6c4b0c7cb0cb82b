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
        // A working value: the file-dialog filter of the given extensions (the dialog refuses a bare key).
        "common.imagefilter" => string.Join(";", args.Select(a => "*" + a)) is var p ? p + "|" + p : key,
        _ => key,
    };
}
