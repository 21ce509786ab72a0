/*
 * Builds the subscription page from the account summary the local store holds: RefreshAsync reads
 * it through App.Data, clears the page and adds a header followed by the cards from Cards.
 * Describe turns the account into a title, a sentence and a tint name, checking cases in a fixed
 * order, while Date and Lkr format the dates and amounts inside that sentence. Connectivity is
 * read once while the cards are built, so the manage button and its note reflect the state at the
 * last refresh.
 */
using System.Globalization;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Ixralio.Windows.Pages;

/// <summary>
/// Shows what you pay and when, and opens the billing area of ixralio.com (inside the app) to
/// change your card or cancel.
///
/// Ixralio only learns what the server told it, so this page can always be read offline, and
/// the part that needs an internet connection says so instead of failing in silence.
/// </summary>
public sealed partial class SubscriptionPage : Page, IRefreshable
{
    /// <summary>
    /// A fixed British culture puts the day before the month and groups thousands with commas,
    /// whatever the PC's own regional settings are.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-GB");
    /// <summary>
    /// Access dates are shown in this zone rather than the PC's own, and it is resolved once when
    /// the class is first used.
    /// </summary>
    private static readonly TimeZoneInfo Colombo = Zone("Asia/Colombo");

    public SubscriptionPage()
        => InitializeComponent();

    /// <summary>
    /// Each navigation to the page reloads the account and rebuilds the page.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
        => await RefreshAsync();

    public async Task RefreshAsync()
    {
        var account = await App.Data(store => store.GetAccount());

        // The page is rebuilt from scratch on every call, so clearing first keeps repeated
        // refreshes from stacking duplicate headers and cards.
        Root.Children.Clear();
        Root.Children.Add(PageKit.Header(
            "Subscription", "Your Ixralio plan, as of the last sync with ixralio.com."));

        foreach (var card in Cards(account))
            Root.Children.Add(card);
    }

    /// <summary>The status card together with the card for managing the subscription.</summary>
    public static List<UIElement> Cards(AccountSummary account)
    {
        var cards = new List<UIElement>();
        var (title, summary, tint) = Describe(account);

        var detail = new List<UIElement>
        {
            new TextBlock
            {
                Text = summary, Style = Ui.Style("Body"), TextWrapping = TextWrapping.Wrap,
            },
        };

        // The payment card line is left out for cancelled or ended subscriptions and whenever no
        // last four digits are stored; the method name falls back to "Card", and the expiry part
        // is dropped when absent.
        if (account?.CardLastFour is { } last
            && account.Status is not ("canceled" or "ended"))
        {
            detail.Add(PageKit.Note(
                $"{account.CardMethod ?? "Card"} ending {last}"
                + (account.CardExpiry is null ? "" : $", expires {account.CardExpiry}"),
                "\uE8C7", "blue"));
        }

        // The sync time is shown in the PC's local zone, unlike the access dates in the summary,
        // which use the Colombo zone.
        if (account?.AsOf is { } asOf)
        {
            detail.Add(new TextBlock
            {
                Text = $"Checked {asOf.ToLocalTime().ToString("d MMM yyyy, HH:mm", Culture)}.",
                Style = Ui.Style("Caption"),
            });
        }

        cards.Add(PageKit.Card("\uE8C7", tint, title, null, detail.ToArray()));

        // Changing the card and cancelling both need ixralio.com; see the note alongside.
        bool online = PageKit.Online;
        var manage = PageKit.Button(
            "Change payment method or cancel", "\uE774",
            (_, _) => ShellPage.Current?.Open(typeof(WebPage), new WebArea("/billing", "Subscription")),
            primary: true);
        // Offline, the button is collapsed rather than disabled, and the note below switches to
        // the offline text and amber tint; both use the same online value read above.
        manage.Visibility = online ? Visibility.Visible : Visibility.Collapsed;

        cards.Add(PageKit.Card(
            "\uE774", "slate", "Manage your subscription",
            "Payment details are entered on PayHere's secure page and kept by PayHere; Ixralio "
            + "never sees your full card number.",
            manage,
            PageKit.Note(
                online
                    ? "This opens ixralio.com inside the app."
                    : "Changing your card or cancelling needs an internet connection. Everything "
                        + "else in Ixralio keeps working offline.",
                online ? "\uE946" : "\uEB5E",
                online ? "blue" : "amber")));

        return cards;
    }

    internal static (string Title, string Summary, string Tint) Describe(AccountSummary account)
    {
        // The checks run in order: a missing account, then the exemption flag, then a missing
        // status, so an exempt account is reported as exempt whatever its status.
        if (account is null)
            return ("Your subscription", "Ixralio hasn't reported your subscription to this PC yet. It "
                + "arrives with the next sync.", "slate");

        if (account.Exempt)
            return ("No subscription needed", "Your account uses Ixralio without a paid subscription.",
                "green");

        if (account.Status is null)
            return ("No subscription yet", "This account has no subscription. Start one on ixralio.com.",
                "amber");

        // Worked example: monthly 150000 and fee 4500 give "LKR 1,545 (LKR 1,500 + LKR 45 card
        // processing fee)"; a zero or missing fee shows just "LKR 1,500", and a missing monthly
        // amount uses a generic phrase.
        string price = account.MonthlyCents is { } monthly
            ? account.CardFeeCents is > 0 and { } fee
                ? $"{Lkr(monthly + fee)} ({Lkr(monthly)} + {Lkr(fee)} card processing fee)"
                : Lkr(monthly)
            : "the monthly price";

        string paid = Date(account.AccessUntil);
        // Arms are tried top to bottom: a cancellation counts as still usable only while
        // AccessUntil lies in the future; pending with a recorded error, a lapsed cancellation
        // with an error, and any unlisted status with an error all land on the red failure arm,
        // and everything else ends on the ended message.
        return account.Status switch
        {
            "trialing"  => ("Your subscription",
                $"Free trial until {paid}. You will be charged {price} then.", "blue"),
            "active"    => ("Your subscription", $"Active. Next payment of {price} on {paid}.", "green"),
            "past_due"  => ("Your subscription",
                "Your last payment did not go through" + (account.LastError is null
                    ? "" : $" ({account.LastError})") + ". We will try again tomorrow, or add another "
                    + "card on ixralio.com.", "amber"),
            "canceled" when account.AccessUntil is { } until && until > DateTimeOffset.UtcNow
                => ("Your subscription",
                    $"Cancelled. You can use Ixralio until {paid}, and will not be charged again.",
                    "slate"),
            "pending" when account.LastError is null
                => ("Your subscription", "Taking your first payment…", "blue"),
            _ when account.LastError is not null
                => ("Your subscription",
                    $"Your payment did not go through ({account.LastError}). Add your payment details "
                        + "on ixralio.com to continue.", "red"),
            _ => ("Your subscription", "Your subscription has ended. Add your payment details on "
                + "ixralio.com to continue.", "red"),
        };
    }

    private static TimeZoneInfo Zone(string id)
    {
        // If the system does not know this zone id, dates fall back to UTC instead of throwing
        // while the class initialises.
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.Utc; }
    }

    /// <summary>
    /// A missing date becomes an empty string.
    /// </summary>
    private static string Date(DateTimeOffset? when)
        => when is { } moment
            ? TimeZoneInfo.ConvertTime(moment, Colombo).ToString("d MMMM yyyy", Culture)
            : "";

    /// <summary>
    /// Amounts are held in cents; dividing by 100m keeps decimal precision, and the format shows
    /// whole rupees with grouping, so 250000 becomes "LKR 2,500" and any cents are rounded away.
    /// </summary>
    internal static string Lkr(int amount) => "LKR " + (amount / 100m).ToString("#,##0", Culture);
}
