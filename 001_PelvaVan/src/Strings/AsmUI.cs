// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
namespace PelvaVan.AsmUI;

/// <summary>
/// Literal entries here are binding paths. Each must spell a GraceRow property exactly, since the
/// binding names it only as text and nothing checks it at compile time. Other entries return their
/// own member name through CallerMemberName.
/// </summary>
public static class U
{
    /// <summary>
    /// Used as a prefix: an index 0 to 7 is appended, so a change here must match all eight
    /// GraceRow mark properties at once.
    /// </summary>
    public static string P147 => "M";   // GraceView binding path: GraceRow.M0..M7
    public static string P15 => "";   // the empty value
    public static string P150 => "Name";   // GraceView binding path: GraceRow.Name
    public static string P151 => "Roll";   // GraceView binding path: GraceRow.Roll
    /// <summary>
    /// Same prefix pattern as P147, over the eight grade properties G0 to G7.
    /// </summary>
    public static string P152 => "G";   // GraceView binding path: GraceRow.G0..G7
    /// <summary>
    /// Placeholder.Name takes its default argument from CallerMemberName, so this yields "P18".
    /// </summary>
    public static string P18 => Placeholder.Name();
    public static string P25 => Placeholder.Name();
    public static string P26 => Placeholder.Name();
    public static string P27 => Placeholder.Name();
    public static string P28 => Placeholder.Name();
    public static string P29 => Placeholder.Name();
    public static string P30 => Placeholder.Name();
    public static string P31 => Placeholder.Name();
    public static string P32 => Placeholder.Name();
    public static string P33 => Placeholder.Name();
    public static string P34 => Placeholder.Name();
    public static string P35 => Placeholder.Name();
    /// <summary>
    /// P36 and P37 name the colour and the text of one status, so a rename of either GraceRow
    /// property must keep the pair in step.
    /// </summary>
    public static string P36 => "StatusBrush";   // GraceView binding path: GraceRow.StatusBrush
    public static string P37 => "Status";   // GraceView binding path: GraceRow.Status
    public static string P38 => Placeholder.Name();
    public static string P39 => Placeholder.Name();
    public static string P40 => Placeholder.Name();
    public static string P41 => Placeholder.Name();
    public static string P42 => Placeholder.Name();
    public static string P43 => Placeholder.Name();
    public static string P44 => Placeholder.Name();
    public static string P45 => Placeholder.Name();
    public static string P46 => Placeholder.Name();
    public static string P47 => Placeholder.Name();
    public static string P48 => Placeholder.Name();
    public static string P49 => Placeholder.Name();
    public static string P50 => Placeholder.Name();
    public static string P51 => Placeholder.Name();
    public static string P52 => Placeholder.Name();
    public static string P53 => Placeholder.Name();
    public static string P54 => Placeholder.Name();
    public static string P55 => Placeholder.Name();
    public static string P61 => Placeholder.Name();
    public static string P62 => Placeholder.Name();
    public static string P63 => Placeholder.Name();
    public static string P64 => Placeholder.Name();
    public static string P65 => Placeholder.Name();
    public static string P66 => Placeholder.Name();
}

/// <summary>
/// Each class holds only member-name entries. For example, U68.P57 yields "P57".
/// </summary>
public static class U68
{
    public static string P57 => Placeholder.Name();
}

public static class U69
{
    public static string P59 => Placeholder.Name();
}

/// <summary>
/// Each of these three gives its own name, so U9.P60 yields "P60".
/// </summary>
public static class U9
{
    public static string P56 => Placeholder.Name();
    public static string P58 => Placeholder.Name();
    public static string P60 => Placeholder.Name();
}
