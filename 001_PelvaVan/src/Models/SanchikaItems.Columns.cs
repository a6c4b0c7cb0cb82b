namespace PelvaVan.Models;

public static partial class SanchikaItems
{
    /// <summary>
    /// Column-name prefixes of the five groups (column = prefix + item number). Only the yes/no
    /// group starts with 'E', the columns whose text SanchikaRepo.SetValue keeps.
    /// </summary>
    public const string SchemesPrefix = "E", PersonalPrefix = "P", SocialPrefix = "S", StudyHabitsPrefix = "H", InterestsPrefix = "I";

    /// <summary>Column of a sanchika row that holds the student id.</summary>
    public const string StudentIdKey = "StudentID";
}
