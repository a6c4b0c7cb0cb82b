/*
 * Shows a class's sanchika as an editable grid whose item columns are regenerated whenever the
 * selected group changes, while the student rows stay loaded. Reload reads students and stored
 * entries and wraps each student in a SanchikaRow that reads the current group through a callback.
 * Render then rebuilds columns, mark buttons and progress. Mark buttons, the Delete key and header
 * clicks all act on the selected cells, mapped back to item slots, and ApplyMark writes each
 * changed column to the repository before updating the rows in memory. Pending grid edits are
 * committed before any reload, group switch or bulk change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PelvaVan.Models;
using PelvaVan.Services;
using PelvaVan.ViewModels;

namespace PelvaVan.Views;

// Sanchika sheets: one row per student, one column per item of the selected
// group. The group selector above the grid switches between them.
public partial class SanchikaView : UserControl, IPage
{
    // A group on the selector: the group itself and the count of rows with all
    // of its items filled, rendered as "12/45" beside its name.
    public class GroupItem : ObservableObject
    {
        public required SanchikaGroup Group { get; init; }
        public string Title => Group.Title;
        public string Progress { get => _progress; set => SetField(ref _progress, value); }
        private string _progress = "—";
    }

    /// <summary>
    /// One selector entry per group in SanchikaItems.All, kept for the view's lifetime so progress
    /// can be updated in place.
    /// </summary>
    private readonly List<GroupItem> _selector = SanchikaItems.All.Select(g => new GroupItem { Group = g }).ToList();
    private SanchikaGroup _group = SanchikaItems.Schemes;
    private List<SanchikaRow> _rows = [];

    public string Title => "सांचिका";
    public bool UsesClass => true;

    public SanchikaView()
    {
        InitializeComponent();
        GroupList.ItemsSource = _selector;
        // Column headers are buttons, so one handler on the grid catches every header click
        // through the routed ClickEvent.
        Grid.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));
        GroupList.SelectedIndex = 0;
    }

    public void Reload()
    {
        // Pending cell edits are committed first so they are not lost when the rows are replaced.
        UiHelpers.CommitGrids(this);
        int year = Session.YearId, std = Session.Std, div = Session.Div;
        var entries = SanchikaRepo.ForClass(year, std, div);
        // Students with no stored entry get an empty SanchikaEntry; the group callback lets the
        // same rows serve any group without being rebuilt.
        _rows = StudentRepo.ActiveInClass(year, std, div, Session.Sem)
            .Select(s => new SanchikaRow(s, entries.TryGetValue(s.StudentID, out var e) ? e : new SanchikaEntry(), () => _group))
            .ToList();
        foreach (var row in _rows)
        {
            row.Rejected += msg => MainWindow.ShowToast(msg, true);
            // Any change to any row recounts progress for every group.
            row.PropertyChanged += (_, _) => UpdateProgress();
        }
        Render();
    }

    private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (GroupList.SelectedItem is not GroupItem item) return;
        UiHelpers.CommitGrids(this);
        _group = item.Group;
        // Rows are loaded on the first selection only; later switches just re-render the same rows
        // against the new group.
        if (_rows.Count == 0) Reload(); else Render();
    }

    // Rebuild columns and apply bindings for the selected group.
    private void Render()
    {
        BuildColumns();
        BuildButtons();
        RatingColumnNote.Text = _group.IsRating ? "रेटिंग क्रम" : "परिणाम क्रम";
        // Clearing ItemsSource first makes the grid regenerate its rows against the new columns,
        // since assigning the same list again would not count as a change.
        Grid.ItemsSource = null;
        Grid.ItemsSource = _rows;
        foreach (var r in _rows) r.Refresh();
        UpdateProgress();
    }

    private void BuildColumns()
    {
        Grid.Columns.Clear();
        var grade = (Style)FindResource("GradeCell");
        var rating = (Style)FindResource("GradeCellStrip");
        var edit = (Style)FindResource("GradeEditCell");

        Grid.Columns.Add(new DataGridTextColumn
        {
            Header = "क्र.",
            Binding = new System.Windows.Data.Binding(nameof(SanchikaRow.Roll)),
            IsReadOnly = true, Width = new DataGridLength(50), ElementStyle = grade
        });
        Grid.Columns.Add(new DataGridTextColumn
        {
            Header = "विद्यार्थ्याचे नाव",
            Binding = new System.Windows.Data.Binding(nameof(SanchikaRow.NameMr)),
            IsReadOnly = true, Width = new DataGridLength(220)
        });

        for (int i = 0; i < _group.Items.Length; i++)
        {
            string full = $"{i + 1} — {_group.Item(i, false)}";
            var header = new TextBlock
            {
                Text = full,
                TextWrapping = TextWrapping.Wrap,
                Width = 170, FontSize = 12, FontWeight = FontWeights.Normal, LineHeight = 15,
                ToolTip = full,
                LayoutTransform = new RotateTransform(-90)
            };
            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding("Cell" + i)
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                    TargetNullValue = "—"
                },
                Width = new DataGridLength(_group.IsRating ? 50 : 62),
                ElementStyle = _group.IsRating ? rating : grade,
                EditingElementStyle = edit
            });
        }

        Grid.Columns.Add(new DataGridTextColumn
        {
            Header = "नोंद",
            Binding = new System.Windows.Data.Binding(nameof(SanchikaRow.Flag))
            {
                StringFormat = "N" + _group.Items.Length
            },
            IsReadOnly = true, Width = new DataGridLength(62),
            ElementStyle = (Style)FindResource("GradeCell")
        });
    }

    // Bulk mark buttons for the selected group, followed by an eraser.
    private void BuildButtons()
    {
        ButtonBar.Children.Clear();
        // Rating groups offer three grade marks; other groups offer A-plus and the No mark.
        string[] marks = _group.IsRating
            ? [GradeScale.SAsterisk, GradeScale.A, GradeScale.B]
            : [GradeScale.APlus, SanchikaItems.No];
        foreach (var mark in marks)
        {
            var b = new Button
            {
                Content = mark, Tag = mark, MinWidth = 56, Margin = new Thickness(0, 0, 8, 8),
                Style = (Style)FindResource("MarkButton")
            };
            b.Click += MarkButton_Click;
            ButtonBar.Children.Add(b);
        }
        // A null Tag reaches MarkButton_Click as a null mark, which clears the selected cells.
        var eraser = new Button
        {
            Content = "मिटवा", Tag = null, Margin = new Thickness(0, 0, 8, 8),
            Style = (Style)FindResource("EraseButton")
        };
        eraser.Click += MarkButton_Click;
        ButtonBar.Children.Add(eraser);
    }

    // Recount progress from the loaded rows (cheaper than a repo round-trip and
    // always consistent with what is on screen): rows with all of each group's
    // items filled.
    private void UpdateProgress()
    {
        int total = _rows.Count;
        foreach (var item in _selector)
        {
            // A row counts for a group only when every item column of that group has non-empty
            // text.
            int done = _rows.Count(r => Enumerable.Range(0, item.Group.Items.Length).All(i => !string.IsNullOrEmpty(r.Entry.Text(item.Group.Column(i)))));
            item.Progress = total == 0 ? "—" : $"{done}/{total}";
        }
        int graded = _rows.Count(r => r.IsComplete);
        ProgressText.Text = total == 0
            ? $"इयत्ता {Session.Std}वी ची यादी रिकामी आहे — विद्यार्थी जोडल्यावर सांचिका उपलब्ध होईल"
            : $"{_group.Title} — एकूण {total}, पूर्ण {graded}";
    }

    private static bool HasValue(SanchikaEntry entry, string column) =>
        !string.IsNullOrEmpty(entry.Text(column));

    private bool BlankByMark =>
        LeaveBlankBox.IsChecked == true;

    // Selected cells that lie in one of the group's item columns, as
    // (item slot, row).
    private List<(int Slot, SanchikaRow Row)> EligibleCells() =>
        Grid.SelectedCells.Where(c => c.Item is SanchikaRow && c.Column != null)
            .Select(c => (Grid.Columns.IndexOf(c.Column) - 2, (SanchikaRow)c.Item))
            .Where(c => c.Item1 >= 0 && c.Item1 < _group.Items.Length).ToList();

    private void MarkButton_Click(object sender, RoutedEventArgs e)
    {
        string? mark = (sender as Button)?.Tag as string;
        UiHelpers.CommitGrids(this);
        // Example: with five items the grid has columns 0 to 7; a cell in column 4 maps to slot 2,
        // while roll, name and the flag column at 7 are dropped.
        var cells = EligibleCells();
        if (cells.Count == 0)
        {
            MainWindow.ShowToast("दुरुस्ती करावयाच्या आपल्या आवडीची सांचिका निर्धारित करा", true);
            return;
        }
        // With blank set, only empty cells receive the mark; the eraser passes false, so it clears
        // filled cells whatever the checkbox says.
        ApplyMark(cells, mark, blank: BlankByMark && mark != null);
    }

    private void ApplyMark(List<(int Slot, SanchikaRow Row)> cells, string? mark, bool blank)
    {
        int changed = 0;
        // Per column, only rows that don't already carry the wanted value:
        // retipping present ticks is a no-op and must not count or repaint.
        foreach (var group in cells.GroupBy(c => c.Slot))
        {
            // Slot numbers from EligibleCells are turned into storage column names by the group.
            string col = _group.Column(group.Key);
            var rows = group
                .Where(c => c.Row.Get(group.Key) != mark)
                .Select(c => c.Row).Distinct()
                .Where(r => !blank || !HasValue(r.Entry, col)).ToList();
            if (rows.Count == 0) continue;
            // The repository is written first and rows in memory only after it succeeds; on
            // failure the remaining columns are skipped and no toast is shown, though earlier
            // columns stay saved.
            try { SanchikaRepo.SetValue(rows.Select(r => r.Student), col, mark); }
            catch (Exception exn) { Dialogs.Error("बचतीत चूक: " + exn.Message); return; }
            foreach (var r in rows) { r.Set(col, mark); r.Refresh(); }
            // Example: three selected cells in one column, one already holding the mark, write two
            // rows and add 2 to changed.
            changed += rows.Count;
        }
        UpdateProgress();
        MainWindow.ShowToast(changed > 0 ? $"{changed} सांचिका भरली" : "सर्व निवडलेल्या ठिकाणी अगोदरच टिक आहे", false);
    }

    private void ColumnHeader_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not DataGridColumnHeader { Column: { } pressed }) return;
        int idx = Grid.Columns.IndexOf(pressed) - 2;     // after roll + name
        if (idx < 0 || idx >= _group.Items.Length) return;    // roll, name, flag
        UiHelpers.CommitGrids(this);
        // Holding Ctrl adds this column to the existing selection instead of replacing it.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) Grid.SelectedCells.Clear();
        foreach (var row in _rows)
            Grid.SelectedCells.Add(new DataGridCellInfo(row, pressed));
        Grid.Focus();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        Grid.Focus();
        Grid.SelectAllCells();
    }

    // Delete clears the selected item cells.
    private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Delete inside an editing text box keeps its normal text behaviour.
        if (e.Key != Key.Delete || e.OriginalSource is TextBox) return;
        var cells = EligibleCells();
        if (cells.Count == 0) return;
        e.Handled = true;
        ApplyMark(cells, null, blank: false);
    }
}
