/*
 * Asks, as a modal dialog, how auto-fill should run: Ask builds the window, shows the current
 * head, and reads the two choices only if OK was pressed.
 */
using System.Windows;

namespace PelvaVan.Views;

/// <summary>स्वयंभरण विचारणारे छोटे डायलॉग.</summary>
public partial class AutoFillWindow : Window
{
    private AutoFillWindow()
    {
        InitializeComponent();
    }

    /// <returns>(सर्व शेरे, बंधित दाखवा) — रद्द केले तर null.</returns>
    public static (bool All, bool Bound)? Ask(Window? owner, string currentHead)
    {
        var win = new AutoFillWindow { Owner = owner };
        win.HeadChoice.Content = "सर्व शेरे सध्याच्या मूल्यमापन प्रणालीनुसार बदला   (सध्या: " + currentHead;
        // OK sets DialogResult to true, which closes the window; any other close returns null
        // instead of the tuple.
        return win.ShowDialog() == true ? (win.AllChoice.IsChecked == true, win.BoundCheck.IsChecked == true) : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
