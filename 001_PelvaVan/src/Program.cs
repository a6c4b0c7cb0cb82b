/*
 * Lets Velopack handle its install and uninstall hooks, then takes the single-instance lock,
 * waiting up to 20 seconds with --wait, and either starts the WPF app or passes any file argument
 * to the copy already running.
 */
using System;
using System.Linq;
using System.Windows;
using PelvaVan.Services;
using Velopack;

namespace PelvaVan;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(v => SingleInstance.UnregisterFileType())
            .Run();
        // Never use two copies against one database.
        if (!SingleInstance.Claim(args.Contains("--wait")
                ? TimeSpan.FromSeconds(20) : TimeSpan.Zero))
        {
            // The message box appears only when passing the file argument to the running copy
            // fails.
            if (!SingleInstance.SendToRunning(SingleInstance.FileArg(args)))
                MessageBox.Show(Msg.LIB_1, Msg.LIB_2);
            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
