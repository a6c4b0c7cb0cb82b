/*
 * Asks for a school's UDISE code and name in a modal dialog. It previews the folder path as the
 * code is typed and checks both fields on Finish before closing. Ask then returns the trimmed
 * values, or null if the dialog was cancelled.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PelvaVan.Services;
using PelvaVan.Services.Licensing;

namespace PelvaVan.Views;

public partial class NewSchoolWindow : Window
{
    private NewSchoolWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Asks for the school's UDISE code and name.
    /// Null if cancelled; otherwise returns the UDISE and the name.
    /// </summary>
    public static (string Udise, string Name)? Ask(Window? owner, string? name = null, string? message = null)
    {
        var dlg = new NewSchoolWindow { Owner = owner };
        if (owner == null) { dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen; }
        if (message != null) { dlg.introText.Text = message; }
        dlg.nameBox.Text = name ?? ajf.atd.aG();
        // Runs once up front so the folder preview is filled before any typing.
        dlg.Update();
        dlg.Loaded += delegate { dlg.udiseBox.Focus(); };
        return dlg.ShowDialog() == true ? (dlg.udiseBox.Text.Trim(), dlg.nameBox.Text.Trim()) : null;
    }

    private void Update(object? _ = null, TextChangedEventArgs? __ = null)
    {
        string u = udiseBox.Text.Trim();
        // While the code is empty, the preview uses the ajf.atd.cp() text in place of a folder
        // name.
        folderText.Text = ajf.atd.Ds() + Path.Combine(SchoolFolders.Root, u.Length == 0 ? ajf.atd.cp() : u);
        errorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>Finish — check UDISE + name, then close.</summary>
    private void Finish(object? _, RoutedEventArgs __)
    {
        string u = udiseBox.Text.Trim();
        // The code is checked before the name, so only the code message shows when both are bad.
        // That message includes the entered length, for example 9.
        string? prob = !LegacyCodes.ValidUdise(u) ? (ajf.atd.Dt() + u.Length + ajf.atd.DU())
            : nameBox.Text.Trim().Length == 0 ? ajf.atd.DT() : null;
        if (prob != null)
        {
            errorText.Text = prob;
            errorText.Visibility = Visibility.Visible;
            return;
        }
        DialogResult = true;
    }
}
