/*
 * Shows a modal review of a merge plan and lets the user choose, for each conflict, whether the
 * other side's value wins. The constructor fills a row of count pills, a list of suspects and a
 * sorted conflicts grid. The conflicts list holds the plan's own Change objects, because
 * TakeTheirs is assigned on the foreach variable, which only compiles for a reference type.
 * Choices made in the grid therefore reach the plan. Apply takes a safety backup, runs Merge.Apply
 * on that plan and closes the dialog with success, which lets Open return the result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelvaVan.Services;
using static PelvaVan.Services.Merge;

namespace PelvaVan.Views;

/// <summary>Reviews what a backup merge brings in and lets the user decide each conflict.</summary>
public partial class MergeWindow : Window
{
    private readonly Plan mergePlan;
    private readonly List<Change> conflicts;

    /// <summary>The merged result when applied.</summary>
    public Result? Result { get; private set; }

    private MergeWindow(Plan plan)
    {
        InitializeComponent();
        mergePlan = plan;

        // Sort by class, then student, then field — easier to scan.
        conflicts = plan.Conflicts.OrderBy(c => c.ClassText).ThenBy(c => c.Student).ThenBy(c => c.What).ToList();

        headerText.Text = ajf.atd.Df() + plan.OtherName + ajf.atd.BD() + plan.OtherUdise;

        // Counts inserted changes that carry a student id, leaving out rows of the table given by
        // ajf.atd.hJ(). For example, three such inserts with one in that table give 2.
        int studentRecords = plan.Changes.Count(c => c.Insert && c.StudentId != null && c.Table != ajf.atd.hJ());

        AddPill(ajf.atd.DG(), plan.NewStudents);
        AddPill(ajf.atd.Dg(), plan.NewClasses);
        AddPill(ajf.atd.DH(), studentRecords);
        AddPill(ajf.atd.Dh(), plan.Filled);
        AddPill(ajf.atd.DI(), plan.Package.Photos);
        AddPill(ajf.atd.Di(), conflicts.Count);

        // nothing changed at all (a copy of the same data) — say so
        if (pillPanel.Children.Count == 0)
        {
            pillPanel.Children.Add(new TextBlock { Text = ajf.atd.DJ() });
        }

        if (plan.Suspects.Count > 0)
        {
            suspectsPanel.Visibility = Visibility.Visible;
            suspectsGrid.ItemsSource = plan.Suspects;
        }

        if (conflicts.Count > 0)
        {
            conflictsBar.Visibility = conflictsGrid.Visibility = Visibility.Visible;
            conflictsTitle.Text = $"{ajf.atd.Dj()}{conflicts.Count}";
            conflictsGrid.ItemsSource = conflicts;
        }
        else
        {
            noConflictsNote.Visibility = Visibility.Visible;   // no decisions needed
        }
    }

    /// <summary>Review the changes; returns the merged result, or null if cancelled.</summary>
    public static Result? Open(Window? owner, Plan plan)
    {
        var window = new MergeWindow(plan) { Owner = owner };
        // DialogResult becomes true only after Apply succeeds, so a cancelled or closed window
        // returns null.
        return window.ShowDialog() == true ? window.Result : null;
    }

    private void AddPill(string label, int count)
    {
        if (count == 0)
        {
            return;
        }

        var pill = new Border
        {
            Background = (Brush)FindResource(ajf.atd.DL()),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 8, 6),
        };
        pill.Child = new TextBlock { Text = $"{label}{ajf.atd.Dl()}{count}" };
        pillPanel.Children.Add(pill);
    }

    private void SetAll(bool theirs)
    {
        // Finishes any row still being edited first, so a pending checkbox edit is not written
        // back over the bulk choice.
        conflictsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        foreach (var c in conflicts)
        {
            c.TakeTheirs = theirs;
        }

        ((System.ComponentModel.ICollectionView)conflictsGrid.Items).Refresh();
    }

    /// <summary>"Keep ours" for every conflict.</summary>
    private void KeepOurs(object s, RoutedEventArgs e)
    {
        SetAll(false);
    }

    /// <summary>"Take theirs" for every conflict.</summary>
    private void TakeTheirs(object s, RoutedEventArgs e)
    {
        SetAll(true);
    }

    private void Apply(object s, RoutedEventArgs e)
    {
        // Both grids commit open edits so the last choice reaches the Change objects before
        // Merge.Apply reads the plan.
        conflictsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        suspectsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // If the safety backup throws, the merge is never attempted and the error path runs.
            PelvaVan.Services.Backups.CreateSafety();
            Result = Merge.Apply(mergePlan);
            Mouse.OverrideCursor = null;
            // Setting DialogResult closes the modal window, which is why the cursor is reset
            // first.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // The window stays open after a failure and Result stays unset, so the user can retry
            // or cancel.
            Mouse.OverrideCursor = null;
            Dialogs.Error(ajf.atd.DK() + ex.Message);
        }
    }
}
