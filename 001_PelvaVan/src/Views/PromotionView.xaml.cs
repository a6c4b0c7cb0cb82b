/*
 * Lets the user plan and apply promotions of students from the bound academic year into the next
 * one. Reload builds the class list for the year, and its status pass loads every class's draft
 * rows. It then selects the session's class and shows that class's draft in the grid. Drafts are
 * loaded lazily from Promotion.Load and cached per class, so edits survive switching classes.
 * Applying commits grid edits, keeps only rows not already in the target year, asks for
 * confirmation, attempts a safety backup, runs Promotion.Apply, and finally rebuilds everything
 * from the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Services;
using PelvaVan.ViewModels;

namespace PelvaVan.Views;

// Promotions: source-class list on the left, editable target table on the right.
public partial class PromotionView : UserControl, IPage
{
    public string Title => ajf.atd.TJ();
    public bool UsesClass => true;

    // Remember each source class's grid edits across switches.
    private readonly Dictionary<int, List<PromoteRow>> _drafts = new();
    /// <summary>
    /// Year whose rows are held in _drafts; it is compared with Session.YearId on each Reload.
    /// </summary>
    private int _bindYear;
    /// <summary>
    /// Set while Reload replaces the list source and selection, so OnClassChanged ignores those
    /// programmatic selection changes instead of changing the session or loading the grid early.
    /// </summary>
    private bool _busy;

    public class ClassItem : ObservableObject
    {
        public int Std { get; init; }
        public int Div { get; init; }
        public string Title { get; init; } = ajf.atd.aG();
        private string _status = ajf.atd.aG();
        public string Status { get => _status; set => SetField(ref _status, value); }
    }

    private List<ClassItem> _classes = new();

    public PromotionView()
    {
        InitializeComponent();

        CboOrder.ItemsSource = new[]
        {
            new OrderOption(RollOrder.OldOrder, ajf.atd.Tj()),
            new OrderOption(RollOrder.BoysThenGirls, ajf.atd.TK()),
            new OrderOption(RollOrder.ByName, ajf.atd.Tk())
        };
        CboOrder.SelectedIndex = 0; // Ganne rehne wali tarteeb

        Reload();
    }

    public record OrderOption(RollOrder Value, string Text);

    public void Reload()
    {
        // Pushes pending cell edits into the row objects before the drafts may be discarded below.
        UiHelpers.CommitGrids(this);

        // Draft keys carry no year, so cached rows from another year would be shown under the
        // wrong year.
        if (_bindYear != Session.YearId) { _drafts.Clear(); _bindYear = Session.YearId; }

        string fromYear = AcademicYear.Text(_bindYear);
        string toYear = AcademicYear.Text(_bindYear + 1);
        TxtHead.Text = fromYear + ajf.atd.TL() + toYear;
        TxtTarget.Text = (Promotion.YearExists(_bindYear + 1)
            ? ajf.atd.TM() + toYear + ajf.atd.Tm()
            : toYear + ajf.atd.Tl()) + ajf.atd.TN();

        _busy = true;
        _classes = LookupRepo.StdDivs(_bindYear)
            .Select(d => new ClassItem
            {
                Std = d.Std,
                Div = d.Div,
                Title = ajf.atd.Cs() + LookupRepo.ClassName(d.Std) + ajf.atd.eh() +
                        (string.IsNullOrWhiteSpace(d.DivLabel) || d.DivLabel == ajf.atd.eP()
                            ? d.Div.ToString() : d.DivLabel)
            })
            .ToList();

        foreach (var c in _classes)
            c.Status = ComputeStatus(c);

        LstClasses.ItemsSource = _classes;
        // Falls back to the first class, or to no selection when the year has no classes.
        LstClasses.SelectedItem = _classes.FirstOrDefault(c => c.Std == Session.Std && c.Div == Session.Div)
                                  ?? _classes.FirstOrDefault();
        _busy = false;

        LoadGrid();
    }

    private List<PromoteRow> GetDraft(int std, int div)
    {
        // Packs class and division into one key, e.g. std 5, div 3 gives 503; keys stay distinct
        // only while div is below 100.
        int key = std * 100 + div;
        if (!_drafts.TryGetValue(key, out var rows))
        {
            rows = Promotion.Load(_bindYear, std, div);
            // The handler is attached once per row because rows are cached, and any edit in any
            // row recomputes every class status and the note.
            foreach (var r in rows)
                r.PropertyChanged += (_, _) => RefreshStatuses();
            _drafts[key] = rows;
        }
        return rows;
    }

    private string ComputeStatus(ClassItem c)
    {
        var rows = GetDraft(c.Std, c.Div);
        if (rows.Count == 0) return ajf.atd.Tn();
        // Rows with AlreadyIn set are already placed in the target year and are excluded from the
        // planned counts.
        int existing = rows.Count(r => r.AlreadyIn != null);
        if (existing == rows.Count)
            return ajf.atd.TO() + existing + ajf.atd.To();
        var planned = rows.Where(r => r.AlreadyIn == null).ToList();
        string line = planned.Count(r => r.Action == PromoteAction.Next) + ajf.atd.TP()
                      + planned.Count(r => r.Action == PromoteAction.Same) + ajf.atd.Tp()
                      + planned.Count(r => r.Action == PromoteAction.Left) + ajf.atd.TQ();
        // Example: 30 rows with 5 already placed, 20 Next, 3 Same and 2 Left give the existing
        // count 5 as a prefix, followed by 20, 3 and 2.
        return existing > 0 ? existing + ajf.atd.Tq() + line : line;
    }

    private void RefreshStatuses()
    {
        foreach (var c in _classes) c.Status = ComputeStatus(c);
        UpdateNote();
    }

    private void OnClassChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_busy || LstClasses.SelectedItem is not ClassItem c) return;
        // The session is touched only when the class really differs, avoiding a needless context
        // reload.
        if (c.Std != Session.Std || c.Div != Session.Div)
        {
            Session.SetQuiet(std: c.Std, div: c.Div);
            MainWindow.Current?.LoadContext();
        }
        LoadGrid();
    }

    private void LoadGrid()
    {
        if (LstClasses.SelectedItem is not ClassItem c)
        {
            GrdPromote.ItemsSource = null;
            TxtClass.Text = ajf.atd.aG();
            return;
        }
        TxtClass.Text = c.Title;
        GrdPromote.ItemsSource = GetDraft(c.Std, c.Div);
        UpdateNote();
    }

    private void UpdateNote()
    {
        if (LstClasses.SelectedItem is not ClassItem c) return;
        var rows = GetDraft(c.Std, c.Div);
        // A year without a stored top class is treated as having top class 8.
        int topClass = LookupRepo.Year(_bindYear).topClass ?? 8;
        TxtNote.Text = rows.Count == 0
            ? ajf.atd.qU()
            : (c.Std >= topClass ? ajf.atd.Cs() + LookupRepo.ClassName(c.Std) + ajf.atd.TR() : ajf.atd.aG()) + ajf.atd.Tr();
    }

    private void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        if (LstClasses.SelectedItem is not ClassItem c) return;
        ApplyFor(GetDraft(c.Std, c.Div), c.Title);
    }

    private void OnApplyAllClick(object? sender, RoutedEventArgs e)
    {
        // Loads a draft for every listed class, so classes never opened are applied with their
        // loaded defaults.
        var all = _classes.SelectMany(c => GetDraft(c.Std, c.Div)).ToList();
        ApplyFor(all, ajf.atd.TS());
    }

    private void ApplyFor(List<PromoteRow> source, string label)
    {
        UiHelpers.CommitGrids(this);

        var planned = source.Where(r => r.AlreadyIn == null).ToList();
        if (planned.Count == 0)
        {
            Dialogs.Info(ajf.atd.Ts());
            return;
        }

        int topClass = LookupRepo.Year(_bindYear).topClass ?? 8;
        // Next rows at or above the top class are not counted as next and fall into leftCnt, which
        // is the remainder. Example with top class 8: 4 Next in std 5, 2 Next in std 8, 3 Same and
        // 1 Left give 4, 3 and 3.
        int nextCnt = planned.Count(r => r.Action == PromoteAction.Next && r.Std < topClass);
        int sameCnt = planned.Count(r => r.Action == PromoteAction.Same);
        int leftCnt = planned.Count - nextCnt - sameCnt;

        string toYear = AcademicYear.Text(_bindYear + 1);
        if (!Dialogs.Confirm(label + ajf.atd.Dl() + toYear + ajf.atd.TT() + nextCnt + ajf.atd.Tt() +
                             sameCnt + ajf.atd.TU() + leftCnt + ajf.atd.Tu()))
            return;

        // If the backup fails, the user may still go on, but only after a danger confirmation.
        try { Backups.CreateSafety(); MainWindow.Current?.RefreshBackupText(); }
        catch (Exception ex)
        {
            if (!Dialogs.ConfirmDanger(ajf.atd.RY() + ex.Message + ajf.atd.TV()))
                return;
        }

        int promoted, newYearId;
        try
        {
            // The wait cursor is always cleared in finally, even when Apply throws.
            Mouse.OverrideCursor = Cursors.Wait;
            (promoted, _, newYearId) = Promotion.Apply(_bindYear, planned, (RollOrder)(CboOrder.SelectedValue ?? RollOrder.OldOrder));
        }
        catch (Exception ex)
        {
            Dialogs.Error(ajf.atd.Tv() + ex.Message);
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // Drops the edited drafts so Reload reads fresh rows from Promotion.Load after the save.
        _drafts.Clear();
        Reload();
        MainWindow.Current?.LoadContext();

        if (Dialogs.Confirm(ajf.atd.TW() + promoted + ajf.atd.Tw() + AcademicYear.Text(newYearId) +
                            ajf.atd.TX() + AcademicYear.Text(newYearId) + ajf.atd.Tx()))
        {
            // Switches the working year to the new one only if the user accepts.
            Session.Set(yearId: newYearId);
            MainWindow.Current?.LoadContext();
        }
    }
}
