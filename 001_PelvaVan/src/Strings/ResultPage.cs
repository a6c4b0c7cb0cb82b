// Stand-in for a strings holder whose texts the sources hide: every entry returns a placeholder,
// its own name (never the hidden text). See README, "Hidden strings".
namespace PelvaVan.Services;

public static class ResultPage
{
    public const string Departments = nameof(Departments);
    public const string Homeroom = nameof(Homeroom);
    public const string Roster = nameof(Roster);
    public const string Search = nameof(Search);
    public const string Subjects = nameof(Subjects);
}
