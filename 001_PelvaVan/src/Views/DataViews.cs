/*
 * Two WPF screens that read and write repository data for the class chosen in Session.
 * StudentsView loads that class's students into Row wrappers and orders them. It then filters them
 * into the grid and a stats line. Every action that changes data (add, edit, delete, change class,
 * renumber) writes through a dialog or StudentRepo and then calls Reload, so the grid is rebuilt
 * from the store. SubjectNamesWindow is a modal editor for one class's subject-name overrides.
 * Each row keeps its loaded values so that only rows whose values differ get written, and pending
 * edits are written when the class selection changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.Views
{
    // ============================
    //  STUDENTS
    // ============================
    public partial class StudentsView : UserControl, IPage
    {
        public string Title => tr.Students;
        public bool UsesClass => true;

        private List<Row> _rows = new();

        public StudentsView()
        {
            InitializeComponent();
            Reload();
        }

        public void Reload()
        {
            var casts = LookupRepo.Castes();
            // OrderBy(r => r.Roll == null) sorts false before true, so students with a roll number
            // in the current semester come first by roll, then those without one, with name
            // breaking ties; rolls 3, null, 1 give 1, 3, null.
            _rows = StudentRepo.AllInClass(Session.YearId, Session.Std, Session.Div)
                .Select(s => new Row
                {
                    Student = s,
                    Roll = s.RollNo(Session.Sem),
                    Gender = s.IsGirl ? tr.GirlShort : tr.BoyShort,
                    Caste = casts.FirstOrDefault(c => c.ID == s.CastCat)?.Short ?? tr.Dash
                })
                .OrderBy(r => r.Roll == null).ThenBy(r => r.Roll)
                .ThenBy(r => r.Student.StudentName).ToList();
            // Reload always ends in Filter, so grid and stats follow each fresh load.
            Filter();
        }

        private void Filter()
        {
            string q = SearchBox.Text.Trim();
            SearchHint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Comparing IsChecked to true treats the unset (null) check state as unchecked.
            var shown = _rows.Where(r => ShowInactive.IsChecked == true || r.IsActive);
            if (q.Length > 0)
                shown = shown.Where(r =>
                    Has(r.Student.StudentName, q) || Has(r.Student.RegNo, q)
                    || Has(r.Student.StudentSaralID, q) || Has(r.Student.MotherName, q));
            var list = shown.ToList();
            Grid.ItemsSource = list;

            // Counts come from _rows rather than the filtered list, so a search does not change
            // the totals; with 30 rows and 27 active the tail shows the plus-inactive text with 3,
            // and with none inactive it shows a dash.
            int active = _rows.Count(r => r.IsActive);
            Stats.Text = tr.Sem + Session.Sem + tr.StatsActive + active + tr.Boys + _rows.Count(r => r.IsActive && !r.Student.IsGirl)
                + tr.Comma + tr.Girls + _rows.Count(r => r.IsActive && r.Student.IsGirl) + tr.RightPanel1
                + (_rows.Count <= active ? tr.Dash : tr.PlusInactive + (_rows.Count - active)) + tr.RightPanel2;
        }

        /// <summary>
        /// A null field never matches; matching is a culture-aware, case-insensitive substring
        /// test.
        /// </summary>
        private static bool Has(string? s, string q) => s?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false;
        private void Search_TextChanged(object s, TextChangedEventArgs e) => Filter();
        private void Search_OnClick(object s, RoutedEventArgs e) => Filter();

        public class Row
        {
            public required Student Student { get; init; }
            public int? Roll { get; init; }
            public string Gender { get; init; } = tr.Dash;
            public string Dob => Student.Dob?.ToString(tr.DateShort) ?? tr.Dash;
            public string Caste { get; init; } = tr.Dash;
            /// <summary>
            /// A student counts as active only when it has a roll number for the session's
            /// semester.
            /// </summary>
            public bool IsActive => Roll.HasValue;
        }

        private Row? Selected => Grid.SelectedItem as Row;

        private void Add_Click(object s, RoutedEventArgs e)
        {
            var d = new StudentDialog { Owner = Window.GetWindow(this) };
            d.ShowDialog();
            // Unlike Edit_Click, this ignores ShowDialog's return value and treats a non-null
            // Result as a saved student.
            if (d.Result != null)
            {
                Reload();
                MainWindow.ShowToast(tr.StudentAdded + d.Result?.StudentName);
            }
        }

        private void Entry_Click(object s, RoutedEventArgs e)
        {
            if (ColumnEntryWindow.Open(Window.GetWindow(this))) Reload();
        }

        private void Edit_Click(object s, RoutedEventArgs e)
        {
            var row = Selected;
            if (row == null) { Dialogs.Info(tr.StudSelectOne); return; }
            var d = new StudentDialog(row.Student) { Owner = Window.GetWindow(this) };
            if (d.ShowDialog() == true) { Reload(); MainWindow.ShowToast(tr.StudUpdated); }
        }
        private void Grid_DoubleClick(object s, MouseButtonEventArgs e) { if (Selected != null) Edit_Click(s, e); }

        private void Grid_KeyDown(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && Selected != null)
            {
                Edit_Click(s, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && Selected != null)
            {
                // The Delete key goes through the same confirmation as the button and acts on
                // every selected row.
                Delete_Click(s, e);
                e.Handled = true;
            }
        }

        private void ChangeClass_Click(object s, RoutedEventArgs e)
        {
            var sel = Grid.SelectedItems.OfType<Row>().ToList();
            if (sel.Count == 0) { Dialogs.Info(tr.SelectStud); return; }
            if (!ChangeClassWindow.Open(Window.GetWindow(this), sel.Select(r => r.Student).ToList())) return;
            // The main window reloads its context before the grid is rebuilt, since moved students
            // leave this class.
            MainWindow.Current?.LoadContext();
            Reload();
        }

        private void Delete_Click(object s, RoutedEventArgs e)
        {
            var sel = Grid.SelectedItems.OfType<Row>().ToList();
            if (sel.Count == 0) { Dialogs.Info(tr.StudSelectOne); return; }
            // One student is named, and several are shown as a count.
            string who = sel.Count == 1 ? sel[0].Student.StudentName ?? tr.Dash : $"{sel.Count}{tr.StudentsN}";
            if (!Dialogs.ConfirmDanger(who + tr.StudDeleteSuffix)) return;
            // Rows are deleted one by one and the grid is reloaded only after the loop.
            foreach (var r in sel) StudentRepo.Delete(r.Student.StudentID);
            Reload(); MainWindow.ShowToast($"{sel.Count}{tr.StudRemoved}");
        }

        // renumber the active students in name order
        private void Sort_Click(object s, RoutedEventArgs e)
        {
            var active = _rows.Where(r => r.IsActive).ToList();
            if (active.Count == 0) { Dialogs.Info(tr.StudNoActiveSem); return; }
            if (!Dialogs.Confirm(tr.Sem + Session.Sem + tr.StudSortConfirm + active.Count + tr.StudsLinkedIdsWillChange + active.Count + tr.StudYojansaralSuffix)) return;
            // Names sort case-insensitively under the culture named by tr.LocCulture, a null name
            // sorts as a dash, and only active students' IDs are passed, in their new order, for
            // the current semester.
            var cmp = StringComparer.Create(new System.Globalization.CultureInfo(tr.LocCulture), true);
            StudentRepo.SetRollOrder(
                active.OrderBy(r => r.Student.StudentName ?? tr.Dash, cmp).Select(r => r.Student.StudentID).ToList(),
                Session.Sem);
            Reload();
            MainWindow.ShowToast(tr.StudNosAssigned);
        }
    }

    // ============================
    //  NAMES OF SUBJECTS (overrides per class)
    // ============================
    public partial class SubjectNamesWindow : Window
    {
        /// <summary>
        /// Holds the class whose rows are loaded; Cls_Changed calls Store before Load, so pending
        /// edits are saved under the previous class.
        /// </summary>
        private int _cls;
        /// <summary>
        /// Set while the constructor fills the class list, so the SelectionChanged it raises does
        /// not Store or Load before the explicit Load call.
        /// </summary>
        private bool _init;
        /// <summary>
        /// The constructor is private, so this modal call is the only way to open the window.
        /// </summary>
        public static void Open(Window owner) => new SubjectNamesWindow { Owner = owner }.ShowDialog();

        public class Row
        {
            public int Id { get; init; }
            public string General { get; init; } = tr.Dash;
            public string? Name { get; set; }
            public string? NoteName { get; set; }
            public string? OldName { get; init; }
            public string? OldNote { get; init; }
            /// <summary>
            /// Trimmed current values are compared with the loaded ones, with null read as a dash
            /// on both sides; Name " Maths " against OldName "Maths" is unchanged.
            /// </summary>
            public bool Changed => (Name ?? tr.Dash).Trim() != (OldName ?? tr.Dash) || (NoteName ?? tr.Dash).Trim() != (OldNote ?? tr.Dash);
        }

        private List<Row> _rows = new();

        private SubjectNamesWindow()
        {
            InitializeComponent();
            var classes = LookupRepo.Classes();
            _init = true;
            Cls.ItemsSource = classes;
            // Falls back to the first class when the session's class is missing; with no classes
            // nothing is selected and Load returns early.
            Cls.SelectedItem = classes.FirstOrDefault(c => c.ID == Session.Std) ?? classes.FirstOrDefault();
            _init = false;
            Load();
        }

        private void Load()
        {
            if (Cls.SelectedItem is not ClassInfo ci) return;
            _cls = ci.ID;
            var subs = LookupRepo.Subjects();
            var over = LookupRepo.SubjectStdNames(_cls);
            // Subjects with ID 10 or higher are always listed, and lower IDs only when AppliesTo
            // accepts this class.
            _rows = subs.Where(s => s.SubjectID >= 10 || s.AppliesTo(_cls))
                .Select(s =>
                {
                    // With no override, o stays null, so both the editable and the loaded values
                    // start null.
                    over.TryGetValue(s.SubjectID, out var o);
                    return new Row
                    {
                        Id = s.SubjectID, General = s.Name,
                        Name = o?.Name, NoteName = o?.NoteName,
                        OldName = o?.Name, OldNote = o?.NoteName
                    };
                }).ToList();
            Grid.ItemsSource = _rows;
            MetaTxt.Text = tr.EditClassNames1 + ci.classText + tr.EditClassNames2 + over.Count + tr.EditClassNames3;
        }

        // store the changed rows
        private bool Store()
        {
            Grid.CommitEdit(DataGridEditingUnit.Row, true);   // commit the row being edited
            // Only rows differing from their loaded values are written.
            var changed = _rows.Where(r => r.Changed).ToList();
            try
            {
                foreach (var r in changed)
                    LookupRepo.SaveSubjectStdName(_cls, r.Id,
                        r.Name, r.NoteName);
            }
            catch (Exception ex) { Dialogs.Error(tr.Save + ex.Message); return false; }
            // The toast appears only when at least one row was written.
            if (changed.Count > 0) MainWindow.ShowToast(tr.EditClassNames1 + LookupRepo.ClassName(_cls) + tr.EditClassNames4);
            return true;
        }

        private void Cls_Changed(object s, SelectionChangedEventArgs e)
        {
            if (_init) return;
            // Store's result is ignored here; Load replaces the rows either way.
            if (_rows.Any(r => r.Changed)) Store();
            Load();
        }

        private void Reset_Click(object s, RoutedEventArgs e)
        {
            if (!Dialogs.Confirm(tr.EditClassNames1 + LookupRepo.ClassName(_cls) + tr.ResetClassNames2)) return;
            // Every listed row is cleared to null, not just the changed ones, and the reload then
            // shows the cleared values.
            foreach (var r in _rows) LookupRepo.SaveSubjectStdName(_cls, r.Id, null, null);
            Load();
        }

        private void Save_Click(object s, RoutedEventArgs e) { if (Store()) Load(); }
        private void Close_Click(object s, RoutedEventArgs e)
        {
            // Unsaved rows are stored only when the user confirms the prompt, and the window
            // closes whatever Store returns.
            if (_rows.Any(r => r.Changed) && Dialogs.Confirm(tr.ExitDiscard)) Store();
            Close();
        }
    }
}
