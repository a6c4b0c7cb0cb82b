/*
 * Shows a class's monthly attendance grid and the year's working days for each month, and keeps a
 * summary line up to date. Reload reads the working days and the class's attendance for the
 * session's year, standard, division and semester. It wraps each record in a row whose totals read
 * the working days through a callback to the _wd field. Saving the month values or auto-filling a
 * month writes through the repositories, then calls Refresh on every row and then RefreshSummary,
 * so totals, percentages and the below-75% count use the new numbers. The constructor builds the
 * columns before Reload binds the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelvaVan;
using PelvaVan.Models;
using PelvaVan.Services;
using PelvaVan.ViewModels;

namespace PelvaVan.Views;

public partial class AttendanceView : UserControl, IPage
{
    public string Title => "उपस्थिती / निकाल";
    public bool UsesClass => true;

    private WorkingDays _wd = new();
    private List<MonthItem> _months = new();
    private List<AttendanceRow> _rows = new();

    public AttendanceView()
    {
        InitializeComponent();
        MonthCombo.ItemsSource = Presenty.MonthNames;
        // Months are listed from June, so January gives (1 + 6) % 12 = 7 and May gives (5 + 6) %
        // 12 = 11.
        MonthCombo.SelectedIndex = (DateTime.Today.Month + 6) % 12; // current month index (June→0)
        BuildColumns();
        Reload();
    }

    public void Reload()
    {
        // Commits any open grid edit before the row objects are replaced.
        UiHelpers.CommitGrids(this);
        _wd = LookupRepo.WorkingDays(Session.YearId);
        // Makes one editable item per month value, labelled with the month name at the same index;
        // MonthSave_Click validates these items and writes them back.
        _months = _wd.Months.Select((v, i) => new MonthItem { Index = i, Label = Presenty.MonthNames[i], Value = v }).ToList();
        MonthsItems.ItemsSource = _months;

        // The lambda reads the _wd field each time it runs, so rows see the values that
        // MonthSave_Click later writes into _wd.Months.
        _rows = AttendanceRepo.LoadClass(Session.YearId, Session.Std, Session.Div, Session.Sem)
            .Select(p => new AttendanceRow(p.Student, p.Presenty, () => _wd))
            .ToList();
        // Any change on a row recounts the summary, and a rejected value is shown as an error
        // toast.
        foreach (var r in _rows) { r.Rejected += err => MainWindow.ShowToast(err, true); r.PropertyChanged += (_, _) => RefreshSummary(); }
        Grid.ItemsSource = _rows;

        RefreshSummary();
    }

    /// <summary>
    /// कूल कार्यदिन (&lt; 75% झालेले विद्यार्थी मोजतो) — कालावधी/ग्रिडमध्ये
    /// ॲक्शननंतर पुन्हा बोलावा, नाहीतर ठसा जुना राहतो.
    /// </summary>
    private void RefreshSummary()
    {
        // Empty months count as zero. Example: 25 working days in each of eight months give a
        // total of 200, so the threshold is 150 and a student with 149 is counted. When the total
        // is 0, no student is counted.
        var total = _wd.Months.Sum(m => m ?? 0);
        SummaryText.Text = _rows.Count == 0
            ? "विद्यार्थी उपस्थिती नोंद नाही"
            : $"कूल कार्यदिन: {total}    •    < 75% झालेले विद्यार्थी: "
              + $"{_rows.Count(r => total > 0 && r.Total < total * 0.75)}";
    }

    private void MonthSave_Click(object sender, RoutedEventArgs e)
    {
        // An empty month passes this check, because a null value matches neither bound; only
        // values below 0 or above 31 stop the save.
        if (_months.Any(m => m.Value is < 0 or > 31)) { Dialogs.Error("प्रत्येक महिना 0 ते 31 या दरम्यान असावा"); return; }
        _wd.Months = _months.Select(m => m.Value).ToArray();
        LookupRepo.SaveWorkingDays(_wd);
        // अंतिम एकूण/टक्केवारी नव्या कार्यदिनांनुसार पुन्हा गणना
        foreach (var r in _rows) r.Refresh();
        RefreshSummary();
        MainWindow.ShowToast("कार्यदिन बदल जतन केले");
    }

    private void AutoFill_Click(object sender, RoutedEventArgs e)
    {
        if (MonthCombo.SelectedIndex < 0) return;
        // The combo index and the working-days array use the same June-first order.
        var total = _wd.Months[MonthCombo.SelectedIndex];
        // Filling needs a known working-day count for the month, so an empty or zero value stops
        // here.
        if (total is null or 0)
        {
            Dialogs.Info("आधी " + Presenty.MonthNames[MonthCombo.SelectedIndex] + " मध्ये 'कार्यदिन' भरा");
            return;
        }
        // Commits the row being edited so that FillMonth works on committed values.
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        AttendanceRepo.FillMonth(_rows.Select(r => r.Presenty), MonthCombo.SelectedIndex, total.Value);
        // FillMonth changes the Presenty objects directly, so each row is refreshed to show the
        // new values.
        foreach (var r in _rows) r.Refresh();
        RefreshSummary();
        MainWindow.ShowToast($"{Presenty.MonthNames[MonthCombo.SelectedIndex]} — सर्व विद्यार्थी {total} दिवस उपस्थित धरले");
    }

    private void BuildColumns()
    {
        var center = (Style)FindResource("CellCenter");
        var editCell = (Style)FindResource("EditCellNumber");
        var editBox = (Style)FindResource("InlineEditBoxNumber");
        var headerTpl = (DataTemplate)FindResource("HeaderCenter");
        var noEdit = (Style)FindResource(typeof(DataGridCell));

        Grid.Columns.Add(new DataGridTextColumn { Header = "क्र.", Binding = new System.Windows.Data.Binding("Roll"), IsReadOnly = true,
            Width = 50, ElementStyle = center });
        Grid.Columns.Add(new DataGridTextColumn { Header = "विद्यार्थ्याचे नाव", Binding = new System.Windows.Data.Binding("Name"), IsReadOnly = true,
            Width = 220 });

        // Each month column gets its own cell style because its trigger binds to that month's
        // Low[i] entry; the index becomes fixed text in the path when the string is built.
        for (var i = 0; i < 12; i++)
        {
            var noLongerWorking = new Style(typeof(DataGridCell), noEdit);
            noLongerWorking.Triggers.Add(new DataTrigger
            {
                Binding = new System.Windows.Data.Binding($"Low[{i}]"), Value = true,
                Setters = { new Setter(Control.ForegroundProperty, FindResource("Muted")),
                            new Setter(Control.FontWeightProperty, FontWeights.Bold) }
            });
            // Binds to M0 through M11, and a null value is shown as a blank cell.
            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = Presenty.MonthNames[i], HeaderTemplate = headerTpl,
                Binding = new System.Windows.Data.Binding($"M{i}") { TargetNullValue = "" },
                Width = 50, ElementStyle = center, EditingElementStyle = editBox, CellStyle = noLongerWorking
            });
        }
        // Total and percentage share one cell style built on the default cell style.
        var totalCellStyle = new Style(typeof(DataGridCell), noEdit);
        totalCellStyle.Setters.Add(new Setter(Control.BackgroundProperty, FindResource("PrimarySoft")));
        // Total and percentage are computed, so they are kept out of keyboard focus.
        totalCellStyle.Setters.Add(new Setter(UIElement.FocusableProperty, false));
        AddCol("एकूण", "Total", ref totalCellStyle);
        AddCol("%", "Percent", ref totalCellStyle);

        void AddCol(string header, string path, ref Style cellStyle) =>
            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = header, HeaderTemplate = headerTpl,
                Binding = new System.Windows.Data.Binding(path), IsReadOnly = true,
                Width = 62, ElementStyle = editCell, CellStyle = cellStyle
            });
    }
}
