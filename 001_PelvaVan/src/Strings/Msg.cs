// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
namespace PelvaVan;

public static class Msg
{
    public static string LIB_1 => Placeholder.Name();
    public static string LIB_10 => Placeholder.Colour;
    public static string LIB_11 => Placeholder.Colour;
    public static string LIB_12 => Placeholder.Name();
    public static string LIB_13 => Placeholder.Name();
    public static string LIB_14 => Placeholder.Name();
    public static string LIB_15 => Placeholder.Name();
    public static string LIB_16 => Placeholder.Name();
    public static string LIB_17 => Placeholder.Name();
    public static string LIB_18 => Placeholder.Name();
    public static string LIB_19 => Placeholder.Name();
    public static string LIB_2 => Placeholder.Name();
    public static string LIB_20 => Placeholder.Name();
    public static string LIB_21 => Placeholder.Name();
    public static string LIB_22 => Placeholder.Name();
    public static string LIB_23 => Placeholder.Name();
    public static string LIB_24 => Placeholder.Name();
    public static string LIB_25 => Placeholder.Name();
    public static string LIB_26 => Placeholder.Name();
    public static string LIB_27 => Placeholder.Name();
    public static string LIB_28 => Placeholder.Name();
    public static string LIB_29 => Placeholder.Name();
    public static string LIB_3 => Placeholder.Name();
    public static string LIB_30 => Placeholder.Name();
    public static string LIB_33 => Placeholder.Name();
    public static string LIB_34 => Placeholder.Name();
    // a file-dialog filter: the plainest working value (the dialog refuses a bare name)
    public static string LIB_35 => Placeholder.Name() + "|*.*";
    public static string LIB_36 => "SC-";   // the start of a signed code (SignedCode.Format)
    public static string LIB_37 => Placeholder.Name();
    public static string LIB_38 => Placeholder.Name();
    public static string LIB_39 => Placeholder.Name();
    public static string LIB_4 => Placeholder.Colour;
    public static string LIB_40 => Placeholder.Name();
    public static string LIB_5 => Placeholder.Colour;
    public static string LIB_6 => Placeholder.Name();
    public static string LIB_7 => Placeholder.Colour;
    public static string LIB_8 => Placeholder.Colour;
    public static string LIB_9 => Placeholder.Name();
}
