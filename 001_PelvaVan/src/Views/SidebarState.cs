using System.Windows;

namespace PelvaVan.Views;

/// <summary>Whether the sidebar is narrow (icons only); inherited, so styles inside it can trigger on it.</summary>
public static class SidebarState
{
    public static readonly DependencyProperty CompactProperty = DependencyProperty.RegisterAttached(
        "Compact", typeof(bool), typeof(SidebarState),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetCompact(DependencyObject element) => (bool)element.GetValue(CompactProperty);

    public static void SetCompact(DependencyObject element, bool value) => element.SetValue(CompactProperty, value);
}
