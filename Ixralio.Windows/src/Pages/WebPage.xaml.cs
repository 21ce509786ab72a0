/*
 * Shows one area of the online dashboard in an embedded WebView2 browser, signing it in by
 * exchanging a one-time web session code from the sync API for a server URL that carries the area
 * path. OpenAsync sets up the browser once per page and attaches the navigation handlers.
 * OnNavigationStarting then decides where each navigation goes: Google sign-in moves to the system
 * browser, patient records the app holds open locally, an expired session is retried once, and
 * other hosts leave the app. The retriedSignIn and passThrough flags carry state between these
 * handlers. Loading and offline panels replace the browser while it waits or fails.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Windows.Networking.Connectivity;

namespace Ixralio.Windows.Pages;

/// <summary>A part of the online dashboard, shown inside the app and signed in with a one-time code.</summary>
public sealed partial class WebPage : Page
{
    /// <summary>
    /// Static, so every WebPage shares one environment and its data folder. Caching the task rather
    /// than its result lets a second caller await the same creation.
    /// </summary>
    private static Task<CoreWebView2Environment>? environment;

    /// <summary>
    /// Set when a sign-in redirect asks for a fresh code. It is cleared by a successful load that
    /// is not a sign-in page, or by Retry, so a redirect loop stops after one retry.
    /// </summary>
    private bool retriedSignIn;
    /// <summary>
    /// True once this page's CoreWebView2 exists and the handlers are attached, so they are never
    /// attached twice.
    /// </summary>
    private bool ready;
    private (Type Page, object? Parameter, string Name)? up;
    /// <summary>
    /// Set by OpenRecordAsync when a record is not stored locally, so the next navigation to it
    /// loads in the browser instead of being intercepted again. It lasts for one navigation.
    /// </summary>
    private bool passThrough;

    private WebArea area = new WebArea("/dashboard", "Ixralio", null, null, null);
    private Uri server = AppServices.Current.ServerUrl;

    public WebPage()
    {
        InitializeComponent();
    }

    public WebArea Area => area;

    /// <summary>
    /// The browser profile, including its cookies, persists in this folder.
    /// </summary>
    public static string DataFolder => Path.Combine(AppServices.Current.Paths.Root, "webview");

    private void Up_Click(object sender, RoutedEventArgs e)
    {
        if (up is { } target) ShellPage.Current?.GoUp(target.Page, target.Parameter);
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Any other parameter keeps the current area, which is the dashboard on the first visit.
        if (e.Parameter is WebArea requested) area = requested;

        // Two paths have fixed parents. Any other area gets an up target only when both UpPage and
        // UpName are set.
        up = area?.Path switch
        {
            "/prescription" => (typeof(PrescriptionSetupPage), null, "Prescription"),
            "/billing" => (typeof(SettingsPage), "subscription", "Settings"),
            _ => area is { UpPage: { } page, UpName: { } name } ? (page, area.UpParameter, name) : null,
        };

        UpRow.Visibility = up is null ? Visibility.Collapsed : Visibility.Visible;
        if (up is { } target)
        {
            UpText.Text = target.Name;
            ToolTipService.SetToolTip(UpButton, "Back to " + target.Name);
            AutomationProperties.SetName(UpButton, "Back to " + target.Name);
        }

        // Re-read on every visit so a changed server setting applies.
        server = AppServices.Current.ServerUrl;
        await OpenAsync();
    }

    /// <summary>Sets up the browser once, then opens the area with a fresh web session code.</summary>
    private async Task OpenAsync(bool retry = false)
    {
        ShowLoading("Opening " + area.Title + "…");
        try
        {
            var sync = AppServices.Current.Sync;
            // A manual retry ignores a stale Offline sync state. Working offline or having no
            // internet still blocks the page.
            if (sync.WorkOffline || NoInternet() || (!retry && sync.State == SyncState.Offline))
                throw new OfflineException("Working offline.", null);

            if (!ready)
            {
                environment ??= CoreWebView2Environment.CreateWithOptionsAsync(null, DataFolder, new CoreWebView2EnvironmentOptions()).AsTask();
                await View.EnsureCoreWebView2Async(await environment);

                var core = View.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.NavigationStarting += OnNavigationStarting;
                core.NavigationCompleted += OnNavigationCompleted;
                core.NewWindowRequested += OnNewWindowRequested;
                ready = true;
            }

            // The code is single-use, so a new one is fetched on every open.
            var code = await sync.Api.CreateWebSessionCodeAsync(CancellationToken.None);
            // For area "/billing", this builds server + "/api/auth/native/web?code=<escaped
            // code>&to=%2Fbilling".
            View.CoreWebView2.Navigate(new Uri(server, "/api/auth/native/web?code=" + Uri.EscapeDataString(code) + "&to=" + Uri.EscapeDataString(area.Path)).ToString());
        }
        catch (OfflineException)
        {
            ShowOffline();
        }
        catch (NotLinkedException e)
        {
            App.Current?.Window?.SignOut(e.Message);
        }
        catch (Exception e)
        {
            App.Log(e);
            ShowOffline("It didn't open", e.Message);
        }
    }

    private void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Relative or unparsable URIs are left alone.
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var target)) return;

        if (target.Host.Equals("accounts.google.com", StringComparison.OrdinalIgnoreCase))
        {
            args.Cancel = true;
            _ = GoogleSignInAsync();
            return;
        }

        // Counts as the app's own server only when both host and port match.
        var ours = string.Equals(target.Host, server.Host, StringComparison.OrdinalIgnoreCase) && target.Port == server.Port;

        // A patient record the app has locally opens as its own page.
        if (ours && !passThrough
            && PatientRecord().Match(target.AbsolutePath) is { Success: true } match
            && int.TryParse(match.Groups[1].Value, out var serverId))
        {
            // For "/patients/42/", the regex captures "42", so serverId is 42.
            args.Cancel = true;
            _ = OpenRecordAsync(serverId, target);
            return;
        }
        // Any navigation that reaches this point consumes the one-time pass.
        passThrough = false;

        if (ours)
        {
            // The session code ran out: get a new one, once.
            if (target.AbsolutePath.StartsWith("/sign-in", StringComparison.Ordinal) && !retriedSignIn)
            {
                // The request uses retry false, so an Offline sync state stops it instead of
                // looping.
                args.Cancel = true;
                retriedSignIn = true;
                _ = OpenAsync(false);
            }
            // All other navigations on the app's own server proceed normally.
            return;
        }

        // Any host ending in this suffix loads inside the view.
        if (target.Host.EndsWith("payhere.lk", StringComparison.OrdinalIgnoreCase)) return;

        // Any remaining host is cancelled here and handed to OpenOutside.
        args.Cancel = true;
        OpenOutside(target);
    }

    /// <summary>Hands a web or mail link to the system's default handler; other schemes are not launched.</summary>
    private static void OpenOutside(Uri target)
    {
        // Other schemes are dropped silently.
        if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeMailto) return;
        Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
    }

    private void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        if (args.IsSuccess)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            OfflinePanel.Visibility = Visibility.Collapsed;
            View.Visibility = Visibility.Visible;
            // A sign-in page does not reset the flag, so only one automatic retry happens per
            // loop.
            if (!sender.Source.Contains("/sign-in", StringComparison.Ordinal)) retriedSignIn = false;
        }
        else if (args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
        {
            ShowOffline();
        }
    }

    private void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Marking the request handled stops a separate window from opening.
        args.Handled = true;
        if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var target)
            && string.Equals(target.Host, server.Host, StringComparison.OrdinalIgnoreCase))
        {
            sender.Navigate(target.ToString());
            return;
        }
        // target is null when parsing failed, and nothing opens in that case.
        if (target != null) OpenOutside(target);
    }

    /// <summary>Google won't sign in inside an embedded browser, so this runs in the system one and redeems the result here.</summary>
    private async Task GoogleSignInAsync()
    {
        // After sign-in, return to the current server page with its query string, or to the area
        // path if the browser is elsewhere.
        var back = Uri.TryCreate(View.CoreWebView2.Source, UriKind.Absolute, out var current) && current.Host == server.Host
            ? current.PathAndQuery
            : area.Path;
        ShowLoading("Finish signing in with Google in your browser. You'll come straight back here.");
        try
        {
            var (code, verifier) = await App.Link.SignInWithGoogleAsync(server);
            App.Current?.Window?.BringToFront();

            // Serializing twice turns the JSON object text into a JavaScript string literal, so
            // the fetch body is the JSON text itself.
            var body = JsonSerializer.Serialize(JsonSerializer.Serialize(new { code, verifier }));
            // Including credentials lets the browser store any cookie the redeem response sets.
            // The redirect runs once the request resolves, whatever its status.
            var script = "fetch('/api/auth/mobile/redeem',{method:'POST',credentials:'include',headers:{'Content-Type':'application/json'},body:"
                + body + "}).then(function(){location.href=" + JsonSerializer.Serialize(back) + ";});";
            await View.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch (Exception e)
        {
            App.Log(e);
            ShowOffline("Google sign-in didn't finish", e.Message);
        }
    }

    /// <summary>
    /// The browser stays visible underneath, and OnNavigationCompleted hides this panel.
    /// </summary>
    private void ShowLoading(string text)
    {
        LoadingText.Text = text;
        LoadingPanel.Visibility = Visibility.Visible;
        OfflinePanel.Visibility = Visibility.Collapsed;
    }

    private void ShowOffline(string? title = null, string? text = null)
    {
        LoadingPanel.Visibility = Visibility.Collapsed;
        View.Visibility = Visibility.Collapsed;
        OfflinePanel.Visibility = Visibility.Visible;

        // Chooses default wording from the area path. Explicit title and text passed in take
        // precedence.
        var (heading, body) = area.Path switch
        {
            "/messages" => ("Messages need an internet connection",
                "Messages (WhatsApp and SMS) are sent through ixralio.com, so they can only be read and sent online. Everything else in Ixralio keeps working offline."),
            var path when path.StartsWith("/admin", StringComparison.Ordinal) => ("Admin tools need an internet connection",
                "Admin changes apply to every doctor's account at once, so they are made on ixralio.com while online. Your own records keep working offline."),
            _ => ("This needs an internet connection",
                area.Title + " opens from ixralio.com. Everything else in Ixralio keeps working offline."),
        };

        OfflineTitle.Text = title ?? heading;
        OfflineText.Text = text ?? body;
    }

    private static bool NoInternet()
    {
        var profile = NetworkInformation.GetInternetConnectionProfile();
        // No profile, or any level short of full internet access, counts as offline.
        return profile is null || profile.GetNetworkConnectivityLevel() != NetworkConnectivityLevel.InternetAccess;
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        // Makes one automatic sign-in retry available again. Passing retry true skips the Offline
        // sync-state check.
        retriedSignIn = false;
        await OpenAsync(true);
    }

    private async Task OpenRecordAsync(int serverId, Uri target)
    {
        // Maps the server's patient id to the local store's id. A null result means the patient is
        // not held locally.
        var localId = await App.Data<string>((ClinicStore store) => store.PatientLocalIdFor(serverId));
        if (localId != null)
        {
            ShellPage.Current?.Open(typeof(PatientPage), localId);
            return;
        }
        // Lets the repeated navigation through OnNavigationStarting without interception.
        passThrough = true;
        View.CoreWebView2?.Navigate(target.ToString());
    }

    /// <summary>
    /// Matches digits only, with an optional trailing slash. AbsolutePath excludes the query, so
    /// "/patients/42?tab=x" still matches.
    /// </summary>
    [GeneratedRegex(@"^/patients/(\d+)/?$")]
    private static partial Regex PatientRecord();
}
