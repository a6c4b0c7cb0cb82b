/*
 * Help page that shows ten numbered setup steps, the app version and a list of data folders. The
 * constructor binds the static step list once, while Reload rebuilds the version text and folder
 * list, so folder paths are read again on each call. Click handlers read their target from the
 * sender's Tag: a navigation key, a folder path or an address. A missing target is ignored, and a
 * failure to start a process is shown in an error dialog rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PelvaVan.Services;
using PelvaVan.Updates;

namespace PelvaVan.Views;

public partial class HelpView : UserControl, IPage
{
    /// <summary>
    /// Static, so every HelpView shares it; StartTask passes each step's Key to
    /// MainWindow.Navigate, and several steps share the same key.
    /// </summary>
    public static readonly Step[] Steps =
    [
        new(1, "Stap 1 — Gegevens", "Algemene gegevens → naam school, taalniveau.", UpdateService.Channel.Settings(), "Ga naar Gegevens"),
        new(2, "Stap 2 — School-mappen", "Scholen → mapkeuze die straks het deeloverzicht bevat.", UpdateService.Channel.Settings(), "Stap 2 — School-mappen"),
        new(3, "_Foto's", "Leerlingenlijst → tabel openen per leerkracht.", UpdateService.Channel.Students(), "Ga naar Leerlingenlijst"),
        new(4, "Stap 4 — Fotogegevens", "Exact → foto-koppeling + foto-tabblad.", UpdateService.Channel.Photo(), "Ga naar Fotogegevens"),
        new(5, "Stap 5 — Eindenquête", "Eindenquête → enquête kiezen.", UpdateService.Channel.Entries, "Ga naar Eindenquête"),
        new(6, "Stap 6 — Leerlingen klassen", "Leerlingen klassen → klassenlijst instellen.", UpdateService.Channel.Settings(), "Stap 6 — Leerlingen klassen"),
        new(7, "Stap 7 — Eindoverzicht", "Eindoverzicht → maak nieuw overzicht.", UpdateService.Channel.Reports(), "Ga naar Eindoverzicht"),
        new(8, "Stap 8 — Deeloverzicht", "Deeloverzicht → maak nieuw overzicht.", UpdateService.Channel.Reports(), "Ga naar Deeloverzicht"),
        new(9, "Stap 9 — Toekenningsbrief", "Toekenningsbrief → maak nieuwe toekenningsbrief.", UpdateService.Channel.Reports(), "Ga naar Toekenningsbrieven"),
        new(10, "Stap 10 — Lijsten", "Lijsten → maak nieuwe prijslijst.", UpdateService.Channel.Reports(), "Ga naar Lijsten")
    ];

    public HelpView()
    {
        InitializeComponent();
        StepsList.ItemsSource = Steps;
        // Filling the version and folder list here means the page has content before anything
        // calls Reload.
        Reload();
    }

    public string Title => "_Help";

    public bool UsesClass => false;

    public void Reload()
    {
        AboutVersionLabelText.Text = "_Versie " + Updater.CurrentVersion;
        // A new array on each Reload lets the list show changed folder settings.
        FoldersList.ItemsSource = new FolderInfo[]
        {
            new("_Schoolmappen", SchoolFolders.Current),
            new("_Backups", Backups.Folder),
            new("_Foto's", AppSettings.PhotosFolder),
            new("_Foto-importstapel (images)", AppSettings.ImagesFolder)
        };
    }

    public record Step(int No, string Title, string Text, string Key, string Button);
    public record FolderInfo(string Name, string Path);

    // Ga naar het bijbehorende tabblad.
    private void StartTask(object sender, RoutedEventArgs e)
    {
        // If the sender is not a FrameworkElement or its Tag is not a string, key is null and
        // nothing happens; a null MainWindow.Current also skips navigation.
        var key = (sender as FrameworkElement)?.Tag as string;
        if (key != null) MainWindow.Current?.Navigate(key);
    }

    // Open de betreffende map in de Windows-verkenner.
    private void OpenFolder(object sender, RoutedEventArgs e)
    {
        var folder = (sender as FrameworkElement)?.Tag as string;
        if (string.IsNullOrEmpty(folder)) return;
        try
        {
            // Creates the folder first so Explorer can open it even if it does not exist yet; an
            // existing folder is left as is.
            Directory.CreateDirectory(folder);
            // The quotes keep a path with spaces as one Explorer argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
        }
        catch (Exception ex) { Dialogs.Error(ex.Message); }
    }

    // Open een adres of bestand.
    private void OpenTarget(object sender, RoutedEventArgs e)
    {
        var target = (sender as FrameworkElement)?.Tag as string;
        if (target != null) OpenTarget(target);
    }

    private void OpenTutorialVideo(object sender, RoutedEventArgs e) => OpenTarget("https://www.help.example/uitlegvideo");

    private void RefreshActivationButtonClick(object sender, RoutedEventArgs e)
    {
        // The activation state is refreshed only when the dialog returns true.
        if (ActivationWindow.Open(Window.GetWindow(this)))
            MainWindow.Current?.RefreshActivation();
    }

    // Open een adres of bestand direct in de juiste toepassing.
    private static void OpenTarget(string target)
    {
        // UseShellExecute lets the shell choose the program tied to the address or file type,
        // rather than treating the target as an executable.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { Dialogs.Error(ex.Message); }
    }
}
