/*
 * Builds WinUI chart views out of shapes on a Canvas: line charts, an inspectable line chart,
 * monthly column bars, a donut with a legend and a plain text table. Line and Columns pass a
 * drawing callback to Host, whose canvas clears and reruns it on every size change, so each draw
 * rebuilds everything from the width it is given; a captured flag limits entrance animations to
 * the first paint. Inspect keeps its own canvas plus state shared by drawing, pointer handling and
 * the LineInspector it returns: the selected date and the latest x mapping. Dates are "yyyy-MM-dd"
 * strings, ordered ordinally and parsed by AsDate, and full y axes come from NiceTicks.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Ixralio.Core.Data;
using Windows.Foundation;

namespace Ixralio.Windows.Services;

/// <summary>
/// Charts drawn with shapes into <see cref="Canvas"/> hosts, which redraw whenever their width
/// changes.
/// </summary>
public static class Charts
{
    // chart-1 blue, chart-2 orange, chart-3 teal - the categorical palette.
    public const string Blue = "#1D70C2";
    public const string Orange = "#D9792B";
    public const string Teal = "#0F9A9E";

    // A fixed rotation through the palette.
    public static readonly string[] Ring = ["#D9792B", "#1D70C2", "#C2417A", "#6150C8", "#0F9A9E"];

    // chart-4 and chart-5.
    public const string Violet = "#6150C8";
    public const string Magenta = "#C2417A";

    // The catch-all category.
    public const string RestOther = "#A3B1C2";

    public const string RestNone = "#D5DDE6"; // chart-7 cool gray

    // The hairline grid and axis labels sit in the design's cool slate family rather than the
    // system gray.
    private const string GridColour = "#E8EEF5";
    /// <summary>
    /// Also the default label colour used by Label.
    /// </summary>
    private const string AxisText = "#8A9BB0";

    // A lab group's chart colour, by the group's id in the lab catalogue; anything else draws blue.
    public static string LabColour(string group) => LabCatalogue.FindGroup(group)?.Id switch
    {
        "lipid" or "thyroid" => Violet,                // chart-4
        "fbs" or "crp" or "vitamins" => Orange,        // chart-2
        "fbc" or "clotting" or "iron" => Magenta,      // chart-5
        "renal" or "urine" or "electrolytes" => Teal,  // chart-3
        _ => Blue,                                     // chart-1, "other"
    };

    /// <summary>
    /// A line chart over its points' own range. The full chart carries a tick axis and date
    /// labels; the compact one is bare and fits its values with a margin either side.
    ///
    /// <para>With <paramref name="draw"/> set, the first paint wipes in. With
    /// <paramref name="lastDotOnly"/> set, only the final point shows a dot; the others become
    /// invisible hover targets for their tooltips.</para>
    /// </summary>
    public static FrameworkElement Line(List<Series> series, double height = 132, bool compact = false, bool draw = false, bool lastDotOnly = false, double delayMs = 0)
    {
        // Captured by the redraw callback and kept across redraws: with draw off it starts true
        // and the wipe never runs; with draw on it flips after the first paint, so later resizes
        // do not replay the wipe.
        var arrived = !draw;
        return Host(height, (canvas, width) =>
        {
            // Dates are pooled from every series and de-duplicated; ordinal order of zero-padded
            // yyyy-MM-dd strings is also chronological order, so dates[0] and dates[^1] bound the
            // x axis.
            var dates = series.SelectMany(s => s.Points.Select(p => p.Date)).Distinct().OrderBy(d => d, StringComparer.Ordinal).ToList();
            var values = series.SelectMany(s => s.Points.Select(p => p.Value)).ToList();
            // Values and dates come from the same points, so a non-empty value list also
            // guarantees dates[0] exists below.
            if (values.Count == 0) { return; }
            // Computed for both modes but only read by the full chart.
            var ticks = NiceTicks(values.Min(), values.Max());
            var range = values.Max() - values.Min();
            // All values equal gives a zero range, which is replaced by 10% of the value, or 1 for
            // zero. With every value 5, range becomes 0.5, so the compact axis spans 4.875 to
            // 5.125.
            if (range == 0)
            {
                var pad = Math.Abs(values[0]) * 0.1;
                range = pad > 0 ? pad : 1;
            }
            // The compact line pads its values by a quarter of their range, so a flat line keeps
            // its dots off both edges. The full chart keeps the tick axis.
            var yMin = compact ? values.Min() - range * 0.25 : ticks[0];
            var yMax = compact ? values.Max() + range * 0.25 : ticks[^1];
            double top, right, bottom, left;
            if (!compact)
            {
                top = 10; right = 14; bottom = 22; left = 36;
            }
            else
            {
                top = 6; right = 8; bottom = 6; left = 8;
            }

            // Clamped so very narrow widths do not give a negative plot width.
            var innerWidth = Math.Max(0, width - left - right);
            var innerHeight = height - top - bottom;
            var first = AsDate(dates[0]).Ticks;
            var last = AsDate(dates[^1]).Ticks;

            // Positions use real elapsed time between dates, not the index, so uneven gaps keep
            // their spacing; a single date is centred. Dates 1, 11 and 31 Jan with left 36 and
            // inner width 300 put 11 Jan at 36 + 10/30 × 300 = 136.
            double X(string date) => left + (last == first ? innerWidth / 2 : (double)(AsDate(date).Ticks - first) / (last - first) * innerWidth);
            // Canvas y grows downward, so yMin maps to the bottom of the plot and yMax to its top;
            // the guard avoids dividing by zero.
            double Y(double value) => top + innerHeight - (value - yMin) / (yMax == yMin ? 1 : yMax - yMin) * innerHeight;

            if (!compact)
            {
                foreach (var tick in ticks)
                {
                    // One hairline per tick, with its value right-aligned 8px left of the plot
                    // area.
                    canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = left, X2 = left + innerWidth, Y1 = Y(tick), Y2 = Y(tick), Stroke = Ui.Brush(GridColour), StrokeThickness = 1 });
                    Label(canvas, PatientTrends.Format(tick), left - 8, Y(tick), 1);
                }
                // The first date is left-aligned so it starts at its point, or centred when it is
                // the only date; the last date is right-aligned so it ends at its point.
                Label(canvas, ShortDate(dates[0]), X(dates[0]), height - 9, dates.Count > 1 ? 0 : 0.5);
                if (dates.Count > 1) { Label(canvas, ShortDate(dates[^1]), X(dates[^1]), height - 9, 1); }
            }

            foreach (var line in series)
            {
                // A single-point series draws no line, only its dot.
                if (line.Points.Count > 1)
                {
                    var polyline = new Microsoft.UI.Xaml.Shapes.Polyline { Stroke = Ui.Brush(line.Colour), StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                    foreach (var point in line.Points) { polyline.Points.Add(new Point(X(point.Date), Y(point.Value))); }
                    canvas.Children.Add(polyline);
                }
                for (var index = 0; index < line.Points.Count; index++)
                {
                    var point = line.Points[index];
                    var isEnd = index == line.Points.Count - 1;
                    // Points other than the last are transparent hover targets when only the last dot shows.
                    if (dates.Count <= 14 || isEnd || lastDotOnly)
                    {
                        Shape dot;
                        if (!lastDotOnly || isEnd)
                        {
                            dot = new Ellipse { Width = 10, Height = 10, Fill = Ui.Brush(line.Colour), Stroke = Ui.Brush("#FFFFFF"), StrokeThickness = 2 };
                        }
                        else
                        {
                            // A transparent brush, unlike no fill, still takes pointer input, so
                            // the tooltip works; the target is larger than the 10px visible dot.
                            dot = new Ellipse { Width = 14, Height = 14, Fill = Ui.Brush("#00FFFFFF") };
                        }
                        // Offsetting by half the size centres the dot on its data point.
                        Canvas.SetLeft(dot, X(point.Date) - dot.Width / 2);
                        Canvas.SetTop(dot, Y(point.Value) - dot.Height / 2);
                        // The series name is prefixed only when several series share the chart.
                        ToolTipService.SetToolTip(dot, $"{FullDate(point.Date)}\n{(series.Count > 1 ? line.Name + ": " : "")}{point.Label}");
                        canvas.Children.Add(dot);
                    }
                }
            }

            if (!arrived)
            {
                arrived = true;
                // Passed the width of the paint that triggered it.
                Motion.Wipe(canvas, width, 900, delayMs);
            }
        });
    }

    /// <summary>
    /// A larger line chart with a hover inspector: the pointer picks the nearest date, which then
    /// draws a guide line, an enlarged dot per series and a tooltip listing each series' value on
    /// that date.
    /// </summary>
    public static LineInspector Inspect(List<Series> series, double height = 320)
    {
        // The transparent background makes the empty areas of the canvas receive pointer events,
        // not just its shapes.
        var canvas = new Canvas { Height = height, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Ui.Brush("#00FFFFFF") };

        // Computed once when Inspect is called and reused by every redraw and pointer move.
        var dates = series.SelectMany(s => s.Points.Select(p => p.Date)).Distinct().OrderBy(d => d, StringComparer.Ordinal).ToList();
        var values = series.SelectMany(s => s.Points.Select(p => p.Value)).ToList();

        static double AsDateTicks(string d) => AsDate(d).Ticks;

        // The selected date, or null for none; read by Draw and set only through Show.
        string? active = null;

        // A stub until the first Draw replaces it, so pointer picking always uses the mapping of
        // the latest width.
        Func<string, double> x = _ => 0d;

        // Declared early so the pointer handler can call Pick; assigned before this method
        // returns, and so before any event can fire.
        LineInspector? inspector = null;

        void Draw(double width)
        {
            // Each call rebuilds the whole chart, whether it comes from a resize or a selection
            // change.
            canvas.Children.Clear();
            // Show can run before any layout, when the stored width is still 0; the canvas is then
            // simply left empty.
            if (values.Count == 0 || width <= 0) { return; }
            var ticks = NiceTicks(values.Min(), values.Max());
            var yMin = ticks[0];
            var yMax = ticks[^1];
            var inner = new { left = 44.0, right = 18.0, top = 14.0, bottom = 26.0 };
            var innerWidth = Math.Max(0, width - inner.left - inner.right);
            var innerHeight = height - inner.top - inner.bottom;
            var first = AsDateTicks(dates[0]);
            var last = AsDateTicks(dates[^1]);

            double X(string date) => inner.left + (last == first ? innerWidth / 2 : (double)(AsDateTicks(date) - first) / (last - first) * innerWidth);
            double Y(double value) => inner.top + innerHeight - (value - yMin) / (yMax == yMin ? 1 : yMax - yMin) * innerHeight;

            // Publishes this draw's mapping to the pointer handler.
            x = X;

            foreach (var tick in ticks)
            {
                canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = inner.left, X2 = inner.left + innerWidth, Y1 = Y(tick), Y2 = Y(tick), Stroke = Ui.Brush(GridColour), StrokeThickness = 1 });
                Label(canvas, PatientTrends.Format(tick), inner.left - 10, Y(tick), 1, 11.5, AxisText);
            }

            // Up to five evenly spaced date labels; with few dates the same one can come up twice.
            var marks = dates.Count <= 2 ? dates : new[] { 0d, 0.25, 0.5, 0.75, 1 }.Select(part => dates[(int)Math.Round(part * (dates.Count - 1))]).Distinct().ToList();
            foreach (var date in marks)
            {
                // The first label is left-aligned and the last right-aligned so neither spills
                // past the plot; the rest, or a lone date, are centred.
                Label(canvas, ShortDate(date), X(date), height - 10, date == dates[0] && dates.Count > 1 ? 0 : date == dates[^1] && dates.Count > 1 ? 1 : 0.5, 11.5, AxisText);
            }

            if (active is not null)
            {
                // The guide spans the full plot height at the selected date.
                canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = X(active), X2 = X(active), Y1 = inner.top, Y2 = inner.top + innerHeight, Stroke = Ui.Brush("#C3D1E0"), StrokeThickness = 1 });
            }

            foreach (var line in series)
            {
                if (line.Points.Count > 1)
                {
                    // Shapes are made non-hit-testable so the pointer hits the canvas itself
                    // rather than the drawn lines, dots or tooltip.
                    var polyline = new Microsoft.UI.Xaml.Shapes.Polyline { Stroke = Ui.Brush(line.Colour), StrokeThickness = 2.5, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, IsHitTestVisible = false };
                    foreach (var point in line.Points) { polyline.Points.Add(new Point(X(point.Date), Y(point.Value))); }
                    canvas.Children.Add(polyline);
                }
                for (var index = 0; index < line.Points.Count; index++)
                {
                    var point = line.Points[index];
                    var isActive = point.Date == active;
                    // Above 70 distinct dates, only the selected point and each series' last point
                    // get dots; the selected dot grows from 9 to 13px.
                    if (dates.Count <= 70 || isActive || index == line.Points.Count - 1)
                    {
                        var size = isActive ? 13.0 : 9.0;
                        var dot = new Ellipse { Width = size, Height = size, Fill = Ui.Brush(line.Colour), Stroke = Ui.Brush("#FFFFFF"), StrokeThickness = 2, IsHitTestVisible = false };
                        Canvas.SetLeft(dot, X(point.Date) - size / 2);
                        Canvas.SetTop(dot, Y(point.Value) - size / 2);
                        canvas.Children.Add(dot);
                    }
                }
            }

            // With nothing selected, no tooltip is built.
            if (active is null) { return; }

            var tooltip = new StackPanel { Spacing = 3 };
            tooltip.Children.Add(new TextBlock { Text = FullDate(active), FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#10233C") });
            foreach (var line in series)
            {
                // Series with no point on the selected date are left out of the tooltip.
                var point = line.Points.FirstOrDefault(p => p.Date == active);
                if (point is null) { continue; }
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                row.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = Ui.Brush(line.Colour), VerticalAlignment = VerticalAlignment.Center });
                if (series.Count > 1)
                {
                    row.Children.Add(new TextBlock { Text = line.Name, FontSize = 12.5, Foreground = Ui.Brush("#475569") });
                }
                row.Children.Add(new TextBlock { Text = point.Label, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#10233C") });
                tooltip.Children.Add(row);
            }
            var tooltipFrame = new Microsoft.UI.Xaml.Controls.Border { Background = Ui.Brush("#FFFFFF"), BorderBrush = Ui.Brush("#DCE6F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 7, 10, 8), Child = tooltip, IsHitTestVisible = false };
            // Measured up front because the frame has not been laid out yet, and its width is
            // needed to place it.
            tooltipFrame.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Flips to the left of the guide when it would overflow the right edge. Width 600,
            // guide at 560 and a 120px tooltip: 560 + 12 + 120 = 692 > 600, so it goes at 560 − 12
            // − 120 = 428; it is then clamped at 0.
            var tooltipLeft = X(active) + 12 + tooltipFrame.DesiredSize.Width > width ? X(active) - 12 - tooltipFrame.DesiredSize.Width : X(active) + 12;
            Canvas.SetLeft(tooltipFrame, Math.Max(0, tooltipLeft));
            Canvas.SetTop(tooltipFrame, inner.top);
            canvas.Children.Add(tooltipFrame);
        }

        var lastWidth = 0d;
        // Stores the width so Show can redraw at the current size.
        canvas.SizeChanged += (_, e) =>
        {
            lastWidth = e.NewSize.Width;
            Draw(lastWidth);
        };
        canvas.PointerMoved += (_, e) =>
        {
            // Ignores movement before the first layout, while x is still the stub.
            if (dates.Count == 0 || lastWidth <= 0) { return; }
            var pointer = e.GetCurrentPoint(canvas).Position.X;
            // Only horizontal distance counts; on a tie MinBy keeps the first, i.e. the earlier
            // date.
            var nearest = dates.MinBy(date => Math.Abs(x(date) - pointer));
            // Picks only when the nearest date changes, so Picked does not fire on every small
            // pointer move.
            if (nearest != active) { inspector!.Pick(nearest); }
        };

        inspector = new LineInspector { View = canvas };
        // A date the chart does not hold, or null, clears the selection instead of drawing it.
        inspector.Show = date =>
        {
            active = date is not null && dates.Contains(date) ? date : null;
            Draw(lastWidth);
        };
        return inspector;
    }

    /// <summary>
    /// An inspectable line chart's view and its selected date. <see cref="Pick"/> draws the date
    /// through <see cref="Show"/> and reports it through <see cref="Picked"/>.
    /// </summary>
    public sealed class LineInspector
    {
        public required FrameworkElement View { get; init; }

        public event Action<string>? Picked;

        /// <summary>
        /// Set by Inspect to redraw with a new selection; left null, Pick only raises Picked.
        /// </summary>
        internal Action<string>? Show { get; set; }

        /// <summary>
        /// Redraws first, then notifies, so listeners see the chart already showing the date. The
        /// date is reported even when Show has cleared it as unknown.
        /// </summary>
        public void Pick(string date)
        {
            Show?.Invoke(date);
            Picked?.Invoke(date);
        }
    }

    /// <summary>
    /// A bar per month, scaled to the busiest month, each with a visit-count tooltip.
    /// </summary>
    public static FrameworkElement Columns(List<(string Month, int Count)> months, string colour, double height = 132, bool compact = false, bool draw = false, double delayMs = 0)
    {
        // Set true after the first paint, so bars grow in only once and resizes redraw them
        // static.
        var arrived = !draw;
        return Host(height, (canvas, width) =>
        {
            double top, right, bottom, left;
            if (!compact)
            {
                top = 18; right = 4; bottom = 22; left = 4;
            }
            else
            {
                // No month labels, so the bars take the room.
                top = 4; right = 0; bottom = 1; left = 0;
            }
            var isTall = height > 200;
            var innerHeight = height - top - bottom;
            var innerWidth = width - left - right;
            // One equal slot per month; months must hold at least one entry, since the Max calls
            // below throw on an empty list.
            var groupWidth = innerWidth / months.Count;
            // Bars are capped at 12, 44 or 24px by mode and keep a 2px gap in their slot, but
            // never go below 4px. For 12 months in 292px, slots are about 24.33 wide, so bars are
            // 22.33.
            var barWidth = Math.Min(compact ? 12 : isTall ? 44 : 24, Math.Max(4, groupWidth - 2));
            // Kept at least 1 so all-zero months do not divide by zero.
            var maxCount = Math.Max(1, months.Max(m => m.Count));
            // The busiest month carries its count; on a tall chart every bar does.
            var peakMonth = months.FindIndex(m => m.Count == months.Max(other => other.Count));

            // Baseline along the bottom of the plot.
            canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = left, X2 = width - right, Y1 = top + innerHeight, Y2 = top + innerHeight, Stroke = Ui.Brush(GridColour), StrokeThickness = 1 });
            for (var index = 0; index < months.Count; index++)
            {
                var item = months[index];
                var centerX = left + groupWidth * index + groupWidth / 2;
                // Scaled against the busiest month: count 3 of a 12 maximum in a 92px plot gives a
                // 23px bar.
                var barHeight = (double)item.Count / maxCount * innerHeight;
                // Month is expected as "yyyy-MM"; "-01" makes it a full date for AsDate.
                var date = AsDate(item.Month + "-01");
                // Empty months draw no bar but still take their slot and label.
                if (item.Count > 0)
                {
                    // The top corners round by at most the bar's own height.
                    var radius = Math.Min(4, barHeight);
                    var bar = new Microsoft.UI.Xaml.Controls.Border
                    {
                        Width = barWidth,
                        Height = barHeight,
                        Background = Ui.Brush(colour),
                        CornerRadius = new CornerRadius(radius, radius, 0, 0),
                    };
                    Canvas.SetLeft(bar, centerX - barWidth / 2);
                    Canvas.SetTop(bar, top + innerHeight - barHeight);
                    ToolTipService.SetToolTip(bar, $"{date.ToString("MMMM yyyy", Culture)}\n{item.Count} {(item.Count == 1 ? "visit" : "visits")}");
                    canvas.Children.Add(bar);
                    // Each bar's delay adds 35 per index, so growth runs left to right.
                    if (!arrived)
                    {
                        // Bars grow in one after another.
                        Motion.Grow(bar, barHeight, 520, delayMs + index * 35);
                    }
                    if (!compact && (index == peakMonth || isTall))
                    {
                        // Centred 9px above the top of its bar.
                        Label(canvas, item.Count.ToString(), centerX, top + innerHeight - barHeight - 9, 0.5, isTall ? 12 : 10, "#475569", true);
                    }
                }
                if (!compact)
                {
                    // Every other month is labelled, counting back from the last, unless the bars are wide.
                    if ((months.Count - 1 - index) % 2 == 0 || groupWidth > 34)
                    {
                        Label(canvas, date.ToString("MMM", Culture), centerX, height - 9, 0.5);
                    }
                }
            }
            arrived = true;
        });
    }

    /// <summary>
    /// An annular donut with its total in the middle and a legend of counts and shares beside it.
    /// </summary>
    public static FrameworkElement Donut(List<Slice> slices, (string One, string Many) unit, double size = 132)
    {
        // Donut geometry scales with size. At 132 the ring runs from radius 42 to 60, leaving a
        // 6px margin for the white stroke.
        var centre = size / 2;
        var outer = size * 60 / 132;
        var inner = size * 42 / 132;
        var isTall = size > 180;
        var total = slices.Sum(slice => slice.Count);

        // 0 = 12 o'clock, clockwise, so the arcs start at the top.
        Point At(double angle, double radius) => new(centre + radius * Math.Sin(angle), centre - radius * Math.Cos(angle));

        var canvas = new Canvas { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        var running = 0.0;
        foreach (var slice in slices)
        {
            // Each slice sweeps its share of a full turn from where the last one ended. Slices of
            // 3 and 1 cover 0 to 3π/2 and 3π/2 to 2π.
            var start = running / total * Math.PI * 2;
            running += slice.Count;
            // Capped just short of a full turn: a single 100% slice's arc would otherwise
            // start and end at the same point.
            var end = Math.Min(running / total * Math.PI * 2, start + Math.PI * 2 - 0.0001);
            // An arc between two points is ambiguous between the short and long way round, so
            // sweeps past half a turn must flag the large arc.
            var isLarge = end - start > Math.PI;
            // Each slice is an annular sector: an outer arc clockwise, a line inward, the inner
            // arc back counterclockwise, then closed.
            var figure = new PathFigure { StartPoint = At(start, outer), IsClosed = true };
            figure.Segments.Add(new ArcSegment { Point = At(end, outer), Size = new Size(outer, outer), IsLargeArc = isLarge, SweepDirection = SweepDirection.Clockwise });
            figure.Segments.Add(new LineSegment { Point = At(end, inner) });
            figure.Segments.Add(new ArcSegment { Point = At(start, inner), Size = new Size(inner, inner), IsLargeArc = isLarge, SweepDirection = SweepDirection.Counterclockwise });
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            // The white stroke separates neighbouring slices.
            var path = new Microsoft.UI.Xaml.Shapes.Path { Data = geometry, Fill = Ui.Brush(slice.Colour), Stroke = Ui.Brush("#FFFFFF"), StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
            ToolTipService.SetToolTip(path, $"{slice.Label}\n{slice.Count} · {Percent(slice.Count, total)}");
            canvas.Children.Add(path);
        }
        // Total sits just above the centre and the unit just below it; the singular unit is used
        // only for a total of 1.
        Label(canvas, total.ToString(), centre, centre - (isTall ? 10 : 6), 0.5, isTall ? 34.0 : 22.0, "#10233C", true);
        Label(canvas, total == 1 ? unit.One : unit.Many, centre, centre + (isTall ? 20 : 13), 0.5, isTall ? 13.0 : 10.5, "#64748B");

        var row = isTall ? 14.0 : 12.5;
        var legend = new StackPanel { Spacing = isTall ? 9 : 5, VerticalAlignment = VerticalAlignment.Center };
        foreach (var slice in slices)
        {
            // Swatch, stretching label, count and a fixed-width share column, so percentages line
            // up from row to row.
            var item = new Grid { ColumnSpacing = 8 };
            item.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            item.ColumnDefinitions.Add(new ColumnDefinition());
            item.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(isTall ? 44 : 34) });
            item.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(3), Background = Ui.Brush(slice.Colour), VerticalAlignment = VerticalAlignment.Center });
            // Compact legends cut long labels with an ellipsis; the tooltip shows the full text.
            var label = new TextBlock { Text = slice.Label, FontSize = row, Foreground = Ui.Brush("#334155"), TextTrimming = isTall ? TextTrimming.None : TextTrimming.CharacterEllipsis, TextWrapping = isTall ? TextWrapping.Wrap : TextWrapping.NoWrap };
            ToolTipService.SetToolTip(label, slice.Label);
            var amount = new TextBlock { Text = slice.Count.ToString(), FontSize = row, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#10233C") };
            var share = new TextBlock { Text = Percent(slice.Count, total), FontSize = row, Foreground = Ui.Brush(AxisText), HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(label, 1);
            Grid.SetColumn(amount, 2);
            Grid.SetColumn(share, 3);
            item.Children.Add(label);
            item.Children.Add(amount);
            item.Children.Add(share);
            legend.Children.Add(item);
        }

        // The donut keeps its own size and the legend takes the remaining width.
        var graphic = new Grid { ColumnSpacing = isTall ? 36 : 18 };
        graphic.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        graphic.ColumnDefinitions.Add(new ColumnDefinition());
        graphic.Children.Add(canvas);
        Grid.SetColumn(legend, 1);
        graphic.Children.Add(legend);
        return graphic;
    }

    /// <summary>
    /// Rounds to a whole percent with round-half-to-even: 1 of 8 is 12.5, shown as "12%".
    /// </summary>
    private static string Percent(int count, int total) => $"{Math.Round((double)count / total * 100)}%";

    /// <summary>
    /// Columns share the width equally; every row needs at least head.Length cells, and cells past
    /// that are ignored.
    /// </summary>
    public static FrameworkElement Table(string[] head, List<string[]> rows)
    {
        var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12 };
        foreach (var _ in head)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
        }
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var index = 0; index < head.Length; index++)
        {
            var header = new TextBlock { Text = head[index], FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#64748B"), Margin = new Thickness(0, 0, 0, 5) };
            Grid.SetColumn(header, index);
            grid.Children.Add(header);
        }
        for (var index = 0; index < rows.Count; index++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Each body row carries a hairline along its top.
            var rule = new Microsoft.UI.Xaml.Controls.Border { BorderBrush = Ui.Brush(GridColour), BorderThickness = new Thickness(0, Ui.Hair, 0, 0) };
            // Body rows start at 1 because row 0 holds the headers; the rule is added before the
            // cells, so it sits behind them.
            Grid.SetRow(rule, index + 1);
            Grid.SetColumnSpan(rule, head.Length);
            grid.Children.Add(rule);
            for (var cell = 0; cell < head.Length; cell++)
            {
                var value = new TextBlock { Text = rows[index][cell], FontSize = 12.5, Foreground = Ui.Brush("#334155"), Margin = new Thickness(0, 5, 0, 5), TextWrapping = TextWrapping.Wrap };
                Grid.SetRow(value, index + 1);
                Grid.SetColumn(value, cell);
                grid.Children.Add(value);
            }
        }
        return grid;
    }

    // ----- shared frame and axis helpers ------------------------------------

    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.GetCultureInfo("en-GB");

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd shape and throws FormatException on anything else.
    /// </summary>
    public static DateTime AsDate(string date) => DateTime.ParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// en-GB fixes day-before-month order and English month names.
    /// </summary>
    public static string ShortDate(string date) => AsDate(date).ToString("d MMM", Culture);

    public static string FullDate(string date) => AsDate(date).ToString("d MMM yyyy", Culture);

    // A stretching canvas that clears itself and redraws at every new, non-zero width.
    private static Canvas Host(double height, Action<Canvas, double> draw)
    {
        var canvas = new Canvas { Height = height, HorizontalAlignment = HorizontalAlignment.Stretch };
        canvas.SizeChanged += (_, e) =>
        {
            // Cleared before every draw, so draw callbacks only ever add children; at zero width
            // the canvas stays empty.
            canvas.Children.Clear();
            if (e.NewSize.Width > 0)
            {
                draw(canvas, e.NewSize.Width);
            }
        };
        return canvas;
    }

    // A text label centred vertically on y; anchor 0 puts its left edge at x, 1 its right edge.
    private static void Label(Canvas canvas, string text, double x, double y, double anchor, double size = 10, string colour = AxisText, bool bold = false)
    {
        var label = new TextBlock { Text = text, FontSize = size, Foreground = Ui.Brush(colour), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        // Measured unconstrained to get its natural size for positioning. A 20px label with anchor
        // 1 at x = 28 lands at left 8.
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(label, x - label.DesiredSize.Width * anchor);
        Canvas.SetTop(label, y - label.DesiredSize.Height / 2);
        canvas.Children.Add(label);
    }

    // Axis ticks on a 1/2/2.5/5/10 step, covering min to max in about two steps.
    private static List<double> NiceTicks(double min, double max)
    {
        // A zero span gets the same 10%, or 1, padding as Line, so the log below stays defined.
        if (min == max)
        {
            var pad = Math.Abs(min) * 0.1;
            if (pad == 0) { pad = 1; }
            min -= pad;
            max += pad;
        }
        // Half the span is the target step, for about two intervals.
        var rough = (max - min) / 2;
        // The largest power of ten not above the rough step, so the ×10 candidate always
        // qualifies.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(rough)));
        // Takes the smallest candidate at least as big as the rough step. For 3.2 to 8.9, rough is
        // 2.85 and magnitude 1, so the step is 5.
        var step = new[] { 1d, 2, 2.5, 5, 10 }.Select(m => m * magnitude).Where(m => m >= rough).DefaultIfEmpty(rough).First();
        var ticks = new List<double>();
        // Starts at the multiple of the step at or below min; the small tolerance keeps a tick
        // equal to max despite float drift. For 3.2 to 8.9 this yields 0 and 5.
        for (var tick = Math.Floor(min / step) * step; tick <= max + step * 0.001; tick += step)
        {
            // Rounding strips accumulated float error such as 0.30000000000000004.
            ticks.Add(Math.Round(tick, 6));
        }
        // Adds a tick so the axis top covers max: 0, 5 becomes 0, 5, 10.
        if (ticks[^1] < max)
        {
            ticks.Add(Math.Round(ticks[^1] + step, 6));
        }
        return ticks;
    }

    // ----- records -------------------------------------------------------

    public sealed record Series(string Name, string Colour, List<TrendPoint> Points);

    /// <summary>
    /// Count sets both the slice's share of the turn and its legend figures.
    /// </summary>
    public sealed record Slice(string Label, int Count, string Colour);
}
