using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.ViewModels;

/// <summary>
/// One student's row on the Sanchika grid, showing the items of the current group.
/// Every accepted entry is saved immediately; a value the group does not take is refused.
/// </summary>
public class SanchikaRow : ObservableObject
{
    private readonly Func<SanchikaGroup> group;
    private Action<string> rejected;

    public SanchikaRow(Student student, SanchikaEntry entry, Func<SanchikaGroup> group)
    {
        Student = student;
        Entry = entry;
        this.group = group;
    }

    public Student Student { get; }
    public SanchikaEntry Entry { get; }

    public int? Roll => Student.RollNo(Session.Sem);
    public string NameMr => Student.StudentName ?? ajf.atd.aG();

    /// <summary>Cell0 to Cell13 are the item slots of the current group (the largest has 14).</summary>
    public string? Cell0 { get => Get(0); set => Put(0, value); }
    public string? Cell1 { get => Get(1); set => Put(1, value); }
    public string? Cell2 { get => Get(2); set => Put(2, value); }
    public string? Cell3 { get => Get(3); set => Put(3, value); }
    public string? Cell4 { get => Get(4); set => Put(4, value); }
    public string? Cell5 { get => Get(5); set => Put(5, value); }
    public string? Cell6 { get => Get(6); set => Put(6, value); }
    public string? Cell7 { get => Get(7); set => Put(7, value); }
    public string? Cell8 { get => Get(8); set => Put(8, value); }
    public string? Cell9 { get => Get(9); set => Put(9, value); }
    public string? Cell10 { get => Get(10); set => Put(10, value); }
    public string? Cell11 { get => Get(11); set => Put(11, value); }
    public string? Cell12 { get => Get(12); set => Put(12, value); }
    public string? Cell13 { get => Get(13); set => Put(13, value); }

    private int Filled => Enumerable.Range(0, group().Items.Length).Count(i => !string.IsNullOrEmpty(Get(i)));
    public bool IsComplete => Filled == group().Items.Length;
    /// <summary>Filled items of the current group, as "5/7".</summary>
    public string Flag => Filled + "/" + group().Items.Length;

    /// <summary>
    ///     Reports a refused entry with a message for the user.
    /// </summary>
    public event Action<string> Rejected
    {
        add => rejected += value;
        remove => rejected -= value;
    }

    /// <summary>Stored value of an item slot of the current group; null when blank.</summary>
    public string? Get(int slot) => slot < group().Items.Length ? Entry.Text(group().Column(slot)) : null;

    /// <summary>Updates the loaded entry after the column was saved.</summary>
    public void Set(string column, string? mark) => Entry.Values[column] = mark;

    private void Put(int slot, string? value)
    {
        var g = group();
        if (slot >= g.Items.Length) return;
        // A refused value leaves the stored one in place and the cell shows it again.
        if (!SanchikaItems.TryNormalize(g, value, out var norm))
        {
            rejected?.Invoke($"{NameMr}: {g.Item(slot, Student.IsGirl)} — {value}");
            Raise("Cell" + slot);
            return;
        }
        if (norm == Get(slot)) return;
        SanchikaRepo.SetValue(new[] { Student }, g.Column(slot), norm);
        Set(g.Column(slot), norm);
        RaiseAll();
    }

    /// <summary>Repaints the row, e.g. after the group changed or a bulk mark.</summary>
    public void Refresh() => RaiseAll();
}
