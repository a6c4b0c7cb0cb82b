// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
namespace PelvaVan.Services;

public static class ResultPage
{
    public const string Departments = nameof(Updates.UpdateService.Channel.Attendance);   // page key (MainWindow.Navigate)
    public const string Homeroom = nameof(Updates.UpdateService.Channel.Settings);   // page key (MainWindow.Navigate)
    public const string Roster = nameof(Updates.UpdateService.Channel.Students);   // page key (MainWindow.Navigate)
    public const string Search = nameof(Updates.UpdateService.Channel.Notes);   // page key (MainWindow.Navigate)
    public const string Subjects = nameof(Updates.UpdateService.Channel.Marks);   // page key (MainWindow.Navigate)
}
