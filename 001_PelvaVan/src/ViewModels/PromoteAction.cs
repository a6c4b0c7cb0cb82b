namespace PelvaVan.ViewModels;

/// <summary>What promotion does with a student: move to the next class, keep in the same class, or drop.</summary>
public enum PromoteAction
{
    Next,
    Same,
    Left
}
