/*
 * Edits the note bank of one class, subject column and language in a modal dialog opened through
 * Open. Each handler calls NoteBank or NoteBankExcel and then Load, which re-reads the grid from
 * NoteBank.For and empties both text boxes, so after a change the grid shows the notes as stored.
 * The two boxes hold the note text and its girl form: selecting a row fills them, and Add or Save
 * writes them.
 */
using System.Windows;
using System.Windows.Controls;
using PelvaVan.Services;
using PelvaVan.Services.Excel;

namespace PelvaVan.Views;

/// <summary>The note bank of one class, subject column and language: view, add, edit, delete,
/// go back to the built-in notes; the whole bank out to and in from Excel.</summary>
public partial class NoteBankWindow : Window
{
    private readonly int _std, _column;
    private readonly string _lang;

    private NoteBankWindow(int std, int column, string lang)
    {
        InitializeComponent();
        (_std, _column, _lang) = (std, column, lang);
        // When NoteBankExcel.ColumnNames has no name for the column, the header shows its number
        // as text, e.g. "7".
        HeaderText.Text = $"{LookupRepo.ClassName(std)} · {NoteBankExcel.ColumnNames().GetValueOrDefault(column, column.ToString())} · {NoteBank.LangName(lang)}";
        // Columns 1-3 have a language of their own (NoteBank.LangFor), so the Semi-English choice
        // is for the others only.
        SemiEnglish.Visibility = column > 3 ? Visibility.Visible : Visibility.Collapsed;
        // The box shows the stored setting even for columns 1-3, where it stays hidden.
        SemiEnglish.IsChecked = NoteBank.SemiEnglishColumns().Contains(column);
        Load();
    }

    public static void Open(Window owner, int std, int column, string lang) =>
        new NoteBankWindow(std, column, lang) { Owner = owner }.ShowDialog();

    private void Load()
    {
        Grid.ItemsSource = NoteBank.For(_std, _column, _lang);
        NoteBox.Text = GirlBox.Text = "";
    }

    /// <summary>
    /// Every selected entry, for deleting several at once; Save and the text boxes use only
    /// SelectedItem.
    /// </summary>
    private List<NoteBankEntry> Selected => Grid.SelectedItems.OfType<NoteBankEntry>().ToList();

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Grid.SelectedItem is not NoteBankEntry n) return;
        NoteBox.Text = n.Text;
        GirlBox.Text = n.TextGirl ?? "";
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // When NoteBank.Add returns false a message is shown and the typed text stays in the
        // boxes; on success Load clears them.
        if (!NoteBank.Add(_std, _column, _lang, 0, NoteBox.Text, GirlBox.Text)) { Dialogs.Info(ajf.atd.su()); return; }
        Load();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not NoteBankEntry n) return;
        // The selected entry is changed in place before Update; Load runs either way, so the grid
        // is refilled from the store.
        n.Text = NoteBox.Text;
        n.TextGirl = GirlBox.Text;
        if (!NoteBank.Update(n)) Dialogs.Info(ajf.atd.su());
        Load();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var ids = Selected.Select(n => n.ID).ToList();
        // Nothing is removed when no row is selected or the user declines.
        if (ids.Count == 0 || !Dialogs.ConfirmDanger($"Delete {ids.Count} note(s)?")) return;
        NoteBank.Remove(ids);
        Load();
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (!Dialogs.ConfirmDanger("Delete the notes added here and keep the built-in ones?")) return;
        // The toast carries the count that RestoreBuiltIn returns.
        MainWindow.ShowToast("Notes deleted: " + NoteBank.RestoreBuiltIn(_std, _column, _lang));
        Load();
    }

    private void SemiEnglish_Click(object sender, RoutedEventArgs e)
    {
        var cols = NoteBank.SemiEnglishColumns();
        // The whole set is read, changed and written back; IsChecked is a bool?, hence the test
        // against true.
        if (SemiEnglish.IsChecked == true) cols.Add(_column); else cols.Remove(_column);
        NoteBank.SetSemiEnglishColumns(cols);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var file = Dialogs.SaveFile("Export the note bank", "Note bank.xlsx", "Excel (*.xlsx)|*.xlsx");
        if (file == null) return;
        try { NoteBankExcel.Write(file, NoteBank.All()); MainWindow.ShowToast(file); }
        catch (Exception ex) { Dialogs.Error(ex.Message); }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var file = Dialogs.OpenFile("Import notes", "Excel / CSV (*.xlsx;*.csv)|*.xlsx;*.csv");
        if (file == null) return;
        try
        {
            var plan = NoteBankExcel.Read(file);
            // An empty plan only shows its summary. Any exception from reading or applying shows
            // its message, and Load is then skipped.
            if (plan.Empty) { Dialogs.Info(plan.Summary()); return; }
            if (!Dialogs.Confirm(plan.Summary() + "\n\nAdd these notes to the bank?")) return;
            MainWindow.ShowToast("Notes added: " + NoteBankExcel.Apply(plan));
            Load();
        }
        catch (Exception ex) { Dialogs.Error(ex.Message); }
    }
}
