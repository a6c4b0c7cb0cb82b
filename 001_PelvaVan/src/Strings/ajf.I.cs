// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
using PelvaVan;

namespace ajf;

public static class I
{
    /// <summary>Entry of the indexed table: its name and index.</summary>
    public static string a(int index) => Placeholder.Name() + index;

    public static string g() => Placeholder.Name();
}
