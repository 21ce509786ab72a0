/*
 * Builds the patient information section and the laboratory group cards for the patient page.
 * RenderInformation appends a heading, an identity card, a contact card and a line of record facts
 * straight to Body. It reads HistoryColumns to choose between a two-column layout and a stacked
 * one, and stores that choice in historyColumnsShown. LabGroupCard returns one card per laboratory
 * group, wrapped by TrendCard: a plain table when trendsAsTable is set, otherwise a clickable row
 * per test whose sparkline width follows trendColumnsShown. FlagPill draws the high, low and
 * normal badges for those cards.
 */
using System.Text.RegularExpressions;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixralio.Windows.Pages;

// One patient in full.
public sealed partial class PatientPage : Page, IRefreshable
{
    // Patient information: what the person is, and only that. Female patients also
    // get a status row.
    void RenderInformation(Record data)
    {
        // A small grey icon and text pair, used only for the facts line at the end of this
        // section.
        Panel Fact(string icon, string text) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new LucideIcon { Icon = icon, FontSize = 12, Foreground = Ui.Brush("#64748B"), VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = text, FontSize = 12.5, Foreground = Ui.Brush("#64748B") },
            },
        };

        var detail = data.Patient;

        Heading("Patient information", null, new TextBlock
        {
            Text = "Change these with Edit patient above.",
            FontSize = 12,
            Foreground = Ui.Brush("#64748B"),
            VerticalAlignment = VerticalAlignment.Bottom,
        });

        // An empty date of birth shows a placeholder, so Display.Date is only called on a
        // non-empty value. An empty age string is passed as null, so no second line is shown.
        var birth = detail.DateOfBirth == "" ? "Not recorded" : Display.Date(detail.DateOfBirth);
        var age = Display.AgeWords(detail, data.Today);
        var number = detail.PatientNumber == "" ? "Given when this PC next syncs" : detail.PatientNumber;
        var numberText = InfoText(number, null);
        // The mono font, wider spacing and copy button apply only to a real patient number, never
        // to the placeholder text.
        if (detail.PatientNumber != "")
        {
            numberText.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            numberText.CharacterSpacing = 20;
        }
        var numberRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { numberText } };
        if (detail.PatientNumber != "")
        {
            numberRow.Children.Add(CopyButton(detail.PatientNumber, "patient number"));
        }

        // An empty gender shows the italic "Not provided" text instead of a blank value.
        var identity = new List<Border>
        {
            InfoRow("\uE8EC", "Patient number", numberRow),
            InfoRow("\uED55", "Date of birth", InfoText(birth, age == "" ? null : age)),
            InfoRow("\uE77B", "Gender", detail.Gender == "" ? NotProvided() : InfoText(detail.Gender, null)),
        };
        // The match is exact and case-sensitive, so only the string "Female" adds the status row.
        if (detail.Gender == "Female")
        {
            identity.Add(StatusRow(detail));
        }

        var identityCard = this.Mark("information-identity", InfoCard("Identity", identity.ToArray()));
        var contactCard = this.Mark("information-contact", InfoCard("Contact",
            InfoRow("\uE717", "Phone", detail.Phone == "" ? NotProvided() : InfoText(detail.Phone, null)),
            InfoRow("\uE715", "Email", detail.Email == "" ? NotProvided() : InfoText(detail.Email, null)),
            InfoRow("\uE707", "Address", detail.Address == "" ? NotProvided() : InfoText(detail.Address, null))));

        // Side by side when there is room for two columns, one above the other otherwise.
        historyColumnsShown = HistoryColumns;
        // With the default Stretch alignment, a Grid would stretch the shorter card to the height
        // of its row. Setting Top on both cards keeps each one at its own height.
        var cards = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
        identityCard.VerticalAlignment = contactCard.VerticalAlignment = VerticalAlignment.Top;
        // Only a value of exactly 2 gives side-by-side cards; any other value stacks them. The
        // identity card keeps the default column 0 and row 0 in both cases.
        if (historyColumnsShown == 2)
        {
            // Two star columns split the width equally between the two cards.
            cards.ColumnDefinitions.Add(new ColumnDefinition());
            cards.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(contactCard, 1);
        }
        else
        {
            // Auto rows let each stacked card take only the height it needs.
            cards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            cards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(contactCard, 1);
        }
        cards.Children.Add(identityCard);
        cards.Children.Add(contactCard);
        Body.Children.Add(cards);

        var metaPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
        // When DayOf returns null, the "On record since" fact is left out entirely.
        var created = Display.DayOf(detail.CreatedAt);
        if (created != null)
        {
            metaPanel.Children.Add(Fact("calendar-plus", "On record since " + created));
        }
        // The first entry in data.Visits is shown as the last visit, so the list is read as newest
        // first. An empty list gives "No visits yet".
        var visit = data.Visits.FirstOrDefault();
        metaPanel.Children.Add(Fact("calendar-check", visit != null ? "Last visit " + Display.Date(visit.VisitDate) : "No visits yet"));

        Body.Children.Add(metaPanel);
    }

    /// <summary>
    /// A new TextBlock is built on each call because a XAML element can have only one parent. Each
    /// empty field therefore needs its own instance.
    /// </summary>
    static TextBlock NotProvided() => new()
    {
        Text = "Not provided",
        FontSize = 15,
        FontWeight = FontWeights.Medium,
        FontStyle = global::Windows.UI.Text.FontStyle.Italic,
        Foreground = Ui.Brush("#9AABBF"),
    };

    // One laboratory group: a coloured dot and the group as a header, and under it
    // each test with its trend and latest reading, flagged high or low. Ranges are
    // printed where they are known.
    Microsoft.UI.Xaml.FrameworkElement LabGroupCard(string group, List<LabTrend> labs)
    {
        // The group colour is shared by the header dot, every row's sparkline and the large view.
        // Every lab must have at least one point, because Points[^1] is read throughout this
        // method. Dates are compared as ordinal strings, so the latest is only right for formats
        // that sort lexically. An empty labs list gives a null Max, which becomes "".
        var colour = LabColour(group);

        // The group's latest sample date.
        var latest = labs.Select(lab => lab.Points[^1].Date).Max(StringComparer.Ordinal) ?? "";

        var card = new StackPanel { Spacing = 6 };

        var header = new Grid { ColumnSpacing = 10, Margin = new Thickness(0, 0, 0, 2) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        title.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = Ui.Brush(colour), VerticalAlignment = VerticalAlignment.Center });
        title.Children.Add(new TextBlock { Text = group, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#172D49"), TextWrapping = TextWrapping.Wrap });
        // For example, three tests with a known latest date read "<full date> · 3 tests". One test
        // reads "1 test". With no date, only the count is shown.
        var meta = new TextBlock
        {
            Text = (latest == "" ? "" : Charts.FullDate(latest) + " · ") + (labs.Count == 1 ? "1 test" : $"{labs.Count} tests"),
            FontSize = 12,
            Foreground = Ui.Brush("#64748B"),
        };
        header.Children.Add(new StackPanel { Spacing = 1, Children = { title, meta } });

        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // The high and low counts use only each test's latest reading, not its earlier ones.
        var high = labs.Count(lab => lab.Points[^1].Flag == "HIGH");
        var low = labs.Count(lab => lab.Points[^1].Flag == "LOW");
        if (high > 0) { badges.Children.Add(FlagPill("HIGH", $"{high} high")); }
        if (low > 0) { badges.Children.Add(FlagPill("LOW", $"{low} low")); }
        // "All normal" needs every latest flag to be exactly "NORMAL". A single empty flag among
        // normal ones shows no badge at all. An empty labs list satisfies All and still shows "All
        // normal".
        if (labs.All(lab => lab.Points[^1].Flag == "NORMAL")) { badges.Children.Add(FlagPill("NORMAL", "All normal")); }
        badges.VerticalAlignment = VerticalAlignment.Top;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(badges, 1);
        header.Children.Add(badges);
        card.Children.Add(header);

        // The table mode has one row per test: the flag is lower-cased, and an empty flag becomes
        // a dash. It returns early, so it has no sparklines, dividers or click-to-open rows.
        if (trendsAsTable)
        {
            card.Children.Add(Charts.Table(["Test", "Latest", "Flag", "Date"],
                labs.Select(lab => new[]
                {
                    lab.Label,
                    lab.Points[^1].Label,
                    lab.Points[^1].Flag == "" ? "—" : lab.Points[^1].Flag.ToLowerInvariant(),
                    Charts.FullDate(lab.Points[^1].Date),
                }).ToList()));
            return TrendCard(card);
        }

        var rows = new StackPanel();
        for (var index = 0; index < labs.Count; index++)
        {
            // The lab variable is declared inside the loop, so each Click handler below captures
            // its own test.
            var lab = labs[index];
            var latestPoint = lab.Points[^1];

            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition());                                                  // the test
            // The sparkline is 120 wide when two or more trend columns are shown, and 84
            // otherwise.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(trendColumnsShown >= 2 ? 120 : 84) }); // the trend
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                       // the latest value
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                       // the flag badge
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                       // open the large view

            // The test and which way it has gone, on two lines; the latest date as
            // part of the delta line, rather than a column of its own.
            var flagged = latestPoint.Flag == "HIGH" || latestPoint.Flag == "LOW";
            var stack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock { Text = lab.Label, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#24405F"), TextTrimming = TextTrimming.CharacterEllipsis });
            var change = "";
            // The change needs at least two readings whose last two values differ. For example,
            // 140 then 132 gives a delta of -8, which reads "down " plus PatientTrends.Format(8)
            // and the earlier reading's short date.
            if (lab.Points.Count > 1 && latestPoint.Value != lab.Points[^2].Value)
            {
                var delta = latestPoint.Value - lab.Points[^2].Value;
                change = $"{(delta > 0 ? "up" : "down")} {PatientTrends.Format(Math.Abs(delta))} since {Charts.ShortDate(lab.Points[^2].Date)}";
            }
            // The line holds the range, then this test's own date (only if it differs from the
            // group date in the header), then the change. Empty parts are dropped and the rest
            // joined with middle dots. If every part is empty, the TextBlock is collapsed.
            var detail = string.Join(" · ", new[]
            {
                lab.Range == "" ? "" : "range " + lab.Range,
                latestPoint.Date != latest ? Charts.ShortDate(latestPoint.Date) : "",
                change,
            }.Where(part => part != ""));
            stack.Children.Add(new TextBlock { Text = detail, Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible, FontSize = 12, Foreground = Ui.Brush("#64748B"), TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(stack);

            // Its own trend, once there is more than one reading.
            if (lab.Points.Count > 1)
            {
                // A single reading gets no sparkline and leaves column 1 empty. The column keeps
                // its fixed width, so values still line up.
                var line = Charts.Line([new Charts.Series(lab.Label, colour, lab.Points)],
                    height: 30, compact: true, lastDotOnly: true);
                line.VerticalAlignment = VerticalAlignment.Center;
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(line, 1);
                row.Children.Add(line);
            }

            // A HIGH value is red, a LOW value amber, and anything else dark. MinWidth and right
            // alignment keep values lined up across rows.
            var value = new TextBlock
            {
                Text = latestPoint.Label,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = Ui.Brush(!flagged ? "#10233C" : latestPoint.Flag == "HIGH" ? "#B91C1C" : "#B45309"),
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 64,
                TextAlignment = TextAlignment.Right,
            };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(value, 2);
            row.Children.Add(value);
            if (flagged)
            {
                // Only HIGH and LOW get a badge on the row; normal or unflagged tests show the
                // value alone.
                var badge = FlagPill(latestPoint.Flag, latestPoint.Flag == "HIGH" ? "High" : "Low");
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(badge, 3);
                row.Children.Add(badge);
            }

            var open = new LucideIcon { Icon = "maximize-2", FontSize = 11, Foreground = Ui.Brush("#94A3B8"), VerticalAlignment = VerticalAlignment.Center };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(open, 4);
            row.Children.Add(open);

            // The test's name read out with the current result.
            var button = new Button
            {
                Content = row,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = Ui.Brush("#00FFFFFF"),
                BorderBrush = Ui.Brush("#00FFFFFF"),
                Padding = new Thickness(6, 7, 6, 7),
                CornerRadius = new CornerRadius(4),
            };
            ToolTipService.SetToolTip(button, "Open " + lab.Label + " large");
            // The automation name gives screen readers the test name and latest value as a single
            // label for the whole row button.
            AutomationProperties.SetName(button, lab.Label + " " + latestPoint.Label);

            // The same test, on its own.
            button.Click += (_, _) => _ = TrendDetail.ShowLineAsync(XamlRoot, lab.Label, lab.Group + " · " + (lab.Points.Count == 1 ? "1 reading" : $"{lab.Points.Count} readings") + " written in visits",
                [new Charts.Series(lab.Label, colour, lab.Points)], "");

            // The dividing line above every test but the group's first, carried to
            // the card's edge.
            rows.Children.Add(new Border
            {
                BorderBrush = Ui.Brush("#F1F5F9"),
                BorderThickness = new Thickness(0, index == 0 ? 0 : Ui.Hair, 0, 0),
                Margin = new Thickness(-6, 0, -6, 0),
                Child = button,
            });
        }
        // The rows are added after the header, so the dividers sit under the group title and its
        // badges.
        card.Children.Add(rows);
        return TrendCard(card);
    }

    static Border FlagPill(string flag, string text)
    {
        // Any flag other than HIGH or LOW, including "NORMAL" and an empty string, gets the green
        // check styling.
        var (edge, background, ink, icon) = flag switch
        {
            "HIGH" => ("#FECACA", "#FEF2F2", "#B91C1C", "arrow-up"),
            "LOW" => ("#FDE68A", "#FFFBEB", "#B45309", "arrow-down"),
            _ => ("#A7F3D0", "#ECFDF5", "#047857", "check"),
        };
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        content.Children.Add(new LucideIcon { Icon = icon, FontSize = 10, Foreground = Ui.Brush(ink), VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(ink) });
        // The corner radius of 10 and the slim vertical padding give the badge its rounded pill
        // shape at this small font size.
        return new Border
        {
            Child = content,
            Background = Ui.Brush(background),
            BorderBrush = Ui.Brush(edge),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(7, 0, 8, 1),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }
}
