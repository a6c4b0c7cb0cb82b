using System.Windows;
using System.Windows.Controls;
using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.Views;

public partial class SubjectTeacherWindow : Window
{
    public class Row
    {
        public int SubjectID { get; init; }
        public string SubjectName { get; init; } = ajf.atd.aG();
        public int? Teacher1 { get; set; }
        public int? Teacher2 { get; set; }
    }

    /// <summary>
    /// Owner is set before ShowDialog so CenterOwner can place the dialog over the calling window.
    /// </summary>
    public static void Open(Window owner, int yearId, int std, int div, string className)
        => new SubjectTeacherWindow(yearId, std, div, className) { Owner = owner }.ShowDialog();

    readonly int yearId, std, div;
    readonly List<Row> rows;

    SubjectTeacherWindow(int yearId, int std, int div, string className)
    {
        InitializeComponent();
        this.yearId = yearId;
        this.std = std;
        this.div = div;
        Title.Text = className + ajf.atd.eh() + div + ajf.atd.eI();

        // Entry 0 stands for no teacher and is listed first, so either column can be left empty.
        var teachers = new List<Teacher> { new() { TeacherID = 0, TeacherName = ajf.atd.ei() } };
        teachers.AddRange(LookupRepo.Teachers(yearId));
        Col1.ItemsSource = Col2.ItemsSource = teachers;

        var existing = LookupRepo.SubjectTeachers(yearId, std, div);
        rows = LookupRepo.SubjectsFor(std).Select(s =>
        {
            // A subject with no saved assignment leaves t at its default, so both teachers show as
            // entry 0.
            existing.TryGetValue(s.SubjectID, out var t);
            return new Row
            {
                SubjectID = s.SubjectID,
                SubjectName = s.Name,
                Teacher1 = t.Item1 ?? 0,
                Teacher2 = t.Item2 ?? 0
            };
        }).ToList();
        Grid.ItemsSource = rows;
    }

    void Save(object _, RoutedEventArgs __)
    {
        // Commit an open row edit so its selection is in rows before anything is written.
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Every subject is written, changed or not, and an ID of 0 or less is stored as null.
        foreach (var r in rows)
            LookupRepo.SaveSubjectTeacher(yearId, std, div, r.SubjectID,
                r.Teacher1 is > 0 ? r.Teacher1 : null, r.Teacher2 is > 0 ? r.Teacher2 : null);
        MainWindow.ShowToast(ajf.atd.eJ(), false);
        DialogResult = true;
    }

    void Cancel(object _, RoutedEventArgs __) => DialogResult = false;
}
