// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
namespace PelvaVan.Views;

/// <summary>
/// All members are static properties recomputed on each read. Most return their own name through
/// Placeholder.Name, while DateShort and LocCulture return fixed texts that the code uses as
/// working values.
/// </summary>
public static class tr
{
    public static string Boys => Placeholder.Name();
    public static string BoyShort => Placeholder.Name();
    public static string Comma => Placeholder.Name();
    public static string Dash => Placeholder.Name();
    /// <summary>
    /// Here "-" is a literal character, and dd and MM demand two digits each. An exact parse with
    /// this format therefore rejects a birth date written with slashes or single-digit parts.
    /// </summary>
    public static string DateShort => "dd-MM-yyyy";   // the code's birth-date format
    /// <summary>
    /// EditClassNames1 to EditClassNames4 are separate properties, and each returns its own full
    /// name including the digit.
    /// </summary>
    public static string EditClassNames1 => Placeholder.Name();
    public static string EditClassNames2 => Placeholder.Name();
    public static string EditClassNames3 => Placeholder.Name();
    public static string EditClassNames4 => Placeholder.Name();
    public static string ExitDiscard => Placeholder.Name();
    public static string Girls => Placeholder.Name();
    public static string GirlShort => Placeholder.Name();
    /// <summary>
    /// "mr-IN" names the Marathi (India) culture. Comparing names under it follows that culture's
    /// collation, which can order Devanagari text differently from an ordinal sort.
    /// </summary>
    public static string LocCulture => "mr-IN";   // the culture Promotion sorts names with
    public static string PlusInactive => Placeholder.Name();
    public static string ResetClassNames2 => Placeholder.Name();
    public static string RightPanel1 => Placeholder.Name();
    public static string RightPanel2 => Placeholder.Name();
    public static string Save => Placeholder.Name();
    public static string SelectStud => Placeholder.Name();
    public static string Sem => Placeholder.Name();
    public static string StatsActive => Placeholder.Name();
    public static string StudDeleteSuffix => Placeholder.Name();
    public static string StudentAdded => Placeholder.Name();
    public static string Students => Placeholder.Name();
    /// <summary>
    /// StudentsN and Students are distinct properties, so each returns a different name.
    /// </summary>
    public static string StudentsN => Placeholder.Name();
    public static string StudNoActiveSem => Placeholder.Name();
    public static string StudNosAssigned => Placeholder.Name();
    public static string StudRemoved => Placeholder.Name();
    public static string StudSelectOne => Placeholder.Name();
    public static string StudsLinkedIdsWillChange => Placeholder.Name();
    public static string StudSortConfirm => Placeholder.Name();
    public static string StudUpdated => Placeholder.Name();
    /// <summary>
    /// The last property returns "StudYojansaralSuffix", its own name, like the others.
    /// </summary>
    public static string StudYojansaralSuffix => Placeholder.Name();
}
