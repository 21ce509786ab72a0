/*
 * Shows three grey dots in a row whose opacities pulse in turn once the panel loads, through a
 * composition animation on each dot's visual.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Shapes;

namespace Ixralio.Windows.Services;

/// <summary>Three dots pulsing one after another: the quiet "busy" mark.</summary>
public sealed partial class LoadingDots : StackPanel
{
    private double size;

    public LoadingDots()
    {
        Orientation = Orientation.Horizontal;
        for (int i = 0; i < 3; i++) Children.Add(new Ellipse { Fill = Ui.Brush("#94A3B8") });
        // Set after the dots exist, so the setter sizes them; the spacing is 0.6 of the diameter,
        // which is 3.6 px at the default 6.
        Size = 6;
        Loaded += (_, _) => Pulse();
    }

    /// <summary>The diameter of one dot.</summary>
    public double Size
    {
        get => size;
        set
        {
            size = value;
            Spacing = value * .6;
            foreach (var dot in Children.OfType<Ellipse>()) dot.Width = dot.Height = value;
        }
    }

    private void Pulse()
    {
        // When Motion.Moves is false, the dots stay still at full opacity.
        if (!Motion.Moves) return;
        for (int i = 0; i < Children.Count; i++)
        {
            var visual = ElementCompositionPreview.GetElementVisual(Children[i]);
            var fade = visual.Compositor.CreateScalarKeyFrameAnimation();
            fade.InsertKeyFrame(0, .3f);
            fade.InsertKeyFrame(.3f, 1f);
            fade.InsertKeyFrame(.6f, .3f);
            fade.InsertKeyFrame(1, .3f);
            fade.Duration = TimeSpan.FromMilliseconds(1200);
            // Each dot starts 160 ms after the one before it, at 0, 160 and 320 ms, and peaks 360
            // ms into its 1.2 s cycle.
            fade.DelayTime = TimeSpan.FromMilliseconds(i * 160);
            fade.IterationBehavior = AnimationIterationBehavior.Forever;
            visual.StartAnimation("Opacity", fade);
        }
    }
}
