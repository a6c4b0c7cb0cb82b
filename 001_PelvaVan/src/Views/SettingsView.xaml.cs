/*
 * Settings page that loads each group of settings (school, academic year, teachers and class
 * divisions, subjects, castes, backups, updates and the app lock) into its controls and writes
 * them back through LookupRepo. Reload calls one loader per group. Each grid is bound to an
 * in-memory collection: grid edits only change those objects, and a Save handler commits the
 * pending edit, persists the rows and usually reloads. Operations that replace data (restore,
 * merge, old-database import) go through RefreshAll, which reloads shared session state before
 * refreshing this page. The _langChanging flag keeps the language radio buttons from triggering a
 * switch while the page sets them itself.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Services;
using PelvaVan.Services.Licensing;
using PelvaVan.Updates;

namespace PelvaVan.Views;

public partial class SettingsView : UserControl, IPage
{
    public string Title => U.T("settings.title");
    public bool UsesClass => false;

    /// <summary>
    /// Backing collections for the grids. Add and delete handlers change them directly, so new rows
    /// exist only here until the matching Save handler runs.
    /// </summary>
    ObservableCollection<Teacher> _teachers = [];
    ObservableCollection<ClassRow> _classes = [];
    List<SubjectRow> _subjects = [];
    YearInfo _year = new();
    ObservableCollection<Caste> _castes = [];

    public SettingsView()
    {
        InitializeComponent();
        SDiv.ItemsSource = LookupRepo.Genders();
        PopulateThemes();
        // The flag is cleared while the radio button is checked in code, so OnLang returns early
        // and the page's own setup is not taken as a user language change.
        _langChanging = false;
        (L.En ? OptEn : OptMr).IsChecked = true;
        _langChanging = true;
        Reload();
    }

    bool _langChanging;
    /// <summary>
    /// Runs only while _langChanging is true, and switches only when the chosen code differs from
    /// the stored language. Re-checking the current option therefore does nothing.
    /// </summary>
    void OnLang(object s, RoutedEventArgs e) { if (!_langChanging) return; var lang = OptEn.IsChecked == true ? "en" : "mr"; if (lang == AppSettings.Current.Language) return; MainWindow.SwitchLanguage(lang); }

    /// <summary>
    /// Refreshes every section from storage and discards any unsaved grid edits. The theme buttons
    /// are built once in the constructor and are not rebuilt here, so calling this repeatedly adds
    /// no duplicate buttons.
    /// </summary>
    public void Reload()
    {
        FirstRunWindow.Mark(AtpTop);
        _langChanging = false;
        (L.En ? OptEn : OptMr).IsChecked = true;
        _langChanging = true;
        LoadSchool();
        LoadYear();
        LoadTeachers();
        LoadSubjects();
        LoadCastes();
        LoadBackup();
        LoadUpdates();
        LoadSecurity();
    }

    // ---------- school ----------
    void LoadSchool()
    {
        var s = LookupRepo.School();
        TName.Text = s.SchoolName; TSanstha.Text = s.sanstha; TUdise.Text = s.UDISE; TCluster.Text = s.Cluster;
        TBit.Text = s.Bit; TBlock.Text = s.Block; TDistrict.Text = s.District; TAddress.Text = s.address;
        RefreshSchoolImage();
    }

    /// <summary>
    /// Checks the three known image names in order and returns the full path of the first file that
    /// exists, or null when none exist.
    /// </summary>
    static string? ExistingImagePath() => new[] { AppSettings.SchoolImageStd, AppSettings.SchoolImageFull, AppSettings.SchoolImageOld }
        .Select(f => Path.Combine(AppSettings.ImagesFolder, U.Img(f))).FirstOrDefault(File.Exists);

    void RefreshSchoolImage() => ImgStatus.Text = ExistingImagePath() is { } p ? U.T("settings.school.image.set", p) : U.T("settings.school.image.none");

    void OnPickImage(object s, RoutedEventArgs e)
    {
        var f = Dialogs.OpenFile(U.T("settings.school.image.hint"), U.T("common.imagefilter", ".png", ".jpg", ".jpeg"));
        if (f == null) return;
        Directory.CreateDirectory(AppSettings.ImagesFolder);
        // All three names are deleted before the copy, so only the new image remains afterwards.
        // File.Delete does not throw when a file is missing, and the folder was created just
        // above.
        foreach (var n in new[] { AppSettings.SchoolImageStd, AppSettings.SchoolImageFull, AppSettings.SchoolImageOld })
            File.Delete(Path.Combine(AppSettings.ImagesFolder, U.Img(n)));            // new pick replaces any old
        // The target name is built from the picked file's extension in lower case, so "logo.PNG"
        // and "logo.png" are stored under the same name.
        File.Copy(f, Path.Combine(AppSettings.ImagesFolder, U.Img(Path.GetExtension(f).ToLowerInvariant())), overwrite: true);
        RefreshSchoolImage();
        MainWindow.ShowToast(U.T("settings.school.image.saved"));
    }

    /// <summary>
    /// Deletes only the first match that ExistingImagePath finds. Because of that, the status text
    /// can still show a set image if another of the names also exists.
    /// </summary>
    void OnRemoveImage(object s, RoutedEventArgs e) { if (ExistingImagePath() is { } p) File.Delete(p); RefreshSchoolImage(); }

    void OnSaveSchool(object s, RoutedEventArgs e)
    {
        // Both codes are trimmed before they are compared, so adding or removing surrounding
        // spaces does not count as a change of UDISE.
        var oldUdise = (LookupRepo.School().UDISE ?? "").Trim();
        var newUdise = Nz(TUdise)?.Trim() ?? "";
        if (!LegacyCodes.ValidUdise(newUdise))
        { Dialogs.Error(U.T("settings.school.udise.invalid", newUdise.Length)); return; }
        // Extra confirmation is asked only when the code really changes and activation is
        // currently active. In every other case the save goes ahead without asking.
        if (newUdise != oldUdise && Activation.IsActive
            && !Dialogs.ConfirmDanger(U.T("settings.school.udise.confirm", oldUdise, newUdise) + U.T("settings.school.udise.confirm.tail")))
            return;
        // Nz turns each blank box into null and trims the others, so empty fields are stored as
        // null rather than as empty strings.
        LookupRepo.SaveSchool(new School { SchoolName = Nz(TName), sanstha = Nz(TSanstha), UDISE = Nz(TUdise), Cluster = Nz(TCluster),
            Bit = Nz(TBit), Block = Nz(TBlock), District = Nz(TDistrict), address = Nz(TAddress) });
        // Activation is invalidated on every save, even when the code is unchanged. Folder
        // handling runs only on an actual change, and the path box is refreshed from
        // SchoolFolders.Current afterwards.
        Activation.Invalidate();
        if (newUdise != oldUdise)
        {
            SchoolActions.AfterUdiseChanged();
            TPortable.Text = SchoolFolders.Current;  // UDISE belongs in the folder name
        }
        MainWindow.Current?.RefreshSchool();
        MainWindow.ShowToast(U.T("settings.school.saved"));
    }

    // ---------- year / class range ----------
    void LoadYear()
    {
        _year = LookupRepo.Year(Session.YearId);
        LYear.Text = U.T("settings.year.fmt", _year.Text);
        THm1.Text = _year.hm1; THm2.Text = _year.hm2;
        var classes = LookupRepo.Classes();
        CClassFrom.ItemsSource = classes; CClassTo.ItemsSource = classes;
        // A year with no stored range falls back to classes 1 to 8.
        CClassFrom.SelectedValue = _year.bottomClass ?? 1; CClassTo.SelectedValue = _year.topClass ?? 8;
        // A result date that is missing or cannot be parsed leaves the picker empty instead of
        // failing the load.
        DpResult.SelectedDate = DateTime.TryParse(_year.resultDate, out var rd) ? rd : null;
        TProCard.Text = _year.proCardMsg;
        var (tongue, medium, address, fatherWork, motherWork) = LookupRepo.StudentDefaults();
        TDefTongue.Text = tongue; TDefMedium.Text = medium; TDefAddress.Text = address?.Trim(); TDefFatherWork.Text = fatherWork; TDefMotherWork.Text = motherWork;
    }

    void OnSaveYear(object s, RoutedEventArgs e)
    {
        // An empty selection falls back to 1 and 8, the same defaults LoadYear uses.
        var from = (CClassFrom.SelectedValue as int?) ?? 1;
        var to = (CClassTo.SelectedValue as int?) ?? 8;
        // A reversed range such as from 5 to 3 is rejected and nothing is saved.
        if (from > to)
        {
            Dialogs.Error(U.T("settings.year.range.warning"));
            return;
        }
        // The _year object loaded by LoadYear is edited in place, so fields this form does not
        // show keep their stored values when it is saved.
        _year.hm1 = Nz(THm1); _year.hm2 = Nz(THm2);
        _year.bottomClass = from; _year.topClass = to;
        _year.resultDate = DpResult.SelectedDate?.ToString("yyyy-MM-dd");
        _year.proCardMsg = Nz(TProCard);
        LookupRepo.SaveYear(_year);
        MainWindow.Current?.LoadContext();
        MainWindow.ShowToast(U.T("settings.year.saved"));
    }

    void OnYearAdd(object s, RoutedEventArgs e)
    {
        // Predicts the id only for the confirmation text: the largest existing YearID plus one, or
        // the session year plus one when there are none. For example, ids 3 and 4 give 5. The id
        // actually used afterwards is the one AddNextYear returns.
        var newYear = LookupRepo.Years().Select(y => y.YearID).DefaultIfEmpty(Session.YearId).Max() + 1;
        if (!Dialogs.Confirm(U.T("settings.year.fmt", AcademicYear.Text(newYear)) + U.T("settings.year.add.confirm"))) return;
        var id = LookupRepo.AddNextYear();
        // The session is moved to the new year before the main window's context and this page are
        // reloaded, so both read data for the new year.
        Session.SetQuiet(yearId: id);
        MainWindow.Current?.LoadContext();
        Reload();
        MainWindow.ShowToast(U.T("settings.year.fmt", AcademicYear.Text(id)) + U.T("settings.year.added.suffix"));
    }

    void OnSaveDefaults(object s, RoutedEventArgs e)
    {
        LookupRepo.SaveStudentDefaults(Nz(TDefTongue), Nz(TDefMedium), Nz(TDefAddress), Nz(TDefFatherWork), Nz(TDefMotherWork));
        MainWindow.ShowToast(U.T("settings.defaults.title"));
    }

    // ---------- teachers ----------
    void LoadTeachers()
    {
        // The same collection feeds the teacher grid and both teacher pickers, so added rows
        // appear in the pickers at once.
        _teachers = new ObservableCollection<Teacher>(LookupRepo.Teachers(Session.YearId));
        GTeachers.ItemsSource = _teachers;
        CTeacher1.ItemsSource = _teachers; CTeacher2.ItemsSource = _teachers;

        var classes = LookupRepo.Classes();
        // Each division is shown under its class text. When no class matches its Std, the raw
        // number is shown instead, for example "7".
        _classes = new ObservableCollection<ClassRow>(LookupRepo.StdDivs(Session.YearId)
            .Select(r => new ClassRow { Model = r, ClassName = classes.FirstOrDefault(c => c.ID == r.Std)?.classText ?? r.Std.ToString() }));
        GClasses.ItemsSource = _classes;
        CClassName.ItemsSource = NoteBank.Mediums.Select(m => m.Name).ToList();

        CNewClassName.ItemsSource = classes;
        CNewClassName.SelectedIndex = 0;
    }

    void OnAddTeacher(object s, RoutedEventArgs e)
    {
        // The new row is not saved yet. It gets gender 1, and the first column opens for editing
        // straight away.
        var t = new Teacher { TeacherName = "", YearID = Session.YearId, Gender = 1 };
        _teachers.Add(t);
        GTeachers.SelectedItem = t; GTeachers.ScrollIntoView(t); GTeachers.CurrentCell = new DataGridCellInfo(t, GTeachers.Columns[0]); GTeachers.BeginEdit();
    }

    void OnDeleteTeacher(object s, RoutedEventArgs e)
    {
        if (GTeachers.SelectedItem is not Teacher t) return;
        // Rows that have never been saved (id 0) are removed without asking and without touching
        // storage.
        if (t.TeacherID != 0 && !Dialogs.Confirm(t.TeacherName + U.T("settings.delete.teacher"))) return;
        if (t.TeacherID != 0) LookupRepo.DeleteTeacher(t.TeacherID);
        _teachers.Remove(t);
        // The list is reloaded from storage, which also drops every other unsaved new row and any
        // uncommitted edits.
        LoadTeachers();
    }

    void OnSaveTeachers(object s, RoutedEventArgs e)
    {
        // Commits the row still being edited so its typed value reaches the Teacher object before
        // the loop reads it.
        GTeachers.CommitEdit(DataGridEditingUnit.Row, true);
        // Rows with a blank name are skipped. The reload below then drops them if they were never
        // stored, or restores their stored name if they were.
        foreach (var t in _teachers.Where(x => !string.IsNullOrWhiteSpace(x.TeacherName)))
        {
            t.TeacherName = t.TeacherName.Trim();
            t.YearID = Session.YearId;
            LookupRepo.SaveTeacher(t);
        }
        LoadTeachers();
        MainWindow.ShowToast(U.T("settings.teachers.saved"));
    }

    void OnAddClass(object s, RoutedEventArgs e)
    {
        // The division must be a whole number from 1 to 9. "0", "10" or "a" all show the error and
        // add nothing.
        if (CNewClassName.SelectedItem is not ClassInfo cls || !int.TryParse(CNewDiv.Text, out var div) || div < 1 || div > 9)
        { Dialogs.Error(U.T("settings.new.header")); return; }
        // Duplicates are checked against the divisions already loaded for this year, so the same
        // class and division cannot be added twice.
        if (_classes.Any(r => r.Model.Std == cls.ID && r.Div == div))
        { Dialogs.Info(U.T("settings.new.duplicate")); return; }
        LookupRepo.SaveStdDiv(new StdDiv { YearID = Session.YearId, Std = cls.ID, Div = div });

        LoadTeachers(); MainWindow.Current?.LoadContext();
    }

    void OnDeleteClass(object s, RoutedEventArgs e)
    {
        if (GClasses.SelectedItem is not ClassRow row) return;
        // A division that still has students in this year cannot be deleted.
        if (StudentRepo.AllInClass(Session.YearId, row.Model.Std, row.Div).Count > 0)
        { Dialogs.Info(U.T("settings.delete.class.locked")); return; }
        if (!Dialogs.Confirm(U.T("settings.delete.class.confirm", row.ClassName, row.Div.ToString()))) return;
        LookupRepo.DeleteStdDiv(row.Model.StdDivID);

        LoadTeachers(); MainWindow.Current?.LoadContext();
    }

    void OnSaveClasses(object s, RoutedEventArgs e)
    {
        GClasses.CommitEdit(DataGridEditingUnit.Row, true);
        // Every row is saved, changed or not. The ClassRow setters write straight into Model, so
        // grid edits are already in these objects.
        foreach (var c in _classes) LookupRepo.SaveStdDiv(c.Model);

        MainWindow.ShowToast(U.T("settings.classes.saved"));
    }

    // ---------- subjects ----------
    void LoadSubjects()
    {
        _subjects = LookupRepo.Subjects().Select(r => new SubjectRow { Model = r }).ToList();
        // Subjects 10 to 13 are marked as applying to classes 1 to 8 in memory only. The flags are
        // stored the next time subjects are saved.
        foreach (var r in _subjects.Where(r => r.AllClasses))   // these apply to every class
            for (int c = 1; c <= 8; c++) r.Model.SetAppliesTo(c, true);
        GSubjects.ItemsSource = _subjects;
    }

    /// <summary>
    /// The main window's context is reloaded after the name bank window closes, so name changes
    /// made there reach the rest of the app.
    /// </summary>
    void OnNameBank(object s, RoutedEventArgs e)        { SubjectNamesWindow.Open(Window.GetWindow(this)); MainWindow.Current?.LoadContext(); }

    void OnSaveSubjects(object s, RoutedEventArgs e)
    {
        GSubjects.CommitEdit(DataGridEditingUnit.Row, true);
        foreach (var r in _subjects) LookupRepo.SaveSubject(r.Model);
        MainWindow.ShowToast(U.T("settings.subjects.saved"));
    }

    void LoadBackup()
    {
        TPortable.Text = SchoolFolders.Current;
        ChkBackupOnExit.IsChecked = AppSettings.Current.BackupOnExit;
        var latest = Backups.LatestItem();
        TBackupLine.Text = U.T("settings.backup.folder") + Backups.Folder + U.T("settings.generic.nsep") +
                           (latest != null ? U.T("settings.backup.latest", latest.Time, latest.File.Name) : U.T("settings.backup.none"));
    }
    void OnOpenBackupFolder(object s, RoutedEventArgs e) => SchoolActions.OpenFolder();
    void OnAddNewSchool(object s, RoutedEventArgs e) => SchoolActions.AddNew();
    void OnSaveFullBackup(object s, RoutedEventArgs e) => SchoolActions.SaveFullBackup();
    /// <summary>
    /// The page refreshes only when the merge reports success.
    /// </summary>
    void OnMerge(object s, RoutedEventArgs e) { if (!SchoolActions.MergeFromOther(Window.GetWindow(this))) return; RefreshAll(); MainWindow.ShowToast(U.T("settings.merge.done")); }

    void OnToggleBackupOnExit(object s, RoutedEventArgs e)
    {
        AppSettings.Current.BackupOnExit = ChkBackupOnExit.IsChecked == true;
        AppSettings.Save();
    }

    void OnBackupNow(object s, RoutedEventArgs e)
    {
        try
        {
            // Any failure while making the backup is shown as an error message, and the backup
            // line is left as it was.
            var file = Backups.CreateManual();
            LoadBackup();
            MainWindow.ShowToast(U.T("settings.backup.created") + file);
        }
        catch (Exception x) { Dialogs.Error(x.Message); }
    }

    void OnPickBackupFolder(object s, RoutedEventArgs e)
    {
        var path = Dialogs.PickFolder(U.T("settings.backup.pick"));
        if (path == null) return;
        AppSettings.Current.BackupFolder = path;
        AppSettings.Save();
        LoadBackup();
    }

    void OnRestore(object s, RoutedEventArgs e)
    {
        // Only a restore over the current school refreshes the page. Other outcomes leave it as it
        // is.
        if (SchoolActions.RestoreOrAdd() == SchoolActions.Outcome.RestoredCurrent)
        { RefreshAll(); MainWindow.ShowToast(U.T("settings.restore.done")); }
    }

    void OnFindOne(object s, RoutedEventArgs e) { var f = Dialogs.OpenFile(U.T("settings.findone.manual.picker"), U.T("common.databasefilter"), LegacyFinder.LastFolder()); if (f != null) OpenLegacy(f); }
    void OnLocateOther(object s, RoutedEventArgs e) { var f = LegacyFindWindow.Ask(Window.GetWindow(this)); if (f != null) OpenLegacy(f); }

    /// <summary>Imports an old database and reports what was brought in.</summary>
    async void OpenLegacy(string file)
    {
        // The import runs only after the danger confirmation. The wait cursor is reset in finally,
        // whether the import succeeds or throws.
        if (!Dialogs.ConfirmDanger(U.T("settings.findimport.confirm"))) return;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The school is read before the import so its UDISE can be put back if the imported
            // one is not valid.
            var before = LookupRepo.School();
            // The import runs on a worker thread. After the await, the code is back on the UI
            // thread, where the controls can be updated and exceptions reach the catch below.
            var lines = await Task.Run(() => AccessImporter.Import(file));
            var school = LookupRepo.School();

            // an import without a valid school code keeps the one set before
            if (!LegacyCodes.ValidUdise(school.UDISE?.Trim()))
            {
                school.UDISE = before.UDISE;
                LookupRepo.SaveSchool(school);
            }
            // Runs whether or not the code was put back, so the folder handling matches whatever
            // UDISE is stored now.
            SchoolActions.AfterUdiseChanged();
            RefreshAll();

            // Each line returned by the import is joined with the separator text and shown in one
            // message.
            Dialogs.Info(U.T("settings.findimport.done") + string.Join(U.T("settings.generic.nsep"), lines));
        }
        catch (Exception x) { Dialogs.Error(x.Message); }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Grades and the session are reloaded first, so the main window and this page read fresh
    /// values, and listeners are notified last.
    /// </summary>
    void RefreshAll() { GradeCalc.Reload(); Session.Load(); MainWindow.Current?.LoadContext(); MainWindow.Current?.RefreshSchool(); Reload(); Session.RaiseChanged(); }

    // ---------- mark-sheet colour ----------
    const string HEADFOOT_GRAY = "#546E7A", HEADFOOT_BLUE = "#1565C0", HEADFOOT_ROSE = "#C2185B", HEADFOOT_GREEN = "#2E7D32",
        HEADFOOT_ORANGE = "#EF6C00", HEADFOOT_PURPLE = "#6A1B9A", HEADFOOT_TEAL = "#00796B";

    /// <summary>
    /// A static field, so the colour names are looked up once, when the type is first used, and
    /// then kept for the life of the process.
    /// </summary>
    static readonly (string Name, string Hex)[] _accents =
    {
        (U.T("settings.reportcolour.gray"), HEADFOOT_GRAY), (U.T("settings.reportcolour.blue"), HEADFOOT_BLUE),
        (U.T("settings.reportcolour.rose"), HEADFOOT_ROSE), (U.T("settings.reportcolour.green"), HEADFOOT_GREEN),
        (U.T("settings.reportcolour.orange"), HEADFOOT_ORANGE), (U.T("settings.reportcolour.purple"), HEADFOOT_PURPLE),
        (U.T("settings.reportcolour.teal"), HEADFOOT_TEAL),
    };

    void PopulateThemes()
    {
        foreach (var (name, hex) in _accents)
        {
            var n = name; var h = hex;
            // Each hex constant is turned into a brush for the small colour swatch next to the
            // name.
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
            var btn = new Button
            { Margin = new Thickness(0, 0, 8, 8), Tag = h, ToolTip = name, Content = new StackPanel
                { Orientation = Orientation.Horizontal, Children = { new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(4), Background = brush, Margin = new Thickness(0, 0, 8, 0) }, new TextBlock { Text = n } } } };
            // Clicking stores the hex string itself and saves settings at once. There is no
            // separate Save button for the report colour.
            btn.Click += (s, e) => { AppSettings.Current.ReportAccent = h; AppSettings.Save(); MainWindow.ShowToast(U.T("settings.reportcolour.saved", n)); };
            WrapAccent.Children.Add(btn);
        }
    }

    // ---------- castes ----------
    void LoadCastes() { _castes = new ObservableCollection<Caste>(LookupRepo.CasteRows()); GCastes.ItemsSource = _castes; }
    /// <summary>
    /// Starts editing column 1 of the new row, and the row stays unsaved until OnSaveCastes runs.
    /// </summary>
    void OnAddCaste(object s, RoutedEventArgs e) { var c = new Caste(); _castes.Add(c); GCastes.SelectedItem = c; GCastes.ScrollIntoView(c); GCastes.CurrentCell = new DataGridCellInfo(c, GCastes.Columns[1]); GCastes.BeginEdit(); }

    void OnDeleteCaste(object s, RoutedEventArgs e)
    {
        if (GCastes.SelectedItem is not Caste c) { Dialogs.Info(U.T("settings.caste.pick.delete")); return; }
        // A row with id 0 has never been stored, so it is only removed from the list. A stored
        // caste is deleted only when no record uses it and the user confirms.
        if (c.ID != 0)
        {
            var used = LookupRepo.CasteUseCount(c.ID);
            if (used > 0) { Dialogs.Info(U.T("settings.caste.delete.locked", c.castCatWord, used.ToString())); return; }
            if (!Dialogs.Confirm(c.castCatWord + U.T("settings.delete.caste"))) return;
            LookupRepo.DeleteCaste(c.ID);
        }
        _castes.Remove(c);
    }

    void OnSaveCastes(object s, RoutedEventArgs e)
    {
        GCastes.CommitEdit(DataGridEditingUnit.Row, true);
        // A row is skipped only when both the word and the short form are blank.
        foreach (var c in _castes.Where(x => !string.IsNullOrWhiteSpace(x.castCatWord) || !string.IsNullOrWhiteSpace(x.castCatShort)))
        {
            c.castCat = c.castCat?.Trim();
            // The short form is set first so the word can fall back to the already trimmed short
            // form. For example, word blank and short " SC" give "SC" for both, while word " OBC "
            // and short blank give "OBC" for both.
            c.castCatShort = string.IsNullOrWhiteSpace(c.castCatShort) ? c.castCatWord?.Trim() : c.castCatShort.Trim();
            c.castCatWord = string.IsNullOrWhiteSpace(c.castCatWord) ? c.castCatShort : c.castCatWord.Trim();
            LookupRepo.SaveCaste(c);
        }
        LoadCastes();
        MainWindow.ShowToast(U.T("settings.castes.saved"));
    }

    void OnSubjectTeachers(object s, RoutedEventArgs e)
    {
        if (GClasses.SelectedItem is not ClassRow row)
        {
            Dialogs.Info(U.T("settings.subjectteacher.pick"));
            return;
        }
        // The window opens for the division selected in the class grid, and a division must be
        // selected first.
        SubjectTeacherWindow.Open(Window.GetWindow(this), Session.YearId, row.Model.Std, row.Model.Div, row.ClassName);
    }

    // ---------- updates ----------
    void LoadUpdates(string? note = null)
    {
        // An optional note, such as a checking message or the check result, is appended after the
        // version text.
        TxtVersion.Text = U.T("settings.updates.version", Updater.CurrentVersion) + (note == null ? "" : U.T("settings.generic.nsep") + note);
        // The install button is shown only when Updater.Pending is not null.
        BtnInstall.Visibility = Updater.Pending != null ? Visibility.Visible : Visibility.Collapsed;
    }

    async void OnCheckUpdate(object sender, RoutedEventArgs e)
    {
        // The button is disabled for the whole check and re-enabled in finally, even when the
        // check throws.
        BtnCheck.IsEnabled = false;
        LoadUpdates(U.T("settings.updates.checking"));
        try { LoadUpdates(await Updater.CheckAsync()); }
        finally { BtnCheck.IsEnabled = true; }
    }

    void OnInstallUpdate(object sender, RoutedEventArgs e) => MainWindow.Current?.InstallUpdate();

    // ---------- security ----------
    void LoadSecurity()
    {
        // With a password set, only Change and Remove are shown. Without one, only Set is shown.
        bool locked = AppLock.IsSet;
        TxtSecurity.Text = locked ? U.T("settings.security.locked") : U.T("settings.security.unlocked");
        BtnSetPassword.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        BtnChangePassword.Visibility = BtnRemovePassword.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The lock state is reloaded whatever the dialog returns. The confirmation toast is shown only
    /// on success.
    /// </summary>
    void OnSetPassword(object s, RoutedEventArgs e)    { if (PasswordWindow.Open(Window.GetWindow(this), PasswordWindow.Mode.Set))    MainWindow.ShowToast(U.T("settings.security.saved"));   LoadSecurity(); }
    void OnChangePassword(object s, RoutedEventArgs e) { if (PasswordWindow.Open(Window.GetWindow(this), PasswordWindow.Mode.Change)) MainWindow.ShowToast(U.T("settings.security.savedcheck")); LoadSecurity(); }
    void OnRemovePassword(object s, RoutedEventArgs e) { if (PasswordWindow.Open(Window.GetWindow(this), PasswordWindow.Mode.Remove)) MainWindow.ShowToast(U.T("settings.security.gone"));   LoadSecurity(); }

    /// <summary>
    /// Returns null for blank input and the trimmed text otherwise, so "  x " becomes "x".
    /// </summary>
    static string? Nz(TextBox t) => string.IsNullOrWhiteSpace(t.Text) ? null : t.Text.Trim();

    /// <summary>
    /// Grid row for one class division. Every editable property reads and writes the wrapped
    /// StdDiv, so saving Model saves the edits.
    /// </summary>
    public class ClassRow
    {
        public required StdDiv Model { get; init; }
        public string ClassName { get; init; } = "";
        public int Div => Model.Div;

        public string DivLabel { get => Model.DivLabel; set => Model.DivLabel = value; }
        public int? Teacher1 { get => Model.TeacherID_1; set => Model.TeacherID_1 = value; }
        public int? Teacher2 { get => Model.TeacherID_2; set => Model.TeacherID_2 = value; }
        public string? MediumName
        {
            // When the division has no medium of its own, the class-level medium is shown through
            // the same name lookup.
            get => NoteBank.MediumName(string.IsNullOrEmpty(Model.Medium)
                ? NoteBank.ClassMedium(Model.YearID, Model.Std, Model.Div) : Model.Medium);
            // Maps the chosen display name back to its code. When the lookup yields a null code,
            // the stored medium stays unchanged.
            set => Model.Medium = NoteBank.Mediums.FirstOrDefault(m => m.Name == value).Code ?? Model.Medium;
        }
    }

    /// <summary>
    /// Grid row for one subject. S1 to S8 read and write whether the subject applies to classes 1
    /// to 8.
    /// </summary>
    public class SubjectRow
    {
        public required Subject Model { get; init; }
        public int Id => Model.SubjectID;
        public string Name { get => Model.SubjectName; set => Model.SubjectName = value; }
        public string? Short { get => Model.ShortSubjectName; set => Model.ShortSubjectName = value; }
        public string? NoteName { get => Model.SubNameNote; set => Model.SubNameNote = value; }
        /// <summary>
        /// Subjects with ids 10 to 13 apply to every class and are not editable in the grid.
        /// </summary>
        public bool AllClasses => Id is >= 10 and <= 13;
        public bool Editable => !AllClasses;
        public bool S1 { get => Model.AppliesTo(1); set => Model.SetAppliesTo(1, value); }
        public bool S2 { get => Model.AppliesTo(2); set => Model.SetAppliesTo(2, value); }
        public bool S3 { get => Model.AppliesTo(3); set => Model.SetAppliesTo(3, value); }
        public bool S4 { get => Model.AppliesTo(4); set => Model.SetAppliesTo(4, value); }
        public bool S5 { get => Model.AppliesTo(5); set => Model.SetAppliesTo(5, value); }
        public bool S6 { get => Model.AppliesTo(6); set => Model.SetAppliesTo(6, value); }
        public bool S7 { get => Model.AppliesTo(7); set => Model.SetAppliesTo(7, value); }
        public bool S8 { get => Model.AppliesTo(8); set => Model.SetAppliesTo(8, value); }
    }
}
