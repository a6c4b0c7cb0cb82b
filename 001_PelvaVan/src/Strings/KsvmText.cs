// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
namespace PelvaVan.Reports;

public static class KsvmText
{
    public static string Dash => Placeholder.Name();
    public static string MenTeacher => Placeholder.Name();
    public static string S1 => Placeholder.Name();
    public static string S2 => Placeholder.Name();
    public static string WomenTeacher => Placeholder.Name();
}
