using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Windows.ApplicationModel.Activation;
using Microsoft.Windows.AppLifecycle;

namespace Ixralio.Windows;

/// <summary>
/// The Windows app: opens the main window, logs failures and runs work on the local store.
/// </summary>
public partial class App : Application
{
    public App(string[] args) {
        launchArgs = args;
        InitializeComponent();
        UnhandledException += (_, e) => {
            // marking it handled keeps the app running after the error is logged and shown.
            e.Handled = true;
            Log(e.Exception);
            window?.ShowError("Something went wrong", e.Exception.Message);
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => {
            Log(e.Exception);
            e.SetObserved();
        };
    }

    public static new App? Current => Application.Current as App;

    /// <summary>writes to the log folder, one file per day. a failing disk doesn't throw out of it, since the log is the last resort when something already failed.</summary>
    public static void Log(Exception error) {
        try {
            var folder = AppServices.Current.Paths.LogFolder;
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, $"{DateTime.Now:yyyy-MM-dd}.log"), $"{DateTime.Now:O} {error}{Environment.NewLine}{Environment.NewLine}");
        } catch (IOException) {
            // the disk is full or the folder isn't there. nothing more to do.
        }
    }

    /// <summary>the queue the window runs on, for the database's background work to report to.</summary>
    public DispatcherQueue? Dispatcher => window?.DispatcherQueue;

    public MainWindow? Window => window;
    readonly string[] launchArgs;
    MainWindow? window;

    /// <summary>
    /// runs work on the storage folder's own connection, and hands it the store.
    /// local only: without a local database signed in, there is nothing to run it on.
    /// </summary>
    public static Task<T> Data<T>(Func<ClinicStore, T> work) {
        var services = AppServices.Current;
        if (services.Database is null || services.Store is null)
            throw new InvalidOperationException("This PC isn't signed in.");
        // the store is read once here and captured; the argument RunAsync passes in is ignored.
        return services.Database.RunAsync(_ => work(services.Store));
    }

    /// <summary>
    /// the true is a throwaway result so this overload can reuse the generic one.
    /// </summary>
    public static Task Data(Action<ClinicStore> work) => Data(store => { work(store); return true; });

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args) {
        try {
            // the scheme is registered only outside the sandbox.
            if (AppServices.Sandbox is null)
                LinkFlow.RegisterProtocol();
        } catch (UnauthorizedAccessException) {
            // without the rights to register the scheme, the app still starts.
        }
        // hairlines are set once here, on the app's resources.
        Services.Ui.UseHairlines(Resources);
        // true only when the app starts with no arguments.
        window = new MainWindow(launchArgs.Length == 0);
        window.Activate();
        // checked once a launch, after the window is up, on a thread of its own.
        _ = Task.Run(Updater.CheckAsync);
        // links are handed on only after the window exists and is activated.
        foreach (var command in launchArgs)
            Link.Receive(command);
    }

    /// <summary>
    /// an activation handed to this running instance: brings the window to the front and
    /// passes on any link it carries.
    /// </summary>
    public void HandleActivation(AppActivationArguments activation) {
        // an activation that carries no link and no arguments only brings the window to the front.
        var picked = activation.Data switch {
            IProtocolActivatedEventArgs protocol => protocol.Uri.AbsoluteUri,
            ILaunchActivatedEventArgs launch => launch.Arguments,
            _ => "",
        };
        // with no window yet the activation is dropped, link included; otherwise the work runs on
        // the window's queue, where the window may be touched.
        window?.DispatcherQueue.TryEnqueue(() => {
            window.BringToFront();
            // a protocol URI carries no raw spaces and stays whole, while launch arguments split
            // into one link each; an empty string yields nothing.
            foreach (var command in picked.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                Link.Receive(command);
        });
    }

    /// <summary>receives the links the app is launched or activated with.</summary>
    public static LinkFlow Link { get; } = new();
}
