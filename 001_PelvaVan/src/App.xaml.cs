using System.Diagnostics;
using System.Windows;
using PelvaVan.Data;
using PelvaVan.Services;
using PelvaVan.Views;

namespace PelvaVan;

/// <summary>
/// Start-up and shut-down: language, the school's data file (a new school on first run),
/// the password, the context, the single-copy pipe, the crash log and the backup on exit.
/// Program.Main has already claimed the single-copy mutex.
/// </summary>
public partial class App : Application
{
    /// <summary>True while the app shuts down to start again; MainWindow then asks nothing on close.</summary>
    public static bool Restarting { get; private set; }

    /// <summary>Starts a new copy, which waits (--wait) until this one has let go of the
    /// single-copy claim, and shuts this one down.</summary>
    public static void Restart()
    {
        Restarting = true;
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--wait") { UseShellExecute = false });
        Current.Shutdown();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, x) =>
        {
            Dialogs.Error(x.Exception.Message + "\n\n" + ErrorLog.Write(x.Exception));
            x.Handled = true;
            if (MainWindow is not PelvaVan.MainWindow { IsVisible: true }) Shutdown();   // failed while starting
        };
        AppDomain.CurrentDomain.UnhandledException += (_, x) => { if (x.ExceptionObject is Exception ex) ErrorLog.Write(ex); };

        // Dialogs before the main window must not end the app when they close.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        L.En = AppSettings.Current.Language == "en";
        UiTranslator.Install();
        if (!OpenData() || !LoginWindow.Check()) { Shutdown(); return; }
        Session.Load();

        var main = new PelvaVan.MainWindow();
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Closed += (_, _) =>
        {
            if (!AppSettings.Current.BackupOnExit) return;
            try { Backups.CreateOnCloseIfChanged(); }   // also thins the automatic copies
            catch (Exception ex) { ErrorLog.Write(ex); }
        };
        // A later launch hands its file (or "" for none) over the pipe; it arrives off the UI thread.
        SingleInstance.Listen(file => Dispatcher.BeginInvoke(() =>
        {
            if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
            main.Activate();
            if (file.Length > 0) main.CarryBring(file);
        }));
        SingleInstance.RegisterFileType();
        main.Show();
        if (SingleInstance.FileArg(e.Args) is { } first) main.CarryBring(first);
    }

    /// <summary>
    /// Opens the school chosen in the settings, or asks for a new school when there is none
    /// ("" is what SchoolActions.AddNew leaves). A new school gets the folder its UDISE names.
    /// False when the new-school form was cancelled and no earlier school is there to go back to.
    /// </summary>
    static bool OpenData()
    {
        var s = AppSettings.Current;
        var path = string.IsNullOrEmpty(s.DatabasePath) ? AppDir.DataFile : s.DatabasePath;
        (string Udise, string Name)? school = null;
        if (s.DatabasePath == "" || !File.Exists(path))
        {
            school = NewSchoolWindow.Ask(null);
            if (school != null) path = SchoolFolders.DbIn(SchoolFolders.FolderFor(school.Value.Udise)!);
            else if (File.Exists(s.PreviousDatabasePath)) path = s.PreviousDatabasePath;
            else return false;
        }
        path = SchoolFolders.Settle(path);
        Db.Open(path);
        if (school != null) Db.SetSchool(path, school.Value.Udise, school.Value.Name);
        if (s.DatabasePath != path) { s.DatabasePath = path; AppSettings.Save(); }
        return true;
    }
}
