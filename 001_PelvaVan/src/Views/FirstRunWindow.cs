using System.Windows;
using System.Windows.Controls;
using PelvaVan.Services;

namespace PelvaVan.Views;

/// <summary>First-run help: where an old database of the former program was found.</summary>
public static class FirstRunWindow
{
    /// <summary>Writes the old-database hint (LegacyFinder.Hint) under the old-database buttons;
    /// hidden when no old database is known.</summary>
    public static void Mark(TextBlock target)
    {
        string? hint = LegacyFinder.Hint();
        target.Text = hint ?? "";
        target.Visibility = hint == null ? Visibility.Collapsed : Visibility.Visible;
    }
}
