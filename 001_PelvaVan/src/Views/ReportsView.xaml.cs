#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelvaVan.Models;
using PelvaVan.Reports;
using PelvaVan.Services;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using WebView2 = Microsoft.Web.WebView2.Wpf.WebView2;

namespace PelvaVan.Views;

/// <summary>
/// Report Center — every printable document the program produces. The left pane groups
/// them by category; choosing one shows the option rail on the right and the document's
/// real HTML in a WebView2 preview (the same renderer the printed copy uses, so what you
/// see is what you print).
/// </summary>
public partial class ReportsView : UserControl, IPage
{
    public string Title => "Report Center";
    public bool UsesClass => true;
    public string Category { get; private set; } = "";   // current category

    public static readonly System.Collections.Generic.Dictionary<string, string> CategoryIcons = new()
    {
        ["Everything"] = "📚", ["Student Result"] = "📊", ["Performance"] = "📈",
        ["शाळा अहवाल"] = "📝", ["दाखले"] = "🎯️", ["Class list"] = "📋", ["Combined"] = "🏫",
        [PelvaVan.Helpers.Strings.ReportCategoryMonthly] = "✅", ["Holistic Progress Card"] = "🩺", ["Exams"] = "🏅", ["Teacher"] = "👥",
    };

    private bool ready, suppress;
    private ReportData? data;
    private byte[] latest = System.Array.Empty<byte>();
    private int navToken;                                          // gives every document its own address
    private const string Origin = "https://preview.example/";     // virtual origin the previews are served from
    private const string LockdownScript = "(() => {\n  const css = document.createElement('style');\n  css.textContent = '*{-webkit-user-select:none!important;user-select:none!important;-webkit-user-drag:none!important}' +\n    // thin WinUI-style scroll bars in the preview (screen only; nothing of this prints)\n    '::-webkit-scrollbar{width:11px;height:11px}::-webkit-scrollbar-track,::-webkit-scrollbar-corner{background:transparent}' +\n    '::-webkit-scrollbar-button{display:none}' +\n    '::-webkit-scrollbar-thumb{background:rgba(122,134,154,.6);border-radius:8px;border:4px solid transparent;background-clip:padding-box}' +\n    '::-webkit-scrollbar-thumb:hover{border-width:2px;background-color:rgba(122,134,154,.85)}';\n  document.addEventListener('DOMContentLoaded', () => document.head.appendChild(css));\n  const stop = e => { e.preventDefault(); e.stopPropagation(); return false; };\n  for (const ev of ['contextmenu', 'copy', 'cut', 'paste', 'selectstart', 'dragstart', 'drop'])\n    window.addEventListener(ev, stop, true);\n  window.addEventListener('keydown', e => {\n    const k = (e.key || '').toLowerCase();\n    if (e.key === 'F12' || e.key === 'F5' || e.key === 'F7' || e.key === 'ContextMenu' ||\n        ((e.ctrlKey || e.metaKey) && ['a','c','x','s','p','u','f','g','j','o','r','h','n','t','w'].includes(k)) ||\n        ((e.ctrlKey || e.metaKey) && e.shiftKey && ['i','j','c','k','delete','s'].includes(k)))\n      return stop(e);\n  }, true);\n})();";
    private readonly System.Collections.Generic.Dictionary<string, Report> remembered = new();
    private Report? lastStudentReport;                           // last per-student report shown (for the auto-default)
    private bool filtering;                                      // true while the filter box lists matches from every category

    public ReportsView()
    {
        InitializeComponent();
        PurposeBox.ItemsSource = BonafideReport.Purposes;       // the bonafide purpose list
        foreach (var category in ReportCatalog.Categories)
        {
            var cat = category;
            var row = new RadioButton
            {
                Style = (Style)FindResource("Category"),
                Content = category,
                Tag = CategoryIcons.GetValueOrDefault(category, "📄"),
            };
            // The filter is cleared first. Its handler may return to the old category, and this
            // category is then shown on top of that.
            row.Click += (_, _) => { FilterBox.Text = ""; ShowCategory(cat); };
            CategoryList.Children.Add(row);
        }

        ShowCategory(ReportCatalog.Categories[0]);                 // the first category opens first
        Loaded += async (_, _) => await InitWebAsync();
    }

    private Report? Current => ReportList.SelectedItem as Report;

    /// <summary>Shows the given category; rebuilt only when the selection actually changes.</summary>
    public void ShowCategory(string category)
    {
        // While filtering, the same category is rebuilt, because the list is showing search
        // results.
        if (category == Category && ReportList.ItemsSource != null && !filtering) return;   // already here and not mid-filter: leave it be
        filtering = false;                                          // full category view below
        Category = category;
        foreach (RadioButton row in CategoryList.Children)
            row.IsChecked = (string)row.Content == category;
        var reports = ReportCatalog.All.Where(r => r.Category == category).ToList();
        CategoryTitle.Text = category;
        // A category with a single report shows no count.
        CategoryCount.Text = reports.Count == 1 ? "" : $"{reports.Count} reports";
        ReportList.ItemsSource = reports;
        // The report last chosen in this category is restored, or else the first one.
        ReportList.SelectedItem = remembered.GetValueOrDefault(category) ?? reports.FirstOrDefault();
        MainWindow.Current?.SyncReportTitle();                     // the subtitle follows the selection
    }

    /// <summary>The reports whose name, description or category matches the filter text — every category at once.</summary>
    private void Filter(object sender, TextChangedEventArgs e)
    {
        var text = FilterBox.Text.Trim();
        FilterClear.Visibility = text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (text.Length == 0) { if (filtering) ShowCategory(Category); return; }   // cleared → back to the category view

        filtering = true;                                          // a type-and-pick stays selected across categories
        // Matching is case-insensitive on both the text as stored and its translation through L.T.
        bool M(string s) => s != null && (s.Contains(text, System.StringComparison.OrdinalIgnoreCase) || L.T(s).Contains(text, System.StringComparison.OrdinalIgnoreCase));  // the translated text matches too
        bool Match(Report r) => M(r.Title) || M(r.Description) || M(r.Category);
        var reports = ReportCatalog.All.Where(Match).ToList();
        var current = Current;
        CategoryCount.Text = reports.Count == 0 ? "no match" : $"{reports.Count} reports";
        CategoryTitle.Text = "🔍 " + text;
        ReportList.ItemsSource = reports;
        foreach (RadioButton row in CategoryList.Children) row.IsChecked = false;   // no single category while filtering all of them
        // The earlier pick stays selected only if it is among the matches.
        if (current != null && reports.Contains(current)) ReportList.SelectedItem = current;   // keep the one already picked, anywhere in the results
    }

    /// <summary>Shows (and re-selects) the requested report — used by other pages to jump here.</summary>
    public void Select<T>() where T : Report
    {
        var report = ReportCatalog.All.OfType<T>().FirstOrDefault();
        if (report == null) return;
        FilterBox.Text = "";
        ShowCategory(report.Category);
        // This is set explicitly, because ShowCategory returns early when this category is already
        // shown and would keep its remembered report.
        ReportList.SelectedItem = report;
    }

    private async Task InitWebAsync()
    {
        // ready becomes true only after the whole setup succeeds, so a later Loaded event tries
        // again after a failure.
        if (ready) return;                                                          // the preview is set up only once
        try
        {
            // This is a per-user folder for the browser profile under local application data.
            var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRARINIX", "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(null, folder, null);
            await Web.EnsureCoreWebView2Async(environment);
            var settings = Web.CoreWebView2.Settings;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            // Zoom stays available even though browser shortcut keys are turned off.
            settings.IsZoomControlEnabled = true;
            await Web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(LockdownScript);   // no selecting, copying or browser shortcuts
            Web.CoreWebView2.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
            // Every request under the origin is answered with the bytes of the most recent Redraw,
            // whatever path it asks for, so latest must be filled before each Navigate. A fresh
            // MemoryStream is made per request, so each read starts at the beginning.
            Web.CoreWebView2.WebResourceRequested += (_, req) => req.Response = Web.CoreWebView2.Environment.CreateWebResourceResponse(
                new MemoryStream(latest), 200, "OK", "Content-Type: text/html; charset=utf-8");
            // about:blank is let through so the empty start page can load.
            Web.CoreWebView2.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(Origin, System.StringComparison.OrdinalIgnoreCase) && e.Uri != "about:blank") e.Cancel = true; };  // fence: no escape to the open web
            Web.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;      // no popups or target=_blank escape
            Web.CoreWebView2.DownloadStarting += (_, e) => e.Cancel = true;         // previews are render-only
            // Failures here, such as files still in use, are ignored so the preview still starts.
            try { if (System.IO.Directory.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DRARINIX-Reports"))) System.IO.Directory.Delete(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DRARINIX-Reports"), true); } catch { }
            Web.CoreWebView2.NavigationCompleted += OnNavigated;                    // shown whenever a document finishes drawing
            ready = true;
            Reload();
        }
        catch (Exception ex)
        {
            // ready stays false here, so Redraw and the print actions do nothing.
            Web.Visibility = Visibility.Collapsed;
            PreviewNote.Text = "Preview unavailable. " + ex.Message;
        }
    }

    public void Reload()
    {
        // Filling the pickers below fires their change handlers; suppress keeps those from
        // redrawing one by one, and the single Redraw after the finally block draws the result.
        suppress = true;
        try
        {
            data = ReportDataLoader.Load(Session.YearId, Session.Std, Session.Div, Session.Sem);
            var choices = new List<StudentChoice> { new(null, "— One student (pick below) —") };
            choices.AddRange(data.Students.Select(s => new StudentChoice(s.StudentID, $"{s.RollNo(Session.Sem)} · {s.StudentName}")));
            StudentBox.ItemsSource = choices;
            // Entry 0 is the placeholder with a null Id, and entry 1 is the first student. With no
            // students there is only entry 0, so index 0 is used.
            StudentBox.SelectedIndex = AutoStudentIndex(Current);
            if (string.IsNullOrWhiteSpace(PlaceBox.Text)) PlaceBox.Text = (data.School.Block ?? "").Trim().TrimEnd('.');
        }
        finally { suppress = false; }
        Redraw();
    }

    private void ReportChanged(object sender, SelectionChangedEventArgs e)
    {
        // Nothing is remembered while filtering, because the matches there span several
        // categories.
        if (Current != null && !filtering) remembered[Category] = Current;   // remember per category
        StudentRow.Visibility = Current?.PerStudent == true ? Visibility.Visible : Visibility.Collapsed;
        // The student picker is reset only when the per-student report's DefaultAllStudents
        // differs from the last one shown. Switching between two reports of the same kind keeps
        // the student already picked.
        if (Current?.PerStudent == true && (lastStudentReport == null || lastStudentReport.DefaultAllStudents != Current.DefaultAllStudents))
        {
            // whenever the report changes KIND, restore that kind's default — a student you pick isn't a template you keep
            bool prev = suppress; suppress = true;
            // The old suppress value is restored rather than cleared, so an outer suppressed block
            // such as Reload stays suppressed.
            StudentBox.SelectedIndex = AutoStudentIndex(Current);                // back to that kind's default entry
            suppress = prev;
        }
        if (Current?.PerStudent == true) lastStudentReport = Current;            // remembered so the default only applies on a kind change
        OptBoth.Visibility = Current?.SupportsBothSemesters == true ? Visibility.Visible : Visibility.Collapsed;
        OptDetailed.Visibility = Current?.UsesDetailed == true ? Visibility.Visible : Visibility.Collapsed;
        OptPercent.Visibility = Current?.UsesPercent == true ? Visibility.Visible : Visibility.Collapsed;
        OptTotals.Visibility = Current?.UsesTotals == true ? Visibility.Visible : Visibility.Collapsed;
        OptAngle.Visibility = Current?.UsesAngled == true ? Visibility.Visible : Visibility.Collapsed;
        OptCover.Visibility = Current?.SupportsCover == true ? Visibility.Visible : Visibility.Collapsed;
        // The cover default is set silently; the Redraw at the end of this method draws it once.
        if (Current?.SupportsCover == true) { bool prev = suppress; suppress = true; OptCover.IsChecked = Current.CoverDefault; suppress = prev; }
        PurposeRow.Visibility = Current?.UsesPurpose == true ? Visibility.Visible : Visibility.Collapsed;
        StyleRow.Visibility = Current?.CoverStyles != null ? Visibility.Visible : Visibility.Collapsed;

        if (Current?.CoverStyles is { } chipStyles)
        {
            bool prev = suppress;
            suppress = true;
            StyleLabel.Text = Current.StyleLabel;
            StyleBox.ItemsSource = chipStyles;
            // The stored style index is shared with other reports using the same StyleKey and may
            // exceed this list. For example, stored 5 with three styles gives 2, and a negative
            // value gives 0.
            StyleBox.SelectedIndex = System.Math.Clamp(AppSettings.Current.StyleFor(Current.StyleKey), 0, chipStyles.Length - 1);
            suppress = prev;
        }
        Redraw();
    }

    /// <summary>Which entry the student picker should show. Reports that default to all students start on the first entry; the others start on the first student of the roster.</summary>
    private int AutoStudentIndex(Report? report)
        => (report == null || !report.DefaultAllStudents) && StudentBox.Items.Count >= 2 ? 1 : 0;

    private void StyleChanged(object sender, SelectionChangedEventArgs e)
    {
        if (suppress || StyleBox.SelectedIndex < 0 || Current == null) return;
        AppSettings.Current.SetStyle(Current.StyleKey, StyleBox.SelectedIndex);   // a shared style choice, used wherever it's the same kind of designs
        // A failed save is ignored; the choice still applies until the program closes.
        try { AppSettings.Save(); } catch { }                                     // it carries across documents
        Redraw();
    }

    private void OptionToggled(object sender, RoutedEventArgs e) { if (!suppress) Redraw(); }

    /// <summary>Refresh — pulls fresh records from the database and redraws.</summary>
    private void RefreshData(object? sender, RoutedEventArgs? e) => Reload();

    private ReportOptions Options() => new()
    {
        Detailed = OptDetailed.IsChecked == true,
        ShowPercent = OptPercent.IsChecked == true,
        ShowTotals = Current?.UsesTotals == true && OptTotals.IsChecked == true,
        AngledHeaders = OptAngle.IsChecked == true,
        BlackAndWhite = OptMono.IsChecked == true,
        BothSemesters = Current?.SupportsBothSemesters == true && OptBoth.IsChecked == true,
        WithCover = Current?.SupportsCover == true && OptCover.IsChecked == true,
        Accent = AppSettings.Current.ReportAccent,   // the report theme from the settings
        StudentId = Current?.PerStudent == true ? (StudentBox.SelectedItem as StudentChoice)?.Id : null,
        Purpose = Current?.UsesPurpose == true ? (PurposeBox.SelectedItem as string ?? PurposeBox.Text) : null,
        Place = Current?.UsesPurpose == true ? PlaceBox.Text : null,
        CoverStyle = System.Math.Max(0, StyleBox.SelectedIndex),   // nothing picked → first style
    };

    private void Redraw()
    {
        if (!ready || data == null || Current == null) return;
        try
        {
            var html = Current.BuildHtml(data, Options());
            // without activation the preview carries the demo watermark
            if (!PelvaVan.Services.Licensing.Activation.IsActive)
                html = html.Replace(StudioEditor.Sanitize.Fence, DemoGate.WatermarkCss(data.School) + StudioEditor.Sanitize.Fence);
            // UTF-8 encoding matches the charset in the response header.
            latest = Encoding.UTF8.GetBytes(html);
            // The path changes on every redraw (p1, p2, …), so WebView2 always treats it as a new
            // document and never reuses the previous one. The handler above ignores the path and
            // serves latest.
            Web.CoreWebView2.Navigate($"{Origin}p{++navToken}");
        }
        catch (Exception ex) { Dialogs.Error("Could not build the preview.\n\n" + ex.Message); }
    }

    // The preview becomes visible once a document has been drawn.
    private void OnNavigated(object? s, CoreWebView2NavigationCompletedEventArgs e)
    {
        Web.Visibility = Visibility.Visible;                 // revealed only once a document is actually drawn
        PreviewNote.Visibility = Visibility.Collapsed;
    }

    /// <summary>Opens the print dialog for the document exactly as previewed (a demo block is
    /// shown instead while printing is not allowed).</summary>
    private void OpenPrintDialog(object? sender, RoutedEventArgs e)
    {
        if (!ready) return;
        // When the gate refuses, nothing is printed and the preview is rebuilt.
        if (!DemoGate.Allow("Printing", this)) { Redraw(); return; }
        Web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
    }

    /// <summary>Saves the previewed document as an A4 PDF (a demo block is shown instead
    /// while the export is not allowed).</summary>
    private async void PrintDocument(object? sender, RoutedEventArgs e)
    {
        if (!ready || Current == null || data == null) return;
        if (!DemoGate.Allow("PDF export", this)) { Redraw(); return; }
        // A cover report is tagged as cover first, then Sem 1+2 when both semesters are on, and
        // otherwise the current semester, for example "Sem 2".
        var tag = Current.SupportsCover ? L.Pick("cover", "Cover")
                : Options().BothSemesters ? L.Pick("S1+S2", "Sem 1+2")
                : L.Pick($"S{data.Sem}", $"Sem {data.Sem}");
        var name = !L.En
            ? $"{Current.Title} - {data.Std} KA {data.Div} - {tag} - {data.YearText}.pdf"
            : $"{L.T(Current.Title)} - Std {data.Std} Div {data.Div} - {tag} - {data.YearText}.pdf";
        // Characters Windows does not allow in a file name are dropped. For example, a slash in
        // the year text disappears.
        name = string.Concat(name.Split(System.IO.Path.GetInvalidFileNameChars()));
        var to = Dialogs.SaveFile("Save report as PDF", name, "PDF files (*.pdf)|*.pdf");
        if (to == null) return;
        try
        {
            var settings = Web.CoreWebView2.Environment.CreatePrintSettings();
            settings.Orientation = Current.Landscape ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
            // 8.27 × 11.69 inches is 210 × 297 mm.
            settings.PageWidth = 8.27;   // A4
            settings.PageHeight = 11.69;
            // 0.39 inches is about 10 mm on three sides.
            settings.MarginLeft = settings.MarginRight = settings.MarginTop = 0.39;
            // For example, 15 mm gives 15 / 25.4 ≈ 0.59 inches.
            settings.MarginBottom = Current.BottomMarginMm / 25.4;   // mm → inches
            // Without this, background colours and images are left out of the PDF.
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            // A false result means no PDF was written.
            if (!await Web.CoreWebView2.PrintToPdfAsync(to, settings)) { Dialogs.Error("Could not create the PDF."); return; }
            MainWindow.ShowToast("✓  Saved as a PDF → " + to, false);
            if (Dialogs.Confirm("Open the PDF now?"))
                Process.Start(new ProcessStartInfo(to) { UseShellExecute = true });
        }
        catch (Exception ex) { Dialogs.Error("PDF export failed: " + ex.Message); }
    }

    public record StudentChoice(string? Id, string Label);
}
