// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
namespace PelvaVan.Reports;

/// <summary>The same holder as ajf.atd, reached as TX.tf.</summary>
internal static class TX
{
    internal sealed class tf : ajf.atd
    {
        private tf() { }
    }
}
