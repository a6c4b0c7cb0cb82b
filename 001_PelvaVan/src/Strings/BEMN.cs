// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
namespace PelvaVan.Reports;

public static class BEMN
{
    public static string aiC => Placeholder.Name();
    public static string aif => Placeholder.Name();
    public static string ais => Placeholder.Name();
    public static string aji => Placeholder.Name();
    public static string hko => Placeholder.Name();
    public static string HXE => Placeholder.Name();
    public static string iBs => Placeholder.Name();
    public static string iBt => Placeholder.Name();
    public static string iCh => Placeholder.Name();
    public static string ifE => Placeholder.Name();
    public static string ijc => Placeholder.Name();
    public static string ikD => Placeholder.Name();
    public static string ikt => Placeholder.Name();
    public static string imd => Placeholder.Name();
    public static string inv => Placeholder.Name();
    public static string iSJ => Placeholder.Name();
    public static string iUI => Placeholder.Name();
    public static string iyA => Placeholder.Name();
    public static string num => Placeholder.Name();
    public static string pUP => Placeholder.Name();
    public static string XVW => Placeholder.Name();
}
