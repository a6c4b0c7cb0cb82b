using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.ViewModels;

/// <summary>
///     One student's row on the Attendance grid.
///     Every accepted entry is saved immediately; a negative value, or one above
///     the month's working days, is refused.
/// </summary>
public class AttendanceRow : ObservableObject
{
    private readonly Func<WorkingDays> work;
    private Action<string> rejected;

    public AttendanceRow(Student s, Presenty p, Func<WorkingDays> work)
    {
        Student = s;
        Presenty = p;
        this.work = work;
    }

    public Student Student { get; }
    public Presenty Presenty { get; }

    /// <summary>
    /// Roll number for the session's semester, not one stored on the row.
    /// </summary>
    public int? Roll => Student.RollNo(Session.Sem);
    public string Name => Student.StudentName ?? ajf.atd.aG();

    /// <summary>
    /// M0 to M11 map to Presenty.Months[0] to [11], so Months needs twelve entries.
    /// </summary>
    public double? M0
    {
        get => A(0);
        set => A(0, value);
    }

    public double? M1
    {
        get => A(1);
        set => A(1, value);
    }

    public double? M2
    {
        get => A(2);
        set => A(2, value);
    }

    public double? M3
    {
        get => A(3);
        set => A(3, value);
    }

    public double? M4
    {
        get => A(4);
        set => A(4, value);
    }

    public double? M5
    {
        get => A(5);
        set => A(5, value);
    }

    public double? M6
    {
        get => A(6);
        set => A(6, value);
    }

    public double? M7
    {
        get => A(7);
        set => A(7, value);
    }

    public double? M8
    {
        get => A(8);
        set => A(8, value);
    }

    public double? M9
    {
        get => A(9);
        set => A(9, value);
    }

    public double? M10
    {
        get => A(10);
        set => A(10, value);
    }

    public double? M11
    {
        get => A(11);
        set => A(11, value);
    }

    /// <summary>Computed shortfalls, so the view can paint them without re-deriving the 75% rule.</summary>
    public bool[] Low
    {
        get
        {
            var months = Presenty.Months;
            var days = work().Months;
            // A month is short only when it has an entry and positive working days, and attendance
            // is below 75% of them. With 20 working days, 14 is short and 15 is not.
            return Enumerable.Range(0, 12)
                .Select(i => months[i] is { } a && days[i] is > 0 and { } w && a < w * 0.75)
                .ToArray();
        }
    }

    /// <summary>
    /// Months 0 to 4 make the first semester and 5 to 11 the second. Empty months count as zero.
    /// </summary>
    public double Sem1 => Presenty.Months.Take(5).Sum(v => v ?? 0);
    public double Sem2 => Presenty.Months.Skip(5).Sum(v => v ?? 0);
    public double Total => Sem1 + Sem2;

    public string Percent
    {
        get
        {
            var wor = work().Months.Sum(v => v ?? 0);
            // With no working days the text is empty rather than a division by zero. For example,
            // 150 present out of 200 working days gives 75.
            return wor > 0 ? (Total * 100 / wor).ToString(ajf.atd.Jt()) : ajf.atd.aG();
        }
    }

    /// <summary>
    ///     Reports a refused entry with a message for the user.
    /// </summary>
    public event Action<string> Rejected
    {
        add => rejected += value;
        remove => rejected -= value;
    }

    private double? A(int i) => Presenty.Months[i];

    private void A(int i, double? value)
    {
        var months = Presenty.Months;
        if (months[i] == value) return;

        // Negative values are always refused. The upper check runs only when the month has
        // positive working days, and it accepts a value equal to them.
        var cap = work().Months[i];

        // A refused value leaves the stored days in place and the cell shows them again.
        if (value is < 0 || (value is { } v && cap is > 0 && v > cap))
        {
            rejected?.Invoke($"{Name}{ajf.atd.Dl()}{Presenty.MonthNames[i]}{ajf.atd.uD()}{cap}{ajf.atd.ud()}");
            Raise(ajf.atd.lB() + i);
            return;
        }

        months[i] = value;
        Presenty.Months = months;
        AttendanceRepo.Save(Presenty);
        RaiseAll();   // a month's value also changes that month's shortfall and the row totals
    }

    /// <summary>Repaints the row, e.g. after the working days have changed.</summary>
    public void Refresh() => RaiseAll();
}
