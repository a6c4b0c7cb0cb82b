using PelvaVan.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;

namespace PelvaVan.Views;

/// <summary>
/// Lets the user locate a legacy database. It offers the places recorded in the logs, a search of every
/// drive on a background thread (a second click stops it), or browsing for the file by hand.
/// </summary>
public partial class LegacyFindWindow : Window
{
    /// <summary>Set when the user picks a file or a row and confirms.</summary>
    private string? _chosenPath;

    private CancellationTokenSource? _cts;

    private LegacyFindWindow()
    {
        InitializeComponent();
        // The list is filled from the logged locations first, so the dialog is useful before any
        // search.
        SetResults(LegacyFinder.FromLogs());
        // Closing the dialog mid-search cancels the background work instead of leaving it scanning
        // drives.
        Closed += (_, _) => _cts?.Cancel();
    }

    /// <summary>Shows the dialog and returns the chosen path, or null if the user cancels.</summary>
    public static string? Ask(Window? owner)
    {
        var w = new LegacyFindWindow { Owner = owner };
        return w.ShowDialog() == true ? w._chosenPath : null;
    }

    private List<LegacyFinder.Found> _items = new();

    private void SetResults(List<LegacyFinder.Found> items)
    {
        _items = items;
        // The list is bound through ItemsSource rather than Items, so reassigning it says the list actually changed.
        ResultsGrid.ItemsSource = null;
        ResultsGrid.ItemsSource = _items;
        EmptyHint.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Put the best candidate in full view at once, rather than leaving the user to scan the list for it.
        var pick = _items.FirstOrDefault(i => i.Best);
        if (pick != null) { ResultsGrid.SelectedItem = pick; ResultsGrid.ScrollIntoView(pick); }

        // Only entries whose file exists count, and "Use selected" stays disabled while there are
        // none.
        var usable = _items.Count(i => i.Exists);
        var summary =
            $"{usable} restorable database(s)" +
            (_items.Count > usable ? $" (and {_items.Count - usable} more that cannot be restored)" : "") +
            (pick != null ? ".  Best match: " + pick.Path : "");
        ResultsText.Text = _items.Count == 0 ? "" : summary;
        Chosen.IsEnabled = usable > 0;
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        // A second click only cancels; the running call's finally block then clears _cts, which
        // re-arms the button for a new search.
        if (_cts != null) { _cts.Cancel(); return; }      // a second click stops the search

        _cts = new CancellationTokenSource();
        StatusText.Text = L.T("Searching for the database on every drive...");
        var progress = new Progress<string>(p => ResultsText.Text = L.T("Searching: ") + p);

        try
        {
            // Read once, so the background search and the check after it use the same token even
            // after finally clears _cts.
            var token = _cts.Token;
            var found = await Task.Run(() => LegacyFinder.SearchDrives(progress, token));
            // Merging into the current list keeps the logged locations alongside whatever the
            // search returned.
            SetResults(LegacyFinder.Merge(_items, found));
            // This is prepended to the summary that SetResults just wrote, so it must come after
            // that call.
            ResultsText.Text = (token.IsCancellationRequested ? L.T("Stopped.") : L.T("Done.")) + "  " + ResultsText.Text;
        }
        catch (Exception ex) { ResultsText.Text = ex.Message; }
        finally
        {
            _cts = null;
            StatusText.Text = L.T("You can also locate the file yourself. I will look for it in");
        }
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var path = Dialogs.OpenFile("Locate the legacy database", "Database files (*.accdb)|*.accdb|All files (*.*)|*.*", LegacyFinder.LastFolder());
        if (path == null) return;
        _chosenPath = path;
        DialogResult = true;
    }

    private void Chosen_Click(object sender, RoutedEventArgs e)
    {
        if (ResultsGrid.SelectedItem is not LegacyFinder.Found f) { Dialogs.Info("Select a database first."); return; }
        if (!f.Exists) { Dialogs.Info("That file is no longer there. Search again, or locate it yourself."); return; }
        _chosenPath = f.Path;
        DialogResult = true;
    }

    private void Row_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ResultsGrid.SelectedItem is LegacyFinder.Found f && f.Exists) Chosen_Click(sender, e);
    }
}
