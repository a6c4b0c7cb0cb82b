namespace PelvaVan.Views;

/// <summary>A page of the main window; MainWindow creates each once and keeps it.</summary>
public interface IPage
{
    /// <summary>Shown in the top bar.</summary>
    string Title { get; }

    /// <summary>Whether the year/term/class filter is shown for this page.</summary>
    bool UsesClass { get; }

    /// <summary>Reads the page again for the current context.</summary>
    void Reload();
}
