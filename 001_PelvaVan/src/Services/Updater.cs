using PelvaVan.Services;
using Velopack;

namespace PelvaVan.Updates;

/// <summary>
/// Program updates through Velopack, from the feed at <see cref="Publisher.UpdatesUrl"/>.
/// A copy that Velopack did not install looks for none and says so.
/// </summary>
public static class Updater
{
    private static UpdateInfo? pending;

    /// <summary>Raised, on any thread, when the pending update changes.</summary>
    public static event Action? Changed;

    /// <summary>The update found by the last check, or null when there is none.</summary>
    public static object? Pending => pending;

    public static string PendingVersion => pending?.TargetFullRelease.Version.ToString() ?? "";

    /// <summary>The installed version, or the program's own version when Velopack did not install it.</summary>
    public static string CurrentVersion
    {
        get
        {
            try { if (Manager().CurrentVersion is { } v) return v.ToString(); } catch { }
            return typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "";
        }
    }

    private static UpdateManager Manager() => new(Publisher.UpdatesUrl);

    /// <summary>Looks for an update and returns a note on the outcome; it never throws.</summary>
    public static async Task<string?> CheckAsync()
    {
        try
        {
            var um = Manager();
            if (!um.IsInstalled) return "Not installed through the updater: this copy is not updated.";
            pending = await um.CheckForUpdatesAsync();
            Changed?.Invoke();
            return pending is null ? "Up to date." : UpdateService.Channel.UpdatePrefix() + PendingVersion;
        }
        catch (Exception ex) { return UpdateService.Channel.UpdateFailed() + ex.Message; }
    }

    /// <summary>Downloads the pending update, reporting percent, then installs it and restarts.</summary>
    public static async Task DownloadAndRestartAsync(Action<int> progress)
    {
        if (pending is null) return;
        var um = Manager();
        await um.DownloadUpdatesAsync(pending, progress);
        um.ApplyUpdatesAndRestart(pending);
    }
}
