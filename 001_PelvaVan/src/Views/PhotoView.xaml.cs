/*
 * Lists the students of the current year, class and division, showing whether each has a photo,
 * and sets or removes photos through Photos. Reload rebuilds the rows from StudentRepo and
 * Photos.Find and clears the preview. Each action calls it once it has tried a change, even when
 * that failed, so the list shows the files as they now are. Selecting a row with a photo shows it
 * in Preview.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.Views;

/// <summary>Photos of the class: match a folder of photos by file name, set one from a file,
/// remove one. The files live in the year's photo folder (Photos).</summary>
public partial class PhotoView : UserControl, IPage
{
    public string Title => "फोटो";
    public bool UsesClass => true;

    private List<Row> _rows = new();

    public PhotoView()
    {
        InitializeComponent();
        Reload();
    }

    public void Reload()
    {
        // Students with a roll number for the current term come first (false sorts before true),
        // ordered by number; those without one follow, ordered by name. For example, rolls 3, none
        // and 1 give 1, 3, then the unnumbered student.
        _rows = StudentRepo.AllInClass(Session.YearId, Session.Std, Session.Div)
            .Select(s => new Row { Student = s, Roll = s.RollNo(Session.Sem), Path = Photos.Find(Session.YearId, s) })
            .OrderBy(r => r.Roll == null).ThenBy(r => r.Roll).ThenBy(r => r.Student.StudentName).ToList();
        Grid.ItemsSource = _rows;
        // Students with a photo over all students, e.g. "12 / 30".
        Stats.Text = $"{_rows.Count(r => r.Path != null)} / {_rows.Count}";
        Preview.Source = null;
    }

    /// <summary>Copies the file in as the student's photo, replacing the one she had. The bytes are
    /// read first, because the file may itself be her old photo.</summary>
    private static void Save(Student st, string file)
    {
        // The old photo is removed before the new one is written. It goes under TargetPath with
        // the source's extension in lower case ("A.JPG" gives ".jpg"), and the folder is created
        // in case the year has no photos yet.
        var bytes = File.ReadAllBytes(file);
        Photos.Remove(Session.YearId, st);
        Directory.CreateDirectory(Photos.Folder(Session.YearId));
        File.WriteAllBytes(Path.ChangeExtension(Photos.TargetPath(Session.YearId, st), Path.GetExtension(file).ToLowerInvariant()), bytes);
    }

    private void Match_Click(object sender, RoutedEventArgs e)
    {
        var folder = Dialogs.PickFolder("Choose the folder with the photos");
        if (folder == null) return;
        try
        {
            var found = Photos.Match(folder, _rows.Select(r => r.Student));
            if (found.Count == 0) { Dialogs.Info("No photo in that folder is named after a student's number."); return; }
            if (!Dialogs.Confirm($"Photos found for {found.Count} of {_rows.Count} students. Set them?")) return;
            // An error stops the loop: photos set before it stay, and Reload below still runs.
            foreach (var (st, path) in found) Save(st, path);
            MainWindow.ShowToast("Photos set: " + found.Count);
        }
        catch (Exception ex) { Dialogs.Error(ex.Message); }
        Reload();
    }

    private void Set_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not Row r) { Dialogs.Info("Select a student first."); return; }
        var file = Dialogs.OpenFile("Choose the photo", "Images (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png");
        if (file == null) return;
        try { Save(r.Student, file); }
        catch (Exception ex) { Dialogs.Error(ex.Message); }
        Reload();
        // Reload makes new Row objects, so the student is selected again by StudentID.
        Grid.SelectedItem = _rows.FirstOrDefault(x => x.Student.StudentID == r.Student.StudentID);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Only a row that has a photo can be removed; otherwise the click does nothing.
        if (Grid.SelectedItem is not Row { Path: not null } r) return;
        if (!Dialogs.ConfirmDanger("Remove the photo of " + r.Student.StudentName + "?")) return;
        Preview.Source = null;
        try { Photos.Remove(Session.YearId, r.Student); }
        catch (Exception ex) { Dialogs.Error(ex.Message); }
        Reload();
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Preview.Source = Grid.SelectedItem is Row { Path: not null } r ? Load(r.Path) : null;
    }

    /// <summary>Loads the image fully, so the file is not kept locked and can be replaced or removed.</summary>
    private static BitmapImage? Load(string path)
    {
        // A file that cannot be read or decoded gives null, so the preview stays empty.
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            // IgnoreImageCache makes a file replaced at the same path be read anew, not taken from
            // WPF's image cache.
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            img.UriSource = new Uri(path);
            img.EndInit();
            return img;
        }
        catch { return null; }
    }

    public class Row
    {
        public required Student Student { get; init; }
        public int? Roll { get; init; }
        public string? Path { get; init; }
        /// <summary>
        /// The grid's check mark for students with a photo.
        /// </summary>
        public string Mark => Path != null ? "✓" : "";
    }
}
