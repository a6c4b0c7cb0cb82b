/*
 * Lists data-check items for the session's year and semester, school-wide or for the current class
 * when the class toggle is checked. Reload fills _all and sets the counts and all-clear box, then
 * Apply filters by the chosen level. Opening an item first moves the session to that item's class
 * if needed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelvaVan.Services;

namespace PelvaVan.Views;

public partial class DataCheckView : UserControl, IPage
{
	/// <summary>
	/// Stays false until InitializeComponent returns, so option events raised while the XAML loads
	/// do nothing.
	/// </summary>
	private bool _loaded;
	private List<CheckItem> _all = new();

	public string Title => "Data Check";
	public bool UsesClass => true;

	public DataCheckView()
	{
		InitializeComponent();
		_loaded = true;
		Reload();
	}

	public void Reload()
	{
		if (!_loaded) return;
		try
		{
			Mouse.OverrideCursor = Cursors.Wait;
			_all = ChkClass.IsChecked == true
				? DataCheck.Run(Session.YearId, Session.Sem, Session.Std, Session.Div)
				: DataCheck.Run(Session.YearId, Session.Sem);
		}
		finally { Mouse.OverrideCursor = null; }

		var err = _all.Count(x => x.Level == CheckLevel.Error);
		var miss = _all.Count(x => x.Level == CheckLevel.Missing);
		var info = _all.Count(x => x.Level == CheckLevel.Info);
		OptAll.Content = $"All ({_all.Count})";
		OptErr.Content = $"Errors ({err})";
		OptMiss.Content = $"Missing ({miss})";
		OptInfo.Content = $"Info ({info})";

		var what = ChkClass.IsChecked == true
			? "Class" + LookupRepo.ClassName(Session.Std) : "School";
		// Info items alone still count as all clear.
		EmptyBox.Visibility = err + miss == 0 ? Visibility.Visible : Visibility.Collapsed;
		EmptyText.Text = $"{what} · Sem {Session.Sem}" + "Semester fields are in good shape.";
		Apply();
	}

	void Apply()
	{
		CheckLevel? want = OptErr.IsChecked == true ? CheckLevel.Error
			: OptMiss.IsChecked == true ? CheckLevel.Missing
			: OptInfo.IsChecked == true ? CheckLevel.Info : null;
		// With no level option checked, the full list is shown unfiltered.
		List.ItemsSource = want == null ? _all : _all.Where(x => x.Level == want.Value).ToList();
	}

	void Changed(object s, RoutedEventArgs e) { if (_loaded) Apply(); }
	void Toggle_Changed(object s, RoutedEventArgs e) => Reload();
	void Refresh_Click(object s, RoutedEventArgs e) => Reload();

	void Open_Click(object s, RoutedEventArgs e)
	{
		if (s is not Button b || b.Tag is not CheckItem c) return;
		// A Std above zero ties the item to a class, and the context reloads only when that class
		// differs from the current one.
		if (c.Std > 0 && (c.Std != Session.Std || c.Div != Session.Div))
		{
			Session.SetQuiet(std: c.Std, div: c.Div);
			MainWindow.Current?.LoadContext();
		}
		MainWindow.Current?.Navigate(c.Page);
	}
}
