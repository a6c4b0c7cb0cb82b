using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.Views;

/// <summary>
/// The full-width grid for entering the extra sheets the way a teacher reads
/// them off a marksheet — one row per student, one column per field, Tab from
/// cell to cell. Which columns show is chosen with the ticks in the bar.
/// </summary>
public partial class ColumnEntryWindow : Window
{
    public class Row : INotifyPropertyChanged
    {
        public required Student Student { get; init; }
        public required StudentExtra Extra { get; init; }

        /// <summary>True when a Sanchika row already existed.</summary>
        public bool HadExtra { get; init; }

        /// <summary>Cached once per student — Session.Sem wouldn't change
        /// underneath it inside a session anyway.</summary>
        public string Roll { get; init; } = "";
        public string Name => Student.StudentName ?? "";

        /// <summary>The one indexer the grid binds to. Unset fields are "" and
        /// value-identical, so they never land in <see cref="Changed"/>.</summary>
        public string this[string key]
        {
            get => Values.TryGetValue(key, out var v) ? v : "";
            set
            {
                // A cleared cell can arrive as null; it is stored as "" so it matches an unset
                // field.
                value ??= "";
                // Compares through the getter, so writing "" to a field never set counts as no
                // change.
                if (this[key] == value) return;
                Values[key] = value;
                Changed.Add(key);
                // "Item[]" is the name WPF listens for to refresh every indexer binding on the
                // row, so one notification covers all text columns.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
        }

        // Typed twins for the two combo columns. Only a real change marks the
        // row, so an untouched row keeps NULL rather than a round-tripped 0.
        public int? Gender
        {
            get => _gender;
            set { if (_gender != value) { _gender = value; Changed.Add("Gender"); } }
        }

        public int? CastCat
        {
            get => _caste;
            set { if (_caste != value) { _caste = value; Changed.Add("CastCat"); } }
        }

        private int? _gender;
        private int? _caste;

        /// <summary>Sets both typed columns without marking them changed.</summary>
        internal void SetTyped(int? gender, int? caste)
        {
            _gender = gender;
            _caste = caste;
        }

        public Dictionary<string, string> Values { get; } = new();
        public HashSet<string> Changed { get; } = new();

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly List<Row> _rows;
    private readonly List<Lookup> _gender = LookupRepo.Genders();
    private readonly List<Lookup> _caste = LookupRepo.Castes();

    /// <summary>Which columns the teacher had ticked at the last save.
    /// Survives until the app restarts. Null means "the defaults".</summary>
    private static HashSet<string>? _remembered;

    private ColumnEntryWindow()
    {
        InitializeComponent();

        sessionLine.Text = "Class " + LookupRepo.ClassName(Session.Std) + " · Div " + Session.Div +
                           " · Sem " + Session.Sem + " · " + Session.YearText;

        _rows = StudentRepo.ActiveInClass(Session.YearId, Session.Std, Session.Div, Session.Sem)
            .Select(s =>
            {
                var e = SanchikaRepo.GetExtra(s.StudentID);
                var row = new Row
                {
                    Student = s,
                    Extra = e ?? new StudentExtra(),
                    HadExtra = e is not null,
                    // Null is "not on this sheet", same as everywhere else.
                    Roll = s.RollNo(Session.Sem)?.ToString() ?? ""
                };
                // Gender and caste skip the string map and live in the typed properties that the
                // combo columns bind to.
                foreach (var f in ColumnEntry.Fields.Where(f => f.Kind is not (ColumnEntry.Kind.Gender or ColumnEntry.Kind.Caste)))
                    row.Values[f.Key] = ColumnEntry.Get(f, s, row.Extra);
                // Loads the combo values without marking them changed, so a row only saves gender
                // or caste after the teacher picks one.
                row.SetTyped(s.Gender, s.CastCat);
                return row;
            }).ToList();

        var on = _remembered
                 ?? ColumnEntry.Fields.Where(f => f.OnByDefault).Select(f => f.Key).ToHashSet();

        foreach (var f in ColumnEntry.Fields)
        {
            var cb = new CheckBox
            {
                Content = f.Label,
                Tag = f.Key,
                IsChecked = on.Contains(f.Key),
                Margin = new Thickness(0, 0, 16, 6)
            };
            cb.Checked += (_, _) => BuildColumns();
            cb.Unchecked += (_, _) => BuildColumns();
            toggles.Children.Add(cb);
        }

        grid.ItemsSource = _rows;
        BuildColumns();

        countLine.Text = _rows.Count == 0
            ? "No active students in this class this semester."
            : _rows.Count + " students.";
    }

    /// <summary>
    /// Each box's Tag holds its field key.
    /// </summary>
    private HashSet<string> Ticked() => toggles.Children.OfType<CheckBox>()
        .Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToHashSet();

    /// <summary>(Re)build the grid's columns from the ticked toggles, keeping
    /// Roll and Name pinned on the left. Called on open and every time a
    /// checkbox changes.</summary>
    private void BuildColumns()
    {
        // Commits any open cell edit before its column may be cleared, so a half-typed value in a
        // column being unticked still reaches the row.
        grid.CommitEdit(DataGridEditingUnit.Row, true);
        grid.Columns.Clear();
        grid.Columns.Add(new DataGridTextColumn { Header = "Roll", Binding = new Binding("Roll"), IsReadOnly = true, Width = 70 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new Binding("Name"), IsReadOnly = true, Width = 210 });

        var on = Ticked();
        foreach (var f in ColumnEntry.Fields.Where(f => on.Contains(f.Key)))
        {
            DataGridColumn col = f.Kind switch
            {
                ColumnEntry.Kind.Gender =>
                    new DataGridComboBoxColumn
                    {
                        ItemsSource = _gender, SelectedValuePath = "ID", DisplayMemberPath = "Text",
                        SelectedValueBinding = new Binding("Gender") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
                    },
                ColumnEntry.Kind.Caste =>
                    new DataGridComboBoxColumn
                    {
                        ItemsSource = _caste, SelectedValuePath = "ID", DisplayMemberPath = "Text",
                        SelectedValueBinding = new Binding("CastCat") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
                    },
                _ =>
                    new DataGridTextColumn { Binding = new Binding("[" + f.Key + "]") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus } }
            };
            col.Header = f.Label;
            col.Width = f.Width;
            grid.Columns.Add(col);
        }
    }

    private void Save(object sender, RoutedEventArgs e)
    {
        // Pushes the cell still being edited into its row before anything is checked.
        grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Remembered even when validation stops the save, and shared by every later opening until
        // the app restarts.
        _remembered = Ticked();

        // Validate everything first so one bad cell doesn't leave the class
        // half-saved with no obvious record of which names landed.
        var problems = new List<string>();
        foreach (var row in _rows)
            foreach (var key in row.Changed)
            {
                var f = ColumnEntry.FieldOf(key);
                // Combo values come from the lookup lists, so they get no text check.
                if (f.Kind is ColumnEntry.Kind.Gender or ColumnEntry.Kind.Caste) continue;
                var why = ColumnEntry.Check(f, row[key]);
                if (why is not null) problems.Add(row.Roll + " " + row.Name + " — " + why);
            }

        if (problems.Count > 0)
        {
            Dialogs.Error("Save stopped — fix these first:\n\n" +
                          string.Join("\n", problems.Take(12)) +
                          (problems.Count > 12 ? "\n… and " + (problems.Count - 12) : ""));
            return;
        }

        var saved = 0;
        try
        {
            foreach (var row in _rows.Where(r => r.Changed.Count > 0))
            {
                var touchesStudent = false;
                var touchesExtra = false;
                foreach (var key in row.Changed)
                {
                    var f = ColumnEntry.FieldOf(key);
                    if (f.Kind == ColumnEntry.Kind.Gender) { row.Student.Gender = row.Gender; touchesStudent = true; }
                    else if (f.Kind == ColumnEntry.Kind.Caste) { row.Student.CastCat = row.CastCat; touchesStudent = true; }
                    else
                    {
                        ColumnEntry.Set(f, row.Student, row.Extra, row[key]);
                        // f.Extra decides which record the field is written to, and so which
                        // repository call runs below.
                        if (f.Extra) touchesExtra = true;
                        else touchesStudent = true;
                    }
                }

                if (touchesStudent) StudentRepo.Update(row.Student);
                if (touchesExtra)
                {
                    // A student without an existing sheet gets a blank StudentExtra, so its keys
                    // are filled from the student before saving.
                    row.Extra.id = row.Extra.student_id = row.Student.StudentID;
                    row.Extra.year_id = row.Student.YearID;
                    row.Extra.std = row.Student.Std;
                    row.Extra.div = row.Student.Div;
                    SanchikaRepo.SaveExtra(row.Extra);
                }
                // Changed is never cleared. If a later row throws, the rows before it stay
                // written, and retrying Save writes them again.
                saved++;
            }
        }
        catch (Exception ex)
        {
            Dialogs.Error("Stopped with a message the author will want to see.\n\n" + ex.Message);
            return;
        }

        // saved is 0 only when no row had any change.
        MainWindow.ShowToast(saved == 0 ? "Nothing changed." : saved + " rows saved.", false);
        DialogResult = true;
    }

    private void CloseWin(object sender, RoutedEventArgs e) => DialogResult = false;

    public static bool Open(Window? owner)
    {
        var w = new ColumnEntryWindow { Owner = owner };
        // True only after a save that got through both validation and writing. Close and the
        // title-bar close both give false.
        return w.ShowDialog() == true;
    }
}
