/*
 * Builds an earnings screen from one store read: today's date, the earnings entries, today's
 * appointment count and the currency code. RefreshAsync groups the entries by date into `days`,
 * and the other methods read that grouping. It then draws a headline card (Headline) and a card
 * with a chart or calendar view (ShowEarnings). Each change to the range, the view, the picked
 * column, the selected day or the calendar month clears that card and builds it again. Fields such
 * as range, pickedBucket, selected, viewMonth, growColumns and turn carry state from one build to
 * the next. The view and range choices are saved as database meta values and read back only on the
 * first load.
 */
using Ixralio.Core.Data;
using Ixralio.Windows.Pages;
using Ixralio.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CoreData = Ixralio.Core.Data;

namespace Ixralio.Windows.Pages;

/// <summary>What an earnings screen has to show of itself, by date and visit kind.</summary>
public sealed partial class EarningsPage : Page, IRefreshable
{
    /// <summary>
    /// A fixed culture for every date and amount label, so month names, weekday abbreviations and
    /// digit grouping do not follow the machine's settings. CopyVisits uses the invariant culture
    /// instead.
    /// </summary>
    static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-GB");

    /// <summary>
    /// TotalCents adds session and medicine fees over all of the day's entries, booking-fee entries
    /// (IsVisit false) included. Visits keeps the entries in the order the store returned them.
    /// </summary>
    sealed record Day(DateOnly Date, int TotalCents, List<EarningVisit> Visits);

    /// <summary>
    /// Keyed by the parsed VisitDate and replaced whole on each refresh. It holds only dates that
    /// have at least one entry, so a missing key means nothing was recorded on that day.
    /// </summary>
    Dictionary<DateOnly, Day> days = new();
    /// <summary>
    /// The same entries as a flat list, for the comparisons in Headline and Summary that filter by
    /// an arbitrary date window.
    /// </summary>
    List<EarningVisit> visits = new();
    string currency = "LKR";
    /// <summary>
    /// today comes from the store, not the clock. viewMonth is always the first of a month. Until
    /// the first load, viewMonth holds the default value that RefreshAsync tests for.
    /// </summary>
    DateOnly today, viewMonth, selected;
    /// <summary>
    /// Set to -1 or +1 by Move, read by Calendar to slide the new month in that direction, then
    /// reset to 0 there.
    /// </summary>
    int turn;                            // which way the month just moved

    /// <summary>A month's takings, by the kind of fee they came from.</summary>
    sealed record MonthTake(DateOnly Start, int Visits, long Session, long Medicine, long Booking)
    {
        /// <summary>
        /// Adds up to the same money as a Bucket's Total, but split three ways: visit session fees,
        /// all medicine fees, and session fees of the booking-fee entries.
        /// </summary>
        public long Total => Session + Medicine + Booking;
    }

    /// <summary>
    /// Offset counts months from today's month, so 0 is this month, -1 the one before and -2 the
    /// one before that. An offset of -1 in January gives December of the previous year.
    /// </summary>
    MonthTake MonthOf(int offset)
    {
        // Working from the first of the month means AddMonths never has to clamp a day such as the
        // 31st.
        var start = new DateOnly(today.Year, today.Month, 1).AddMonths(offset);
        // Ends on the day before the next month's first day, so it covers 28 to 31 days. Between
        // includes both ends.
        var list = Between(start, start.AddMonths(1).AddDays(-1));
        // Visits and Session count only IsVisit entries. Booking takes the session fees of the
        // other entries. Medicine is summed over every entry.
        return new MonthTake(start,
            list.Count(e => e.IsVisit),
            list.Where(e => e.IsVisit).Sum(e => (long)e.SessionFeeCents),
            list.Sum(e => (long)e.MedicineFeeCents),
            list.Where(e => !e.IsVisit).Sum(e => (long)e.SessionFeeCents));
    }

    /// <summary>
    /// Either "chart" or "calendar". Any other value would make ShowEarnings draw the calendar.
    /// </summary>
    string view = "chart";
    /// <summary>
    /// Period, Buckets, Summary and Columns all branch on this value.
    /// </summary>
    string range = "30d";   // "today", "7d", "30d", "3m", "12m" or "all"
    /// <summary>
    /// Null means nothing has been picked, and ChartView then falls back to the last column that
    /// has earnings. It is reset when the range changes, because an index into the old buckets
    /// means nothing in the new ones.
    /// </summary>
    int? pickedBucket;       // the column or day whose visits are listed below
    /// <summary>
    /// Columns reads this and clears it at once. Because of that, a rebuild caused by picking a
    /// column draws the bars at full height instead of growing them again.
    /// </summary>
    bool growColumns;        // grow this render, then settle when it re-draws for the picked one
    /// <summary>
    /// The array order is the order of the range buttons. It is also the list a saved range is
    /// checked against on load.
    /// </summary>
    static readonly (string Key, string Label)[] Ranges =
    {
        ("today", "Today"), ("7d", "7 days"), ("30d", "30 days"), ("3m", "3 months"),
        ("12m", "12 months"), ("all", "All time"),
    };

    /// <summary>
    /// One set of colours shared by the headline bar, the chart columns and the legend, so each fee
    /// kind looks the same everywhere.
    /// </summary>
    const string SessionColour = "#0F8A80";
    const string MedicineColour = "#8B7BE8";
    const string BookingColour = "#7FC8BF";

    public EarningsPage() => InitializeComponent();

    /// <summary>
    /// Every navigation to the page fetches fresh data. The firstLoad test in RefreshAsync keeps
    /// the chosen view, month and day across those visits.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e) => await RefreshAsync();

    public async Task RefreshAsync()
    {
        // Every value is read against the same `date`, so the earnings and the appointment count
        // describe the same day. Only the tuple elements taken from a variable or a member (date,
        // CurrencyCode) get names; the two method results stay Item2 (earnings) and Item3
        // (appointment count).
        var data = await App.Data(store =>
        {
            var date = store.Today;
            return (date, store.GetEarnings(date), store.CountAppointments(date), store.GetSettings().CurrencyCode);
        });

        // The screen opens once on a run of days, and not on every visit after that.
        var firstLoad = days.Count == 0 && viewMonth == default;

        today = data.date;
        currency = data.CurrencyCode;
        visits = data.Item2;
        // DateOf uses ParseExact, so an entry whose VisitDate is not in the yyyy-MM-dd form throws
        // a FormatException here and the refresh stops.
        days = data.Item2
            .GroupBy(v => DateOf(v))
            .ToDictionary(g => g.Key, g => new Day(g.Key, g.Sum(v => v.SessionFeeCents + v.MedicineFeeCents), g.ToList()));

        // If there are no earnings at all, days stays empty. viewMonth is still set below, so
        // later refreshes are not treated as first loads.
        if (firstLoad)
        {
            // The calendar opens on the current month with today selected.
            viewMonth = new DateOnly(today.Year, today.Month, 1);
            selected = today;
            // Without a database the saved choices are skipped and the field defaults stay.
            if (AppServices.Current.Database is { } database)
            {
                // The saved values are read inside App.Data, like the earnings read above.
                var (savedView, savedRange) = await App.Data(_ =>
                    (database.GetMeta("earnings_view"), database.GetMeta("earnings_range")));
                // Only the two known views are accepted. A null or unknown saved value leaves the
                // current view as it is.
                if (savedView is "chart" or "calendar") view = savedView;
                // A saved range is used only if it matches one of the keys in Ranges.
                if (Ranges.Any(option => option.Key == savedRange)) range = savedRange;
            }
        }

        // The page content is rebuilt from nothing on each refresh, in this order: header,
        // headline card, earnings card.
        Root.Children.Clear();
        Root.Children.Add(PageKit.Header("Earnings", "Income and appointment attendance based on recorded visits."));
        // Passing firstLoad as `arrive` makes the count-up and rise animations play only when the
        // screen is first opened.
        Root.Children.Add(Headline(data.Item3, firstLoad));

        // Columns grow in on the first load only. Later refreshes draw them straight at full
        // height.
        growColumns = firstLoad;
        earningsHost.Children.Clear();
        // No fade here, because the whole card is being replaced anyway.
        ShowEarnings(animate: false);
        // The host leaves the previous refresh's card before it joins the new one.
        if (earningsHost.Parent is Border previous) previous.Child = null;
        Root.Children.Add(new Border { Style = Ui.Style("Card"), Child = earningsHost });
    }

    /// <summary>
    /// A single panel, kept for the page's lifetime, so ShowEarnings can swap its children without
    /// rebuilding the card around it.
    /// </summary>
    readonly StackPanel earningsHost = new() { Spacing = 16 };

    /// <summary>
    /// Parsed again on each call rather than stored. A date in any other form throws a
    /// FormatException.
    /// </summary>
    static DateOnly DateOf(EarningVisit visit) =>
        DateOnly.ParseExact(visit.VisitDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    static string MonthName(DateOnly date) => date.ToString("MMMM", Culture);

    /// <summary>An amount in whole units of the currency.</summary>

    string Whole(long cents) => currency + " " + (cents / 100m).ToString("#,##0", Culture);

    /// <summary>The screen's picture of itself: last month gone, this month plotting its course, today.</summary>
    UIElement Headline(int appointmentsToday, bool arrive)
    {
        // Last month is gone and this one is still climbing, so the figure to lead
        // with is the month that has finished. Reporting September as a mere nine
        // days is an honest number and a badly told story.
        var thisMonth = MonthOf(0);
        // Headline compares the current month with the previous one and, when the previous month
        // is the headline, with the month before it.
        var lastMonth = MonthOf(-1);
        // The earliest day with any entry, or today when there are none. It keeps comparisons away
        // from months before recording began.
        var firstVisit = days.Count == 0 ? today : days.Keys.Min();
        // The previous month leads only when nothing has been earned this month yet. For example,
        // on the 2nd with nothing saved and 120,000 cents last month, the card reads "<month>
        // closed at".
        var closed = thisMonth.Total == 0 && lastMonth.Total > 0;
        var headline = closed ? lastMonth : thisMonth;
        string compared = null;
        if (closed)
        {
            // The month before last, to set the closed month against.
            var twoBack = MonthOf(-2);
            // Recording must have started by the first of that month, so a month that was only
            // partly recorded cannot make the rise look larger than it was.
            if (twoBack.Total > 0 && firstVisit <= twoBack.Start)
            {
                // Example: last month 150,000 cents against 120,000 gives 30,000 × 100 / 120,000 =
                // 25, shown as "Up 25%". Math.Round rounds a midpoint to the even number.
                var percent = (int)Math.Round((lastMonth.Total - twoBack.Total) * 100.0 / twoBack.Total);
                // Only rises of at least 1% are reported. A flat or falling result leaves compared
                // null and no badge is drawn.
                if (percent >= 1) compared = $"Up {percent}% on {MonthName(twoBack.Start)}";
            }
        }
        else
        {
            // The days this month has already passed are compared with last month's
            // same days, not its whole total.
            var soFarEnd = lastMonth.Start.AddDays(today.Day);
            // The window runs from the previous month's 1st to before Start + today.Day, so on the
            // 9th it covers the 1st to the 9th. The extra bound keeps it inside that month: on May
            // 31 the window would otherwise reach May 2, and it is cut at May 1.
            var priorSoFar = visits
                .Where(entry => DateOf(entry) >= lastMonth.Start && DateOf(entry) < soFarEnd
                    && DateOf(entry) < thisMonth.Start)
                .Sum(entry => (long)entry.SessionFeeCents + entry.MedicineFeeCents);
            // The same-days comparison also needs recording to reach back to the previous month's
            // first day.
            if (priorSoFar > 0 && firstVisit <= lastMonth.Start)
            {
                // Example: 60,000 cents so far this month against 50,000 on the same days last
                // month gives 20, shown as "Up 20%".
                var percent = (int)Math.Round((thisMonth.Total - priorSoFar) * 100.0 / priorSoFar);
                if (percent >= 1) compared = $"Up {percent}% on the same days of {MonthName(lastMonth.Start)}";
            }
        }
        // Totals of every earlier month that earned something. Months after the headline month,
        // such as an empty current month, are left out.
        var monthly = visits
            .GroupBy(e => new DateOnly(DateOf(e).Year, DateOf(e).Month, 1))
            .Where(group => group.Key < headline.Start)
            .Select(group => group.Sum(entry => (long)entry.SessionFeeCents + entry.MedicineFeeCents))
            .Where(cents => cents > 0)
            .ToList();
        // The record badge needs at least two earlier earning months, and the headline total must
        // beat each of them strictly. A tie is not a record.
        var record = headline.Total > 0 && monthly.Count >= 2 && monthly.All(m => headline.Total > m);
        // Booking fees are left out of the average. Example: session 90,000 + medicine 30,000 over
        // 8 visits gives 15,000 cents a visit. With no visits the average is 0 and its text is
        // dropped.
        var perVisit = headline.Visits > 0 ? (long)Math.Round((double)(headline.Session + headline.Medicine) / headline.Visits) : 0;
        var panel = new StackPanel { Padding = new Thickness(28, 26, 28, 28) };
        panel.Children.Add(new TextBlock
        {
            Text = closed ? MonthName(lastMonth.Start) + " closed at" : "Earned in " + MonthName(thisMonth.Start) + " so far",
            FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#475569"),
        });
        var amount = new TextBlock
        {
            FontSize = 44, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#0B7A70"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        // The whole-unit figure the count-up counts toward. It is capped at int.MaxValue before
        // the cast, so a very large long total cannot wrap to a negative number.
        var pounds = (int)Math.Min(int.MaxValue, Math.Round(headline.Total / 100.0));
        if (arrive)
        {
            // The count-up receives the rounded number and also Whole's final text. `format` gives
            // the intermediate frames the same currency prefix and digit grouping.
            Motion.CountUp(amount, pounds, Whole(headline.Total), 1300, delayMs: 200,
                format: n => currency + " " + n.ToString("#,##0", Culture));
        }
        else amount.Text = Whole(headline.Total);
        panel.Children.Add(amount);
        // The badge row is added only when there is a comparison or a record to show.
        if (compared is not null || record)
        {
            var say = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 14, 0, 0) };
            if (compared is not null) say.Children.Add(Win(compared, "trending-up"));
            if (record) say.Children.Add(Win("Best month yet", "trophy"));
            panel.Children.Add(say);
            // The badge row waits longer than the count-up's 200 ms delay before it rises.
            if (arrive) Motion.Rise(say, 6f, 420, delayMs: 1100, scaleFrom: 0.96f);
        }
        // Says "visit" for exactly one. The average part is added only when perVisit is above
        // zero.
        panel.Children.Add(new TextBlock
        {
            Text = headline.Visits.ToString("N0", Culture) + " "
                + (headline.Visits == 1 ? "visit" : "visits")
                + (perVisit > 0 ? " · " + Whole(perVisit) + " a visit on average" : ""),
            Style = Ui.Style("Muted"), Margin = new Thickness(0, 12, 0, 0),
        });
        // Where the money came from, in one picture rather than four labelled rows.
        if (headline.Total > 0)
        {
            // Session and medicine segments are always present. The booking segment is added only
            // when some money was taken at booking.
            var segments = new List<Glance.Part>
            {
                new("Session fees", headline.Session, SessionColour),
                new("Medicines", headline.Medicine, MedicineColour),
            };
            if (headline.Booking > 0) segments.Add(new Glance.Part("Taken at booking", headline.Booking, BookingColour));
            // The value formatter turns each segment's cents into whole-currency text.
            var bar = Glance.SegmentedBar(segments, value => Whole((long)value), true, arrive);
            bar.Margin = new Thickness(0, 24, 0, 0);
            // Gives screen readers a name for a bar that otherwise has no text.
            AutomationName(bar, "Where " + MonthName(headline.Start) + "'s earnings came from");
            panel.Children.Add(bar);
        }
        else panel.Children.Add(new TextBlock
        {
            Text = "Nothing has been recorded yet this month. Each visit you save adds to it.",
            Style = Ui.Style("Muted"), Margin = new Thickness(0, 24, 0, 0),
        });

        // The day rides beside it: what came in today and how many of today's
        // patients we actually met.
        var todayEntries = days.GetValueOrDefault(today)?.Visits ?? new List<EarningVisit>();
        // todays keeps only real visits. todayEntries also holds the entries for fees taken at
        // booking.
        var todays = todayEntries.Where(v => v.IsVisit).ToList();
        // Includes booking fees, because Day.TotalCents sums every entry of the day.
        var todayTotal = days.GetValueOrDefault(today)?.TotalCents ?? 0;
        // The session fees of today's booking-fee entries, reported separately in the text below.
        var counted = todayEntries.Sum(v => v.IsVisit ? 0 : v.SessionFeeCents);
        // Only visits that came from an appointment count toward what was collected at the
        // counter.
        var seen = todays.Where(v => v.FromAppointment).ToList();
        // OfType<string> drops the null phrases, so parts is an empty string when none apply. The
        // uncollected amount is floored at zero per visit: fees 5,000 with 3,000 paid adds 2,000,
        // while fees 2,000 with 2,500 paid adds 0 rather than -500.
        var parts = string.Join(" · ", new[]
        {
            seen.Count > 0 ? Display.Money(seen.Sum(v => v.CounterPaidCents ?? 0), currency) + " collected at the counter" : null,
            // What an insurer owes, shown beside what is in the till.
            seen.Sum(v => Math.Max(0, v.SessionFeeCents + v.MedicineFeeCents - (v.CounterPaidCents ?? 0))) is > 0 and var owed
                ? Display.Money(owed, currency) + " not collected" : null,
            counted > 0 ? "includes " + Display.Money(counted, currency) + " taken at booking" : null,
        }.OfType<string>());
        // The number of today's visits that came from an appointment, used by the meter below.
        var appts = todays.Count(v => v.FromAppointment);
        // Today is the best day of the month when it beats every earlier day that earned anything.
        var otherDays = days.Values.Where(day => day.Date >= thisMonth.Start && day.Date != today && day.TotalCents > 0).ToList();
        // Only days of this month, other than today, with earnings count. Today must beat each of
        // them strictly, and the badge needs at least one such day to exist.
        var bestDay = todayTotal > 0 && otherDays.Count > 0 && otherDays.All(day => todayTotal > day.TotalCents);

        var aside = new StackPanel { Padding = new Thickness(28, 26, 28, 28) };
        // A stretching column for the title and an auto-sized column for the badge, so the badge
        // sits on the right.
        var dayHead = new Grid { ColumnSpacing = 8 };
        dayHead.ColumnDefinitions.Add(new ColumnDefinition());
        dayHead.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        dayHead.Children.Add(new TextBlock
        {
            Text = "Today", FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#475569"), VerticalAlignment = VerticalAlignment.Center,
        });
        if (bestDay)
        {
            var badge = Win("Best day this month", "trophy", small: true);
            Grid.SetColumn(badge, 1);
            dayHead.Children.Add(badge);
            if (arrive) Motion.Rise(badge, 6f, 420, delayMs: 1100, scaleFrom: 0.96f);
        }
        aside.Children.Add(dayHead);
        // The amount is shown when there is any money or any visit. A day with only booking fees
        // therefore shows its amount with "0 visits".
        if (todayTotal > 0 || todays.Count > 0)
        {
            var amountToday = new TextBlock
            {
                FontSize = 30, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#10233C"),
                Margin = new Thickness(0, 4, 0, 0),
            };
            if (arrive)
            {
                // The same count-up as the headline amount, for today's total.
                Motion.CountUp(amountToday, (int)Math.Round(todayTotal / 100.0), Whole(todayTotal),
                    1300, delayMs: 200, format: n => currency + " " + n.ToString("#,##0", Culture));
            }
            else amountToday.Text = Whole(todayTotal);
            aside.Children.Add(amountToday);
            aside.Children.Add(new TextBlock
            {
                Text = todays.Count.ToString("N0", Culture) + " " + (todays.Count == 1 ? "visit" : "visits") + ", appointments and walk-ins",
                FontSize = 14, Foreground = Ui.Brush("#475569"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
        }
        else aside.Children.Add(new TextBlock
        {
            Text = "Nothing recorded yet", FontSize = 20, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#64748B"), Margin = new Thickness(0, 4, 0, 0),
        });
        // The day's appointments, too: how many of them were actually seen.
        if (appointmentsToday > 0)
        {
            // Fills to appts out of the day's booked appointments. It is drawn only when something
            // was booked.
            var meter = Glance.Meter(
                appts, appointmentsToday, "info",
                "Share of today's appointments seen");
            meter.Margin = new Thickness(0, 20, 0, 0);
            aside.Children.Add(meter);
            aside.Children.Add(new TextBlock
            {
                Text = appts.ToString("N0") + " of " + appointmentsToday.ToString("N0")
                    + " booked " + (appointmentsToday == 1 ? "patient" : "patients") + " seen",
                FontSize = 14, Foreground = Ui.Brush("#475569"), Margin = new Thickness(0, 8, 0, 0),
            });
        }
        else aside.Children.Add(new TextBlock
        {
            Text = "No appointments booked for today.", Style = Ui.Style("Muted"),
            Margin = new Thickness(0, 20, 0, 0),
        });
        // parts is known to be non-empty here, so taking parts[0] and the slice after it cannot
        // fail. Only the first letter is raised.
        if (parts != "")
            aside.Children.Add(new TextBlock
            {
                Text = char.ToUpperInvariant(parts[0]) + parts[1..],
                FontSize = 13, LineHeight = 20, Foreground = Ui.Brush("#64748B"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0),
            });
        // The note appears when any visit recorded today is still pending.
        if (todays.Any(v => v.Pending))
        {
            var note = PageKit.Note(
                "Visits recorded on this PC count straight away. Medicine fees are confirmed by ixralio.com when they sync.", "", "amber");
            note.Margin = new Thickness(0, 14, 0, 0);
            aside.Children.Add(note);
        }

        // Side, stacked with the aside's own border moved to match.
        var zone = new Border
        {
            Background = Ui.Brush("#F6F9FC"), BorderBrush = Ui.Brush("#D3DFEC"),
            Child = aside,
        };
        // Two columns and two rows, so the today panel can sit either beside the month panel or
        // below it.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(panel);
        grid.Children.Add(zone);
        // At 820 pixels or wider, the today panel goes into the 340-pixel right column with a
        // border on its left. Narrower, that column's width becomes 0 and the panel moves under
        // the month panel with a border on top. The rounded corners follow the card edge it ends
        // up on.
        void Measure(double width)
        {
            var wide = width >= 820;
            grid.ColumnDefinitions[1].Width = new GridLength(wide ? 340 : 0);
            Grid.SetColumn(zone, wide ? 1 : 0);
            Grid.SetRow(zone, wide ? 0 : 1);
            zone.BorderThickness = wide ? new Thickness(Ui.Hair, 0, 0, 0) : new Thickness(0, Ui.Hair, 0, 0);
            zone.CornerRadius = wide ? new CornerRadius(0, 5, 5, 0) : new CornerRadius(0, 0, 5, 5);
        }
        // Starts in the wide layout until the first SizeChanged reports the real width.
        Measure(1200);

        var host = new Border { Style = Ui.Style("Card"), Padding = new Thickness(0), Child = grid };
        // Each resize runs Measure again on the grid and aside captured above.
        host.SizeChanged += (_, e) => Measure(e.NewSize.Width);
        AutomationName(host, "Earnings at a glance");
        return host;
    }

    static void AutomationName(UIElement element, string name) =>
        AutomationProperties.SetName(element, name);

    /// <summary>A badge worth the screen devoting itself to, from the record beside it.</summary>
    static Border Win(string text, string icon, bool small = false)
    {
        var inner = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = small ? 4 : 6,
        };
        inner.Children.Add(Glance.Icon(icon, small ? 13 : 15, "#065F46"));
        inner.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = small ? 12 : 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#065F46"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Left alignment keeps the badge as wide as its text inside stretching panels.
        return new Border
        {
            Background = Ui.Brush("#ECFDF5"),
            BorderBrush = Ui.Brush("#A7F3D0"),
            BorderThickness = new Thickness(Ui.Hair),
            CornerRadius = new CornerRadius(small ? 11 : 15),
            Padding = small ? new Thickness(9, 2, 10, 3) : new Thickness(11, 4, 13, 5),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = inner,
        };
    }

    // Earnings views.

    void ShowEarnings(bool animate = true)
    {
        // ShowEarnings runs again after the view switch, a range change, a column click, a day
        // click, a calendar move and a refresh. Each run clears and rebuilds the toolbar and the
        // view.
        earningsHost.Children.Clear();

        var toolbar = new Grid { ColumnSpacing = 12 };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition());
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The tile's icon and colour follow the current view.
        toolbar.Children.Add(new Border
        {
            Style = Ui.Style("IconTile"),
            Background = Ui.Back(view == "chart" ? "teal" : "violet"),
            Child = Ui.Icon(view == "chart" ? "\uE9D2" : "\uE787", 16, Ui.Fore(view == "chart" ? "teal" : "violet")),
        });

        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock { Text = view == "chart" ? "Earnings over time" : "Earnings calendar", Style = Ui.Style("SectionTitle") });
        words.Children.Add(new TextBlock
        {
            Text = view == "chart" ? "Choose a period, then a column to see the visits behind it."
                                   : "Pick a day to see its total and the visits that contributed to it.",
            Style = Ui.Style("SectionHint"),
            TextWrapping = TextWrapping.Wrap,
        });
        Grid.SetColumn(words, 1);
        toolbar.Children.Add(words);

        // Switching view turns growColumns on so the chart grows in, saves the choice, and
        // rebuilds with the fade.
        var switcher = PageKit.Segments(new[] { ("chart", "Chart", "\uE9D2"), ("calendar", "Calendar", "\uE787") },
            view, chosen =>
            {
                view = chosen;
                growColumns = true;
                Remember("earnings_view", view);
                ShowEarnings();
            });
        switcher.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(switcher, 2);
        toolbar.Children.Add(switcher);
        earningsHost.Children.Add(toolbar);

        // Any view other than "chart" gets the calendar.
        var view2 = view == "chart" ? ChartView() : Calendar();
        earningsHost.Children.Add(view2);
        // What appears where something was fades in.
        if (animate) Motion.Rise(view2);
    }

    /// <summary>
    /// async void, so nothing waits for the save and the rebuild goes ahead at once. Without a
    /// database nothing is saved.
    /// </summary>
    static async void Remember(string key, string value)
    {
        if (AppServices.Current.Database is { } database)
            await App.Data(_ => database.SetMeta(key, value));
    }

    /// <summary>The first and last days a period covers.</summary>
    (DateOnly From, DateOnly To) Period(string period)
    {
        // Every period ends today and includes both ends.
        DateOnly from;
        switch (period)
        {
            case "today": from = today; break;
            // Today minus 6 gives seven days counting today. "30d" likewise gives thirty.
            case "7d": from = today.AddDays(-6); break;
            case "30d": from = today.AddDays(-29); break;
            // This week's Monday minus 84 days is twelve weeks earlier, so Buckets can draw 13
            // weeks that start on a Monday and end with the current week.
            case "3m": from = WeekStart(today).AddDays(-84); break;
            // The first of the month 11 months back, which gives twelve calendar months counting
            // this one.
            case "12m": from = new DateOnly(today.Year, today.Month, 1).AddMonths(-11); break;
            // "all" and any other key start at the earliest recorded day, or at today when nothing
            // is recorded.
            default: from = days.Count > 0 ? days.Keys.Min() : today; break;
        }
        return (from, today);
    }

    /// <summary>
    /// Monday-based. Sunday (0) becomes (0 + 6) % 7 = 6 and goes back six days. Monday (1) becomes
    /// 0 and stays put.
    /// </summary>
    internal static DateOnly WeekStart(DateOnly date) => date.AddDays(-(((int)date.DayOfWeek + 6) % 7));

    /// <summary>Every visit recorded between two days, oldest first.</summary>
    List<EarningVisit> Between(DateOnly from, DateOnly to) =>
        days.Where(pair => pair.Key >= from && pair.Key <= to)
            .OrderBy(pair => pair.Key)
            .SelectMany(pair => pair.Value.Visits)
            .ToList();

    /// <summary>The groups a period is drawn as, one for each column.</summary>
    List<Bucket> Buckets()
    {
        // Each branch returns at least one bucket, except "today", which has one bucket per entry
        // and can be empty.
        var (from, to) = Period(range);
        switch (range)
        {
            // One day is a chronological list, not a day with hours nobody records.
            case "today":
                // Each of today's entries becomes its own column, newest first, by reversing the
                // day's stored order. The label is the text before the first space of the patient
                // name, which is the whole name when it has no space.
                return Between(today, today)
                    .AsEnumerable().Reverse()
                    .Select(visit => new Bucket(
                        visit.PatientName.Split(' ')[0],
                        visit.PatientName, new List<EarningVisit> { visit }))
                    .ToList();
            // A week or a month is a day each.
            case "7d":
            case "30d":
                // One bucket per day from `from` to today inclusive, so 7 or 30 buckets. Days with
                // nothing recorded get an empty list, and today's column is marked Current.
                return Enumerable.Range(0, to.DayNumber - from.DayNumber + 1)
                    .Select(i => from.AddDays(i))
                    .Select(date => new Bucket(
                        range == "7d" ? date.ToString("ddd d", Culture) : date.Day.ToString(Culture),
                        date.ToString("dddd, d MMMM yyyy", Culture),
                        days.GetValueOrDefault(date)?.Visits ?? new List<EarningVisit>(),
                        Current: date == today))
                    .ToList();
            // The last three months at a glance, as a week each.
            case "3m":
                // Thirteen weekly buckets, each from a Monday to the following Sunday. The last
                // one is the current week, even though it is not finished.
                return Enumerable.Range(0, 13)
                    .Select(i => from.AddDays(7 * i))
                    .Select(start => new Bucket(
                        start.ToString("d MMM", Culture),
                        "Week of " + start.ToString("d MMMM yyyy", Culture),
                        Between(start, start.AddDays(6)),
                        Current: start == WeekStart(today)))
                    .ToList();
        }

        // A month, unless "all time" reaches back far enough that they would
        // stop being readable.
        var first = new DateOnly(from.Year, from.Month, 1);
        // The months from `first` through today's month, counting both. Example: January to March
        // of the same year gives 0 × 12 + 2 + 1 = 3. For "12m" this is always 12.
        var months = (today.Year - first.Year) * 12 + (today.Month - first.Month) + 1;
        // Only "all time" can switch to one bucket per calendar year, and only beyond 36 months.
        if (range == "all" && months > 36)
            return Enumerable.Range(first.Year, today.Year - first.Year + 1)
                .Select(year => new Bucket(
                    year.ToString(Culture), year.ToString(Culture),
                    Between(new DateOnly(year, 1, 1), new DateOnly(year, 12, 31)),
                    Current: year == today.Year))
                .ToList();

        // Monthly labels gain a two-digit year once there are more than 12 months, so the same
        // month name in different years can be told apart.
        return Enumerable.Range(0, months)
            .Select(i => first.AddMonths(i))
            .Select(month => new Bucket(
                month.ToString(months > 12 ? "MMM yy" : "MMM", Culture),
                month.ToString("MMMM yyyy", Culture),
                Between(month, month.AddMonths(1).AddDays(-1)),
                Current: month.Year == today.Year && month.Month == today.Month))
            .ToList();
    }

    // A day, a week or a month of visits, drawn in the two kinds of fee the
    // practice is paid by.

    /// <summary>One column of the chart, and the visits behind it.</summary>
    internal sealed record Bucket(string Label, string Title, List<EarningVisit> Visits, bool Current = false)
    {
        /// <summary>
        /// Unlike MonthTake.Session, this includes the session fees of booking-fee entries, so
        /// money taken at booking shows as session fees in the chart.
        /// </summary>
        public long Session => Visits.Sum(visit => (long)visit.SessionFeeCents);
        public long Medicine => Visits.Sum(visit => (long)visit.MedicineFeeCents);
        public long Total => Session + Medicine;
    }

    // Drawn with no chart library, which would turn six columns and two
    // legend dots into a referenced package nobody can trace a line through.

    UIElement ChartView()
    {
        var content = new StackPanel { Spacing = 18 };

        // The buckets and the flat entry list come from the same period. The flat list feeds the
        // copy button, the summary and the list under today's columns.
        var buckets = Buckets();
        var (from, to) = Period(range);
        var inRange = Between(from, to);

        var controls = new Grid { ColumnSpacing = 12 };
        controls.ColumnDefinitions.Add(new ColumnDefinition());
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A new range clears the picked column, grows the new columns, saves the choice and
        // rebuilds.
        controls.Children.Add(Left(PageKit.Segments(
            Ranges.Select(option => (option.Key, option.Label, (string?)null)).ToArray(),
            range, chosen => { range = chosen; pickedBucket = null; growColumns = true; Remember("earnings_range", range); ShowEarnings(); })));

        var legend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, VerticalAlignment = VerticalAlignment.Center };
        legend.Children.Add(Legend("Session fees", SessionColour));
        legend.Children.Add(Legend("Medicine fees", MedicineColour));

        // A copy for a spreadsheet.
        var copy = new Button
        {
            Style = Ui.Style("IconButton"), Width = 32, Height = 32,
            Content = new LucideIcon { Glyph = "\uE8C8", FontSize = 13 },
            IsEnabled = inRange.Count > 0,
        };
        ToolTipService.SetToolTip(copy, "Copy these visits and their fees, to paste into a spreadsheet");
        AutomationProperties.SetName(copy, "Copy the visits in this period");
        // The click copies the list that existed when the chart was drawn.
        copy.Click += (_, _) => CopyVisits(inRange, copy);
        legend.Children.Add(copy);

        Grid.SetColumn(legend, 1);
        controls.Children.Add(legend);
        content.Children.Add(controls);

        content.Children.Add(Summary(inRange, from, to));

        // Only "today" can produce no buckets. Returning here keeps Columns from calling Max on an
        // empty list, which throws.
        if (range == "today" && buckets.Count == 0)
        {
            content.Children.Add(Quiet("No visits recorded today yet. Each visit shows here as its own column once it is saved."));
            return content;
        }
        // Other ranges still draw their empty columns as stubs under this line.
        if (inRange.Count == 0)
            content.Children.Add(Quiet("Nothing was recorded in this period."));

        // Unless a column was picked, the last one with earnings is shown.
        var currentIndex = buckets.FindLastIndex(bucket => bucket.Total > 0);
        // Example: with 30 day buckets and nothing picked, if the last day with earnings is index
        // 27, that column is shown. With no earnings anywhere, the last column is shown. The clamp
        // keeps a stale pick inside the list.
        var index = Math.Clamp(pickedBucket ?? (currentIndex >= 0 ? currentIndex : buckets.Count - 1), 0, Math.Max(0, buckets.Count - 1));
        content.Children.Add(Columns(buckets, index));
        // For "today" the list shows every entry in the period. Otherwise it shows the picked
        // column's visits under that column's title.
        content.Children.Add(range == "today"
            ? VisitList("Today's visits", inRange)
            : VisitList(buckets[index].Title, buckets[index].Visits));
        return content;
    }

    static FrameworkElement Left(FrameworkElement element)
    {
        element.HorizontalAlignment = HorizontalAlignment.Left;
        return element;
    }

    static TextBlock Quiet(string text) => new() { Text = text, Style = Ui.Style("Muted") };

    static StackPanel Legend(string text, string colour) => new()
    {
        Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2), Background = Ui.Brush(colour), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = text, FontSize = 12.5, Foreground = Ui.Brush("#5B6F86"), VerticalAlignment = VerticalAlignment.Center },
        },
    };

    /// <summary>Copies the visits behind the picture as tab-separated rows.</summary>
    void CopyVisits(List<EarningVisit> list, Button button)
    {
        // Tabs and line breaks inside a field become spaces, so a name or reason cannot split a
        // row or add a column.
        static string Cell(string value) => value.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        // Two decimals with a point and no grouping, whatever the culture. Example: 123456 cents
        // becomes "1234.56".
        static string Amount(int cents) => (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);

        var text = new System.Text.StringBuilder("Date\tPatient\tReason\tType\tSession fee\tMedicine fee\tTotal\n");
        foreach (var visit in list)
        {
            // Entries that are not visits are marked "Fee at booking". The others are marked by
            // whether they came from an appointment.
            text.Append(visit.VisitDate).Append('\t')
                .Append(Cell(visit.PatientName)).Append('\t')
                .Append(Cell(visit.Reason)).Append('\t')
                .Append(!visit.IsVisit ? "Fee at booking" : visit.FromAppointment ? "Appointment" : "Walk-in").Append('\t')
                .Append(Amount(visit.SessionFeeCents)).Append('\t')
                .Append(Amount(visit.MedicineFeeCents)).Append('\t')
                .Append(Amount(visit.SessionFeeCents + visit.MedicineFeeCents)).Append('\n');
        }

        // The global:: prefix is needed because, inside Ixralio.Windows.Pages, a bare `Windows`
        // would resolve to the Ixralio.Windows namespace.
        var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(text.ToString());
        global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);

        // The new tooltip and icon confirm the copy. They stay until the next rebuild replaces the
        // button.
        ToolTipService.SetToolTip(button, $"Copied {list.Count} {(list.Count == 1 ? "visit" : "visits")}. Paste into a spreadsheet.");
        button.Content = new LucideIcon { Glyph = "\uE73E", FontSize = 13, Foreground = Ui.Brush("#047857") };
    }

    /// <summary>What the period brought in as one number, and how the last compared.</summary>
    UIElement Summary(List<EarningVisit> inRange, DateOnly from, DateOnly to)
    {
        var total = inRange.Sum(visit => (long)visit.SessionFeeCents + visit.MedicineFeeCents);
        // The period's length in days, both ends included.
        var days2 = to.DayNumber - from.DayNumber + 1;
        // A window of the same length that ends the day before `from`. For "7d" that is today-13
        // through today-7. For "3m" the length runs from 85 to 91 days depending on the weekday.
        var previousFrom = from.AddDays(-days2);

        (string Spoken, string Previous) compared;
        // "all" has no earlier window, so Previous is null and no comparison is drawn.
        switch (range)
        {
            case "today": compared = ("today", "yesterday"); break;
            case "7d": compared = ("the last 7 days", "the 7 days before"); break;
            case "30d": compared = ("the last 30 days", "the 30 days before"); break;
            case "3m": compared = ("the last 3 months", "the 3 months before"); break;
            case "12m": compared = ("the last 12 months", "the 12 months before"); break;
            default: compared = ("all time", null); break;
        }
        var (spoken, previous) = compared;

        // Every cell sits at the same height on its own centre line, so the
        // pounds, what they are for and the tidings agree wherever one wraps.
        static Grid Cell(FrameworkElement element)
        {
            element.VerticalAlignment = VerticalAlignment.Center;
            return new Grid { Height = 32, Children = { element } };
        }

        // Shadows the class-level Quiet inside Summary, with a larger font to fit the row.
        static TextBlock Quiet(string text) => new() { Text = text, FontSize = 14, Foreground = Ui.Brush("#64748B") };

        // A wrap panel lets the cells drop to a new line when the card is narrow.
        var row = new WrapPanel { HorizontalSpacing = 10, VerticalSpacing = 4 };
        var labels = new TextBlock();
        labels.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = Whole(total), FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#10233C") });
        labels.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "  in " + spoken, FontSize = 14, Foreground = Ui.Brush("#475569") });
        row.Children.Add(Cell(labels));

        if (previous != null)
        {
            // The movement, when there is any to call it.
            var prior = visits.Where(visit => { var date = DateOf(visit); return date >= previousFrom && date < from; })
                .Sum(visit => (long)visit.SessionFeeCents + visit.MedicineFeeCents);
            // As in Headline, no comparison is made unless recording had started by the first day
            // of the earlier window.
            var firstVisit = days.Count == 0 ? today : days.Keys.Min();
            // Both conditions are needed: with nothing earned in the earlier window the percentage
            // would divide by zero.
            if (prior > 0 && firstVisit <= previousFrom)
            {
                // Example: 90,000 cents now against 120,000 before gives -25, shown as "Down 25%
                // on the 7 days before". Zero reads "Same as". Only a rise gets the green badge.
                var percent = (int)Math.Round(100.0 * (total - prior) / prior);
                row.Children.Add(Cell(percent <= 0
                    ? Quiet(percent == 0 ? "Same as " + previous : $"Down {-percent}% on {previous}")
                    : Win($"Up {percent}% on {previous}", "trending-up", small: true)));
            }
        }

        // Only real visits are counted. Booking-fee entries are left out.
        var count = inRange.Count(visit => visit.IsVisit);
        if (count > 0)
            row.Children.Add(Cell(Quiet("·   " + count.ToString("N0", Culture) + " " + (count == 1 ? "visit" : "visits"))));

        // For the longer periods, the single best day, so a very busy Tuesday is not
        // something only the person who had it can say how busy it was.
        var peak = days.Values.Where(day => day.Date >= from && day.Date <= to && day.TotalCents > 0)
            .OrderByDescending(day => day.TotalCents).FirstOrDefault();
        // The best day is left out for "today", where it could only be today itself.
        if (range != "today" && peak != null)
            row.Children.Add(Cell(Quiet("·   Best day " + Whole(peak.TotalCents) + ", " + peak.Date.ToString("ddd d MMM", Culture))));
        return row;
    }

    /// <summary>One column per day, weeks or months, with two segments in each.</summary>
    Grid Columns(List<Bucket> buckets, int picked)
    {
        // At least 1, so the height arithmetic never divides by zero when every bucket is empty.
        var max = Math.Max(1, buckets.Max(bucket => bucket.Total));
        const double plot = 180;

        // Long periods label only every few columns, so the labels stay legible.
        var markEvery = (int)Math.Ceiling(buckets.Count / 16.0);

        // Slimmer when there are many; every column still gets its own room.
        var grid = new Grid { ColumnSpacing = buckets.Count > 20 ? 3 : 8 };

        // Read once and cleared, so only this render grows its columns and any rebuild after it
        // draws them still.
        var animate = growColumns;
        growColumns = false;
        for (var index = 0; index < buckets.Count; index++)
        {
            // A for loop has one shared index variable, so the click handler captures this copy
            // instead. Otherwise every column would see the final index.
            var slot = index;
            var bucket = buckets[index];

            // Equal star widths give each bucket the same share of the row.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, MaxWidth = 46 };

            // A 3-pixel stub for empty buckets.
            if (bucket.Total == 0)
            {
                // An empty day is a small light stub, so the eye can tell it from
                // one that was worked.
                stack.Children.Add(new Border
                {
                    Height = 3, Background = Ui.Brush("#E3EAF2"), CornerRadius = new CornerRadius(2),
                });
            }
            else
            {
                // Heights scale to the largest bucket across the 180-pixel plot. Example: with a
                // largest total of 200,000, a session amount of 50,000 is 45 pixels high.
                var medicineRatio = bucket.Medicine / (double)max * plot;
                var sessionRatio = bucket.Session / (double)max * plot;

                // Medicine sits on top of session. Each segment is at least 3 pixels high, so a
                // small amount stays visible even if the column then ends up slightly taller than
                // its share.
                if (bucket.Medicine > 0)
                    stack.Children.Add(new Border
                    {
                        Height = Math.Max(3, medicineRatio),
                        Background = Ui.Brush(MedicineColour),
                        CornerRadius = new CornerRadius(4, 4, bucket.Session > 0 ? 0 : 0, 0),
                    });
                // The session segment has rounded top corners only when no medicine segment sits
                // above it.
                if (bucket.Session > 0)
                    stack.Children.Add(new Border
                    {
                        Height = Math.Max(3, sessionRatio),
                        Background = Ui.Brush(SessionColour),
                        CornerRadius = new CornerRadius(
                            bucket.Medicine > 0 ? 0 : 4, bucket.Medicine > 0 ? 0 : 4, 0, 0),
                    });

                // The growth target is the sum of the segment heights actually drawn. Each column
                // starts 18 ms after the previous one, and the delay stops growing after the 20th
                // column, at 360 ms.
                if (animate)
                    Motion.Grow(stack, (bucket.Medicine > 0 ? Math.Max(3, medicineRatio) : 0) + (bucket.Session > 0 ? Math.Max(3, sessionRatio) : 0), 520, Math.Min(index, 20) * 18);
            }

            // Three rows: 18 pixels for the amount above the bar, the 180-pixel plot, and 16
            // pixels for the axis label.
            var cell = new Grid { RowSpacing = 6 };
            cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(plot) });
            cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });

            // Amounts are printed above bars only when there are at most 14 columns.
            if (buckets.Count <= 14 && bucket.Total > 0)
                cell.Children.Add(new TextBlock
                {
                    Text = ((decimal)bucket.Total / 100).ToString("#,##0", Culture),
                    FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.Brush("#334862"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    TextTrimming = TextTrimming.Clip,
                });

            Grid.SetRow(stack, 1);
            cell.Children.Add(stack);

            // Example: 30 buckets give markEvery = ceil(30 / 16) = 2, so slots 0, 2, …, 28 are
            // labelled. With 16 or fewer buckets, every column is labelled.
            if (slot % markEvery == 0 || (slot == buckets.Count - 1 && markEvery == 1))
            {
                var mark = new TextBlock
                {
                    Text = bucket.Label,
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = Ui.Brush(bucket.Current ? "#185791" : "#8A9BB0"),
                    FontWeight = bucket.Current ? FontWeights.Bold : FontWeights.Normal,
                };
                Grid.SetRow(mark, 2);
                cell.Children.Add(mark);
            }

            // Today's columns are single visits, so none of them is shown as picked.
            var picked_ = range != "today" && slot == picked;
            var select = new Button
            {
                Content = cell,
                Padding = new Thickness(0, 4, 0, 4),
                MinWidth = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = Ui.Brush(picked_ ? "#EEF5FC" : "#00FFFFFF"),
                BorderBrush = Ui.Brush(picked_ ? "#C9DDF1" : "#00FFFFFF"),
                CornerRadius = new CornerRadius(4),
            };
            // Per-button hover and pressed colours, so a highlighted column keeps its look
            // consistent.
            select.Resources["ButtonBackgroundPointerOver"] = Ui.Brush("#F3F8FD");
            select.Resources["ButtonBackgroundPressed"] = Ui.Brush("#E6F0FA");
            // The tooltip, and the accessible name built from it, give the title and the total.
            // The fee split is added when there is money, and a visit count is added outside
            // "today".
            var detail = bucket.Title + "\n" + Display.Money(bucket.Total, currency)
                + (bucket.Total > 0 ? "\nSession " + Display.Money(bucket.Session, currency) + " · Medicine " + Display.Money(bucket.Medicine, currency) : "")
                + (range != "today" ? $"\n{bucket.Visits.Count(v => v.IsVisit)} {(bucket.Visits.Count(v => v.IsVisit) == 1 ? "visit" : "visits")}" : "");
            ToolTipService.SetToolTip(select, detail);
            AutomationProperties.SetName(select, detail.Replace('\n', ' '));
            // In "today" a column is one entry, so a click opens that patient's page. Elsewhere
            // the click records the pick and rebuilds without the fade.
            select.Click += (_, _) =>
            {
                if (range == "today") ShellPage.Current?.Open(typeof(PatientPage), bucket.Visits[0].PatientLocalId);
                else { pickedBucket = slot; ShowEarnings(animate: false); }
            };
            Grid.SetColumn(select, slot);
            grid.Children.Add(select);
        }
        return grid;
    }

    // The month's earnings, with the figures worth seeing on every day.

    UIElement Calendar()
    {
        var content = new StackPanel { Spacing = 16 };

        // The earliest month with records, or the viewed month when there are none. The previous
        // button is disabled once it is reached.
        var firstMonth = days.Count == 0 ? viewMonth : new DateOnly(days.Keys.Min().Year, days.Keys.Min().Month, 1);
        var currentMonth = new DateOnly(today.Year, today.Month, 1);
        // Sums every day of the viewed month, booking fees included.
        var monthTotal = days.Where(d => d.Key.Year == viewMonth.Year && d.Key.Month == viewMonth.Month).Sum(d => d.Value.TotalCents);

        var bar = new Grid { ColumnSpacing = 8 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var previous = new Button { Style = Ui.Style("IconButton"), Content = Ui.Icon("\uE76B", 12), IsEnabled = viewMonth > firstMonth };
        ToolTipService.SetToolTip(previous, "Previous month");
        previous.Click += (_, _) => Move(-1);

        // Months after today's month cannot be opened.
        var next = new Button { Style = Ui.Style("IconButton"), Content = Ui.Icon("\uE76C", 12), IsEnabled = viewMonth < currentMonth };
        ToolTipService.SetToolTip(next, "Next month");
        next.Click += (_, _) => Move(1);

        var heading = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        heading.Children.Add(new TextBlock { Text = viewMonth.ToString("MMMM yyyy", Culture), Style = Ui.Style("SectionTitle"), HorizontalAlignment = HorizontalAlignment.Center });
        heading.Children.Add(new TextBlock { Text = "Month total " + Display.Money(monthTotal, currency), Style = Ui.Style("Caption"), HorizontalAlignment = HorizontalAlignment.Center });

        bar.Children.Add(previous);
        Grid.SetColumn(heading, 1);
        bar.Children.Add(heading);
        Grid.SetColumn(next, 2);
        bar.Children.Add(next);
        content.Children.Add(bar);

        // The grid itself: a header row, then one per week, seven day cells each.
        var grid = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
        for (var c = 0; c < 7; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var header = new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var c = 0; c < 7; c++)
        {
            var label = new TextBlock { Text = header[c], Style = Ui.Style("SectionLabel"), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
            Grid.SetColumn(label, c);
            grid.Children.Add(label);
        }

        // The Monday on or before the 1st, using the same formula as WeekStart. Leading cells
        // belong to the previous month.
        var monday = viewMonth.AddDays(-(((int)viewMonth.DayOfWeek + 6) % 7));
        // Example: a 31-day month starting on a Wednesday (offset 2) needs ceil(33 / 7) = 5 rows.
        // A 28-day month starting on a Monday needs 4.
        var weeks = (int)Math.Ceiling((DateTime.DaysInMonth(viewMonth.Year, viewMonth.Month) + ((int)viewMonth.DayOfWeek + 6) % 7) / 7.0);
        for (var w = 0; w < weeks; w++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var d = 0; d < 7; d++)
            {
                var date = monday.AddDays(w * 7 + d);
                // Days from the next or previous month are drawn muted. They can still be clicked
                // if they are not after today.
                var cell = DayCell(date, date.Month == viewMonth.Month);
                Grid.SetRow(cell, w + 1);
                Grid.SetColumn(cell, d);
                grid.Children.Add(cell);

                // The month slides in the way it was moved, and this is what a new
                // render is: the cells of the one being left were torn down with
                // it, so these do not pile up on the animations still running.
                if (turn != 0) Motion.Slide(cell, turn * 14);
            }
        }
        // The title slides in with the month.
        if (turn != 0) Motion.Slide(heading, turn * 10);
        // Cleared so that a later rebuild, such as a day click, does not slide the grid again.
        turn = 0;
        content.Children.Add(grid);

        // The list follows `selected`, which can be a day from a neighbouring month picked in the
        // grid.
        var selectedHeading = selected.ToString("dddd, d MMMM yyyy", Culture);
        content.Children.Add(VisitList(selectedHeading, days.GetValueOrDefault(selected)?.Visits ?? new List<EarningVisit>()));
        return content;
    }

    FrameworkElement DayCell(DateOnly date, bool inMonth)
    {
        // A missing entry means nothing was recorded on that date.
        var day = days.GetValueOrDefault(date);
        var isSelected = date == selected;
        var isToday = date == today;

        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock
        {
            Text = date.Day.ToString(Culture), FontWeight = isToday ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = Ui.Brush(!inMonth ? "#B8C4D2" : isToday ? "#185791" : "#0F2C48"),
        });
        // No record shows a single space, which keeps the cell height. A record with a zero total
        // shows a dash. Otherwise the amount is shown with the currency code and its space removed
        // from Display.Money's text.
        stack.Children.Add(new TextBlock
        {
            Text = day == null || day.TotalCents == 0 ? (day == null ? " " : "–") : Display.Money(day.TotalCents, currency).Replace(currency + " ", ""),
            FontSize = 12, Foreground = Ui.Brush(day != null && day.TotalCents > 0 ? SessionColour : "#8A9BB0"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        // Days after today are disabled. Days with earnings and the selected day get their own
        // background.
        var button = new Button
        {
            Content = stack, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 8, 10, 8), MinHeight = 56,
            Background = Ui.Brush(isSelected ? "#E6F0FA" : day != null && day.TotalCents > 0 ? "#F3FAF8" : "#FFFFFF"),
            BorderBrush = Ui.Brush(isSelected ? "#1F6DB5" : "#E3EAF2"),
            IsEnabled = date <= today,
        };
        ToolTipService.SetToolTip(button, date.ToString("dddd d MMMM", Culture) + ": " + Display.Money(day?.TotalCents ?? 0, currency));
        // Selecting a day only changes `selected` and rebuilds. viewMonth stays where it is.
        button.Click += (_, _) => { selected = date; ShowEarnings(animate: false); };
        return button;
    }

    UIElement VisitList(string heading, List<EarningVisit> list)
    {
        var panel = new StackPanel { Spacing = 8 };

        // Both texts share one grid cell. One is aligned left and the other right, so the heading
        // and the total sit on one line.
        var title = new Grid();
        title.Children.Add(new TextBlock { Text = heading, Style = Ui.Style("RowTitle") });
        title.Children.Add(new TextBlock
        {
            Text = Display.Money(list.Sum(visit => visit.SessionFeeCents + visit.MedicineFeeCents), currency),
            Style = Ui.Style("RowTitle"), HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = Ui.Brush(SessionColour),
        });
        panel.Children.Add(new Border
        {
            BorderBrush = Ui.Brush("#EEF3F8"), BorderThickness = new Thickness(0, Ui.Hair, 0, 0), Padding = new Thickness(0, 14, 0, 0),
            Child = title,
        });

        // An empty list shows a short line instead of rows.
        if (list.Count == 0)
        {
            panel.Children.Add(Quiet("No visits recorded here."));
            return panel;
        }

        // At most 12 rows at first. Dates are added to the rows only when the list spans more than
        // one day.
        foreach (var visit in list.Take(12))
            panel.Children.Add(VisitRow(visit, list.Count > 1 && list.Select(DateOf).Distinct().Count() > 1));

        // The link removes itself and appends the remaining rows, always with their dates.
        if (list.Count > 12)
        {
            var more = new HyperlinkButton { Content = $"Show {list.Count - 12} more", Padding = new Thickness(4) };
            more.Click += (_, _) =>
            {
                panel.Children.Remove(more);
                foreach (var visit in list.Skip(12)) panel.Children.Add(VisitRow(visit, true));
            };
            panel.Children.Add(more);
        }
        return panel;
    }

    Button VisitRow(EarningVisit visit, bool withDate)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var words = new StackPanel { Spacing = 2 };
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        line.Children.Add(new TextBlock { Text = visit.PatientName, Style = Ui.Style("RowTitle") });
        // A booking-fee entry gets a teal chip. A visit gets a chip for appointment or walk-in.
        line.Children.Add(!visit.IsVisit ? Ui.Chip("Paid at booking", "teal") : Ui.Chip(visit.FromAppointment ? "Appointment" : "Walk-in", visit.FromAppointment ? "violet" : "slate"));
        if (visit.Pending) line.Children.Add(Ui.Waiting());
        words.Children.Add(line);

        words.Children.Add(new TextBlock
        {
            Text = withDate ? DateOf(visit).ToString("ddd d MMM", Culture) + " · " + visit.Reason : visit.Reason,
            Style = Ui.Style("Muted"), TextTrimming = TextTrimming.CharacterEllipsis,
        });
        grid.Children.Add(words);

        var money = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        money.Children.Add(new TextBlock { Text = Display.Money(visit.SessionFeeCents + visit.MedicineFeeCents, currency), Style = Ui.Style("RowTitle"), HorizontalAlignment = HorizontalAlignment.Right });
        // For a booking-fee entry, the caption names who took the fee instead of showing the fee
        // split.
        money.Children.Add(new TextBlock
        {
            Text = visit.IsVisit
                ? "Session " + Display.Money(visit.SessionFeeCents, currency) + " · Medicine " + Display.Money(visit.MedicineFeeCents, currency)
                : "Session fee · taken by " + visit.BookingFeeBy,
            Style = Ui.Style("Caption"),
        });
        Grid.SetColumn(money, 1);
        grid.Children.Add(money);

        var row = new Button { Style = Ui.Style("RowCardButton"), Content = grid, Padding = new Thickness(16, 12, 16, 12), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // The id is read once, so the click opens the patient this row was built for.
        var patient = visit.PatientLocalId;
        row.Click += (_, _) => ShellPage.Current?.Open(typeof(PatientPage), patient);
        return row;
    }

    void Move(int months)
    {
        // viewMonth stays on the first of a month, so AddMonths never clamps the day.
        viewMonth = viewMonth.AddMonths(months);
        // Returning to the current month selects today. Any other month selects its first day.
        selected = viewMonth.Year == today.Year && viewMonth.Month == today.Month ? today : viewMonth;
        // Only the sign is kept, as the slide direction that Calendar reads and then resets.
        turn = Math.Sign(months);
        ShowEarnings(animate: false);
    }
}
