using Velopack;
using Velopack.Sources;
namespace Ixralio.Windows.Services;

/// <summary>In-app Velopack update from the native downloads feed, finished with
/// ApplyUpdatesAndRestart (Velopack updates its own install).</summary>
public static class Updater
{
    public const string FeedUrl = "https://updates.example/downloads/native";
    public const double LargeMegabytes = 20;

    public enum Stage { None, Downloading, Ready }
    public sealed record Status(Stage Stage, string Version = "", double Megabytes = 0, int Percent = 0)
    {
        public bool Large => Megabytes >= LargeMegabytes;
    }
    public static Status Current { get; private set; } = new(Stage.None);
    public static event Action? Changed;

    private static Velopack.UpdateManager? manager;
    private static Velopack.VelopackAsset? ready;

    private static void Set(Status status) { Current = status; Changed?.Invoke(); }

    public static async Task CheckAsync()
    {
        // Any failure is logged and the stage resets to None, so the UI never stays stuck at
        // Downloading.
        try
        {
            manager = new Velopack.UpdateManager(new SimpleWebSource(FeedUrl));
            // Outside a Velopack install there is nothing to update, so no check is made.
            if (!manager.IsInstalled) return;
            var update = await manager.CheckForUpdatesAsync();
            if (update == null) return;

            string version = update.TargetFullRelease.Version.ToString();
            // The download size is the sum of the deltas when any exist, otherwise the full
            // package. For example, deltas of 3 MB and 4 MB report 7 MB, under the 20 MB Large
            // threshold.
            long bytes = update.DeltasToTarget is { Length: > 0 } deltas ? deltas.Sum(delta => delta.Size) : update.TargetFullRelease.Size;
            double megabytes = bytes / 1024.0 / 1024.0;
            Set(new Status(Stage.Downloading, version, megabytes));
            await manager.DownloadUpdatesAsync(update, percent => Set(new Status(Stage.Downloading, version, megabytes, percent)));
            ready = update.TargetFullRelease;

            // Established discipline: it only ever reaches a technician as a freshly installed agent,
            // so the restart that lands the update must never be hostage to a modal window. A visit
            // in progress is absorbed by the Visits page's own silent cutover; the next logon starts
            // the new build instead.
            manager.WaitExitThenApplyUpdates(ready, silent: true, restart: false);
            Set(new Status(Stage.Ready, version, megabytes, 100));
        }
        catch (Exception exception) { App.Log(exception); Set(new Status(Stage.None)); }
    }

    public static void RestartNow()
    {
        // This does nothing until a download has finished and set ready.
        if (manager != null && ready != null) manager.ApplyUpdatesAndRestart(ready);
    }
}
