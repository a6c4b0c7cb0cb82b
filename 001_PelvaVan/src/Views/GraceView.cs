/*
 * Shows a grid of each student's paper marks in the current class, where grace marks can be typed
 * per paper, filled in by suggestion or cleared. Reload loads one GraceRow per student and builds
 * columns from the first student's papers. Each edited grace cell goes through GraceRow.Set and
 * then Apply, which checks the whole row against GraceMarks.Check and saves it. If the check or
 * the save fails, the row's previous grace values are restored and a toast is shown. Any property
 * change on a row recounts the summary line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using PelvaVan.ViewModels;
using GraceMarks = PelvaVan.Services.GraceMarks;
using Session = PelvaVan.Services.Session;

namespace PelvaVan.Views;

public partial class GraceView : UserControl, IPage
{
    /// <summary>Papers shown as M0..M7 columns.</summary>
    private const int MaxSlots = 8;

    public string Title => AsmUI.U.P26;
    public bool UsesClass => true;

    /// <summary>
    /// Rows currently bound to the grid; rebuilt on every Reload and read by the summary and both
    /// buttons.
    /// </summary>
    private List<GraceRow> el = new();

    public GraceView()
    {
        InitializeComponent();
        Reload();
    }

    public void Reload()
    {
        UiHelpers.CommitGrids(this);
        bool any = GraceMarks.Applies(Session.Std);
        Banner.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        BtnSuggest.IsEnabled = BtnClear.IsEnabled = any;
        // Columns and items are cleared before the rebuild so that repeated Reload calls do not
        // stack duplicate columns or keep rows from a previous class.
        Grid.Columns.Clear();
        Grid.ItemsSource = null;
        el = new List<GraceRow>();
        if (!any)
        {
            LblSummary.Text = AsmUI.U.P15;
            return;
        }

        var loaded = GraceMarks.Load(Session.YearId, Session.Std, Session.Div);
        el = loaded.Select(sp => new GraceRow(sp)).ToList();
        foreach (var gr in el)
        {
            gr.Rejected += m => MainWindow.ShowToast(m, true);
            // Apply ends with RaiseAll, so every accepted or rejected edit also refreshes the
            // pass, grace and re-exam counts.
            gr.PropertyChanged += (_, _) => UpdateSummary();
        }

        // Headers come from the first student's papers only, so every row is assumed to list its
        // papers in the same order; with no students an empty list yields just the fixed columns.
        var first = loaded.FirstOrDefault()?.Papers ?? new List<GraceMarks.Paper>();
        SetupColumns(first);
        Grid.ItemsSource = el;
        UpdateSummary();

        // If the first student has no papers, the count summary is replaced by a different
        // message.
        if (loaded.Count > 0 && loaded[0].Papers.Count == 0)
            LblSummary.Text = AsmUI.U.P30;
    }

    private void SetupColumns(List<GraceMarks.Paper> papers)
    {
        var center = (Style)FindResource(AsmUI.U.P28);
        var num = (Style)FindResource(AsmUI.U.P27);
        var grace = (Style)FindResource(AsmUI.U.P29);

        Grid.Columns.Add(new DataGridTextColumn
        {
            Header = AsmUI.U.P31, Binding = new Binding(AsmUI.U.P151), IsReadOnly = true,
            Width = 50, ElementStyle = center,
        });
        Grid.Columns.Add(new DataGridTextColumn
        {
            Header = AsmUI.U.P32, Binding = new Binding(AsmUI.U.P150), IsReadOnly = true, Width = 210,
        });
        // Each paper adds two columns, a read-only mark bound to a prefix plus slot index i, and
        // an editable grace cell bound to another prefix plus i.
        for (int i = 0; i < Math.Min(papers.Count, MaxSlots); i++)
        {
            var p = papers[i];
            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = new TextBlock { Text = $"{p.Subject}\n{p.Min}–{p.Max}{AsmUI.U.P66}", TextWrapping = TextWrapping.Wrap,
                    FontSize = 12, TextAlignment = TextAlignment.Center },
                Binding = new Binding(AsmUI.U.P147 + i), IsReadOnly = true, Width = 92,
                ElementStyle = num,
            });
            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = new TextBlock { Text = AsmUI.U.P33, FontSize = 12, TextAlignment = TextAlignment.Center },
                Binding = new Binding(AsmUI.U.P152 + i) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, TargetNullValue = AsmUI.U.P15 }, Width = 62,
                ElementStyle = center, EditingElementStyle = grace,
            });
        }

        var wrap = new Style(typeof(TextBlock), (Style)FindResource(AsmUI.U.P34));
        wrap.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        // The status text colour is bound to a property of each row, so it follows that row's
        // outcome.
        wrap.Setters.Add(new Setter(TextBlock.ForegroundProperty, new Binding(AsmUI.U.P36)));
        Grid.Columns.Add(new DataGridTextColumn
        {
            Header = AsmUI.U.P35, Binding = new Binding(AsmUI.U.P37),
            IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 220, ElementStyle = wrap,
        });
    }

    private void UpdateSummary()
    {
        int ok = el.Count(g => g.Outcome == GraceMarks.Outcome.Passed);
        int graced = el.Count(g => g.Outcome == GraceMarks.Outcome.PassedWithGrace);
        int fail = el.Count(g => g.Outcome == GraceMarks.Outcome.ReExam);
        LblSummary.Text = $"{AsmUI.U.P62} {el.Count}: {ok}, {AsmUI.U.P63} {graced}, {AsmUI.U.P38} {fail}{AsmUI.U.P64}" +
                          AsmUI.U.P39;
    }

    private void OnSuggest(object sender, RoutedEventArgs e)
    {
        UiHelpers.CommitGrids(this);
        // set counts rows whose suggestion was accepted; none counts re-exam rows for which
        // Suggest returned null.
        int set = 0, none = 0;
        foreach (var gr in el)
        {
            // Only rows that would still need a re-exam are touched; rows that already pass keep
            // their grace.
            if (gr.Outcome != GraceMarks.Outcome.ReExam) continue;
            var s = GraceMarks.Suggest(gr.Papers);
            if (s == null) { none++; continue; }
            if (gr.Apply(s)) set++;
        }
        // When there are no re-exam rows, or every suggestion was rejected without any null, both
        // counters stay zero and a separate message is shown.
        string msg = set != 0 || none != 0
            ? set + AsmUI.U.P40 + (none > 0 ? AsmUI.U.P41 + none + AsmUI.U.P42 : AsmUI.U.P15)
            : AsmUI.U.P61;
        MainWindow.ShowToast(msg, false);
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        UiHelpers.CommitGrids(this);
        var touched = el.Where(g => g.Papers.Any(p => p.Grace > 0)).ToList();
        if (touched.Count == 0) { MainWindow.ShowToast(AsmUI.U.P43, false); return; }
        if (!Dialogs.Confirm(touched.Count + AsmUI.U.P44)) return;
        // An empty dictionary makes Apply set every paper's grace to 0, and that is still checked
        // and saved like any other edit.
        foreach (var gr in touched) gr.Apply(new Dictionary<int, int>());
        MainWindow.ShowToast(AsmUI.U.P45, false);
    }

    /// <summary>One student's paper marks with the grace given on each paper.</summary>
    public class GraceRow : ObservableObject
    {
        /// <summary>
        /// Shared with the loaded data, so changing Grace on its papers changes the object that
        /// Save receives.
        /// </summary>
        private readonly GraceMarks.StudentPapers sp;
        public event Action<string>? Rejected;

        public GraceRow(GraceMarks.StudentPapers sp) { this.sp = sp; }

        public List<GraceMarks.Paper> Papers => sp.Papers;
        public int? Roll => sp.Student.RollNo(2);
        public string Name => sp.Student.StudentName ?? AsmUI.U.P15;

        public GraceMarks.Outcome Outcome => GraceMarks.Result(Papers);
        public string Status
        {
            get
            {
                switch (Outcome)
                {
                    case GraceMarks.Outcome.Passed:
                        return AsmUI.U.P46;
                    case GraceMarks.Outcome.PassedWithGrace:
                        // For example, 3 grace on one paper and 2 on another shows a total of 5.
                        return AsmUI.U.P47 + Papers.Sum(p => p.Grace) + AsmUI.U.P48;
                }
                var absent = Papers.Where(p => p.Absent).Select(p => p.Subject).ToList();
                if (Papers.Count == 0) return AsmUI.U.P49;
                if (Papers.Any(p => p.Grace > 0)) return AsmUI.U.P50 + string.Join(AsmUI.U.P25,
                    Papers.Where(p => !p.Passed).Select(p => $"{p.Subject}{AsmUI.U.P65}{p.Min - p.Got - p.Grace}{AsmUI.U.P66}")) + AsmUI.U.P51;
                if (absent.Count > 0) return AsmUI.U.P52 + string.Join(AsmUI.U.P25, absent);
                var s = GraceMarks.Suggest(Papers);
                return s == null ? AsmUI.U.P53 : AsmUI.U.P54 + string.Join(AsmUI.U.P25, s.Select(kv =>
                    Papers.First(p => p.SubjectId == kv.Key).Subject + " +" + kv.Value));
            }
        }

        public Brush StatusBrush => Outcome switch
        {
            GraceMarks.Outcome.Passed => Brushes.SeaGreen,
            GraceMarks.Outcome.PassedWithGrace => Brushes.DarkGoldenrod,
            _ => Brushes.Firebrick,
        };

        /// <summary>
        /// An absent paper shows a marker, a slot past the paper count shows the empty text, and
        /// any other paper must have a non-null Got, because it is read with the null-forgiving
        /// operator.
        /// </summary>
        private string G(int i) => i < Papers.Count ? (Papers[i].Absent ? AsmUI.U.P55 : Papers[i].Got!.Value.ToString()!) : AsmUI.U.P15;
        /// <summary>
        /// Zero grace is reported as null so that the grid cell stays blank.
        /// </summary>
        private int? V(int i) => i < Papers.Count && Papers[i].Grace > 0 ? Papers[i].Grace : (int?)null;

        public string M0 => G(0);
        public string M1 => G(1);
        public string M2 => G(2);
        public string M3 => G(3);
        public string M4 => G(4);
        public string M5 => G(5);
        public string M6 => G(6);
        public string M7 => G(7);

        public int? G0 { get => V(0); set => Set(0, value); }
        public int? G1 { get => V(1); set => Set(1, value); }
        public int? G2 { get => V(2); set => Set(2, value); }
        public int? G3 { get => V(3); set => Set(3, value); }
        public int? G4 { get => V(4); set => Set(4, value); }
        public int? G5 { get => V(5); set => Set(5, value); }
        public int? G6 { get => V(6); set => Set(6, value); }
        public int? G7 { get => V(7); set => Set(7, value); }

        private void Set(int i, int? value)
        {
            // Ignores slots with no paper, and values equal to the current grace. A null or
            // cleared cell counts as 0.
            if (i >= Papers.Count || (value ?? 0) == Papers[i].Grace) return;
            // Rebuilds the full grace map from papers that already have grace, then overrides one
            // subject. For example, with grace {A:2}, setting B to 3 gives {A:2, B:3}, and setting
            // A to null gives {A:0}.
            var grace = Papers.Where(p => p.Grace > 0).ToDictionary(p => p.SubjectId, p => p.Grace);
            grace[Papers[i].SubjectId] = value ?? 0;
            Apply(grace);
        }

        /// <summary>Apply a whole grace suggestion (or zeros), let the rules refuse, persist the accepted state.</summary>
        public bool Apply(Dictionary<int, int> grace)
        {
            // The snapshot is taken by position, so the restore loop relies on Papers keeping its
            // count and order during Apply.
            var before = Papers.Select(p => p.Grace).ToArray();
            // Subjects missing from the dictionary are reset to 0 rather than left unchanged.
            foreach (var p in Papers) p.Grace = grace.TryGetValue(p.SubjectId, out var g) ? g : 0;
            // Check returns null when it accepts the grace; any text it returns is treated as the
            // rejection reason.
            string? komp = GraceMarks.Check(Papers, complete: false);
            if (komp == null)
            {
                try { GraceMarks.Save(sp); }
                catch (Exception ex) { komp = ex.Message; }
            }
            if (komp != null)
            {
                for (int i = 0; i < before.Length; i++) Papers[i].Grace = before[i];
                Rejected?.Invoke(Name + AsmUI.U.P18 + komp);
            }
            // Raised on both success and rollback so that the grid redraws the restored values and
            // the status after a rejection.
            RaiseAll();
            return komp == null;
        }
    }
}
