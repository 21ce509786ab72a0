/*
 * Builds trend dialogs: ShowAsync wraps any supplied element in a scrolling, widened dialog, and
 * ShowLineAsync builds that element for dated numeric series before handing it over. The line view
 * is put together by a local Build routine that reads a captured range id. Each range chip changes
 * that id and calls Build again, which clears the host and recreates the chart, summary grid and
 * table from a filtered copy of the series. The chart inspector and the table are linked both
 * ways: hovering a row calls Pick with its date, and the inspector's Picked event tints the
 * matching row. Row lays out both the header line and each body line of that table.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using Windows.Foundation;

namespace Ixralio.Windows.Services;

/// <summary>A trend chart opened from a card, with range chips, summary figures and an exact-reading table. The inline
/// sparkline on the Overview card stays a one-glance summary.</summary>
public static class TrendDetail
{
    /// <summary>Opens a generic trend surface with the supplied chart and explanatory body.</summary>
    public static async Task ShowAsync(XamlRoot root, string title, string subtitle, FrameworkElement content)
    {
        // The subtitle sits above the content, and the fixed 860 width sets the dialog's layout
        // width.
        StackPanel body = new() { Spacing = 14, Width = 860 };
        body.Children.Add(new TextBlock { Text = subtitle, Style = Ui.Style("Muted"), TextWrapping = TextWrapping.Wrap });
        body.Children.Add(content);
        // The ContentDialogMaxWidth resource raises the dialog's default width cap so the 860-wide
        // body fits. The 14-unit right padding keeps the scroll bar clear of the content.
        AppDialog dialog = new()
        {
            XamlRoot = root,
            Title = title,
            CloseButtonText = "Close",
            Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 620, Padding = new Thickness(0, 0, 14, 0) },
            Resources = { ["ContentDialogMaxWidth"] = 980d },
        };
        // The returned task completes only once the dialog is closed.
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Day counts are windows back from the newest reading. A null count means no cut-off.
    /// </summary>
    private static readonly (string Id, string Label, int? Days)[] Ranges =
        [("3m", "3 months", 92), ("6m", "6 months", 183), ("1y", "1 year", 366), ("all", "All", null)];

    /// <summary>Shows the full dated history for a numeric category, with range chips and an exact-reading table.</summary>
    public static Task ShowLineAsync(XamlRoot root, string title, string subtitle, List<Charts.Series> series, string unit = "")
    {
        StackPanel host = new() { Spacing = 14 };
        // At least one point is needed across all series, because Max and Min throw on an empty
        // sequence. Both bounds span every series, so all lines share one window edge.
        List<DateTime> dates = series.SelectMany(line => line.Points.Select(point => Charts.AsDate(point.Date))).ToList();
        DateTime newest = dates.Max(), oldest = dates.Min();
        // A range is offered only if the history reaches past its window. For a 100-day history,
        // newest minus 92 days falls after the oldest reading, so "3 months" is kept. "6 months"
        // and "1 year" are dropped, and "All" always stays.
        List<(string id, string label, int? days)> offered = Ranges.Where(entry => entry.Days is null || newest.AddDays(-entry.Days.Value) > oldest).ToList();
        string range = "all";

        // Chip handlers call this again, so each run must rebuild every child from scratch.
        void Build()
        {
            host.Children.Clear();
            int? days = Ranges.First(entry => entry.Id == range).Days;
            // The chart uses this exact filtered copy so hovering and the table always describe the same dates.
            List<Charts.Series> shown = series.Select(line => line with { Points = line.Points.Where(point => days is null || Charts.AsDate(point.Date) >= newest.AddDays(-days.Value)).ToList() }).ToList();

            // Controls are grouped separately from the metric-series legend so the two interactions are visually distinct.
            Grid controls = new();
            // When only "All" survives, there is nothing to choose, and no chips are drawn.
            if (offered.Count > 1)
            {
                StackPanel chips = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
                foreach (var (id, label, _) in offered)
                    chips.Children.Add(Glance.FilterChip(label, null, range == id, () => { range = id; Build(); }));
                controls.Children.Add(chips);
            }
            // The legend lists the unfiltered series, so a line stays in the key even when the
            // current range leaves it no points.
            if (series.Count > 1)
            {
                StackPanel keys = new() { Orientation = Orientation.Horizontal, Spacing = 16, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                foreach (Charts.Series line in series)
                {
                    StackPanel entry = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
                    entry.Children.Add(new Border { Width = 16, Height = 2, CornerRadius = new CornerRadius(1), Background = Ui.Brush(line.Colour), VerticalAlignment = VerticalAlignment.Center });
                    entry.Children.Add(new TextBlock { Text = line.Name, FontSize = 12.5, Foreground = Ui.Brush("#475569") });
                    keys.Children.Add(entry);
                }
                controls.Children.Add(keys);
            }
            if (controls.Children.Count > 0)
                host.Children.Add(controls);

            // Each build creates a new inspector, so the row hover and Picked wiring below attach
            // to the current one only.
            var inspector = Charts.Inspect(shown, 320);
            host.Children.Add(inspector.View);
            host.Children.Add(new TextBlock { Text = "Point at the chart or a row to pick out a reading.", FontSize = 12, Foreground = Ui.Brush("#94A3B8"), Margin = new Thickness(0, -8, 0, 0) });

            // Summary cards make the comparison across the shown range explicit without crowding the line.
            Grid summary = new() { ColumnSpacing = 10, RowSpacing = 10 };
            for (int i = 0; i < 4; i++) summary.ColumnDefinitions.Add(new ColumnDefinition());
            int row = 0;
            // Series with no points in the range get no summary row, and row counts only the
            // series actually shown.
            foreach (Charts.Series line in shown.Where(line => line.Points.Count > 0))
            {
                summary.RowDefinitions.Add(new RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });
                List<double> values = line.Points.Select(point => point.Value).ToList();
                var start = line.Points[0];
                // Start and end are taken by list position, so "change" is the last listed point
                // minus the first.
                var end = line.Points[^1];
                double change = end.Value - start.Value;
                string prefix = series.Count > 1 ? line.Name + ": " : "";
                var facts = new[]
                {
                    (prefix + "lowest", PatientTrends.Format(values.Min()), true),
                    (prefix + "highest", PatientTrends.Format(values.Max()), true),
                    (prefix + "average", PatientTrends.Format(Math.Round(values.Average(), 1)), true),
                    (prefix + "change", values.Count > 1 ? (change > 0 ? "+" : "") + PatientTrends.Format(Math.Round(change, 2)) + " since " + Charts.ShortDate(line.Points[0].Date) : "one reading", false),
                };
                for (int column = 0; column < facts.Length; column++)
                {
                    var (label, value, emphasised) = facts[column];
                    StackPanel metric = new() { Spacing = 2 };
                    StackPanel heading = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
                    heading.Children.Add(new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Background = Ui.Brush(line.Colour), VerticalAlignment = VerticalAlignment.Center });
                    heading.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.SemiBold, CharacterSpacing = 60, Foreground = Ui.Brush("#94A3B8") });
                    metric.Children.Add(heading);
                    TextBlock value_text = new() { TextWrapping = TextWrapping.Wrap };
                    value_text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = value, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#10233C") });
                    // Only the reading figures carry the unit, and only when one is known.
                    if (emphasised && unit != "")
                        value_text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = " " + unit, FontSize = 12, Foreground = Ui.Brush("#64748B") });
                    metric.Children.Add(value_text);
                    Border metric_holder = new() { BorderBrush = Ui.Brush("#DCE6F0"), BorderThickness = new Thickness(Ui.Hair), CornerRadius = new CornerRadius(6), Padding = new Thickness(13, 9, 13, 10), Child = metric };
                    Grid.SetRow(metric_holder, row);
                    Grid.SetColumn(metric_holder, column);
                    summary.Children.Add(metric_holder);
                }
                row++;
            }
            host.Children.Add(summary);

            // The date itself is present for every row so rows with no value on one line are obviously missing that result.
            List<string> dated = shown.SelectMany(line => line.Points.Select(point => point.Date)).Distinct(StringComparer.Ordinal).OrderByDescending(date => date, StringComparer.Ordinal).ToList();
            StackPanel table = new();
            // The header passes series names as the remaining cells, so it has the same column
            // count as each body row.
            table.Children.Add(new Border { Background = Ui.Brush("#F8FAFC"), Child = Row("Date", shown.Select(line => line.Name), head: true) });
            Dictionary<string, Border> rows = [];
            foreach (string date in dated)
            {
                // A missing reading shows "—". If one series has two points on a date, the first
                // is used. The transparent brush, rather than no background, lets the whole row
                // receive pointer events.
                Border entry = new() { BorderBrush = Ui.Brush("#EEF3F8"), BorderThickness = new Thickness(0, Ui.Hair, 0, 0), Background = Ui.Brush("#00FFFFFF"), Child = Row(Charts.FullDate(date), shown.Select(line => line.Points.FirstOrDefault(point => point.Date == date)?.Label ?? "—"), head: false) };
                entry.PointerEntered += (_, _) => inspector.Pick(date);
                rows[date] = entry;
                table.Children.Add(entry);
            }
            // Highlights the table row for the reading picked on the chart.
            inspector.Picked += picked =>
            {
                // Every row is reset on each pick, so only the picked date stays tinted.
                foreach ((string date, Border entry) in rows) entry.Background = Ui.Brush(date == picked ? "#EFF6FF" : "#00FFFFFF");
            };
            host.Children.Add(new Border { BorderBrush = Ui.Brush("#DCE6F0"), BorderThickness = new Thickness(Ui.Hair), CornerRadius = new CornerRadius(6), Child = table });
        }

        Build();
        // ShowLineAsync is not async, so this passes the dialog task straight back to the caller.
        return ShowAsync(root, title, subtitle, host);
    }

    /// <summary>One table line — a first cell, then an equal column per series; header cells are muted.</summary>
    internal static Grid Row(string first, IEnumerable<string> rest, bool head)
    {
        // Header rows get one more unit of vertical padding than body rows.
        Grid grid = new() { ColumnSpacing = 12, Padding = new Thickness(13, head ? 8 : 7, 13, head ? 8 : 7) };
        // The first (date) column is 1.2 star wide. Each column added later uses the default width
        // of one star, so value columns share the rest equally.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1.2, Microsoft.UI.Xaml.GridUnitType.Star) });
        int column = 0;
        foreach (string cell in new[] { first }.Concat(rest))
        {
            if (column > 0)
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            TextBlock text = new()
            {
                Text = cell,
                FontSize = 13,
                FontWeight = head || column > 0 ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = Ui.Brush(head ? "#64748B" : column > 0 ? "#10233C" : "#334155"),
            };
            // The post-increment places this cell, then moves on so the next one gets a newly
            // added column.
            Grid.SetColumn(text, column++);
            grid.Children.Add(text);
        }
        return grid;
    }
}
