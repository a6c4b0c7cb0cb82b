using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.ViewModels;

/// <summary>
/// One student's row on the Notes page, showing the note of the current column.
/// A typed note is saved immediately.
/// </summary>
public class NoteRow : ObservableObject
{
    private readonly Func<int> column;

    public NoteRow(Student student, DesNote note, Func<int> column)
    {
        Student = student;
        Note = note;
        this.column = column;
    }

    public Student Student { get; }
    public DesNote Note { get; }

    /// <summary>The student's own note medium when it differs from the class's.</summary>
    public string? OwnMedium { get; set; }

    public string? Text
    {
        get => Note.Get(column());
        set
        {
            int c = column();
            if (Note.Get(c) == value) return;
            Note.Set(c, value);
            NoteRepo.SaveCell(Note, c);
            RaiseAll();
        }
    }

    public bool IsFilled => !string.IsNullOrWhiteSpace(Text);

    /// <summary>Repaints the row, e.g. after the column changed or notes were filled in.</summary>
    public void Refresh() => RaiseAll();
}
