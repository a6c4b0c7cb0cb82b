/*
 * Modal dialog that moves one or more students to another class and division within their academic
 * year. The constructor preselects the first student's class; choosing a class refills the
 * division list for that year and toggles a note when the class differs. Saving moves only
 * students whose class or division really changes, each after one confirmation, collecting
 * failures instead of stopping. The result is true only when at least one move succeeded.
 */
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Services;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelvaVan.Views
{
    /// <summary>
    /// Dialog to move one student (or many) to a different class within the
    /// academic year. The division is a free entry; the dropdown suggests the
    /// divisions this year already uses, but any 1–99 value is allowed.
    /// </summary>
    public partial class ChangeClassWindow : Window
    {
        /// <summary>
        /// Only the first student supplies the shown class, the defaults and the year used for
        /// divisions, so the list must be non-empty.
        /// </summary>
        private readonly List<Student> _students;

        public static bool Open(Window owner, List<Student> students)
        {
            var dlg = new ChangeClassWindow(students) { Owner = owner };
            // ShowDialog returns bool?, so a window closed without a result (null) counts as
            // false.
            return dlg.ShowDialog() == true;
        }

        private ChangeClassWindow(List<Student> students)
        {
            InitializeComponent();
            _students = students;
            TxtWho.Text = students.Count == 1 ? students[0].StudentName ?? "une élève" : $"{students.Count} élèves";
            TxtInfo.Text = $"Classe actuelle : {students[0].Std}, {students[0].Div} — {AcademicYear.Text(students[0].YearID)}";
            CbxStd.ItemsSource = LookupRepo.Classes();
            CbxStd.SelectedValuePath = "ID";
            CbxStd.SelectedValue = students[0].Std;
        }

        private int? Std => CbxStd.SelectedValue as int?;
        private int? Div
        {
            get
            {
                // Non-numeric or out-of-range text yields null: "0" or "12a" is rejected, while "
                // 7 " gives 7.
                return int.TryParse(CbxDiv.Text.Trim(), out var d) && d >= 1 && d <= 99 ? d : null;
            }
        }

        private void OnClassChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Std is not int std) return;
            var divisions = LookupRepo.Divisions(_students[0].YearID, std);
            CbxDiv.ItemsSource = divisions;
            // Keeps the current division when the new class has it, else takes the first listed
            // one, which needs a non-empty list.
            CbxDiv.Text = (divisions.Contains(_students[0].Div) ? _students[0].Div : divisions[0]).ToString();
            UpdateMoveNote(sender, e);
        }

        /// <summary>Shows the note when the chosen class differs from the current one.</summary>
        private void UpdateMoveNote(object sender, RoutedEventArgs e)
        {
            BdrMoveNote.Visibility = Std is int std && std != _students[0].Std ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            if (Std is not int std) { Dialogs.Info(ajf.atd.CO()); return; }
            if (Div is not int div) { Dialogs.Info(ajf.atd.Co()); return; }
            // Students already in the target class and division are skipped, so saving unchanged
            // values moves nobody.
            var toMove = _students.Where(s => s.Std != std || s.Div != div).ToList();
            if (toMove.Count == 0)
            {
                Dialogs.Info(ajf.atd.CP());
                return;
            }
            string who = toMove.Count == 1 ? toMove[0].StudentName : $"{toMove.Count} élèves";
            if (!Dialogs.Confirm(who + ajf.atd.Cp() + std + ", " + div + ajf.atd.CQ()))
                return;

            // A failing backup call is ignored and the moves still go ahead.
            try { Backups.CreateSafety(); } catch { }
            int moved = 0;
            var errors = new List<string>();
            // Each student is moved separately, so an exception leaves earlier moves in place and
            // the loop goes on.
            foreach (var s in toMove)
            {
                try
                {
                    StudentRepo.ChangeClass(s.StudentID, std, div);
                    moved++;
                }
                catch (System.Exception ex) { errors.Add(ex.Message); }
            }
            if (errors.Count > 0)
                Dialogs.Error(string.Join("\n", errors));
            if (moved > 0)
                MainWindow.ShowToast(moved + ajf.atd.CR() + std + ", " + div + ajf.atd.Cr(), false);
            // Setting DialogResult closes the dialog; it is false when every move failed.
            DialogResult = moved > 0;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
