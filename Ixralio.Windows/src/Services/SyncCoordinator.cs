/*
 * Runs background syncs through a SyncEngine every two minutes, sooner after a requested change or
 * when internet access returns, and publishes the outcome as State, LastMessage, LastSuccess and
 * Revision. RequestSoon and network events only reschedule the shared timer, while RunAsync does
 * the work and raises Changed so views can reread those properties, or Unlinked when the backend
 * refuses the link.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Windows.Networking.Connectivity;

namespace Ixralio.Windows.Services;

public sealed class SyncCoordinator : IDisposable {
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan AfterChange = TimeSpan.FromSeconds(3);
    private readonly SyncEngine engine;
    private readonly ClinicStore store;
    private readonly Timer timer;
    /// <summary>
    /// Set to 1 while a RequestSoon reschedule is pending, so further requests before the next run
    /// collapse into it.
    /// </summary>
    private int runRequested;
    private bool workOffline;
    private readonly CancellationTokenSource stopping = new CancellationTokenSource();

    public SyncCoordinator(SyncEngine engine, IIxralioApi api, ClinicStore store, bool workOffline) {
        this.engine = engine;
        this.store = store;
        Api = api;
        WorkOffline = workOffline;
        // Due time zero starts the first pass at construction; the returned task is discarded, so
        // RunAsync catches its own failures.
        timer = new Timer(_ => _ = RunAsync(), null, TimeSpan.Zero, Interval);
        NetworkInformation.NetworkStatusChanged += OnNetworkChanged;
    }

    public IIxralioApi Api { get; }
    public event Action? Changed;
    // Raised when the backend no longer accepts this PC's link, with a message to show.
    public event Action<string>? Unlinked;
    public SyncState State { get; private set; }
    public DateTimeOffset? LastSuccess { get; private set; }
    public string? LastMessage { get; private set; }
    public int Revision { get; private set; }
    public bool WorkOffline {
        // The sandbox works offline unless it runs against a local server.
        get => workOffline || AppServices.Sandbox != null && !AppServices.Current.LocalServer;
        set => workOffline = value;
    }

    // Runs a sync shortly instead of waiting for the next timed pass. Coalesced: only one is ever pending.
    public void RequestSoon() {
        if (Interlocked.Exchange(ref runRequested, 1) == 1) {
            return;
        }
        // This also restarts the two-minute period counting from that run.
        timer.Change(AfterChange, Interval);
    }

    public async Task RunAsync() {
        // Cleared first so a change made during this sync can schedule another.
        Interlocked.Exchange(ref runRequested, 0);
        if (stopping.IsCancellationRequested) {
            return;
        }
        if (WorkOffline) {
            State = SyncState.Offline;
            LastMessage = "Working offline. Changes are kept on this PC.";
            Changed?.Invoke();
            return;
        }
        State = SyncState.Syncing;
        Changed?.Invoke();
        try {
            var report = await engine.SyncAsync(stopping.Token);
            if (report.Offline) {
                // Offline nothing is received, so only sent changes or new problems bump Revision.
                if (report.Sent + report.NewProblems > 0) {
                    Revision++;
                }
                State = SyncState.Offline;
                LastMessage = "No connection to Ixralio. Changes are kept on this PC.";
            } else {
                State = report.NewProblems > 0 ? SyncState.Problem : SyncState.Idle;
                if (report.Sent + report.Received + report.NewProblems > 0) {
                    Revision++;
                }
                SafetyService.RefreshAsync(Api, false);
                LastSuccess = DateTimeOffset.Now;
                LastMessage = report.NewProblems > 0
                    ? $"{report.NewProblems} change(s) weren't accepted. See Problems on the dashboard." : null;
            }
        } catch (NotLinkedException error) {
            State = SyncState.Problem;
            // A "no-access" code passes the server's message through; any other code gets the
            // generic text, and Changed is not raised.
            Unlinked?.Invoke(error.Code == "no-access" ? error.Message : "This PC was unlinked from your Ixralio account.");
            return;
        } catch (OperationCanceledException) {
            // Cancellation comes from Dispose, so nothing is reported.
            return;
        } catch (Exception error) {
            State = SyncState.Problem;
            LastMessage = error.Message;
        }
        Changed?.Invoke();
    }

    private void OnNetworkChanged(object? sender) {
        if (NetworkInformation.GetInternetConnectionProfile()?.GetNetworkConnectivityLevel()
            == NetworkConnectivityLevel.InternetAccess) {
            RequestSoon();
        }
    }

    public void Dispose() {
        // Unsubscribing before disposing the timer keeps network events from rescheduling it; the
        // cancel makes later runs return at once.
        NetworkInformation.NetworkStatusChanged -= OnNetworkChanged;
        stopping.Cancel();
        timer.Dispose();
    }
}
