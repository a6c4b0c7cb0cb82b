// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
namespace PelvaVan.Services;

public static class UiText
{
    public static string AltListSeparator => Placeholder.Name();
    public static string AppFolder => Placeholder.Name();
    public static string ClosingParen => Placeholder.Name();
    public static string LabelSeparator => Placeholder.Name();
    public static string ListSeparator => Placeholder.Name();
    public static string NamunaPattern => Placeholder.Name();
    public static string ParenSegmentPattern => Placeholder.Name();
    public static string PartSeparator => Placeholder.Name();
    public static string PlaceholderGroup => Placeholder.Name();
    public static string SegmentPattern => Placeholder.Name();
}
