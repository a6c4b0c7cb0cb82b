/*
 * Exports the current class to an .xlsx file and imports a filled one in two steps. Open_Click
 * reads the file into an ImportPlan, which Show keeps in _plan and lists by section. Apply_Click
 * later writes that same plan through ExcelImport.Apply. The plan therefore targets its own Class,
 * not whatever Current is by then. Current is rebuilt from Session on every access, and Reload
 * only refreshes the class label without touching _plan.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelvaVan.Services;
using PelvaVan.Services.Excel;

namespace PelvaVan.Views;

/// <summary>The class workbook: export the chosen sheets of the current class; import a filled
/// workbook, first as a preview (ImportPlan) whose sections can be left out, then applied.</summary>
public partial class ExcelView : UserControl, IPage
{
    public string Title => "Excel";
    public bool UsesClass => true;

    private const string Filter = "Excel (*.xlsx)|*.xlsx";
    private ImportPlan? _plan;

    public ExcelView()
    {
        InitializeComponent();
        // Each ExcelParts value gets one checkbox, all ticked at start. The enum value sits in Tag
        // so Export_Click can read it back.
        foreach (var p in Enum.GetValues<ExcelParts>())
            PartsPanel.Children.Add(new CheckBox { Content = p.ToString(), Tag = p, IsChecked = true, Margin = new Thickness(0, 0, 12, 0) });
        Reload();
    }

    private static ClassKey Current => new(Session.YearId, Session.Std, Session.Div, Session.Sem);

    public void Reload() => ClassText.Text = Current.Text;

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Starting from (ExcelParts)0, the loop ORs together the Tag of every ticked box. Ticked
        // flags 1 and 4 give a mask of 5, and no ticks leave 0, which stops the export.
        var parts = PartsPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Aggregate((ExcelParts)0, (a, c) => a | (ExcelParts)c.Tag);
        if (parts == 0) return;
        var file = Dialogs.SaveFile("Export the class workbook", $"{LookupRepo.ClassName(Session.Std)} {Session.Div}.xlsx", Filter);
        if (file == null) return;
        Mouse.OverrideCursor = Cursors.Wait;
        // The cursor is reset in both branches, before the toast or the error dialog, because
        // there is no finally here.
        try { ExcelExport.Write(file, Current, parts); Mouse.OverrideCursor = null; MainWindow.ShowToast(file); }
        catch (Exception ex) { Mouse.OverrideCursor = null; Dialogs.Error(ex.Message); }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        var file = Dialogs.OpenFile("Open the filled class workbook", Filter);
        if (file == null) return;
        Mouse.OverrideCursor = Cursors.Wait;
        // A failed read calls Show(null), so the preview and Apply button never keep an earlier
        // plan.
        try { Show(ExcelImport.Read(file, Current)); }
        catch (Exception ex) { Show(null); Dialogs.Error(ex.Message); }
        finally { Mouse.OverrideCursor = null; }
    }

    private void Show(ImportPlan? plan)
    {
        _plan = plan;
        PlanText.Text = plan == null ? "" : plan.FileName + "  ·  " + plan.Class.Text;
        Sections.ItemsSource = plan?.Sections;
        ApplyButton.IsEnabled = plan != null;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_plan == null) return;
        if (_plan.TotalChanges == 0) { Dialogs.Info("Nothing to change."); return; }
        if (!Dialogs.Confirm($"{_plan.TotalChanges} changes to {_plan.Class.Text}. Apply them?")) return;
        Mouse.OverrideCursor = Cursors.Wait;
        // A bulk write, so a safety backup goes first as for a merge or a class change.
        try { Backups.CreateSafety(); } catch { }
        var (applied, errors) = ExcelImport.Apply(_plan);
        Mouse.OverrideCursor = null;
        // Clearing the plan after applying keeps the same changes from being applied twice.
        Show(null);
        // At most the first 20 errors are listed. The toast is then marked as an error whenever
        // any error occurred.
        if (errors.Count > 0) Dialogs.Error(string.Join("\n", errors.Take(20)));
        MainWindow.ShowToast("Changes applied: " + applied, errors.Count > 0);
    }
}
