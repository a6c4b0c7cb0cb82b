/*
 * Backs a page that edits one record per student for the class held in Session. Reload fills a
 * dictionary of records keyed by student ID and a sorted student list. Picking a student points
 * the shared record field at that student's cached record and calls Render, which rebuilds the
 * editor for whichever mode radio is checked. Each edit writes into that record and calls Save,
 * which persists it and refreshes the row's progress text. The suppress flag stays set while
 * controls are built so their events do not save, and class-wide actions write through
 * HpcRepo.Update and then reload the dictionary.
 */
using PelvaVan.Models;
using PelvaVan.Services;
using PelvaVan.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace PelvaVan.Views;

public partial class HpcView : UserControl, IPage
{
    /// <summary>A student row in the class list with its progress.</summary>
    public class StudentItem : ObservableObject
    {
        public required Student Student { get; init; }
        /// <summary>
        /// Prefers RollNo(2), then RollNo(1), then a dash; Reload sorts by the same fallback order,
        /// so the shown roll matches the list order.
        /// </summary>
        public string Roll => Student.RollNo(2)?.ToString() ?? Student.RollNo(1)?.ToString() ?? "—";
        public string Name => Student.StudentName ?? "—";

        /// <summary>
        /// Shows a dash until RefreshProgress runs during Reload.
        /// </summary>
        private string progress = "—";

        public string Progress
        {
            get => progress;
            // RefreshProgress assigns this after each load, save and class-wide apply.
            set => SetField(ref progress, value);
        }
    }

    /// <summary>
    /// Supplies the domains, capacities, rubrics, remarks and statements that every editor section
    /// is built from.
    /// </summary>
    private readonly HpcBank bank = HpcBank.Current;
    /// <summary>
    /// Rows for the current class in display order; an empty list tells the Loaded handler that no
    /// class has been loaded yet.
    /// </summary>
    private List<StudentItem> allStudents = [];
    /// <summary>
    /// Records keyed by StudentID. RecordFor adds a blank record on a miss, so the object being
    /// edited is the one held here.
    /// </summary>
    private Dictionary<string, HpcRecord> cache = [];
    private StudentItem? selected;
    /// <summary>
    /// The editor lambdas read this field each time they run rather than capturing an object, so
    /// they follow the new record when ApplyToClass or the propose button reassigns it.
    /// </summary>
    private HpcRecord record = new();
    /// <summary>
    /// While true, Save and the control event handlers do nothing, so setting initial values cannot
    /// write back to a record.
    /// </summary>
    private bool suppress;

    public string Title => Loc.T("title.hpc");
    public bool UsesClass => true;

    public HpcView()
    {
        InitializeComponent();
        // Loaded can fire each time the view enters the tree; the class is loaded only when the
        // list is still empty.
        Loaded += (_, _) =>
        {
            if (allStudents.Count == 0)
                Reload();
        };
    }

    // ---------- class load ----------

    public void Reload()
    {
        int yearId = Session.YearId, std = Session.Std, div = Session.Div;
        // When ForStd is false, AddBorder is shown, the list is disabled and the editor is cleared
        // below.
        bool hpc = HpcBank.ForStd(std);
        AddBorder.Visibility = hpc ? Visibility.Collapsed : Visibility.Visible;
        // The dictionary is replaced before the rows are built so that RefreshProgress counts from
        // the new class.
        cache = HpcRepo.ForClass(yearId, std, div);

        // Students with no roll number sort as 999, after numbered ones, and ties go by name.
        // Rolls 3, none and 1 give the order 1, 3, none.
        allStudents = StudentRepo.AllInClass(yearId, std, div)
            .OrderBy(s => s.RollNo(2) ?? s.RollNo(1) ?? 999)
            .ThenBy(s => s.StudentName)
            .Select(s => new StudentItem { Student = s })
            .ToList();
        foreach (var item in allStudents)
            RefreshProgress(item);

        // Keep the same student selected across class switches for convenience.
        var keepId = selected?.Student.StudentID;
        // Setting ItemsSource and SelectedItem raises SelectionChanged, which overwrites selected,
        // so keepId has to be read first. The rows are new objects, so a kept student is matched
        // by ID.
        StudentList.ItemsSource = allStudents;
        StudentList.IsEnabled = hpc;
        // Falls back to the first student; an empty list leaves the selection null.
        StudentList.SelectedItem = allStudents.FirstOrDefault(i => i.Student.StudentID == keepId)
                                    ?? allStudents.FirstOrDefault();

        // Rendering stops early when ForStd is false, so this clears any editor state left from an
        // earlier class.
        if (allStudents.Count == 0 || !hpc)
        {
            selected = null;
            EditorHost.Children.Clear();
            StudentHeader.Text = "—";
        }
    }

    /// <summary>
    /// Inserts a blank record on a miss, so later calls for the same student return that same
    /// object and unsaved edits stay in the dictionary.
    /// </summary>
    private HpcRecord RecordFor(StudentItem item) =>
        cache.TryGetValue(item.Student.StudentID, out var rec) ? rec : cache[item.Student.StudentID] = new HpcRecord();

    private void RefreshProgress(StudentItem item) =>
        item.Progress = Loc.T("hpc.progress", RecordFor(item).CapacityCount());

    // ---------- student selection ----------

    private void StudentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, as when ItemsSource is replaced, is ignored and the previous student's
        // state is kept.
        if (StudentList.SelectedItem is not StudentItem item) return;
        selected = item;
        record = RecordFor(item);
        StudentHeader.Text = item.Roll + Loc.T("common.dash") + item.Name;
        Render();
    }

    private void Prev_Click(object sender, RoutedEventArgs e) => MoveStudent(-1);
    private void Next_Click(object sender, RoutedEventArgs e) => MoveStudent(1);

    private void MoveStudent(int delta)
    {
        // With no selection, SelectedIndex is -1, so Next moves to the first student. At either
        // end, the move is ignored.
        int idx = StudentList.SelectedIndex + delta;
        if (idx >= 0 && idx < allStudents.Count)
        {
            // The selection change loads the record and renders it through
            // StudentList_SelectionChanged.
            StudentList.SelectedIndex = idx;
            StudentList.ScrollIntoView(StudentList.SelectedItem);
        }
    }

    // ---------- mode switching ----------

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // Mode changes before the view is loaded are ignored; after that, each change rebuilds the
        // editor for the current student.
        if (IsLoaded) Render();
    }

    /// <summary>
    /// False when no student is selected; it chooses the gendered variant of rubrics, remarks and
    /// statements.
    /// </summary>
    private bool Girl => selected?.Student.IsGirl ?? false;

    private void Save()
    {
        if (selected is null || suppress) return;
        try
        {
            // If the save throws, an error is shown and the edit stays only in the cached record.
            HpcRepo.Save(selected.Student.StudentID, record);
            RefreshProgress(selected);
        }
        catch (Exception ex)
        {
            Dialogs.Error(Loc.T("msg.error") + ex.Message);
        }
    }

    private void Render()
    {
        EditorHost.Children.Clear();
        // The editor is cleared first, so an early return leaves it empty.
        if (selected is null || !HpcBank.ForStd(Session.Std)) return;

        // The finally block resets the flag even if building throws, otherwise every later edit
        // would be silently dropped.
        suppress = true;
        try
        {
            // ModeCap edits area 1 and ModeCap2 edits area 2. ModeStudent shows the student table,
            // and anything else falls through to the parents table.
            if (ModeCap.IsChecked == true) RenderCapTable(1);
            else if (ModeCap2.IsChecked == true) RenderCapTable(2);
            else if (ModeStudent.IsChecked == true) RenderStudentTable();
            else RenderParentsTable();
        }
        finally
        {
            suppress = false;
        }
        EditorScroll.ScrollToTop();
    }

    // ---------- UI helpers ----------

    private Border AreaPanel(string title, out StackPanel inner)
    {
        // The title is the first child; callers append their content through the out panel.
        inner = new StackPanel();
        inner.Children.Add(new TextBlock
        {
            Text = title,
            Style = (Style)FindResource("TextLabel"),
            TextWrapping = TextWrapping.Wrap,
        });
        var border = new Border
        {
            Style = (Style)FindResource("CardBorder"),
            Padding = new Thickness(16, 12, 16, 14),
            Margin = new Thickness(0, 0, 0, 12),
            Child = inner,
        };
        return border;
    }

    private TextBlock Hint(string text) => new()
    {
        Text = text,
        Style = (Style)FindResource("MutedText"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 6),
    };

    private TextBlock SubLabel(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 10, 0, 4),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>A grade selector: none plus the three levels, with optional rubric tooltips.</summary>
    private FrameworkElement LevelSelector(string group, int current, string[]? tips, Action<int> apply)
    {
        // Index 0 is "none" and indexes 1 to 3 are the levels, so the stored value is 0 for none
        // and 1 to 3 for a grade.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        string[] names = [Loc.T("common.none"), HpcBank.LevelNames[0], HpcBank.LevelNames[1], HpcBank.LevelNames[2]];
        for (int i = 0; i < names.Length; i++)
        {
            // Copied so that each handler keeps its own index rather than the loop variable.
            int value = i;
            var rb = new RadioButton
            {
                Content = names[i],
                GroupName = group,
                IsChecked = current == i,
                Style = (Style)FindResource("ChoiceButton"),
                ToolTip = i > 0 && tips is not null && i - 1 < tips.Length && tips[i - 1].Length > 0
                    ? new TextBlock { Text = tips[i - 1], TextWrapping = TextWrapping.Wrap, MaxWidth = 420 }
                    : null,
            };
            // Only Checked is handled, because checking one radio in a group unchecks the others
            // and one apply call is enough.
            rb.Checked += (_, _) => { if (!suppress) apply(value); };
            row.Children.Add(rb);
        }
        return new Border
        {
            BorderBrush = (System.Windows.Media.Brush)FindResource("SurfaceBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = row,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    /// <summary>A compact multi-select list with a count header.</summary>
    private Expander MultiSelect(string title, IEnumerable<(int Id, string Text)> items,
        ICollection<int> selectedIds, Action<List<int>> save, bool expanded)
    {
        // Materialized once so the items are enumerated only a single time.
        var list = items.ToList();
        var boxes = new List<(int Id, CheckBox Box)>();
        var panel = new StackPanel { Margin = new Thickness(4, 4, 0, 0) };
        var exp = new Expander { IsExpanded = expanded, Content = panel, Margin = new Thickness(0, 4, 0, 0) };

        // Shows the title with the number of ticked boxes; it updates even while suppress is set.
        void UpdateHeader() => exp.Header = Loc.T("hpc.selected", title,
            boxes.Count(b => b.Box.IsChecked == true));

        foreach (var (id, text) in list)
        {
            var box = new CheckBox
            {
                IsChecked = selectedIds.Contains(id),
                Margin = new Thickness(0, 3, 0, 3),
                Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            };
            // Save gets every ticked ID in item order, not just the toggled one. Ticking 7 when 3
            // and 9 are ticked, with items listed as 3, 7, 9, saves [3, 7, 9].
            box.Checked += (_, _) => { UpdateHeader(); if (!suppress) save(boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Id).ToList()); };
            box.Unchecked += (_, _) => { UpdateHeader(); if (!suppress) save(boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Id).ToList()); };
            boxes.Add((id, box));
            panel.Children.Add(box);
        }
        // Sets the header once from the initial ticks.
        UpdateHeader();
        return exp;
    }

    // ---------- Cap 1 / Cap 2 ----------

    private void RenderCapTable(int areaNo)
    {
        EditorHost.Children.Add(Hint(Loc.T("hpc.capTable", areaNo)));
        // The capacity table always has domains 1 to 6.
        for (int domainNo = 1; domainNo <= 6; domainNo++)
            EditorHost.Children.Add(CapDomainArea(areaNo, domainNo));
    }

    private Border CapDomainArea(int areaNo, int domainNo)
    {
        var domain = bank.Domain(domainNo);
        var panel = AreaPanel(Loc.T("hpc.domainPrefix") + domain.Label + ". " + domain.Title, out var inner);

        // The empty-code entry stands for "no capacity". ApplyToClass rejects it, and its
        // tooltip-free first slot is the fallback selection.
        var capacities = new List<HpcCapacity> { new() { Code = "", Text = Loc.T("hpc.noFramework") } };
        capacities.AddRange(bank.CapacitiesIn(domainNo));

        // capacity chooser row
        var combo = new ComboBox { ItemsSource = capacities, DisplayMemberPath = "Text", MinWidth = 360, MaxWidth = 720 };
        var current = record.Capacity(areaNo, domainNo);
        // Selects the matching code, or the empty entry when the stored code is not listed.
        combo.SelectedItem = capacities.FirstOrDefault(c => c.Code == current) ?? capacities[0];

        var applyBtn = new Button { Content = Loc.T("hpc.applyToClass"), Style = (Style)FindResource("ToolButton"), Margin = new Thickness(10, 0, 0, 0), ToolTip = Loc.T("hpc.hintCap") };
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The button is docked right and added before the combo, so the combo, as the last child,
        // fills the remaining width.
        DockPanel.SetDock(applyBtn, Dock.Right);
        row.Children.Add(applyBtn);
        row.Children.Add(combo);
        inner.Children.Add(row);
        var boxHost = new StackPanel();
        inner.Children.Add(boxHost);

        RenderCapEditor(boxHost, areaNo, domainNo);

        // The handler is attached after SelectedItem is set, so the initial selection does not
        // fire it.
        combo.SelectionChanged += (_, _) =>
        {
            if (suppress || combo.SelectedItem is not HpcCapacity chosen) return;
            // ApplyCapacity may reset levels and remarks, so only this domain's box is rebuilt,
            // under suppress, so the rebuilt controls cannot save again.
            ApplyCapacity(record, areaNo, domainNo, chosen.Code);
            Save();
            // re-render this domain's editor only
            suppress = true;
            try
            {
                RenderCapEditor(boxHost, areaNo, domainNo);
            }
            finally
            {
                suppress = false;
            }
        };
        // An empty selection passes an empty code, and ApplyToClass refuses it with a toast.
        applyBtn.Click += (_, _) => ApplyToClass(areaNo, domainNo, (combo.SelectedItem as HpcCapacity)?.Code ?? "");

        return panel;
    }

    private static void ApplyCapacity(HpcRecord rec, int areaNo, int domainNo, string code)
    {
        // Choosing the same code again keeps the existing grades and remarks.
        if (rec.Capacity(areaNo, domainNo) == code) return;
        rec.SetCapacity(areaNo, domainNo, code);
        // Levels and remarks belong to the old capacity, so they are cleared: remarks become empty
        // and levels go back to [0, 0, 0].
        rec.SetRemarks(areaNo, domainNo, []);
        rec.SetLevels(areaNo, domainNo, [0, 0, 0]);
    }

    private void RenderCapEditor(StackPanel boxHost, int areaNo, int domainNo)
    {
        boxHost.Children.Clear();
        var code = record.Capacity(areaNo, domainNo);
        var rubric = bank.Rubric(code, areaNo, Girl);
        // When Rubric returns null, the host stays empty below the chooser.
        if (rubric is null) return;

        boxHost.Children.Add(Hint(rubric.Goal));

        // three aspect ratings in a grid
        var ratings = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        ratings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        ratings.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var levels = record.Levels(areaNo, domainNo);
        for (int level = 0; level < 3; level++)
        {
            int idx = level;
            ratings.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock { Text = HpcBank.RowNames[level], VerticalAlignment = VerticalAlignment.Center };
            var selector = LevelSelector(
                $"hpc-{areaNo}-{domainNo}-{level}",
                levels[level],
                level < rubric.Levels.Length ? rubric.Levels[level] : null,
                v => { var l = record.Levels(areaNo, domainNo); l[idx] = v; record.SetLevels(areaNo, domainNo, l); Save(); });
            Grid.SetRow(label, level);
            Grid.SetRow(selector, level);
            Grid.SetColumn(selector, 1);
            selector.Margin = new Thickness(0, 2, 0, 2);
            ratings.Children.Add(label);
            ratings.Children.Add(selector);
        }
        boxHost.Children.Add(SubLabel(Loc.T("hpc.gradeLabel")));
        boxHost.Children.Add(ratings);

        var remarks = record.Remarks(areaNo, domainNo);
        boxHost.Children.Add(MultiSelect(
            Loc.T("hpc.remarkLabel"),
            bank.RemarksFor(code).Select(r => (r.Id, r.For(Girl))),
            remarks,
            ids => { record.SetRemarks(areaNo, domainNo, ids); Save(); },
            expanded: remarks.Count == 0));
    }

    private void ApplyToClass(int areaNo, int domainNo, string code)
    {
        if (code.Length == 0)
        {
            MainWindow.ShowToast(Loc.T("hpc.toastNoCapacity"), error: true);
            return;
        }
        var ids = allStudents.Select(i => i.Student.StudentID).ToList();
        // Counts students whose cached record already holds a different, non-empty capacity. In a
        // class with 4 such students and 2 already matching, it asks about 4; students not yet
        // cached are not counted.
        int conflicts = ids.Count(id => cache.TryGetValue(id, out var r)
            && r.Capacity(areaNo, domainNo).Length > 0
            && r.Capacity(areaNo, domainNo) != code);
        if (conflicts > 0 && !Dialogs.Confirm(Loc.T("hpc.confirmOverwrite", conflicts, code)))
            return;

        try
        {
            // ApplyCapacity's early return leaves students who already have this code unchanged.
            HpcRepo.Update(ids, r => ApplyCapacity(r, areaNo, domainNo, code));
            // The reload replaces every cached object, so record must be re-fetched before Render,
            // or edits would go to a discarded object.
            cache = HpcRepo.ForClass(Session.YearId, Session.Std, Session.Div);
            foreach (var item in allStudents)
                RefreshProgress(item);
            if (selected is not null) record = RecordFor(selected);
            MainWindow.ShowToast(Loc.T("hpc.toastApplied", ids.Count, areaNo, bank.Domain(domainNo).Label, code), error: false);
            Render();
        }
        catch (Exception ex)
        {
            Dialogs.Error(Loc.T("msg.error") + ex.Message);
        }
    }

    // ---------- student table ----------

    private void RenderStudentTable()
    {
        EditorHost.Children.Add(Hint(Loc.T("hpc.noCapacityTableMale")));

        var yearArea = AreaPanel(Loc.T("hpc.perfLabel"), out var y1);
        y1.Children.Add(Hint(Loc.T("hpc.perfHint")));
        // Three entries, one per row in HpcBank.RowNames.
        var yearLevels = record.YearLevels();
        var ratings = new Grid();
        ratings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        ratings.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int level = 0; level < 3; level++)
        {
            int idx = level;
            ratings.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock { Text = HpcBank.RowNames[level], VerticalAlignment = VerticalAlignment.Center };
            var selector = LevelSelector(
                $"year-{level}",
                yearLevels[level],
                null,
                v => { var l = record.YearLevels(); l[idx] = v; record.SetYearLevels(l); Save(); });
            selector.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(label, level);
            Grid.SetRow(selector, level);
            Grid.SetColumn(selector, 1);
            ratings.Children.Add(label);
            ratings.Children.Add(selector);
        }
        y1.Children.Add(ratings);
        EditorHost.Children.Add(yearArea);

        for (int domainNo = 1; domainNo <= 6; domainNo++)
        {
            // Copied so each save lambda keeps its own domain number.
            int n = domainNo;
            var domain = bank.Domain(n);
            var area = AreaPanel(domain.Label + " · " + domain.Summary, out var inner);
            var strengths = record.Strengths(n);
            var improvements = record.Improvements(n);
            // Two collapsed lists per domain, one for strengths and one for improvements, each
            // saved as a whole ID list.
            inner.Children.Add(MultiSelect(Loc.T("hpc.tickPerformance"),
                bank.StatementsFor(n, strength: true).Select(s => (s.Id, s.For(Girl))),
                strengths,
                ids => { record.SetStrengths(n, ids); Save(); },
                expanded: false));
            inner.Children.Add(MultiSelect(Loc.T("hpc.tickImprove"),
                bank.StatementsFor(n, strength: false).Select(s => (s.Id, s.For(Girl))),
                improvements,
                ids => { record.SetImprovements(n, ids); Save(); },
                expanded: false));
            EditorHost.Children.Add(area);
        }
    }

    // ---------- parents / attendance ----------

    private void RenderParentsTable()
    {
        var area1 = AreaPanel(Loc.T("hpc.parentsMale"), out var a1);
        a1.Children.Add(Hint(Loc.T("hpc.siblingsLabel")));

        // Adds a label and a box to the first card. The trimmed text is saved on losing focus only
        // if it differs from the last saved value, which initial tracks, so typing "2 " over "2"
        // saves nothing.
        TextBox Field(string labelText, string initial, Action<string> save, double width = 260)
        {
            a1.Children.Add(SubLabel(labelText));
            var box = new TextBox { Text = initial, Width = width, HorizontalAlignment = HorizontalAlignment.Left };
            box.LostFocus += (_, _) => { if (box.Text.Trim() != initial) { initial = box.Text.Trim(); save(initial); Save(); } };
            a1.Children.Add(box);
            return box;
        }
        Field(Loc.T("hpc.siblingsField"), record.Siblings, v => record.Siblings = v, 120);
        Field(Loc.T("hpc.siblingAgesField"), record.SiblingAges, v => record.SiblingAges = v, 260);

        // Area of interest — chosen per student or copied to the whole class.
        a1.Children.Add(SubLabel(Loc.T("hpc.areaOfInterest")));
        // Area stores the chosen option's display text, so a radio starts checked only when the
        // stored text equals it exactly.
        var options = new[] { Loc.T("hpc.isCcOption"), Loc.T("hpc.notCcOption") };
        var chooser = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var opt in options)
        {
            var rb = new RadioButton
            {
                Content = opt,
                GroupName = "hpc-area",
                IsChecked = record.Area == opt,
                Style = (Style)FindResource("ChoiceButton"),
            };
            // Each radio writes only when it becomes checked, as in LevelSelector.
            rb.Checked += (_, _) => { if (suppress) return; record.Area = opt; Save(); };
            chooser.Children.Add(rb);
        }
        var propose = new Button
        {
            Content = Loc.T("hpc.proposeArea"),
            Style = (Style)FindResource("ToolButton"),
            Margin = new Thickness(10, 0, 0, 0),
        };
        propose.Click += (_, _) =>
        {
            // An empty Area shows an error toast and nothing is copied.
            if (record.Area.Length == 0)
            {
                MainWindow.ShowToast(Loc.T("hpc.toastNoArea"), error: true);
                return;
            }
            var area = record.Area;
            // Writes this student's Area to every student in the class, then reloads the
            // dictionary and re-fetches record so later edits reach the fresh object.
            HpcRepo.Update(allStudents.Select(i => i.Student.StudentID),
                r => r.Area = area);
            cache = HpcRepo.ForClass(Session.YearId, Session.Std, Session.Div);
            if (selected is not null) record = RecordFor(selected);
            MainWindow.ShowToast(Loc.T("hpc.toastProposed") + area, error: false);
        };
        chooser.Children.Add(propose);
        a1.Children.Add(new Border
        {
            BorderBrush = (System.Windows.Media.Brush)FindResource("SurfaceBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = chooser,
        });

        // Attendance reason.
        Field(Loc.T("hpc.attendance"), record.AttendanceReason, v => record.AttendanceReason = v, 520);
        // The card is added after all its fields, so the parents table is a single card.
        EditorHost.Children.Add(area1);
    }
}
