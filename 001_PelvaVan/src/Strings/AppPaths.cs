// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
namespace PelvaVan.Services;

public static class AppPaths
{
    public static string ColHead => Placeholder.Colour;
    public static string Font => Placeholder.Name();
    public static string SheetLegend => Placeholder.Name();
    public static string SheetNoteBank => Placeholder.Name();
    public static string SheetPahilit => Placeholder.Name();

    public static class S
    {
        public static string NbAllowed => Placeholder.Name();
        public static string NbpIntro1 => Placeholder.Name();
        public static string NbpIntro10 => Placeholder.Name();
        public static string NbpIntro3 => Placeholder.Name();
        public static string NbpIntro4 => Placeholder.Name();
        public static string NbpIntro5 => Placeholder.Name();
        public static string NbpIntro6 => Placeholder.Name();
        public static string NbpIntro7 => Placeholder.Name();
        public static string NbpIntro8 => Placeholder.Name();
        public static string NbpIntro9 => Placeholder.Name();
    }
}
