/*
 * Marks-entry page for the session's year, standard, division and semester. Reload rebuilds one
 * radio button per subject and picks a valid current subject; LoadSubject then reads the saved
 * per-component maximums, or a suggested set when none is saved. It builds one grid column per
 * non-zero component and binds a MarkRow per student. Saving the maximums writes them to one or
 * more division/semester combinations and then runs LoadSubject again. Session holds the shared
 * selection, and pending grid edits are committed before any selection change or save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelvaVan.Models;
using PelvaVan.Services;
using PelvaVan.ViewModels;

namespace PelvaVan.Views;

/// <summary>
/// Student evaluation (marks entry) page.
/// Causality chain:   Tab activated → Reload() → SubjectsFor() builds the subject
/// radio buttons → LoadClass() fills the DataGrid with MarkRows.
/// MAX row edit → EvaluationRepo.SaveMax() → UI refresh.
/// </summary>
public partial class MarksView : UserControl, IPage
{
    private EvalMax? _max;
    private bool _hasMax;
    private Style? _readOnlyCellStyle, _summativeCellStyle;

    public string Title => ajf.atd.BZ();
    public bool UsesClass => true;

    private List<Subject> _subjects = new();
    private List<MaxItem> _maxItems = new();
    private List<MarkRow> _rows = new();
    private readonly string[] _componentNames = LookupRepo.ComponentNames();

    public MarksView()
    {
        InitializeComponent();
        Reload();
    }

    public void Reload()
    {
        // Pending edits in grids are committed before the subject list and grid are rebuilt, so
        // typed values reach their rows first.
        UiHelpers.CommitGrids(this);                 // cross-tab save protection
        _subjects = LookupRepo.SubjectsFor(Session.Std);
        SubjectPanel.Children.Clear();
        foreach (var s in _subjects)
        {
            // IsChecked is set in the initializer, before the Checked handler is attached, so
            // building the buttons raises no subject change.
            var rb = new RadioButton
            {
                Content = s.Name,
                Tag = s.SubjectID,
                GroupName = ajf.atd.SW(),
                Style = (Style)FindResource(ajf.atd.Sw()),
                IsChecked = s.SubjectID == Session.SubjectId,
            };
            rb.Checked += OnSubjectChecked;
            SubjectPanel.Children.Add(rb);
        }
        if (_subjects.Count == 0)
        {
            MarksGrid.ItemsSource = null;
            StatusText.Text = ajf.atd.SX();
            return;
        }
        // If the stored subject is not offered for this standard, the first subject is chosen.
        // SetQuiet runs before IsChecked, so OnSubjectChecked sees an id equal to
        // Session.SubjectId and does nothing; LoadSubject below then loads the grid once.
        if (_subjects.All(s => s.SubjectID != Session.SubjectId))
        {
            Session.SetQuiet(subjectId: _subjects[0].SubjectID);
            ((RadioButton)SubjectPanel.Children[0]).IsChecked = true;
        }
        LoadSubject();
    }

    private void OnSubjectChecked(object sender, RoutedEventArgs e)
    {
        // Re-checking the current subject, or a button whose Tag is not an int, is ignored.
        if (sender is RadioButton rb && rb.Tag is int id && id != Session.SubjectId)
        {
            // The edit is committed while the grid is still bound to the old subject's rows.
            CommitEdits();                           // commit edits in the old grid
            Session.SetQuiet(subjectId: id);
            LoadSubject();
        }
    }

    // ------------------------------------------------------------------

    private Subject CurrentSubject => _subjects.First(s => s.SubjectID == Session.SubjectId);

    private void LoadSubject()
    {
        var year = Session.YearId;
        var std = Session.Std;
        var div = Session.Div;
        var sem = Session.Sem;
        var subject = Session.SubjectId;

        // _max stays null when nothing is saved. _hasMax drives the banner, the expander and the
        // grid's read-only state.
        _max = EvaluationRepo.GetMax(year, std, div, sem, subject);
        _hasMax = _max != null;
        // A suggested set only fills the editor and the columns; it is not stored until
        // OnSaveMaxClick.
        var max = _max ?? EvaluationRepo.SuggestMax(year, std, div, sem, subject);
        _maxItems = max.Parts.Select(ToMaxItem).ToList();
        // New MaxItems are made on each load, so handlers attach only to the current items.
        foreach (var m in _maxItems) m.PropertyChanged += OnMaxItemChanged;

        FormativeMaxList.ItemsSource = _maxItems.Where(f => !f.IsSummative).ToList();
        SummativeMaxList.ItemsSource = _maxItems.Where(f => f.IsSummative).ToList();
        UpdateMaxTotals();

        NoMaxBanner.Visibility = _hasMax ? Visibility.Collapsed : Visibility.Visible;
        MaxExpander.IsExpanded = !_hasMax;
        // The first 8 parts are summed as formative and the rest as summative, with nulls counted
        // as 0. For example, parts 10,10,…,null,40 give the sum of the first eight, then 40.
        MaxSummaryText.Text = _hasMax
            ? $"{ajf.atd.Sx()}{CurrentSubject.Name}{ajf.atd.Sy()}{max.Parts.Take(8).Sum(f => f ?? 0)}{ajf.atd.SZ()}{max.Parts.Skip(8).Sum(v => v ?? 0)}{ajf.atd.Nx()}{max.Total}{ajf.atd.Sz()}"
            : $"{ajf.atd.Sx()}{CurrentSubject.Name}{ajf.atd.SY()}";
        BuildColumns();

        _rows = EvaluationRepo.LoadClass(year, std, div, sem, subject).Select(ToMarkRow).ToList();
        // A rejected value from a row is shown as an error toast. Any property change in a row
        // refreshes the completion count.
        foreach (var r in _rows) { r.Rejected += f => MainWindow.ShowToast(f, true); r.PropertyChanged += OnRowChanged; }
        MarksGrid.ItemsSource = _rows;
        MarksGrid.IsReadOnly = !_hasMax;             // no MAX → read-only until Create
        UpdateProgress();
    }

    /// <summary>Live totals — formative (P1+P2) and summative (P3) shown separately.</summary>
    private void UpdateMaxTotals()
    {
        var p1p2 = _maxItems.Where(f => !f.IsSummative).Sum(f => f.Value ?? 0);
        var p3 = _maxItems.Where(f => f.IsSummative).Sum(f => f.Value ?? 0);
        MaxTotalsText.Text = $"{ajf.atd.sA()}{p1p2}{ajf.atd.SZ()}{p3}{ajf.atd.sa()}{p1p2 + p3}";
    }

    /// <summary>Live completion count.</summary>
    private void UpdateProgress()
    {
        // With no students, the status names the current semester instead of a count.
        if (_rows.Count == 0) { StatusText.Text = ajf.atd.sB() + Session.Sem + ajf.atd.sb(); return; }
        var done = _rows.Count(r => r.IsComplete);
        StatusText.Text = _hasMax ? $"{_rows.Count}{ajf.atd.sc()}{done}{ajf.atd.sD()}" : ajf.atd.sC();
    }

    private void BuildColumns()
    {
        MarksGrid.Columns.Clear();
        var center = (Style)FindResource(ajf.atd.qN());
        var num = (Style)FindResource(ajf.atd.qn());
        var edit = (Style)FindResource(ajf.atd.qO());
        var hdr = (DataTemplate)FindResource(ajf.atd.qo());
        MarksGrid.Columns.Add(new DataGridTextColumn { Header = ajf.atd.qP(), Binding = new System.Windows.Data.Binding(ajf.atd.Cv()),
            IsReadOnly = true, Width = 50, ElementStyle = center });
        MarksGrid.Columns.Add(new DataGridTextColumn { Header = ajf.atd.CW(), Binding = new System.Windows.Data.Binding(ajf.atd.Cw()),
            IsReadOnly = true, Width = 230 });
        // With no saved maximums, columns follow the values currently in the editor.
        var max = _max ?? new EvalMax { Parts = _maxItems.Select(f => f.Value).ToArray() };
        // The 11 components are indexed 0–10; indexes 8 and up are summative and get the tinted
        // cell style. Parts and _componentNames must both hold at least 11 entries.
        for (var i = 0; i < 11; i++)
        {
            var m = max.Parts[i];
            // A null or 0 maximum means the component is not marked, so it gets no column.
            if (m is null or 0) continue;             // hidden components aren't marked
            MarksGrid.Columns.Add(new DataGridTextColumn
            {
                Header = $"{_componentNames[i]}{ajf.atd.Ct()}{m}{ajf.atd.CU()}",
                HeaderTemplate = hdr,
                Binding = new System.Windows.Data.Binding(ajf.atd.sd() + i) { TargetNullValue = ajf.atd.aG(), UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
                Width = 62, ElementStyle = center, EditingElementStyle = edit,
                CellStyle = i >= 8 ? SummativeCellStyle() : null,
            });
        }
        AddComputedColumn(ajf.atd.sE(), ajf.atd.se(), 58, center, hdr);
        AddComputedColumn(ajf.atd.sF(), ajf.atd.sf(), 58, center, hdr);
        AddComputedColumn(ajf.atd.Lj(), ajf.atd.qr(), 62, num, hdr);
        AddComputedColumn(ajf.atd.qS(), ajf.atd.qs(), 62, center, hdr);
        AddComputedColumn(ajf.atd.sG(), ajf.atd.sg(), 62, num, hdr);
    }

    /// <summary>Greys out the read-only computed cells; focus suppressed.</summary>
    private Style ReadOnlyCellStyle()
    {
        // Built once and cached. It is based on the default DataGridCell style so theme setters
        // still apply. Focusable is false so keyboard navigation skips computed cells.
        return _readOnlyCellStyle ??= new Style(typeof(DataGridCell), (Style)FindResource(typeof(DataGridCell)))
        {
            Setters =
            {
                new Setter(Control.BackgroundProperty, FindResource(ajf.atd.qQ())),
                new Setter(FocusableProperty, false),
            },
        };
    }

    /// <summary>Tints the summative (P3) mark cells.</summary>
    private Style SummativeCellStyle()
    {
        return _summativeCellStyle ??= new Style(typeof(DataGridCell), (Style)FindResource(typeof(DataGridCell)))
        {
            Setters = { new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xFB, 0xF8, 0xEF))) },
        };
    }

    private void OnSaveMaxClick(object sender, RoutedEventArgs e)
    {
        // `is < 0` does not match null, so empty entries pass. At least one part must be positive.
        if (_maxItems.Any(m => m.Value is < 0)) { Dialogs.Error(ajf.atd.sH()); return; }
        if (_maxItems.Sum(m => m.Value ?? 0) <= 0) { Dialogs.Error(ajf.atd.sh()); return; }

        CommitEdits();
        // Zero is stored as null, which is the same "hidden" state BuildColumns skips.
        var parts = _maxItems.Select(m => m.Value == 0 ? null : m.Value).ToArray();
        var year = Session.YearId;
        var std = Session.Std;
        var subject = Session.SubjectId;
        // The same parts are saved for every chosen division and semester. For example, 3
        // divisions with both semesters checked makes 6 SaveMax calls.
        var divs = AllDivisionsCheck.IsChecked == true ? LookupRepo.Divisions(year, std) : new List<int> { Session.Div };
        var sems = BothSemestersCheck.IsChecked == true ? new[] { 1, 2 } : new[] { Session.Sem };
        foreach (var d in divs)
            foreach (var sem in sems)
                EvaluationRepo.SaveMax(new EvalMax { YearID = year, StdDivID = Ids.StdDiv(year, std, d),
                    SubjectID = subject, Semister = sem, Parts = parts });
        // The count is taken before reloading. It covers students with a mark above its new
        // maximum, or a mark in a component that is now null. Lifted `>` is false when either side
        // is null, so the second test covers removed components.
        var updated = _rows.Count(r => r.Eval!.Parts.Zip(parts).Any(p => p.First > p.Second || (p.First.HasValue && !p.Second.HasValue)));
        LoadSubject();
        MainWindow.ShowToast(updated > 0 ? $"{ajf.atd.si()}{updated}{ajf.atd.sJ()}" : ajf.atd.sI(), updated > 0);
    }

    private void CommitEdits() { MarksGrid.CommitEdit(DataGridEditingUnit.Cell, true); MarksGrid.CommitEdit(DataGridEditingUnit.Row, true); }

    /// <summary>
    /// Used with the index-giving Select overload, so Index matches the part's position.
    /// </summary>
    private MaxItem ToMaxItem(int? value, int index) => new MaxItem { Index = index, Label = _componentNames[index], Value = value };

    private void OnMaxItemChanged(object? sender, PropertyChangedEventArgs e) => UpdateMaxTotals();

    /// <summary>
    /// The method CurrentMax is passed instead of a value, so a row reads _max whenever it calls
    /// it.
    /// </summary>
    private MarkRow ToMarkRow(StudentMarks marks) => new MarkRow(marks.Student, marks.Eval, CurrentMax);

    private EvalMax? CurrentMax() => _max;

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e) => UpdateProgress();

    /// <summary>
    /// Computed columns are bound read-only and share the cached grey style.
    /// </summary>
    private void AddComputedColumn(string header, string path, double width, Style style, DataTemplate headerTemplate)
    {
        MarksGrid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            HeaderTemplate = headerTemplate,
            Binding = new System.Windows.Data.Binding(path),
            IsReadOnly = true,
            Width = width,
            ElementStyle = style,
            CellStyle = ReadOnlyCellStyle(),
        });
    }
}
