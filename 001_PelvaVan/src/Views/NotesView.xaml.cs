using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelvaVan.Services;
using PelvaVan.ViewModels;

namespace PelvaVan.Views;

/// <summary>Enter Notes — the class view (StdNotes, in the medium of the class).
/// Subject columns on the left; suggestions and search on the right. Editing a cell saves.</summary>
public partial class NotesView : UserControl, IPage
{
    public string Title => ajf.atd.fG();
    public bool UsesClass => true;
    /// <summary>
    /// Checking ChkFeminine here runs Feminine_Toggled, and setting ModeBox runs Mode_Changed, both
    /// before Reload sets the column and medium.
    /// </summary>
    public NotesView() { InitializeComponent(); ChkFeminine.IsChecked = AppSettings.Current.FeminineNotesForGirls; MediumBox.ItemsSource = NoteBank.Mediums.Select(m => m.Name).ToList(); ModeBox.ItemsSource = new[] { ajf.atd.kz(), ajf.atd.LA() }; ModeBox.SelectedIndex = 0; Grid.SelectionChanged += Grid_SelectionChanged; Reload(); }

    private List<Head> _heads = new();
    private List<NoteRow> _rows = new();
    private List<Suggestion> _suggestions = new();
    private readonly List<NoteBankEntry> _history = new(); // the suggestions ticked in the list
    private int _column = 1;       // the note column being worked (notes use the subject id)
    private string _classMedium = ajf.atd.Bw();   // the medium notes are recorded in for this class
    public void Reload()
    {
        EndEdit();
        var taught = LookupRepo.SubjectsFor(Session.Std).Select(s => s.SubjectID).ToHashSet();
        // Subjects above id 9 are listed for every class; ids 9 and below only when this class is
        // taught them.
        _heads = LookupRepo.Subjects(Session.Std).Where(s => s.SubjectID > 9 || taught.Contains(s.SubjectID))
            .Select(s => new Head { Column = s.SubjectID, Name = s.NoteName }).ToList();
        var medium = NoteBank.StudentMediums(Session.YearId, Session.Std, Session.Div);
        _rows = NoteRepo.LoadClass(Session.YearId, Session.Std, Session.Div, Session.Sem)
            .Select(n => new NoteRow(n.Student, n.Note, () => _column) { OwnMedium = medium.GetValueOrDefault(n.Student.StudentID) }).ToList();
        // _suppressMedium stops the SelectedIndex change from running Medium_Changed, which would
        // save the medium again and show a toast. A code missing from Mediums gives index -1 and
        // no selection.
        _suppressMedium = true; _classMedium = NoteBank.ClassMedium(Session.YearId, Session.Std, Session.Div);
        MediumBox.SelectedIndex = Array.FindIndex(NoteBank.Mediums, m => m.Code == _classMedium);
        _suppressMedium = false;
        foreach (var r in _rows) r.PropertyChanged += (_, __) => UpdateProgress();   // keep the per-subject done count live
        _history.Clear();
        // Setting SelectedItem raises ColumnChanged, which sets _column and fills the side pane.
        // The previous column is kept when it is still listed. With no heads, the selection is
        // null and ColumnChanged returns early.
        Columns.ItemsSource = _heads; Columns.SelectedItem = _heads.FirstOrDefault(h => h.Column == _column) ?? _heads.FirstOrDefault();
        Grid.ItemsSource = _rows; UpdateProgress();
    }

    // Pick a different subject column — its notes (and the suggestions) show.
    private void ColumnChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Columns.SelectedItem is not Head head) return;
        EndEdit();
        _column = head.Column;
        NoteColumn.Header = head.Name;
        foreach (var r in _rows) r.Refresh();    // columns are dynamic — point the cells at this one
        SearchBox.Text = ajf.atd.aG();
        _history.Clear(); UpdateSidePane();
        UpdateProgress();
    }

    // The suggestion list: the class medium's bank for the current subject column; ticks that
    // are still in the list are kept, the rest dropped.
    private void UpdateSidePane()
    {
        string lang = NoteBank.LangFor(_classMedium, _column, null);
        // The feminine display needs both the second mode and the checkbox.
        bool feminine = ModeBox.SelectedIndex == 1 && (ChkFeminine.IsChecked ?? false);
        _suggestions = NoteBank.For(Session.Std, _column, lang, Session.Sem, false)
            .Select(e => new Suggestion { Entry = e, Display = e.For(feminine) }).ToList();
        // GroupBy keeps the first suggestion per text; ToDictionary alone would throw on duplicate
        // texts.
        var h = _suggestions.GroupBy(s => s.Entry.Text).ToDictionary(g => g.Key, g => g.First());
        // This walks backwards so RemoveAt does not skip an item. Surviving ticks are swapped for
        // the freshly loaded entry and re-ticked on the new Suggestion objects.
        for (int i = _history.Count - 1; i >= 0; i--)        // refresh the ticked set, in place
            if (h.TryGetValue(_history[i].Text, out var hit)) { _history[i] = hit.Entry; hit.IsChecked = true; }
            else _history.RemoveAt(i);
        RefreshHistory();

        string subject = _heads.FirstOrDefault(c => c.Column == _column)?.Name ?? ajf.atd.aG();
        SuggestHeader.Text = $"{subject}{ajf.atd.Dl()}{NoteBank.LangName(lang)}{ajf.atd.sN()}{_suggestions.Count}"
            + (_rows.Any(r => r.OwnMedium != null) ? ajf.atd.sn() : ajf.atd.aG());
        FilterSuggestions();
    }

    // change the medium — persist it for the class and refresh the suggestions
    private bool _suppressMedium;
    private void Medium_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The index is -1 when Reload found no matching medium.
        if (_suppressMedium || MediumBox.SelectedIndex < 0) return;
        _classMedium = NoteBank.Mediums[MediumBox.SelectedIndex].Code;
        NoteBank.SetClassMedium(Session.YearId, Session.Std, Session.Div, _classMedium);
        MainWindow.ShowToast($"{ajf.atd.Cs()}{LookupRepo.ClassName(Session.Std)}{ajf.atd.Cm()}{Session.Div}{ajf.atd.sO()}{NoteBank.MediumName(_classMedium)}", false);
        UpdateSidePane();
    }

    private void Mode_Changed(object sender, SelectionChangedEventArgs e) => UpdateSidePane();

    // With a single row selected, the mode follows the student (feminine form for a girl).
    private void SyncModeToRow()
    {
        if (Grid.SelectedItems.Count != 1 || Grid.SelectedItem is not NoteRow r) return;
        int mode = r.Student.IsGirl ? 1 : 0;
        // Assigning only on a change avoids a needless Mode_Changed and side-pane reload.
        if (ModeBox.SelectedIndex != mode) ModeBox.SelectedIndex = mode;
    }

    // ── progress ──────────────────────────────────
    // Finished count per subject column, and the filled count for the class.
    private void UpdateProgress()
    {
        // This counts non-blank notes in each column out of all rows, e.g. 12 of 30.
        foreach (var h in _heads) h.Progress = $"{_rows.Count(r => !string.IsNullOrWhiteSpace(r.Note.Get(h.Column)))}{ajf.atd.fw()}{_rows.Count}";
        int done = _rows.Count(r => r.IsFilled);
        // A class with no rows shows its own message instead of counts.
        Prog.Text = _rows.Count != 0 ? $"{_rows.Count}{ajf.atd.sc()}{done}{ajf.atd.so()}" : ajf.atd.qU();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => FilterSuggestions();

    // Show the suggestions containing the search text (all of them when it is empty).
    private void FilterSuggestions()
    {
        string q = SearchBox.Text.Trim();
        SearchHint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Matching uses the displayed form and ignores case.
        SuggestionList.ItemsSource = q.Length == 0 ? _suggestions : _suggestions.Where(s => s.Display.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private IEnumerable<NoteRow> SelectedRows => Grid.SelectedItems.OfType<NoteRow>();   // rows picked in the grid

    private static string NoteJoin(IEnumerable<NoteBankEntry> es, bool fem)
        => string.Join(ajf.atd.bY(), es.Select(e => e.For(fem).Trim()).Where(t => t.Length > 0));

    // Put the suggestions into the given rows: overwrite, or append (skipping what is already there).
    private void ApplyNotes(IEnumerable<NoteRow> rows, IReadOnlyList<NoteBankEntry> entries, bool append = false)
    {
        EndEdit();
        int done = 0;
        // This snapshots the rows before any notes are written.
        foreach (var r in rows.ToList())
        {
            // The feminine form depends on this student and the checkbox, not on ModeBox, so a
            // mixed selection gets each student's own form.
            bool fem = ChkFeminine.IsChecked == true && r.Student.IsGirl;
            if (!append) r.Text = NoteJoin(entries, fem);                            // overwrite
            else
            {
                string cur = (r.Text ?? ajf.atd.aG()).Trim();
                foreach (var e in entries)
                {
                    string add = e.For(fem).Trim();
                    // This is an ordinal, case-sensitive substring test: "Neat" is skipped when
                    // the note already reads "Neat work".
                    if (add.Length > 0 && !cur.Contains(add, StringComparison.Ordinal))
                        cur = cur.Length == 0 ? add : cur + ajf.atd.bY() + add;          // add, skip if already there
                }
                r.Text = cur;
            }
            // Every row counts, even when append added nothing.
            done++;
        }
        UpdateProgress();
        MainWindow.ShowToast(done + (append ? ajf.atd.sp() : ajf.atd.sP()));
    }

    // The suggestions to apply: the ticked ones, else the highlighted one.
    private List<NoteBankEntry>? FireEntries()
    {
        // Ticked suggestions win over the highlighted one. The copy keeps later changes to the
        // ticks out of this fire.
        if (_history.Count > 0) return _history.ToList();
        if (SuggestionList.SelectedItem is Suggestion s) return new List<NoteBankEntry> { s.Entry };
        Dialogs.Info(ajf.atd.sQ()); return null;
    }

    // Overwrite the selected rows with the ticked suggestions (or the highlighted one).
    private void FireAll_Click(object sender, RoutedEventArgs e) => Fire(false);
    // Append to the selected rows, after what's there (skip duplicates).
    private void AppendList_Click(object sender, RoutedEventArgs e) => Fire(true);

    private void Fire(bool append)
    {
        if (FireEntries() is not { } entries) return;
        var rows = SelectedRows.ToList();
        if (rows.Count == 0) { Dialogs.Info(ajf.atd.sq()); return; }
        ApplyNotes(rows, entries, append);
        // With a single row, moving the selection raises Grid_SelectionChanged, which clears the
        // ticks, so the next fire uses the highlighted suggestion unless new ones are ticked.
        SelectNextRow(rows.Last());
    }

    // After a fire, move to the next row so you can fire again down the list. A single selection only.
    private void SelectNextRow(NoteRow current)
    {
        if (Grid.SelectedItems.Count != 1) return;
        int i = _rows.IndexOf(current);
        // On the last row the selection stays put.
        if (i >= 0 && i + 1 < _rows.Count)
        {
            Grid.SelectedItem = _rows[i + 1];
            Grid.ScrollIntoView(_rows[i + 1]);
        }
    }

    // Fill every row that has no note yet with the ticked suggestions (or the highlighted one), after a confirm.
    private void FillEmpty_Click(object sender, RoutedEventArgs e)
    {
        if (FireEntries() is not { } entries) return;
        var rows = _rows.Where(r => !r.IsFilled).ToList();
        if (rows.Count == 0) { Dialogs.Info(ajf.atd.sR()); return; }
        // The preview joins the plain forms even though girls may receive feminine ones.
        if (Dialogs.Confirm($"{ajf.atd.sr()}{rows.Count}{ajf.atd.sS()}{NoteJoin(entries, false)}"))
            ApplyNotes(rows, entries, append: false);
    }

    // double-click a suggestion → overwrite the selected row(s) with it
    private void Suggestion_MouseDouble(object sender, MouseButtonEventArgs e)
    {
        // The item under the mouse is preferred, then the list's highlighted item.
        var s = (e.OriginalSource as FrameworkElement)?.DataContext as Suggestion ?? SuggestionList.SelectedItem as Suggestion;
        if (s == null) return;
        var rows = SelectedRows.ToList();
        if (rows.Count == 0) { Dialogs.Info(ajf.atd.ss()); return; }
        // A double-click always overwrites.
        ApplyNotes(rows, new[] { s.Entry });
        SelectNextRow(rows.Last());
    }

    // the checkbox in the list — add/remove this suggestion from the ticked set and show the panel
    private void HistoryCheck_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Suggestion s) return;
        // The two-way binding has already stored the new IsChecked when Click fires. Removing by
        // text first keeps one entry per text.
        _history.RemoveAll(h => h.Text == s.Entry.Text);
        if (s.IsChecked) _history.Add(s.Entry);
        SuggestionList.SelectedItem = s;
        RefreshHistory();
    }

    private void HistoryClear_Click(object sender, RoutedEventArgs e) => ClearHistory();

    private void ClearHistory()
    {
        if (_history.Count == 0) return;
        _history.Clear();
        foreach (var s in _suggestions) s.IsChecked = false;
        RefreshHistory();
    }

    private void RefreshHistory()
    {
        if (HistoryPanel == null) return; // called while the control is still constructing
        HistoryPanel.Visibility = _history.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_history.Count == 0) return;
        // The preview follows ModeBox, while applying picks the form per student, so the two can
        // differ.
        bool fem = ModeBox.SelectedIndex == 1 && (ChkFeminine.IsChecked ?? false);
        string joined = NoteJoin(_history, fem);
        HistoryInfo.Text = $"{ajf.atd.ec()}{_history.Count}{ajf.atd.sT()}{joined.Length}{ajf.atd.st()}";
        HistoryPreview.Text = joined;
    }

    // a new row selection in the grid clears the ticks and sets the mode for the student
    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors inside the grid; only the grid's own changes
        // count.
        if (e.OriginalSource != Grid) return;
        ClearHistory();
        SyncModeToRow();
    }

    // add the selected row's note as a new bank entry for the class medium & current subject
    private void AddSuggestion_Click(object sender, RoutedEventArgs e)
    {
        EndEdit(); // commit the cell so the typed text is included
        var r = SelectedRows.FirstOrDefault();
        string? text = r?.Text;
        if (r == null || string.IsNullOrWhiteSpace(text)) { Dialogs.Info(ajf.atd.sU()); return; }
        string lang = NoteBank.LangFor(_classMedium, _column, null);
        string msg = NoteBank.Add(Session.Std, _column, lang, 0, text.Trim(), null)
            ? $"{ajf.atd.sV()}{LookupRepo.ClassName(Session.Std)}{ajf.atd.fQ()}{NoteBank.LangName(lang)}{ajf.atd.JX()}"
            : ajf.atd.su();
        MainWindow.ShowToast(msg);
        UpdateSidePane();
    }

    // open the note bank window — view/edit/delete the bank for medium | subject
    private void OpenHistory_Click(object sender, RoutedEventArgs e)
    {
        NoteBankWindow.Open(Window.GetWindow(this)!, Session.Std, _column, NoteBank.LangFor(_classMedium, _column, null));
        UpdateSidePane();
    }

    // Auto Fill — fill the current column or all columns from the bank, as chosen in the dialog.
    private void AutoFillAll_Click(object sender, RoutedEventArgs e)
    {
        EndEdit();
        if (_rows.Count == 0) { Dialogs.Info(ajf.atd.qU()); return; }
        string colName = _heads.FirstOrDefault(IsCurrentColumn)?.Name ?? ajf.atd.aG();

        // A null result means the dialog was cancelled. Item1 true fills every listed column;
        // Item2 is passed through to AutoFill.
        var ask = AutoFillWindow.Ask(Window.GetWindow(this)!, colName);
        if (ask == null) return;
        var cols = ask.Value.Item1 ? _heads.Select(h => h.Column).ToList() : new List<int> { _column };
        var res = NoteBank.AutoFill(_rows.Select(r => new StudentNote(r.Student, r.Note)).ToList(), Session.YearId, Session.Std, Session.Div, Session.Sem, cols, ask.Value.Item2,
            ChkFeminine.IsChecked ?? false);
        // Rows refresh so the grid shows what AutoFill wrote.
        foreach (var r in _rows) r.Refresh();
        UpdateProgress();
        string msg = res.Filled + ajf.atd.sv() + res.Columns + ajf.atd.sW()
                   + (res.NoNotes > 0 ? ajf.atd.sw() + res.NoNotes + ajf.atd.sX() : ajf.atd.aG());
        MainWindow.ShowToast(msg, res.Filled == 0);
    }

    // feminine option toggled — recompute the side pane; saved so it sticks
    private void Feminine_Toggled(object sender, RoutedEventArgs e)
    {
        // This is saved on every toggle, including the check set in the constructor.
        AppSettings.Current.FeminineNotesForGirls = ChkFeminine.IsChecked ?? false; AppSettings.Save();
        UpdateSidePane();
    }

    // ---- plumbing ----
    private void EndEdit() { Grid?.CommitEdit(DataGridEditingUnit.Cell, true); Grid?.CommitEdit(DataGridEditingUnit.Row, true); }

    private bool IsCurrentColumn(Head h) => h.Column == _column;

    public class Head : ObservableObject   // a subject column: its id, name and finished/total count
    {
        public int Column { get; init; }                                      // the notes column index (= subject id)
        private string _progress = ajf.atd.aG();
        public string Progress { get => _progress; set => SetField(ref _progress, value); }
        public string Name { get; init; } = ajf.atd.aG();                     // the notes column name
    }
    public class Suggestion : ObservableObject
    {
        private bool _checked;
        public NoteBankEntry Entry { get; init; } = null!;
        public bool IsChecked { get => _checked; set => SetField(ref _checked, value); }   // ticked in the list
        public Brush Dot => Entry.IsImprovement ? InDot : EnDot;
        /// <summary>
        /// Frozen brushes cannot change, so the static instances can be shared by every suggestion.
        /// </summary>
        private static Brush B(string h) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(h)); b.Freeze(); return b; }
        public string Display { get; init; } = ajf.atd.aG();   // the note, in the feminine form when that's on
        private static readonly Brush InDot = B(ajf.atd.aIb()), EnDot = B(ajf.atd.aIC()); // improvement entries get their own dot colour
    }
}
