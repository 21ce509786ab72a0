/*
 * Checks SubscriptionPage.Describe, which turns an AccountSummary into a title, a summary line and
 * a tint, and AiService's wording for AI credit charges. Most cases build the summary in memory
 * with Account and vary the status, the paid-until time, the payment error or the fee. One case
 * sets the stub server's account, syncs a linked desk and describes what the sync stored in the
 * local store.
 */
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Tests.Server;
using Ixralio.Windows.Pages;
using Ixralio.Windows.Services;

namespace Ixralio.Tests;

/// <summary>The subscription card's wording for each account state, and what an AI charge says.</summary>
public sealed class SubscriptionAndCreditsTests
{
    private static readonly DateTimeOffset Until = new(2026, 3, 1, 6, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Amounts are in hundredths: 150000 reads as LKR 1,500 and a fee of 4500 as LKR 45. Null
    /// status is passed through on purpose.
    /// </summary>
    private static AccountSummary Account(string? status, DateTimeOffset? until = null, string? error = null, int? fee = 4500) =>
        new(false, 150000, fee, status!, "Visa", "4242", "12/29", until ?? Until, null, null, error, null);

    [Fact]
    public async Task TheSubscriptionTheServerReportsIsWordedAfterASync()
    {
        using var desk = await Linked.OpenAsync();
        // Sets the account the stub server reports to this desk's email before the sync fetches
        // it.
        await Linked.Control("/stub/account", new { email = desk.Email, subscription = new { status = "active", accessUntil = Until } });
        await desk.Sync.SyncAsync();

        var (title, summary, tint) = SubscriptionPage.Describe(desk.Clinic.Store.GetAccount()!);

        Assert.Equal(("Your subscription", "green"), (title, tint));
        // The next payment is price plus fee: 1,500 + 45 = 1,545.
        Assert.Equal("Active. Next payment of LKR 1,545 (LKR 1,500 + LKR 45 card processing fee) on 1 March 2026.", summary);
    }

    [Fact]
    public void EachAccountStateHasItsOwnWording()
    {
        // With no account the card falls back to the plain title and slate.
        Assert.Equal(("Your subscription", "slate"), Head(SubscriptionPage.Describe(null!)));
        // Exempt wins over the active status.
        Assert.Equal(("No subscription needed", "green"), Head(SubscriptionPage.Describe(Account("active") with { Exempt = true })));
        Assert.Equal(("No subscription yet", "amber"), Head(SubscriptionPage.Describe(Account(null))));
        // With a zero fee the trial line gives only the price, with no fee part.
        Assert.Equal(("Free trial until 1 March 2026. You will be charged LKR 1,500 then.", "blue"), Tail(Account("trialing", fee: 0)));
        // A failed renewal quotes the error and stays amber. A failed first payment turns red.
        Assert.Equal(("Your last payment did not go through (Card declined). We will try again tomorrow, or add another card on ixralio.com.", "amber"),
            Tail(Account("past_due", error: "Card declined")));
        Assert.Equal(("Taking your first payment…", "blue"), Tail(Account("pending")));
        Assert.Equal(("Your payment did not go through (Card declined). Add your payment details on ixralio.com to continue.", "red"),
            Tail(Account("pending", error: "Card declined")));
    }

    [Fact]
    public void ACancelledSubscriptionLastsUntilItsPaidTimeThenHasEnded()
    {
        // Cancelled status is judged against the current time, so the paid-until times are set
        // relative to now.
        var later = DateTimeOffset.UtcNow.AddDays(20);
        Assert.Equal("slate", Tail(Account("canceled", later)).Tint);
        Assert.StartsWith("Cancelled. You can use Ixralio until", Tail(Account("canceled", later)).Summary);
        Assert.Equal(("Your subscription has ended. Add your payment details on ixralio.com to continue.", "red"),
            Tail(Account("canceled", DateTimeOffset.UtcNow.AddDays(-1))));
    }

    [Fact]
    public void AnAiChargeSaysWhenItWasLongAndWhenTheFreeCreditsAreGone()
    {
        // No charge and zero credits used both give no notice.
        Assert.Null(AiService.Notice(null));
        Assert.Null(AiService.Notice(new CreditsLeft(5, 0, 0)));
        Assert.Equal("This used 1 credit.", AiService.Notice(new CreditsLeft(5, 0, 1)));
        // Two credits marks a long request. No free credits left adds the extra-credit balance.
        Assert.Equal("This was a long request, so it used 2 credits. Today's free AI credits are used up. Now using your extra credits: 40 left.",
            AiService.Notice(new CreditsLeft(0, 40, 2)));
        Assert.StartsWith("Today's free AI credits are used up and you have no extra credits.", AiService.Notice(new CreditsLeft(0, 0, 0)));
        Assert.Equal("1 credit, or up to 2 for a long request", AiService.CostLabel("summary"));
    }

    private static (string Title, string Tint) Head((string Title, string Summary, string Tint) said) => (said.Title, said.Tint);

    /// <summary>
    /// Describe returns a three-part tuple, so the pattern always matches and default is never
    /// used.
    /// </summary>
    private static (string Summary, string Tint) Tail(AccountSummary account) =>
        SubscriptionPage.Describe(account) is var (_, summary, tint) ? (summary, tint) : default;
}
