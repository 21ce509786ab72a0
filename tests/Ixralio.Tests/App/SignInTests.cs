using System.Security.Cryptography;
using System.Text;
using System.Web;
using Ixralio.Core.Sync;
using Ixralio.Tests.Server;
using Ixralio.Windows.Services;

namespace Ixralio.Tests;

/// <summary>The browser sign-in hand-off (LinkFlow): the link that comes back and its verifier. One class, since
/// the sign-in a link may still finish is kept for the whole app.</summary>
public sealed class SignInTests
{
    /// <summary>
    /// An address nothing answers at; it is used where only the URLs the flow opens matter.
    /// </summary>
    private static readonly Uri Clinic = new("https://clinic.test/");
    private readonly List<Uri> opened = [];
    private readonly LinkFlow flow;

    public SignInTests()
    {
        // The pending sign-in outlives instances, so it is cleared to keep tests from seeing each
        // other's.
        LinkFlow.ClearPending();
        // Each URL the flow would open in a browser is recorded here instead.
        flow = new LinkFlow(opened.Add);
    }

    /// <summary>
    /// Base64url of the SHA-256 of the verifier's ASCII bytes, without padding, as the browser
    /// should receive it.
    /// </summary>
    private static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public async Task SigningInThroughTheBrowserLinksThisPC()
    {
        // A unique email so repeated runs against the same server do not collide.
        var email = $"dr-{Guid.NewGuid():N}@clinic.test";
        var started = flow.StartAsync(Linked.Server);
        // The browser opens the sign-in page, which sends it back to the app with a code.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var page = await browser.GetAsync(Assert.Single(opened) + "&email=" + email);

        flow.Receive(page.Headers.Location!.ToString());
        // The code from the awaited start is redeemed with the same verifier whose challenge the
        // browser was given.
        var link = await IxralioApi.RedeemLinkAsync(Linked.Server, await started, flow.Verifier, LinkFlow.DeviceName);

        Assert.Equal(email, link.DoctorEmail);
        Assert.NotEmpty(link.Token);
    }

    [Fact]
    public async Task TheBrowserGetsTheChallengeOfTheVerifierTheCodeIsRedeemedWith()
    {
        var started = flow.StartAsync(Clinic);
        var query = HttpUtility.ParseQueryString(Assert.Single(opened).Query);

        Assert.Equal(Challenge(flow.Verifier), query["challenge"]);
        Assert.Equal(LinkFlow.DeviceName, query["device"]);
        flow.Receive("ixralio://link?code=C0DE");
        // The code in the link completes the start task.
        Assert.Equal("C0DE", await started);

        var first = flow.Verifier;
        _ = flow.StartAsync(Clinic);
        // Each start makes a new verifier, so an earlier challenge cannot be redeemed with it.
        Assert.NotEqual(first, flow.Verifier);
    }

    [Fact]
    public async Task ALinkAfterCancelResumesTheSignInWithItsServerAndVerifier()
    {
        var started = flow.StartAsync(Clinic);
        flow.Cancel();
        // Cancel ends the start task with TaskCanceledException but leaves the sign-in pending for
        // a late link.
        await Assert.ThrowsAsync<TaskCanceledException>(() => started);
        var resumed = new List<LinkFlow.Resumed>();
        flow.ResumedLink += resumed.Add;

        flow.Receive("ixralio://link?code=LATE");

        // A listener gets the server, the code and the verifier together, and the link is then not
        // held as well.
        Assert.Equal(new LinkFlow.Resumed(Clinic, "LATE", flow.Verifier), Assert.Single(resumed));
        Assert.Null(flow.TakeHeld());
    }

    [Fact]
    public void ALinkWithNoPageListeningIsHeldUntilTakenOnce()
    {
        _ = flow.StartAsync(Clinic);
        flow.Cancel();

        flow.Receive("ixralio://link?code=HELD");

        // With no listener the link is held, and TakeHeld hands it out once.
        Assert.Equal("HELD", flow.TakeHeld()?.Code);
        Assert.Null(flow.TakeHeld());
    }

    [Fact]
    public void OtherArgumentsLinksWithoutACodeAndLinksAfterTheSignInEndedAreIgnored()
    {
        _ = flow.StartAsync(Clinic);
        flow.Cancel();

        // Ignored: a plain argument, a link on the https scheme, and an app link with no code.
        flow.Receive("--minimized");
        flow.Receive("https://clinic.test/link?code=WEB");
        flow.Receive("ixralio://link");
        Assert.Null(flow.TakeHeld());

        // With nothing pending, even a well-formed link is dropped.
        LinkFlow.ClearPending();
        flow.Receive("ixralio://link?code=STALE");
        Assert.Null(flow.TakeHeld());
    }

    [Fact]
    public async Task GoogleSignInReturnsTheCodeWithItsVerifierAndLeavesNothingToResume()
    {
        var started = flow.SignInWithGoogleAsync(Clinic);
        // This sign-in opens its own endpoint on the server.
        Assert.Equal("/api/auth/native/google", Assert.Single(opened).AbsolutePath);

        flow.Receive("ixralio://link?code=G00");

        // The code comes back paired with its verifier for the caller to redeem.
        Assert.Equal(("G00", flow.Verifier), await started);
        // A finished sign-in leaves nothing pending, so a later link is not held.
        flow.Receive("ixralio://link?code=AGAIN");
        Assert.Null(flow.TakeHeld());
    }
}
