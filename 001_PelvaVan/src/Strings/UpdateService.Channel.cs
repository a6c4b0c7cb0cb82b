// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
namespace PelvaVan.Updates;

public static partial class UpdateService
{
    /// <summary>
    /// Nearly every member is a parameterless method, called with parentheses. Each call returns
    /// the method's own name through CallerMemberName, so Attendance() gives "Attendance".
    /// ResultPage takes nameof of Attendance, Settings, Students, Notes and Marks as page keys.
    /// Renaming any of those five methods therefore changes a page key as well.
    /// </summary>
    public static class Channel
    {
        /// <summary>
        /// ActiveColor, InactiveColor and LegacyColor return the constant "#808080" instead of
        /// their own name, so a caller parsing the result as a colour gets a valid hex value.
        /// </summary>
        public static string ActiveColor() => Placeholder.Colour;
        public static string ActiveIcon() => Placeholder.Name();
        public static string ActiveText() => Placeholder.Name();
        public static string AddIcon() => Placeholder.Name();
        public static string AddSchool() => Placeholder.Name();
        /// <summary>
        /// This name doubles as ResultPage.Departments through nameof, which is fixed at compile
        /// time and never calls the method.
        /// </summary>
        public static string Attendance() => Placeholder.Name();
        public static string BackupFailed() => Placeholder.Name();
        public static string BackupSaved() => Placeholder.Name();
        /// <summary>
        /// ":" in a .NET custom format is the culture's time separator, while "-" is literal. HH is
        /// the 24-hour clock, so a quarter past two in the afternoon prints as 14:15. Reading a
        /// saved time back needs this same format.
        /// </summary>
        public static string BackupTimeFormat() => "dd-MM-yyyy HH:mm";   // a saved time as CarryActions writes it
        public static string BackupTip() => Placeholder.Name();
        public static string BrowseIcon() => Placeholder.Name();
        public static string CarryBringFrom() => Placeholder.Name();
        public static string CarryBringText() => Placeholder.Name();
        public static string CarryBrought() => Placeholder.Name();
        public static string CarryOnClose() => Placeholder.Name();
        public static string CarrySave() => Placeholder.Name();
        public static string CarrySaveAs() => Placeholder.Name();
        public static string CarrySaveIcon() => Placeholder.Name();
        public static string CarryTip() => Placeholder.Name();
        public static string CarryTipShort() => Placeholder.Name();
        public static string CloseTip() => Placeholder.Name();
        public static string CurrentTag() => Placeholder.Name();
        public static string DataCheck() => Placeholder.Name();
        /// <summary>
        /// Entries is the only property here; it is read as Channel.Entries with no parentheses,
        /// unlike its neighbours.
        /// </summary>
        public static string Entries => Placeholder.Name();
        public static string Excel() => Placeholder.Name();
        public static string FolderIcon() => Placeholder.Name();
        public static string FullBackup() => Placeholder.Name();
        public static string Grace() => Placeholder.Name();
        public static string Help() => Placeholder.Name();
        public static string HideBar() => Placeholder.Name();
        public static string Hpc() => Placeholder.Name();
        public static string IconBrush() => Placeholder.Name();
        public static string IconStyle() => Placeholder.Name();
        public static string InactiveColor() => Placeholder.Colour;
        public static string InactiveIcon() => Placeholder.Name();
        public static string InactiveText() => Placeholder.Name();
        /// <summary>
        /// "en" and "mr" are the ISO 639-1 codes for English and Marathi. LangMarathi returns a
        /// fixed code in the same way, so altering either text changes which stored language value
        /// matches.
        /// </summary>
        public static string LangEnglish() => "en";   // a working value: compared with AppSettings.Language
        public static string LangMarathi() => "mr";
        public static string LangPromptEnglish() => Placeholder.Name();
        public static string LangPromptMarathi() => Placeholder.Name();
        public static string LastBackup() => Placeholder.Name();
        public static string Later() => Placeholder.Name();
        public static string LegacyColor() => Placeholder.Colour;
        public static string LegacyIcon() => Placeholder.Name();
        public static string LegacyText() => Placeholder.Name();
        public static string Marks() => Placeholder.Name();
        public static string Maximize() => Placeholder.Name();
        public static string MaximizeGlyph() => Placeholder.Name();
        public static string MenuFont() => Placeholder.Name();
        public static string MergedMessage() => Placeholder.Name();
        public static string MergeIcon() => Placeholder.Name();
        public static string MergeSchool() => Placeholder.Name();
        public static string MinimizeTip() => Placeholder.Name();
        public static string MutedBrush() => Placeholder.Name();
        public static string NoBackup() => Placeholder.Name();
        public static string NoSchool() => Placeholder.Name();
        public static string Notes() => Placeholder.Name();
        public static string NoUdise() => Placeholder.Name();
        public static string OpenFolder() => Placeholder.Name();
        public static string Photo() => Placeholder.Name();
        public static string Promotion() => Placeholder.Name();
        public static string Reports() => Placeholder.Name();
        public static string RestartNow() => Placeholder.Name();
        public static string Restore() => Placeholder.Name();
        public static string RestoredMessage() => Placeholder.Name();
        public static string RestoreGlyph() => Placeholder.Name();
        public static string RestoreIcon() => Placeholder.Name();
        public static string RestoreSchool() => Placeholder.Name();
        public static string Sanchika() => Placeholder.Name();
        public static string SaveIcon() => Placeholder.Name();
        public static string SchoolIcon() => Placeholder.Name();
        public static string SchoolSep() => Placeholder.Name();
        public static string SchoolsHeader() => Placeholder.Name();
        /// <summary>
        /// Settings, Students, Notes and Marks also serve as ResultPage keys through nameof, so
        /// they cannot be renamed freely.
        /// </summary>
        public static string Settings() => Placeholder.Name();
        public static string ShowBar() => Placeholder.Name();
        public static string ShowEnglish() => Placeholder.Name();
        public static string ShowMarathi() => Placeholder.Name();
        public static string Students() => Placeholder.Name();
        public static string SubNavGroup() => Placeholder.Name();
        public static string SubNavStyle() => Placeholder.Name();
        public static string Tagline() => Placeholder.Name();
        public static string ToastErrorBg() => Placeholder.Name();
        public static string ToastErrorFg() => Placeholder.Name();
        public static string ToastOkBg() => Placeholder.Name();
        public static string ToastOkFg() => Placeholder.Name();
        public static string UnnamedSchool() => Placeholder.Name();
        public static string UpdateAsk() => Placeholder.Name();
        public static string UpdateAskEnd() => Placeholder.Name();
        public static string UpdateFailed() => Placeholder.Name();
        /// <summary>
        /// UpdatePrefix returns "UpdatePrefix", its own name, like the rest of the class.
        /// </summary>
        public static string UpdatePrefix() => Placeholder.Name();
    }
}
