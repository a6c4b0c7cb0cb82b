using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.ViewModels;

/// <summary>One choice a Standard-wise Promote row offers.</summary>
public record ActionOption(PromoteAction Value, string Text);

/// <summary>
/// One student in the Promote grid: who she is, where she is now, and what
/// should happen to her. The action is editable; the target column keeps
/// itself in step with it.
/// </summary>
public class PromoteRow : ObservableObject
{
    private PromoteAction _action;

    /// <summary>The student this row decides the future of.</summary>
    public Student Student { get; }
    /// <summary>The Standard she is in now.</summary>
    public int Std { get; }
    /// <summary>The division she is in now.</summary>
    public int Div { get; }
    /// <summary>True in the highest Standard offered - there it is the
    /// Transfer Certificate that is offered, not the next Standard.</summary>
    public bool IsTopClass { get; }
    /// <summary>Where she has already moved to, or null when she is still
    /// in this Standard.</summary>
    public string? AlreadyIn { get; }
    /// <summary>Her Final assessment result, for a Standard that has one.</summary>
    public string? Result { get; }
    /// <summary>The choices this row offers - not the same in every Standard.</summary>
    public IReadOnlyList<ActionOption> Options { get; }

    /// <summary>A row for that student, her current place and her chosen action.</summary>
    public PromoteRow(Student s, int std, int div, bool isTop,
        string? result, string? alreadyIn, PromoteAction action)
    {
        Student = s;
        Std = std;
        Div = div;
        IsTopClass = isTop;
        Result = result;
        AlreadyIn = alreadyIn;
        // Set on the field, not the property, so building the row raises no change.
        _action = action;
        // Both lists carry the same three values and differ only in wording, since Next from the
        // top Standard means the Transfer Certificate.
        Options = isTop
        ? [
            new ActionOption(PromoteAction.Next, "Transfer Certificate"),
            new ActionOption(PromoteAction.Same, "Hold Back"),
            new ActionOption(PromoteAction.Left, "Left"),
          ]
        : [
            new ActionOption(PromoteAction.Next, "Next - " + LookupRepo.ClassName(std + 1)),
            new ActionOption(PromoteAction.Same, "Hold Back"),
            new ActionOption(PromoteAction.Left, "Left"),
          ];
    }

    /// <summary>Her second roll number, else her first.</summary>
    public int? Roll => Student.RollNo2 ?? Student.RollNo1;
    /// <summary>Her name.</summary>
    public string Name => Student.StudentName ?? "";

    /// <summary>False where the student has already been shifted -
    /// there the action is decided, not chosen, so it is left as it stands.</summary>
    public bool CanChange => AlreadyIn == null;

    /// <summary>What to do with her in the next year - Same, Next or Left.</summary>
    public PromoteAction Action
    {
        get => _action;
        set
        {
            // Target is worked out from Action, so it is announced along with it.
            if (SetField(ref _action, value))
                Raise(nameof(Target));
        }
    }

    /// <summary>The Standard or Division this row is headed to, in words.</summary>
    public string Target
    {
        get
        {
            // Once she has moved, that place is shown whatever Action holds.
            if (AlreadyIn != null)
                return AlreadyIn;

            // Any action other than Next or Same reads Left. A row in Std 5 set to Next reads "Std
            // " followed by what ClassName gives for 6.
            return Action switch
            {
                PromoteAction.Next => IsTopClass ? "TC" : "Std " + LookupRepo.ClassName(Std + 1),
                PromoteAction.Same => "Std " + LookupRepo.ClassName(Std) + " repeat",
                _ => "Left"
            };
        }
    }
}
