using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Ixralio.Windows.Services;

/// <summary>
/// Signing in through the system browser. The browser is given the challenge of a fresh verifier;
/// its sign-in ends in a link back to the app (ixralio://link?code=…), which reaches Receive from
/// this app's own launch, or from a second start that hands its activation here. The code is then
/// redeemed with the verifier.
/// </summary>
public sealed class LinkFlow(Action<Uri>? browse = null)
{
    public const string Scheme = "ixralio";

    /// <summary>
    /// The sign-in a link may still finish: its server and verifier. Kept until a redeem succeeds,
    /// so a link that comes back after Cancel, or while the sign-in page was away, still finishes it.
    /// </summary>
    private static (Uri Server, string Verifier)? pending;

    private readonly Action<Uri> browse = browse ?? (uri => Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true }));
    private TaskCompletionSource<string>? waiting;
    private Resumed? held;

    public sealed record Resumed(Uri Server, string Code, string Verifier);

    /// <summary>Raised for a link that no StartAsync is waiting for.</summary>
    public event Action<Resumed>? ResumedLink;

    /// <summary>The verifier of the sign-in started last.</summary>
    public string Verifier { get; private set; } = "";

    public static string DeviceName => Environment.MachineName;

    /// <summary>Registers the link scheme for this user, so the browser can open the app with it.</summary>
    public static void RegisterProtocol()
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
        key.SetValue("", "URL:Ixralio sign-in");
        key.SetValue("URL Protocol", "");
        using var command = key.CreateSubKey(@"shell\open\command");
        // A link holds no spaces, so it comes through as one argument without quotes.
        command.SetValue("", $"\"{Environment.ProcessPath}\" %1");
    }

    public static void ClearPending() => pending = null;

    /// <summary>Opens the sign-in in the browser; completes with the code the link brings back.</summary>
    public Task<string> StartAsync(Uri server)
    {
        var code = Begin(server, "link");
        pending = (server, Verifier);
        return code;
    }

    /// <summary>Google's sign-in, which won't run in an embedded browser, done in the system one.</summary>
    public async Task<(string code, string verifier)> SignInWithGoogleAsync(Uri server)
    {
        var code = await Begin(server, "google");
        return (code, Verifier);
    }

    private Task<string> Begin(Uri server, string page)
    {
        Cancel();
        Verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(Verifier)));
        waiting = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var code = waiting.Task;
        browse(new Uri(server, $"/api/auth/native/{page}?challenge={challenge}&device={Uri.EscapeDataString(DeviceName)}"));
        return code;
    }

    /// <summary>Stops waiting: the StartAsync under way throws TaskCanceledException.</summary>
    public void Cancel()
    {
        waiting?.TrySetCanceled();
        waiting = null;
    }

    /// <summary>Takes a launch argument; only this app's own links with a code are acted on.</summary>
    public void Receive(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != Scheme) return;
        var code = System.Web.HttpUtility.ParseQueryString(uri.Query)["code"];
        if (string.IsNullOrEmpty(code)) return;
        if (waiting is { } started)
        {
            waiting = null;
            started.TrySetResult(code);
            return;
        }
        if (pending is not (var server, var verifier)) return;
        var resumed = new Resumed(server, code, verifier);
        // With no page listening, the link is held for the sign-in page to take when it shows.
        if (ResumedLink is { } listeners) listeners(resumed);
        else held = resumed;
    }

    public Resumed? TakeHeld()
    {
        var taken = held;
        held = null;
        return taken;
    }

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
