// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
using System.Runtime.CompilerServices;

namespace PelvaVan;

/// <summary>Placeholder texts of the hidden-strings stand-ins.</summary>
internal static class Placeholder
{
    /// <summary>The calling entry's own name.</summary>
    public static string Name([CallerMemberName] string name = "") => name;

    /// <summary>The one neutral colour, for entries that the code parses as a colour.</summary>
    public const string Colour = "#808080";
}
