using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.ViewModels;

/// <summary>
/// One student's row on the Term Evaluation sheet. Every accepted edit is saved
/// immediately - there is deliberately no Save button for students.
/// A negative mark, or one above its column's maximum, is refused.
/// </summary>
public class MarkRow : ObservableObject
{
    private readonly Func<EvalMax> max;
    private Action<string> rejected;

    public MarkRow(Student student, Evaluation eval, Func<EvalMax> max)
    {
        Student = student;
        Eval = eval;
        this.max = max;
    }

    public Student Student { get; }
    public Evaluation Eval { get; }

    /// <summary>
    /// Roll number for the evaluation's own semester.
    /// </summary>
    public int? Roll => Student.RollNo(Eval.Semister);
    public string Name => Student.StudentName ?? ajf.atd.aG();
    public bool IsGirl => Student.IsGirl;

    /// <summary>
    /// C0 to C10 read and write Eval.Parts[0] to [10], so Parts needs at least eleven entries.
    /// </summary>
    public int? C0
    {
        get => Token(0);
        set => Token(0, value);
    }

    public int? C1
    {
        get => Token(1);
        set => Token(1, value);
    }

    public int? C2
    {
        get => Token(2);
        set => Token(2, value);
    }

    public int? C3
    {
        get => Token(3);
        set => Token(3, value);
    }

    public int? C4
    {
        get => Token(4);
        set => Token(4, value);
    }

    public int? C5
    {
        get => Token(5);
        set => Token(5, value);
    }

    public int? C6
    {
        get => Token(6);
        set => Token(6, value);
    }

    public int? C7
    {
        get => Token(7);
        set => Token(7, value);
    }

    public int? C8
    {
        get => Token(8);
        set => Token(8, value);
    }

    public int? C9
    {
        get => Token(9);
        set => Token(9, value);
    }

    public int? C10
    {
        get => Token(10);
        set => Token(10, value);
    }

    public int? Formative => Eval.FET;
    public int? Summative => Eval.SET;
    public int? Total => Eval.TET;
    public int? Percent => Eval.Cent;
    public string Grade => GradeCalc.GradeText(Eval.Grd);
    public bool IsComplete => Eval.TET.HasValue;

    /// <summary>
    ///     Reports a refused edit with a message for the user.
    /// </summary>
    public event Action<string> Rejected
    {
        add => rejected += value;
        remove => rejected -= value;
    }

    private int? Token(int i) => Eval.Parts[i];

    private void Token(int i, int? value)
    {
        var parts = Eval.Parts;
        // An unchanged value returns before the limits are read or anything is saved.
        if (parts[i] == value) return;

        // Limits are fetched on each edit, so a changed maximum applies to the next entry.
        var limits = max();
        var cap = limits?.Parts[i]; // null = no cap

        // A refused value leaves the stored mark in place and the cell shows it again.
        if (value is < 0)
        {
            rejected?.Invoke(Name + ajf.atd.uC());
            Raise(ajf.atd.sd() + i);       // put the displayed number back
            return;
        }
        // Cleared cells and uncapped columns skip this check. A mark equal to the cap is accepted:
        // with a cap of 20, 20 is taken and 21 refused.
        if (value is not null && cap is { } cm && value > cm)
        {
            rejected?.Invoke($"{Name}{ajf.atd.Dl()}{value}{ajf.atd.lZ()}{cm}{ajf.atd.uc()}");
            Raise(ajf.atd.sd() + i);
            return;
        }

        parts[i] = value;
        // The array is assigned back through the property rather than left as an in-place change
        // only.
        Eval.Parts = parts;
        // Saved with the same limits the value was checked against.
        EvaluationRepo.Save(Eval, limits);
        // Every column is re-read, since Formative, Total, Grade and the others all come from
        // Eval.
        RaiseAll();
    }

    /// <summary>
    ///     Recomputes the totals and grade against the current maximums.
    /// </summary>
    public void Recalculate()
    {
        GradeCalc.Compute(Eval, max());
        RaiseAll();
    }
}
