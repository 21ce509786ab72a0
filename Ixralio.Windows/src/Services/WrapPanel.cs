/*
 * Lays children out left to right and starts a new row when the next one would overflow the width.
 * Measuring and arranging share one pass, and the flag decides whether children are measured or
 * placed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixralio.Windows.Services;

/// <summary>
/// A flow panel: children flow onto a new row when the line is full.
/// </summary>
public sealed class WrapPanel : Panel
{
    public double HorizontalSpacing { get; set; } = 6;
    public double VerticalSpacing { get; set; } = 6;

    protected override global::Windows.Foundation.Size MeasureOverride(global::Windows.Foundation.Size availableSize)
    {
        return Arrange(availableSize.Width, false);
    }

    protected override global::Windows.Foundation.Size ArrangeOverride(global::Windows.Foundation.Size finalSize)
    {
        var used = Arrange(finalSize.Width, true);
        return new global::Windows.Foundation.Size(finalSize.Width, used.Height);
    }

    private global::Windows.Foundation.Size Arrange(double width, bool place)
    {
        double x = 0, y = 0, rowHeight = 0, measured = 0;
        foreach (var child in Children)
        {
            // Children are measured only in the measure pass, so arranging reuses the DesiredSize
            // found then.
            if (!place) child.Measure(new global::Windows.Foundation.Size(width, double.PositiveInfinity));
            if (child.Visibility == Visibility.Collapsed) continue;
            var size = child.DesiredSize;
            // The x > 0 test puts a child wider than the line alone on its row instead of leaving
            // an empty row. With width 100 and spacing 6, three 40-wide children sit at 0 and 46,
            // and the third wraps because 92 + 40 > 100.
            if (x > 0 && x + size.Width > width)
            {
                x = 0;
                y += rowHeight + VerticalSpacing;
                rowHeight = 0;
            }
            if (place)
            {
                child.Arrange(new global::Windows.Foundation.Rect(x, y, size.Width, size.Height));
            }
            x += size.Width + HorizontalSpacing;
            // Subtracting the spacing keeps the gap after a row's last child out of the width.
            measured = Math.Max(measured, x - HorizontalSpacing);
            rowHeight = Math.Max(rowHeight, size.Height);
        }
        // With unbounded width the widest row is reported.
        var used = double.IsInfinity(width) ? measured : Math.Min(measured, width);
        return new global::Windows.Foundation.Size(used, y + rowHeight);
    }
}
