/*
 * Hosts the main window: a custom title bar, a collapsible sidebar menu, a year/semester/class
 * selector and a content host where each page is created once, cached by key and shown one at a
 * time. Navigate commits pending grid edits and either builds the page or calls Reload on the
 * cached one. It then sets the title, the group sub-tabs and the checked menu button. Selector
 * changes go through Apply into S.Set, and S.Changed comes back through OnSessionChanged to reload
 * the current page. The window also drives updates, school and pen-drive menus, backups, toasts
 * and the language-restart prompt; on Windows 11 a message hook reports the custom maximize button
 * to Windows so Snap Layouts can appear.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PelvaVan.Models;
using PelvaVan.Reports;
using PelvaVan.Services;
using PelvaVan.Services.Licensing;
using PelvaVan.Updates;
using PelvaVan.Views;
using L = PelvaVan.Services.L;
using S = PelvaVan.Services.Session;

namespace PelvaVan;

/// <summary>मुख्य खिडकी — पट्टी, संदर्भ (वर्ष/सत्र/वर्ग), मेनू आणि सर्व पाने.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Returns null when there is no Application or when its MainWindow is not this type, so static
    /// helpers such as ShowToast do nothing in that case.
    /// </summary>
    public static MainWindow? Current => Application.Current?.MainWindow as MainWindow;

    /// <summary>
    /// Keyed by navigation key. A page instance stays a child of Host once created; later visits
    /// only reload it and switch visibility, so it is never rebuilt.
    /// </summary>
    private readonly Dictionary<string, IPage> cache = new();

    private IPage? current;
    /// <summary>
    /// True while LoadContext or YearOrClass refills the combo boxes; the selection handlers check
    /// it so that setting ItemsSource or SelectedItem from code does not call Apply with a
    /// half-built context.
    /// </summary>
    private bool building;                 // भरताना SelectionChanged अडवा
    /// <summary>
    /// Each Toast restarts this timer, so a toast hides four seconds after the most recent message,
    /// not the first.
    /// </summary>
    private readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private bool sidebarAutoCompact = false;
    /// <summary>
    /// Null means "follow the automatic or saved state". It is set only by SidebarToggle while the
    /// window is narrow, and OnSizeChanged clears it whenever the width crosses AutoCompactWidth.
    /// </summary>
    private bool? sidebarPref;             // लहान खिडकीत हाताने केलेली निवड
    private const double SidebarFullW = 232, SidebarCompactW = 76;
    private const double AutoCompactWidth = 1280; // या खाली आपोआप संकुचित

    public MainWindow()
    {
        // Must run before any named element from the XAML is touched below.
        InitializeComponent();
        VersionText.Text = UpdateService.Channel.Tagline() +
            typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        LangButton.Content = L.En ? UpdateService.Channel.ShowMarathi() : UpdateService.Channel.ShowEnglish();
        // Stops itself after hiding, so the timer fires once per toast.
        toastTimer.Tick += (_, _) => { ToastBorder.Visibility = Visibility.Collapsed; toastTimer.Stop(); };
        // The context and status texts are filled before S.Changed and SizeChanged are subscribed,
        // so this setup does not trigger page reloads; LoadContext also sets building, so no Apply
        // runs.
        LoadContext();
        RefreshSchool();
        RefreshBackupText();
        RefreshActivation();
        S.Changed += OnSessionChanged;
        SizeChanged += OnSizeChanged;
        // Not animated: at this point IsLoaded is false, and ApplySidebar would set the width
        // directly anyway.
        ApplySidebar(false);
        Updater.Changed += OnUpdateChanged;
        // Runs after the window is loaded: notices first, then the update check about six seconds
        // later.
        Loaded += async (_, _) => { await Notices.RefreshAsync(); await Task.Delay(6000); await Updater.CheckAsync(); };
        // Opens the page for UpdateService.Channel.Entries, the same key the Home button uses; in
        // Navigate a key matching no named page falls to DashboardView.
        Navigate(UpdateService.Channel.Entries);
    }

    // ---- खिडकी क्रिया (कस्टम क्रोम) --------------------------------------

    private void Minimize(object s, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
    /// <summary>
    /// Also called from SnapLayoutsHook on a non-client button-up, because the button's own Click
    /// does not fire when Windows handles the hit test.
    /// </summary>
    private void MaxRestore(object s, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
        else SystemCommands.MaximizeWindow(this);
    }
    private void Close(object s, RoutedEventArgs e) => SystemCommands.CloseWindow(this);

    /// <summary>
    /// Called from OnSourceInitialized and shaped as an event handler, so it can also run whenever
    /// the window state changes.
    /// </summary>
    private void SyncMaxButton(object? sender, EventArgs e)
    {
        bool isMax = WindowState == WindowState.Maximized;
        MaximizeButton.Content = isMax ? UpdateService.Channel.RestoreGlyph() : UpdateService.Channel.MaximizeGlyph();
        MaximizeButton.ToolTip = L.T(isMax ? UpdateService.Channel.Restore() : UpdateService.Channel.Maximize());
        // While maximized, Windows places the window frame partly outside the screen. The margin
        // pushes the visible content back inside by the frame plus padded border, converted from
        // physical pixels to device-independent units.
        if (isMax)
        {
            // पूर्ण स्क्रीनवर खिडकीची कडा पूर्णपणे स्क्रीनच्या आत दिसावी
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // Example: if the two metrics sum to 12 pixels and DpiScaleX is 1.5, the margin is 8.
            // Math.Max treats any scale below 1 as 1.
            double m = (NativeMethods.GetSystemMetrics(NativeMethods.SM_CXFRAME)
                      + NativeMethods.GetSystemMetrics(NativeMethods.SM_CXPADDEDBORDER)) / Math.Max(1, dpi);
            // The 1-unit border is dropped while maximized and put back in the else branch.
            RootBorder.BorderThickness = new Thickness(0);
            RootBorder.Margin = new Thickness(m);
        }
        else { RootBorder.BorderThickness = new Thickness(1); RootBorder.Margin = new Thickness(0); }
    }

    /// <summary>
    /// The HWND exists only from this point on, so the handle, the DWM call and the hook are all
    /// set up here instead of in the constructor.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;

        MinimizeButton.ToolTip = L.T(UpdateService.Channel.MinimizeTip());
        CloseButton.ToolTip = L.T(UpdateService.Channel.CloseTip());
        SyncMaxButton(this, EventArgs.Empty);

        // Rounded corners and the Snap Layouts hook are applied only when this build check passes;
        // on older systems the hook is never added.
        if (NativeMethods.IsWindows11)
        {
            int preference = 2; // DWMWCP_ROUND
            // The return value is ignored, so a failure leaves the default corners.
            NativeMethods.DwmSetWindowAttribute(hwnd,
                NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, sizeof(int));

            HwndSource.FromHwnd(hwnd)?.AddHook(SnapLayoutsHook);
        }
    }

    /// <summary>Maximize बटणावर नेते — Windows मग Snap Layouts उघडतो.</summary>
    private nint SnapLayoutsHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Messages the hook does not mark handled fall through to the default processing, and the
        // returned 0 is then ignored.
        switch (msg)
        {
            // Answering HTMAXBUTTON makes Windows treat the area as its own maximize button and
            // show the Snap Layouts flyout. Because the pointer then counts as non-client, WPF no
            // longer sees it over the button, so the hover look is painted by hand through
            // SetSnapHover.
            case NativeMethods.WM_NCHITTEST:
                if (IsOverSnapButton(lParam))
                {
                    SetSnapHover(true);
                    handled = true;
                    return NativeMethods.HTMAXBUTTON;
                }
                SetSnapHover(false);
                break;

            case NativeMethods.WM_NCLBUTTONDOWN:
                // Pressed look: alpha 0x24 is darker than the 0x14 hover brush. It is set directly
                // and later replaced by SetSnapHover(false) on button-up or leave.
                if (wParam.ToInt32() == NativeMethods.HTMAXBUTTON)
                {
                    MaximizeButton.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(0x24, 0, 0, 0));
                    handled = true;
                }
                break;

            case NativeMethods.WM_NCLBUTTONUP:
                // Completes the click that WPF never receives: the hover look is cleared, then
                // maximize/restore runs exactly as the button's own handler would.
                if (wParam.ToInt32() == NativeMethods.HTMAXBUTTON)
                {
                    SetSnapHover(false);
                    MaxRestore(MaximizeButton, new RoutedEventArgs());
                    handled = true;
                }
                break;

            // Both leave messages clear the hover look, so it does not stay stuck after the
            // pointer exits the window.
            case NativeMethods.WM_NCMOUSELEAVE:
            case NativeMethods.WM_MOUSELEAVE:
                SetSnapHover(false);
                break;
        }
        return 0;
    }

    private bool IsOverSnapButton(nint lParam)
    {
        // A hidden button can never count as hit, so Windows gets normal hit testing instead.
        if (!MaximizeButton.IsVisible) return false;

        // lParam packs the screen point as signed 16-bit words, x low and y high; the short casts
        // keep negative values on monitors left of or above the primary one. Example: 0x0010FFF6
        // gives x = -10, y = 16.
        int x = (short)lParam.ToInt64();
        int y = (short)(lParam.ToInt64() >> 16);
        try
        {
            // PointToScreen returns physical screen pixels, the same space as the lParam point, so
            // the two are compared directly; right and bottom edges are exclusive.
            var topLeft = MaximizeButton.PointToScreen(new Point(0, 0));
            var bottomRight = MaximizeButton.PointToScreen(new Point(MaximizeButton.ActualWidth, MaximizeButton.ActualHeight));
            return x >= topLeft.X && x < bottomRight.X && y >= topLeft.Y && y < bottomRight.Y;
        }
        catch (InvalidOperationException) { return false; }
    }

    private void SetSnapHover(bool on)
    {
        // Skips repeated calls with the same state, so the many hit-test messages do not allocate
        // a new brush each time.
        if (on == snapHover) return;
        snapHover = on;
        MaximizeButton.Background = on
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x14, 0, 0, 0))
            : System.Windows.Media.Brushes.Transparent;
    }

    private bool snapHover;

    // ---- पट्टी (Sidebar) ------------------------------------------------

    private bool SidebarCompact => sidebarPref ?? (sidebarAutoCompact || AppSettings.Current.SidebarCompact);

    /// <summary>
    /// Reacts only when the width crosses 1280. Example: resizing from 1400 to 1200 turns
    /// auto-compact on, drops any manual choice and animates; going on to 1100 changes nothing.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        bool auto = ActualWidth < AutoCompactWidth;
        if (auto == sidebarAutoCompact) return;
        sidebarAutoCompact = auto;
        sidebarPref = null;     // नवीन आकार — नवी पसंती
        ApplySidebar(true);
    }

    private void SidebarToggle(object sender, RoutedEventArgs e)
    {
        // Narrow window: the choice is only kept in sidebarPref until the next threshold crossing.
        // Wide window: it is saved to AppSettings and persists. Example: narrow and auto-compact,
        // one click sets sidebarPref false and expands the bar.
        bool next = !SidebarCompact;
        if (sidebarAutoCompact)
            sidebarPref = next;            // आत्ताच हाताने निवड
        else
        {
            AppSettings.Current.SidebarCompact = next;
            AppSettings.Save();
        }
        ApplySidebar(animate: true);
    }

    private void ApplySidebar(bool animate)
    {
        // SidebarCompact priority: a manual choice for the current size wins; otherwise the bar is
        // compact if the window is narrow or the saved setting says so.
        bool compact = SidebarCompact;
        Views.SidebarState.SetCompact(Sidebar, compact);
        var collapsed = compact ? Visibility.Collapsed : Visibility.Visible;

        SidebarToggleButton.ToolTip = L.T(compact ? UpdateService.Channel.ShowBar() : UpdateService.Channel.HideBar());

        LinksPanel.Margin = compact ? new Thickness(12, 10, 12, 18) : new Thickness(20, 10, 20, 18);

        BackupLabel.Visibility = CarryLabel.Visibility = UpdateLabel.Visibility = ActivationLabel.Visibility = collapsed;

        var gap = compact ? new Thickness(0) : new Thickness(0, 0, 8, 0);
        BackupIcon.Margin = CarryIcon.Margin = UpdateIcon.Margin = ActivationIcon.Margin = gap;

        // The backup tooltip is shown only in compact mode, where its label is collapsed.
        BackupButton.ToolTip = compact ? L.T(UpdateService.Channel.BackupTip()) : null;
        CarryButton.ToolTip = L.T(compact ? UpdateService.Channel.CarryTipShort() : UpdateService.Channel.CarryTip());

        FooterPanel.Visibility = BackupText.Visibility = collapsed;

        double target = compact ? SidebarCompactW : SidebarFullW;
        // Clearing any running animation with null is needed; otherwise an animated value would
        // still override the Width set here.
        if (!animate || !IsLoaded)
        {
            Sidebar.BeginAnimation(WidthProperty, null);
            Sidebar.Width = target;
            return;
        }
        // The start width is read before the target is set. Width is assigned first so that when
        // the 160 ms ease-out animation ends with FillBehavior.Stop, the property falls back to
        // the target and not to the old width.
        double from = Sidebar.ActualWidth;
        Sidebar.Width = target;
        var anim = new DoubleAnimation(from, target, System.TimeSpan.FromMilliseconds(160))
        {
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
        };
        Sidebar.BeginAnimation(WidthProperty, anim);
    }

    // ---- मेनू क्लिक → पान उघडा -----------------------------------------

    private void NavClick(object sender, RoutedEventArgs e)
    {
        // Each sidebar button maps to one page key; a sender that matches none does nothing.
        if (sender == Home) Navigate(UpdateService.Channel.Entries);
        else if (sender == StudentsN) Navigate(UpdateService.Channel.Students());
        else if (sender == Marks) Navigate(UpdateService.Channel.Marks());
        else if (sender == Notes) Navigate(UpdateService.Channel.Notes());
        else if (sender == Attendance) Navigate(UpdateService.Channel.Attendance());
        else if (sender == Sanchika) Navigate(UpdateService.Channel.Sanchika());
        else if (sender == Hpc) Navigate(UpdateService.Channel.Hpc());
        else if (sender == Excel) Navigate(UpdateService.Channel.Excel());
        else if (sender == DataCheck) Navigate(UpdateService.Channel.DataCheck());
        else if (sender == Promotion) Navigate(UpdateService.Channel.Promotion());
        else if (sender == ReportsNav) Navigate(UpdateService.Channel.Reports());
        else if (sender == Settings) Navigate(UpdateService.Channel.Settings());
        else if (sender == Help) Navigate(UpdateService.Channel.Help());
    }

    // एकाच गटातील पाने वरच्या पट्टीत एकत्र दिसतात.
    private static readonly (string Title, (string Nav, string Sub)[] Items)[] Groups =
    {
        ("📚 माहिती & लिहा", new[] { (UpdateService.Channel.Students(),"📋  विद्यार्थी"), (UpdateService.Channel.Photo(),"🖼  फोटो") }),
        ("गुण", new[] { (UpdateService.Channel.Marks(),"गुण"), (UpdateService.Channel.Grace(),"Grace Mark") })
    };

    /// <summary>पर्यायाचे पान उघडते व त्याच्या गटातील इतर पर्याय वरच्या पट्टीत दाखवते.</summary>
    public void Navigate(string key)
    {
        // Commits any half-finished grid edit on the outgoing page before it is hidden.
        UiHelpers.CommitGrids(current as DependencyObject);     // अर्धवट संपादन जतन करून मग पान बदल
        if (!cache.TryGetValue(key, out var page))
        {
            // Each page type here is added to Host through a UIElement cast, so every IPage
            // returned must also be a UIElement.
            page = key switch
            {
                _ when key == UpdateService.Channel.Students() => new StudentsView(),
                _ when key == UpdateService.Channel.Photo() => new PhotoView(),
                _ when key == UpdateService.Channel.Marks() => new MarksView(),
                _ when key == UpdateService.Channel.Notes() => new NotesView(),
                _ when key == UpdateService.Channel.Attendance() => new AttendanceView(),
                _ when key == UpdateService.Channel.Sanchika() => new SanchikaView(),
                _ when key == UpdateService.Channel.Hpc() => new HpcView(),
                _ when key == UpdateService.Channel.Grace() => new GraceView(),
                _ when key == UpdateService.Channel.Excel() => new ExcelView(),
                _ when key == UpdateService.Channel.DataCheck() => new DataCheckView(),
                _ when key == UpdateService.Channel.Promotion() => new PromotionView(),
                _ when key == UpdateService.Channel.Reports() => new ReportsView(),
                _ when key == UpdateService.Channel.Settings() => new SettingsView(),
                _ when key == UpdateService.Channel.Help() => new HelpView(),
                _ => new DashboardView()
            };
            cache[key] = page;
            Host.Children.Add((UIElement)page);
        }
        else
        {
            ((IPage)page).Reload();   // डेटा बदलला असेल तर ताजे डेटा
        }

        current = page;
        // Only the target child stays visible; all other cached pages are collapsed, not removed.
        foreach (UIElement child in Host.Children) child.Visibility = child == (UIElement)page ? Visibility.Visible : Visibility.Collapsed;

        // The title is set in layers: page title, then HighlightNav replaces it with the group
        // title for grouped pages, then the reports page replaces it with "Title — Category".
        PageTitle.Text = page.Title;
        HighlightNav(key);
        if (page is ReportsView rep) { CurrentCategory(rep); }
        // Hidden, not Collapsed, keeps the panel's space in the layout, so the content does not
        // shift between pages that do and do not use the class filter.
        LeftFilterPanel.Visibility = page.UsesClass ? Visibility.Visible : Visibility.Hidden;
        FilterTitle.Visibility = key == UpdateService.Channel.Hpc() ? Visibility.Visible : Visibility.Collapsed;

        switch (key)
        {
            // Photo and Grace have no menu button of their own, so they check their group's
            // Students and Marks buttons; Entries and any unknown key fall to Home.
            case var _ when key == UpdateService.Channel.Students(): StudentsN.IsChecked = true; break;
            case var _ when key == UpdateService.Channel.Photo(): StudentsN.IsChecked = true; break;
            case var _ when key == UpdateService.Channel.Marks(): Marks.IsChecked = true; break;
            case var _ when key == UpdateService.Channel.Grace(): Marks.IsChecked = true; break;
            case var _ when key == UpdateService.Channel.Notes(): Notes.IsChecked = true; break;
            case var _ when key == UpdateService.Channel.Attendance(): Attendance.IsChecked = true; break;
            case var _ when key == UpdateService.Channel.Sanchika(): Sanchika.IsChecked = true; break;
            case var _ when key == UpdateService.Channel.Hpc(): Hpc.IsChecked = true; break;
            case var _ when key == UpdateService.Channel.Excel(): Excel.IsChecked = true; break;
            case var _ when key == UpdateService.Channel.DataCheck(): DataCheck.IsChecked = true; break;
            case var _ when key == UpdateService.Channel.Promotion(): Promotion.IsChecked = true; break;
            case var _ when key == UpdateService.Channel.Reports(): ReportsNav.IsChecked = true; break;
            case var _ when key == UpdateService.Channel.Settings(): Settings.IsChecked = true; break;
            case var _ when key == UpdateService.Channel.Help(): Help.IsChecked = true; break;
            default: Home.IsChecked = true; break;
        }
    }

    /// <summary>अहवालातील एक अहवाल थेट उघडते.</summary>
    public void OpenReport<T>() where T : Report
    {
        // Navigate guarantees the reports page is in the cache before it is looked up here.
        Navigate(UpdateService.Channel.Reports());
        if (cache[UpdateService.Channel.Reports()] is ReportsView rv)
        {
            rv.Select<T>();
            CurrentCategory(rv);
        }
    }

    /// <summary>अहवाल पानातच एक गट उघडते.</summary>
    public void OpenReportCategory(string category)
    {
        // Navigates only when another page is showing, so a category change on the open reports
        // page skips Navigate's Reload.
        if (current is not ReportsView) Navigate(UpdateService.Channel.Reports());
        if (cache[UpdateService.Channel.Reports()] is ReportsView rv)
        {
            rv.ShowCategory(category);
            CurrentCategory(rv);
        }
    }

    /// <summary>सध्याचा गट पानाच्या मथळ्यात दाखवतो.</summary>
    private void CurrentCategory(ReportsView rv)
        => PageTitle.Text = rv.Title + " — " + rv.Category;

    /// <summary>सध्याचे पान अहवालांचे असल्यास मथळा पुन्हा लावते.</summary>
    public void SyncReportTitle()
    {
        // Does nothing unless the reports page is the one showing.
        if (current is ReportsView rv) CurrentCategory(rv);
    }

    private void HighlightNav(string key)
    {
        // The sub-tab bar is rebuilt from scratch on every navigation.
        SubNavPanel.Children.Clear();
        var grp = Groups.FirstOrDefault(g => g.Items.Any(i => i.Nav == key));
        // FirstOrDefault on this tuple array returns a default tuple whose Items is null when no
        // group contains the key; that is the "not grouped" case.
        if (grp.Items == null)
        {
            SubNavBar.Visibility = Visibility.Collapsed;
            return;
        }
        PageTitle.Text = grp.Title;
        foreach (var (nav, sub) in grp.Items)
        {
            var tab = new RadioButton
            {
                Style = (Style)FindResource(UpdateService.Channel.SubNavStyle()),
                GroupName = UpdateService.Channel.SubNavGroup(),
                Content = sub,
                IsChecked = nav == key
            };
            tab.Click += (_, _) =>
            {
                // GetValueOrDefault gives null for a page not created yet, so such a tab always
                // navigates; a tab for the page already showing does nothing.
                if (current != cache.GetValueOrDefault(nav)) Navigate(nav);
            };
            SubNavPanel.Children.Add(tab);
        }
        SubNavBar.Visibility = Visibility.Visible;
    }

    // ---- संदर्भ: वर्ष / वर्ग -------------------------------------------

    public void LoadContext()
    {
        building = true;
        try
        {
            var years = LookupRepo.Years();
            // If the session's year is missing from the list, it is fetched on its own and put
            // first, so the First call below always finds it.
            if (years.All(y => y.YearID != S.YearId))
                years.Insert(0, LookupRepo.Year(S.YearId)); // विद्यमान वर्ष माहितीत नसले तरी दिसावे
            YearBox.ItemsSource = years;
            YearBox.SelectedItem = years.First(y => y.YearID == S.YearId);
            // A Sem value other than 1 or 2 leaves both semester options unchecked.
            SemBox.IsChecked = S.Sem == 1;
            SemBox2.IsChecked = S.Sem == 2;
            BuildClasses();
        }
        finally { building = false; }
    }

    /// <summary>वर्षाच्या bottomClass–topClass (मूळ 1 ते 8) मधील वर्ग व त्यांच्या तुकड्या भरतो.</summary>
    private void BuildClasses()
    {
        var yr = LookupRepo.Year(S.YearId);
        // Years without bounds default to classes 1 to 8. If the range matches no class, the next
        // line falls back to the full class list.
        int lo = yr.bottomClass ?? 1, hi = yr.topClass ?? 8;
        var filtered = LookupRepo.Classes()
            .Where(c => c.ID >= lo && c.ID <= hi).ToList();
        if (filtered.Count == 0) filtered = LookupRepo.Classes();

        // एका वर्गात अधिक तुकड्या असतील तर प्रत्येक तुकडी स्वतंत्र पर्याय
        var divsByStd = LookupRepo.DivisionsByStd(S.YearId);
        var choices = new List<ClassChoice>();
        foreach (var c in filtered)
        {
            // A standard with no division entry gets a single division 1. Divisions are shown only
            // when there are several: divisions [1, 2] give "text 1" and "text 2", while one
            // division gives just the class text.
            var divs = divsByStd.TryGetValue(c.ID, out var d) && d.Count > 0 ? d : new List<int> { 1 };
            string baseText = L.T(c.classText);
            foreach (var div in divs)
                choices.Add(new ClassChoice(c.ID, div,
                    divs.Count <= 1 ? baseText : $"{baseText} {div}"));
        }

        ClassBox.ItemsSource = choices;
        // जुना वर्ग व तुकडी उपलब्ध असेल तर ते; नाहीतर त्याच इयत्तेची पहिली तुकडी; नाहीतर पहिला पर्याय.
        var def = choices.FirstOrDefault(c => c.Std == S.Std && c.Div == S.Div)
               ?? choices.FirstOrDefault(c => c.Std == S.Std)
               ?? choices.FirstOrDefault();
        ClassBox.SelectedItem = def;
    }

    private void YearOrClass(object? sender, SelectionChangedEventArgs e)
    {
        // After the year box is read, the year is stored with SetQuiet and the class list rebuilt
        // while building is true, so the class box's own change does not call Apply. Apply then
        // runs exactly once.
        if (building) return;
        if (YearBox.SelectedItem is not YearInfo y) return;
        building = true;
        try { S.SetQuiet(y.YearID); BuildClasses(); }
        finally { building = false; }
        Apply();
    }

    private void ToggleChanged(object? sender, SelectionChangedEventArgs e) { if (!building) Apply(); }
    private void WhichChanged(object sender, RoutedEventArgs e) { if (!building) Apply(); }

    private void Apply()
    {
        UiHelpers.CommitGrids(current as DependencyObject); // संदर्भ बदलताना बदल जपा
        // The semester is 2 only when SemBox2 is checked and 1 otherwise. A missing year or class
        // selection passes null.
        S.Set((YearBox.SelectedItem as YearInfo)?.YearID,
              SemBox2.IsChecked == true ? 2 : 1,
              (ClassBox.SelectedItem as ClassChoice)?.Std,
              (ClassBox.SelectedItem as ClassChoice)?.Div,
              null, true);
    }

    /// <summary>वर्ग-पेटीतील एक पर्याय: इयत्ता व तुकडी.</summary>
    public sealed record ClassChoice(int Std, int Div, string Text)
    {
        /// <summary>
        /// The combo box shows ToString, so Text is what the user sees; record equality compares
        /// Std, Div and Text.
        /// </summary>
        public override string ToString() => Text;
    }

    // ---- अद्यतन ---------------------------------------------------------

    private bool installing;

    private void RefreshUpdateButton()
    {
        if (installing) return;
        // The button is visible only while Updater.Pending is set.
        UpdateButton.Visibility = Updater.Pending != null ? Visibility.Visible : Visibility.Collapsed;
        UpdateLabel.Text = UpdateService.Channel.UpdatePrefix() + Updater.PendingVersion;
    }

    private void UpdateClick(object sender, RoutedEventArgs e) => InstallUpdate();

    public async void InstallUpdate()
    {
        // Nothing happens without a pending update, during an install, or when the user declines.
        if (Updater.Pending == null || installing) return;
        if (!Dialogs.Confirm(UpdateService.Channel.UpdateAsk() + Updater.PendingVersion + UpdateService.Channel.UpdateAskEnd())) return;

        // Pending grid edits are committed before the download begins.
        UiHelpers.CommitGrids(current as DependencyObject);
        installing = true;
        // Disabled but kept visible, so its label can show download progress.
        UpdateButton.IsEnabled = false;
        UpdateButton.Visibility = Visibility.Visible;
        try
        {
            await Updater.DownloadAndRestartAsync(OnDownloadProgress);
        }
        catch (Exception ex)
        {
            // Any failure ends in an error dialog; async void must not let exceptions escape.
            Dialogs.Error(UpdateService.Channel.UpdateFailed() + ex.Message);
        }
        finally
        {
            // Always runs, so the button is re-enabled and refreshed even after an error.
            installing = false;
            UpdateButton.IsEnabled = true;
            RefreshUpdateButton();
        }
    }

    private void OnUpdateChanged()
    {
        // Queued onto the window's dispatcher, so controls are touched only on the UI thread
        // whichever thread raises the event.
        Dispatcher.BeginInvoke(() => RefreshUpdateButton());
    }

    private void OnDownloadProgress(int op)
    {
        // op is shown as a percentage, again marshalled through the dispatcher.
        Dispatcher.BeginInvoke(() => UpdateLabel.Text = $"अद्यतन घेत आहे… {op}%");
    }

    // ---- सक्रियता व शाळा -----------------------------------------------

    public void RefreshActivation()
    {
        // Invalidate runs before Current is read.
        Activation.Invalidate();
        var status = Activation.Current;
        // Signed and Legacy get their own icon, text and colour; every other level uses the
        // inactive set.
        var (icon, text, color) = status.Level switch
        {
            Activation.Level.Signed => (UpdateService.Channel.ActiveIcon(), UpdateService.Channel.ActiveText(), UpdateService.Channel.ActiveColor()),
            Activation.Level.Legacy => (UpdateService.Channel.LegacyIcon(), UpdateService.Channel.LegacyText(), UpdateService.Channel.LegacyColor()),
            _ => (UpdateService.Channel.InactiveIcon(), UpdateService.Channel.InactiveText(), UpdateService.Channel.InactiveColor())
        };
        // The colour string is parsed by ColorConverter and one brush fills both background and
        // border.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        ActivationButton.Background = brush;
        ActivationButton.BorderBrush = brush;
        ActivationIcon.Text = icon;
        ActivationLabel.Text = text;
        ActivationButton.ToolTip = status.Detail;
    }

    private void ActivationClick(object sender, RoutedEventArgs e)
    {
        // Activation status is refreshed only when the dialog reports true.
        if (ActivationWindow.Open(this)) RefreshActivation();
    }

    public void RefreshSchool()
    {
        var school = LookupRepo.School();
        // A blank school name shows the no-school text; otherwise name, separator and UDISE.
        SchoolText.Text = string.IsNullOrWhiteSpace(school.SchoolName)
            ? UpdateService.Channel.NoSchool()
            : school.SchoolName + UpdateService.Channel.SchoolSep() + school.UDISE;
        RefreshActivation();
    }

    private void SchoolMenu(object sender, RoutedEventArgs e)
    {
        // The menu is built anew on every click, so the school list always reflects the current
        // folders.
        var menu = new ContextMenu { PlacementTarget = SchoolButton, Placement = PlacementMode.Bottom };
        menu.FontFamily = (FontFamily)FindResource(UpdateService.Channel.MenuFont());
        menu.FontSize = 13.5;
        menu.MinWidth = 320;

        // Local helper that appends to this menu. The current school is tagged and gets a white
        // icon.
        MenuItem Add(string text, string? icon, bool isCurrent = false)
        {
            var item = new MenuItem { Header = new TextBlock { Text = text } };
            if (isCurrent) item.Tag = UpdateService.Channel.CurrentTag();
            if (icon != null)
                item.Icon = new TextBlock
                {
                    Text = icon,
                    Style = (Style)FindResource(UpdateService.Channel.IconStyle()),
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = isCurrent ? Brushes.White : (Brush)FindResource(UpdateService.Channel.IconBrush())
                };
            menu.Items.Add(item);
            return item;
        }

        var schools = SchoolFolders.List();
        string cur = SchoolFolders.Current;
        // A disabled item serves as the list caption.
        menu.Items.Add(new MenuItem
        {
            Header = new TextBlock
            {
                Text = UpdateService.Channel.SchoolsHeader(),
                Foreground = (Brush)FindResource(UpdateService.Channel.MutedBrush()),
                FontSize = 12
            },
            IsEnabled = false,
            Padding = new Thickness(10, 4, 10, 2)
        });

        foreach (var s in schools)
        {
            // Folders are compared as full paths, ignoring case, so the same folder written with
            // different casing still counts as current.
            bool isCur = string.Equals(Path.GetFullPath(s.Folder), Path.GetFullPath(cur), StringComparison.OrdinalIgnoreCase);
            string name = string.IsNullOrWhiteSpace(s.Name) ? UpdateService.Channel.UnnamedSchool() : s.Name;
            var item = Add(name + UpdateService.Channel.SchoolSep() + (string.IsNullOrWhiteSpace(s.Udise) ? UpdateService.Channel.NoUdise() : s.Udise),
                isCur ? UpdateService.Channel.ActiveIcon() : UpdateService.Channel.SchoolIcon(), isCur);
            item.ToolTip = s.Folder;
            // The current school has no click handler, so choosing it does nothing.
            if (!isCur)
                item.Click += (_, _) => SchoolActions.SwitchTo(s.DbPath);
        }

        menu.Items.Add(new Separator());
        Add(UpdateService.Channel.AddSchool(), UpdateService.Channel.AddIcon()).Click += (_, _) => SchoolActions.AddNew();
        Add(UpdateService.Channel.RestoreSchool(), UpdateService.Channel.RestoreIcon()).Click += (_, _) =>
        {
            // Data is reloaded only when the restore replaced the school that is open; other
            // outcomes leave the window unchanged.
            if (SchoolActions.RestoreOrAdd(null) == SchoolActions.Outcome.RestoredCurrent)
                AfterRestore(UpdateService.Channel.RestoredMessage());
        };
        Add(UpdateService.Channel.MergeSchool(), UpdateService.Channel.MergeIcon()).Click += (_, _) =>
        {
            if (SchoolActions.MergeFromOther(this, null))
                AfterRestore(UpdateService.Channel.MergedMessage());
        };
        Add(UpdateService.Channel.FullBackup(), UpdateService.Channel.SaveIcon()).Click += (_, _) => SchoolActions.SaveFullBackup();
        Add(UpdateService.Channel.OpenFolder(), UpdateService.Channel.FolderIcon()).Click += (_, _) => SchoolActions.OpenFolder();
        menu.IsOpen = true;
    }

    // ---- पेन ड्राइव्ह --------------------------------------------------

    private void CarryMenu(object sender, RoutedEventArgs e)
    {
        // Built fresh on each click and opened above the button, with a read-only status line at
        // the top.
        var menu = new ContextMenu { PlacementTarget = CarryButton, Placement = PlacementMode.Top };
        menu.FontFamily = (FontFamily)FindResource(UpdateService.Channel.MenuFont());
        menu.FontSize = 13.5;
        menu.MinWidth = 300;

        MenuItem Add(string text, string icon)
        {
            var item = new MenuItem
            {
                Header = new TextBlock { Text = text },
                Icon = new TextBlock
                {
                    Text = icon,
                    Style = (Style)FindResource(UpdateService.Channel.IconStyle()),
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = (Brush)FindResource(UpdateService.Channel.IconBrush())
                }
            };
            menu.Items.Add(item);
            return item;
        }

        menu.Items.Add(new MenuItem
        {
            Header = new TextBlock
            {
                Text = CarryActions.StatusText(),
                Foreground = (Brush)FindResource(UpdateService.Channel.MutedBrush()),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 300
            },
            IsEnabled = false,
            Padding = new Thickness(10, 4, 10, 2)
        });
        // The two groups differ only in the flag passed: the lower "save as" and "bring from"
        // items pass true to save or choose a file.
        Add(UpdateService.Channel.CarrySave(), UpdateService.Channel.CarrySaveIcon()).Click += (_, _) => CarryActions.Save(false, false);
        Add(UpdateService.Channel.CarryBringText(), UpdateService.Channel.RestoreIcon()).Click += (_, _) => CarryBring(null, false);
        menu.Items.Add(new Separator());
        Add(UpdateService.Channel.CarrySaveAs(), UpdateService.Channel.SaveIcon()).Click += (_, _) => CarryActions.Save(true, false);
        Add(UpdateService.Channel.CarryBringFrom(), UpdateService.Channel.BrowseIcon()).Click += (_, _) => CarryBring(null, true);
        menu.IsOpen = true;
    }

    public void CarryBring(string? file = null, bool choose = false)
    {
        // The window reloads only when the bring succeeds.
        if (CarryActions.Bring(file, choose))
            AfterRestore(UpdateService.Channel.CarryBrought());
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // A close that is already cancelled, or a restart, skips the pen-drive prompt.
        if (e.Cancel || App.Restarting) return;
        try
        {
            // The prompt appears only when Carry is in use, there are changes made here and at
            // least one pen drive is found. Answering yes saves, and the window still closes
            // either way.
            if (!Carry.InUse || !Carry.ChangedHere(null) || Carry.PenDrives().Count == 0) return;
            if (Dialogs.Confirm(UpdateService.Channel.CarryOnClose()))
                CarryActions.Save(false, true);
        }
        catch { }
    }

    // ---- बॅकअप व सूचना -------------------------------------------------

    public void AfterRestore(string message = "बॅकअपमधून माहिती परत आणली.")
    {
        // The session is reloaded before LoadContext, so the boxes are rebuilt from restored data;
        // the current page is then reloaded and a success toast shown.
        GradeCalc.Reload();
        S.Load();
        LoadContext();
        RefreshSchool();
        S.RaiseChanged();
        current?.Reload();
        Toast(message, false);
    }

    public void RefreshBackupText()
    {
        // With no backup yet, the no-backup text is shown.
        var last = Backups.LatestItem();
        BackupText.Text = last != null
            ? UpdateService.Channel.LastBackup() + last.Time.ToString(UpdateService.Channel.BackupTimeFormat())
            : UpdateService.Channel.NoBackup();
    }

    private void BackupClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Success shows the path as a toast; failure shows a dialog instead.
            string path = Backups.CreateManual();
            RefreshBackupText();
            Toast(UpdateService.Channel.BackupSaved() + path, false);
        }
        catch (Exception ex)
        {
            Dialogs.Error(UpdateService.Channel.BackupFailed() + ex.Message);
        }
    }

    public void Toast(string message, bool error = false)
    {
        ToastText.Text = message;
        ToastBorder.Background = (Brush)FindResource(error ? UpdateService.Channel.ToastErrorBg() : UpdateService.Channel.ToastOkBg());
        ToastText.Foreground = (Brush)FindResource(error ? UpdateService.Channel.ToastErrorFg() : UpdateService.Channel.ToastOkFg());
        ToastBorder.Visibility = Visibility.Visible;
        // Stop then Start resets the four-second countdown, even when a toast is already showing.
        toastTimer.Stop();
        toastTimer.Start();
    }

    public static void ShowToast(string message, bool error = false)
    {
        // Does nothing when no main window exists.
        Current?.Toast(message, error);
    }

    // ---- भाषा -----------------------------------------------------------

    public static void SwitchLanguage(string lang)
    {
        string prompt = lang == UpdateService.Channel.LangEnglish()
            ? UpdateService.Channel.LangPromptEnglish()
            : UpdateService.Channel.LangPromptMarathi();
        // L.En is forced false only while the prompt is open, then restored.
        bool wasEn = L.En;
        L.En = false;
        // Only result 0, the index of the restart-now button in the array, restarts. Any other
        // result just reloads the current page and leaves the saved language unchanged.
        bool restart = MessageWindow.Show(Current, prompt, MessageWindow.Kind.Question,
            new[] { UpdateService.Channel.RestartNow(), UpdateService.Channel.Later() }, 0, 1, -1) == 0;
        L.En = wasEn;
        if (!restart)
        {
            Current?.ReloadCurrent();
            return;
        }
        // The language is saved before App.Restart, so the new process reads it.
        AppSettings.Current.Language = lang;
        AppSettings.Save();
        App.Restart();
    }

    private void LangClick(object sender, RoutedEventArgs e)
    {
        // Always switches to the other language, chosen by the current L.En.
        SwitchLanguage(L.En ? UpdateService.Channel.LangMarathi() : UpdateService.Channel.LangEnglish());
    }

    private void ReloadCurrent()
    {
        current?.Reload();
    }

    private void OnSessionChanged()
    {
        // Reloads the visible page for the new context and refreshes the activation badge.
        current?.Reload();
        RefreshActivation();
    }

    private static class NativeMethods
    {
        /// <summary>
        /// Standard Win32 message and hit-test codes the Snap Layouts hook handles.
        /// </summary>
        public const int WM_NCHITTEST = 0x0084;
        public const int WM_NCLBUTTONDOWN = 0x00A1;
        public const int WM_NCLBUTTONUP = 0x00A2;
        public const int WM_NCMOUSELEAVE = 0x02A2;
        public const int WM_MOUSELEAVE = 0x02A3;
        public const int HTMAXBUTTON = 9;
        /// <summary>
        /// GetSystemMetrics indices for frame width and padded border, used for the maximized
        /// margin.
        /// </summary>
        public const int SM_CXFRAME = 32;
        public const int SM_CXPADDEDBORDER = 92;
        public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        public const int DWMWCP_ROUND = 2;

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int index);

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Windows 11 builds start at 22000, so this compares the OS build number.
        /// </summary>
        public static bool IsWindows11 => Environment.OSVersion.Version.Build >= 22000;
    }
}
