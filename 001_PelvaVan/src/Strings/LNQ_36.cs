// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
namespace PelvaVan.Reports;

public static class LNQ_36
{
    public static string acf => Placeholder.Name();
    public static string acL => Placeholder.Name();
    public static string bh => Placeholder.Name();
    public static string dn => Placeholder.Name();
    public static string mi => Placeholder.Name();
    public static string nam => Placeholder.Name();
}
