/*
 * Static helpers that animate WinUI elements, mostly by starting key-frame animations on each
 * element's composition visual (opacity, translation, scale, clip inset), with a few XAML
 * storyboard and timer-driven effects. Most entry points first check the system animation setting
 * and the app-wide Still switch and either return or apply the end state directly. Sync keeps a
 * panel's children in step with a list: it keeps per-panel bookkeeping in a weak table and hands
 * removed elements to Leave, which fades them and then takes them out of the panel. Staggered
 * entrances (EnterPage, Cards) delay each element by its index, capped at StaggerMax steps.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

using Windows.Foundation;
using Windows.UI.ViewManagement;

using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace Ixralio.Windows.Services;

public static class Motion
{
    /// <summary>
    /// Read once when the type is initialised, so a later change to the system animation setting is
    /// not seen until the app restarts.
    /// </summary>
    internal static readonly bool Enabled = new UISettings().AnimationsEnabled;

    /// <summary>
    /// Keyed weakly by panel, so this bookkeeping does not keep a discarded panel alive; Sync
    /// creates one Flow per panel on its first call.
    /// </summary>
    private static readonly ConditionalWeakTable<Panel, Flow> Flows = new();

    /// <summary>
    /// Shown maps each item key to its element; Leaving holds elements that are fading out but are
    /// still in the panel's Children; Primed becomes true after the first Sync, so the initial fill
    /// does not animate.
    /// </summary>
    private sealed class Flow
    {
        public readonly Dictionary<object, UIElement> Shown;

        public readonly HashSet<UIElement> Leaving = new();

        public bool Primed;

        public Flow(bool byReference)
        {
            // The comparer is fixed when the Flow is created, so byReference only takes effect on
            // the first Sync for a given panel.
            IEqualityComparer<object> comparer = byReference
                                                 ? ReferenceEqualityComparer.Instance
                                                 : EqualityComparer<object>.Default;

            Shown = new Dictionary<object, UIElement>(comparer);
        }
    }

    /// <summary>
    /// App-level switch that suppresses motion on top of the system setting; Fade, Leave and Cards'
    /// setup check only Enabled.
    /// </summary>
    public static bool Still { get; set; }

    public const double Normal = 240;

    public const double Slow = 360;

    /// <summary>
    /// Cards multiplies this by the capped index, e.g. the eighth item gets Math.Min(7, 5) * 24 =
    /// 120 ms of delay.
    /// </summary>
    private const double StaggerStep = 24;

    private const int StaggerMax = 5;

    /// <summary>
    /// Fades from 0 to 1, optionally slides up from rise pixels below its place, and optionally
    /// scales from scaleFrom around the centre, all sharing one ease-out curve, duration and delay.
    /// </summary>
    public static void Rise(UIElement element, float rise = 7f, double ms = Slow, double delayMs = 0, float scaleFrom = 1f)
    {
        if (!(Enabled && !Still))
            return;

        var visual      = ElementCompositionPreview.GetElementVisual(element);
        var compositor  = visual.Compositor;

        var curve       = compositor.CreateCubicBezierEasingFunction(new Vector2(.22f, 1f), new Vector2(.36f, 1f));

        var duration    = TimeSpan.FromMilliseconds(ms);
        var delay       = TimeSpan.FromMilliseconds(delayMs);

        var fade        = compositor.CreateScalarKeyFrameAnimation();

        fade.InsertKeyFrame(0f, 0f);
        fade.InsertKeyFrame(1f, 1f, curve);

        fade.Duration       = duration;
        fade.DelayTime      = delay;
        // SetInitialValueBeforeDelay keeps the element at its starting value during the delay;
        // otherwise it would show fully and then jump back when the animation starts.
        fade.DelayBehavior  = AnimationDelayBehavior.SetInitialValueBeforeDelay;

        visual.StartAnimation("Opacity", fade);

        if (rise != 0f)
        {
            // The visual's Translation property can only be animated once translation is enabled
            // for the element.
            ElementCompositionPreview.SetIsTranslationEnabled(element, true);

            var slide = compositor.CreateVector3KeyFrameAnimation();

            slide.InsertKeyFrame(0f, new Vector3(0f, rise, 0f));
            slide.InsertKeyFrame(1f, Vector3.Zero, curve);

            slide.Duration      = duration;
            slide.DelayTime     = delay;
            slide.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;

            visual.StartAnimation("Translation", slide);
        }

        if (scaleFrom != 1f && element is FrameworkElement frame)
        {
            // The pivot comes from the current ActualWidth and ActualHeight; an element that has
            // not been laid out yet has zero size, so it would scale from its top-left corner.
            visual.CenterPoint = new Vector3
                                 ((float)frame.ActualWidth / 2, (float)frame.ActualHeight / 2, 0);

            var pop = compositor.CreateVector3KeyFrameAnimation();

            pop.InsertKeyFrame(0f, new Vector3(scaleFrom, scaleFrom, 1));
            pop.InsertKeyFrame(1f, Vector3.One, curve);

            pop.Duration      = duration;
            pop.DelayTime     = delay;
            pop.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;

            visual.StartAnimation("Scale", pop);
        }
    }

    /// <summary>
    /// Horizontal entrance from from pixels to its resting place, with an optional fade, and no
    /// delay.
    /// </summary>
    public static void Slide(UIElement element, float from, double ms = 150, bool fade = true)
    {
        if (!(Enabled && !Still))
            return;

        var visual      = ElementCompositionPreview.GetElementVisual(element);
        var compositor  = visual.Compositor;

        var curve       = compositor.CreateCubicBezierEasingFunction(new Vector2(.22f, 1f), new Vector2(.36f, 1f));
        var duration    = TimeSpan.FromMilliseconds(ms);

        if (fade)
        {
            var clear = compositor.CreateScalarKeyFrameAnimation();
            
            clear.InsertKeyFrame(0, 0);
            clear.InsertKeyFrame(1, 1, curve);
            
            clear.Duration = duration;
            
            visual.StartAnimation("Opacity", clear);
        }

        ElementCompositionPreview.SetIsTranslationEnabled(element, true);

        var slide = compositor.CreateVector3KeyFrameAnimation();

        slide.InsertKeyFrame(0, new Vector3(from, 0, 0));
        slide.InsertKeyFrame(1, Vector3.Zero, curve);

        slide.Duration = duration;

        visual.StartAnimation("Translation", slide);
    }

    /// <summary>
    /// Drives a bar's horizontal scale to 0 or 1; a zero centre point anchors the bar at its left
    /// edge, so it grows rightwards.
    /// </summary>
    public static void Fill(UIElement bar, bool filled, bool animate, double ms = 380)
    {
        var visual = ElementCompositionPreview.GetElementVisual(bar);

        visual.CenterPoint = Vector3.Zero;

        var target = new Vector3(filled ? 1 : 0, 1, 1);

        if (!animate || !(Enabled && !Still))
        {
            // A running Scale animation would override the directly set value, so it is stopped
            // first.
            visual.StopAnimation("Scale");
            visual.Scale = target;

            return;
        }

        var compositor  = visual.Compositor;

        var grow        = compositor.CreateVector3KeyFrameAnimation();

        // Only the end key frame is given, so the animation starts from the current scale and
        // reversing mid-way continues smoothly.
        grow.InsertKeyFrame(1, target, compositor.CreateCubicBezierEasingFunction(new Vector2(0.22f, 1f), new Vector2(0.36f, 1f)));

        grow.Duration	= TimeSpan.FromMilliseconds(ms);

        visual.StartAnimation("Scale", grow);
    }

    /// <summary>
    /// Uncovers the element from left to right by animating an inset clip's right inset from width
    /// down to 0; a non-positive width leaves the element unclipped.
    /// </summary>
    public static void Wipe(UIElement element, double width, double ms = 900, double delayMs = 0)
    {
        if (width <= 0 || !(Enabled && !Still))
            return;

        var visual      = ElementCompositionPreview.GetElementVisual(element);
        var compositor  = visual.Compositor;

        var clip        = compositor.CreateInsetClip();
        var uncover     = compositor.CreateScalarKeyFrameAnimation();

        // Any existing clip on the visual is replaced.
        visual.Clip = clip;
        
        uncover.InsertKeyFrame(0, (float)width);
        uncover.InsertKeyFrame(1, 0, compositor.CreateCubicBezierEasingFunction(new Vector2(.22f, 1f), new Vector2(.36f, 1f)));

        uncover.Duration      = TimeSpan.FromMilliseconds(ms);
        uncover.DelayTime     = TimeSpan.FromMilliseconds(delayMs);
        uncover.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;

        clip.StartAnimation("RightInset", uncover);
    }

    /// <summary>
    /// Calls seen exactly once, the first time at least 35% of the element's height lies inside its
    /// effective viewport; if that never happens, the handler stays attached.
    /// </summary>
    public static void WhenSeen(FrameworkElement element, Action seen)
    {
        var done = false;

        TypedEventHandler<FrameworkElement, EffectiveViewportChangedEventArgs>? changed = null;

        changed = (sender, args) =>
        {
            // done guards against events already queued after the first success, and a zero-sized
            // element is ignored until it has been laid out.
            if (done || sender.ActualWidth <= 0 || sender.ActualHeight <= 0)
                return;

            var port = args.EffectiveViewport;
            // Overlap in the element's own coordinates: with height 200 and a viewport top of 150,
            // lit is 200 - 150 = 50, below 70, so it waits; at a top of 100, lit is 100 and seen
            // runs.
            var lit  = Math.Min(port.Bottom, sender.ActualHeight) - Math.Max(port.Top, 0);

            if (port.IsEmpty || lit < sender.ActualHeight * 0.35)
                return;

            done = true;

            sender.EffectiveViewportChanged -= changed;

            seen();
        };

        element.EffectiveViewportChanged += changed;
    }

    public static bool Moves => Enabled && !Still;

    /// <summary>
    /// Sets the composition visual's opacity, the same property Rise and Fade animate, so an
    /// element can be kept hidden until its entrance starts.
    /// </summary>
    public static void Hold(UIElement element, bool hidden = true) => ElementCompositionPreview.GetElementVisual(element).Opacity = hidden ? 0 : 1;

    /// <summary>
    /// Shows text at once when motion is off or value is not positive; otherwise it ticks about
    /// every 16 ms, holding 0 through delayMs and then easing out towards value.
    /// </summary>
    public static void CountUp(TextBlock number, int value, string text, double ms = 1300, double delayMs = 200, Func<int, string>? format = null)
    {
        number.Text = text;

        if (!Moves || value <= 0)
            return;

        var write = format ?? (n => n.ToString("N0"));

        number.Text = write(0);

        var started = System.Diagnostics.Stopwatch.StartNew();
        var timer   = number.DispatcherQueue.CreateTimer();

        timer.Interval  = TimeSpan.FromMilliseconds(16);

        timer.Tick += (_, _) =>
        {
            // t is negative during the delay, so neither branch writes anything until the delay
            // has passed.
            var t = (started.ElapsedMilliseconds - delayMs) / ms;

            if (t >= 1)
            {
                timer.Stop();
                number.Text = text; // ends on the exact figure; a stray digit would be misleading.
            }
            else if (t > 0)
                number.Text = write((int)Math.Round(value * (1 - Math.Pow(2, -10 * t))));
        };

        timer.Start();
    }

    /// <summary>
    /// Scales the column vertically from 0 to 1 around y = height, so it rises from its bottom
    /// edge; height should match the laid-out height.
    /// </summary>
    public static void Grow(UIElement column, double height, double ms = 520, double delayMs = 0)
    {
        if (!(Enabled && !Still))
            return;

        var visual      = ElementCompositionPreview.GetElementVisual(column);
        var compositor  = visual.Compositor;

        visual.CenterPoint = new Vector3(0, (float)height, 0);

        var grow = compositor.CreateVector3KeyFrameAnimation();

        grow.InsertKeyFrame(0, new Vector3(1, 0, 1));
        grow.InsertKeyFrame(1, Vector3.One, compositor.CreateCubicBezierEasingFunction(new Vector2(.22f, 1f), new Vector2(.36f, 1f)));

        grow.Duration      = TimeSpan.FromMilliseconds(ms);
        grow.DelayTime     = TimeSpan.FromMilliseconds(delayMs);
        grow.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;

        visual.StartAnimation("Scale", grow);
    }

    /// <summary>
    /// A Rise with no slide and no scale, so only the opacity animates.
    /// </summary>
    public static void FadeIn(UIElement element, double ms = Normal)
        => Rise(element, 0, ms);

    /// <summary>
    /// Only the system setting is checked here; Still takes effect through Rise.
    /// </summary>
    public static void EnterPage(object content, bool stagger = true, float rise = 7)
    {
        if (!Enabled || content is not FrameworkElement page)
            return;

        if (!page.IsLoaded)
        {
            // Hidden until Loaded so the page does not flash in its final state before the
            // entrance starts.
            ElementCompositionPreview.GetElementVisual(page).Opacity = 0;

            // Loaded is the first point at which every child is in its final place.

            RoutedEventHandler? loaded = null;

            loaded = (_, _) =>
            {
                // Unsubscribed before the rerun so the handler fires only once, and opacity is
                // restored so Rise can animate from it.
                page.Loaded -= loaded;

                ElementCompositionPreview.GetElementVisual(page).Opacity = 1;

                EnterPage(page, stagger, rise);
            };

            page.Loaded += loaded;
            return;
        }

        var sections = stagger ? Sections(page) : [ ];

        // With stagger off, or fewer than two visible sections, the whole page rises; rise 0 uses
        // a shorter 180 ms fade.
        if (sections.Count < 2)
        {
            Rise(page, rise, rise == 0 ? 180 : Slow);
            return;
        }

        // Capped: a screen with many groups would otherwise wait most of a second before the last one settles.

        for (var i = 0; i < sections.Count; i++)
            Rise(sections[i], 7, Slow, delayMs: Math.Min(i, StaggerMax) * 30);
    }

    /// The scroller is excluded on purpose: moving it moves the whole page rather than one section.
    /// Screens are built with varying roots (a grid, a border, a stack panel, or a scroll viewer over any of them),
    /// so the content is unwrapped until a panel of children appears.
    private static List<UIElement> Sections(FrameworkElement page)
    {
        // Only one ScrollViewer layer is unwrapped; a root that is not a Panel gives an empty
        // list, which sends EnterPage to the whole-page path.
        object? root = (page as UserControl)?.Content ?? (page as ContentControl)?.Content ?? (page as Page)?.Content;

        if (root is ScrollViewer scroll)
            root = scroll.Content;

        // Collapsed children are left out, so the stagger indices count only visible sections.
        return root is Panel panel
               ? panel.Children.Where(child => child.Visibility == Visibility.Visible).ToList()
               : [ ];
    }

    /// <summary>
    /// Clears the built-in item transitions and opens a 400 ms window on each ItemsSource change;
    /// containers realised in that window rise with staggered delays, while those realised later by
    /// scrolling appear without motion.
    /// </summary>
    public static void Cards(ListViewBase list)
    {
        if (!Enabled)
            return;

        list.ItemContainerTransitions = [ ];

        var fresh   = false;
        var shown   = 0;
        var timer   = list.DispatcherQueue.CreateTimer();

        timer.Interval     = TimeSpan.FromMilliseconds(400);
        timer.IsRepeating  = false;
        
        timer.Tick += (_, _) => fresh = false;
        
        list.RegisterPropertyChangedCallback
            (ItemsControl.ItemsSourceProperty, (_, _) =>
                                               {
                                                   // Using Moves means no window opens while Still is
                                                   // set; shown restarts at zero so each new source
                                                   // staggers from the first item.
                                                   fresh  = Moves;
                                                   shown  = 0;
                                               
                                                   timer.Stop();
                                                   timer.Start();
                                               });
        
        list.ContainerContentChanging += (_, args) =>
        {
            // Phase 0 is the first pass for a container; later phases and recycled containers
            // would otherwise animate the same item again.
            if (!fresh || args.InRecycleQueue || args.Phase != 0)
                return;

            Rise(args.ItemContainer, rise: 8, ms: 280, delayMs: Math.Min(shown++, StaggerMax) * StaggerStep);
        };
    }

    /// <summary>
    /// Slides the element to to pixels with an ease-in curve and calls gone when the animation
    /// batch completes; with motion off, gone runs at once and the element is not moved.
    /// </summary>
    public static void SlideOut(UIElement element, float to, double ms, Action gone)
    {
        if (!Enabled || Still)
        {
            gone();
            return;
        }

        var visual      = ElementCompositionPreview.GetElementVisual(element);
        var compositor  = visual.Compositor;

        var curve       = compositor.CreateCubicBezierEasingFunction(new Vector2(.5f, 0), new Vector2(.75f, 0));
        var duration    = TimeSpan.FromMilliseconds(ms);

        ElementCompositionPreview.SetIsTranslationEnabled(element, true);

        var story = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);

        var fromView = compositor.CreateVector3KeyFrameAnimation();

        // Only an end key frame, so the slide starts from whatever translation the element already
        // has.
        fromView.InsertKeyFrame(1, new Vector3(to, 0, 0), curve);
        fromView.Duration = duration;

        visual.StartAnimation("Translation", fromView);

        story.End();
        story.Completed += (_, _) =>
        {
            gone();

            visual.StopAnimation("Translation");
            // Stopping the animation leaves the last offset in place, so Translation is written
            // back to zero for the element's next use.
            visual.Properties.InsertVector3("Translation", Vector3.Zero);
        };
    }

    /// <summary>
    /// Flashes a card from the edge and surface colours back to its current border and background
    /// colours; the flash happens only when both are solid colour brushes.
    /// </summary>
    public static void Light(Border card, global::Windows.UI.Color edge, global::Windows.UI.Color surface, double ms = 1400)
    {
        if (!(Enabled && !Still))
            return;

        if (card.BorderBrush is not SolidColorBrush { Color: var borderColour }
          ||card.Background is not SolidColorBrush { Color: var backgroundColour })
        {
            return;
        }

        // The card gets its own brush copies so the animation changes only this card, not a brush
        // that may be shared with other elements.
        var borderBrush   = new SolidColorBrush(borderColour);
        var backgroundBrush    = new SolidColorBrush(backgroundColour);

        card.BorderBrush = borderBrush;
        card.Background    = backgroundBrush;

        var story = new Storyboard();

        AddFade(borderBrush, edge);
        AddFade(backgroundBrush, surface);

        story.Begin();
        return;

        void AddFade(SolidColorBrush brush, global::Windows.UI.Color from)
        {
            var fade = new ColorAnimation
                       {
                           From            = from,
                           To              = brush.Color,
                           Duration        = TimeSpan.FromMilliseconds(ms),
                           EasingFunction  = new CubicEase { EasingMode = EasingMode.EaseOut }
                       };

            // The animation targets the brush object directly, so no name lookup in the visual
            // tree is needed.
            Storyboard.SetTarget(fade, brush);
            Storyboard.SetTargetProperty(fade, "Color");

            story.Children.Add(fade);
        }
    }

    /// <summary>
    /// Animates the composition opacity from its current value to to; with animations off, it sets
    /// the element's XAML Opacity instead.
    /// </summary>
    public static void Fade(UIElement element, float to, double ms = Normal)
    {
        if (!Enabled)
        {
            element.Opacity = to;
            return;
        }

        var compositor  = ElementCompositionPreview.GetElementVisual(element).Compositor;
        var animation   = compositor.CreateScalarKeyFrameAnimation();

        animation.InsertKeyFrame(1, to, compositor.CreateCubicBezierEasingFunction(new Vector2(.22f, 1f), new Vector2(.36f, 1f)));
        animation.Duration = TimeSpan.FromMilliseconds(ms);

        ElementCompositionPreview.GetElementVisual(element).StartAnimation("Opacity", animation);
    }

    /// <summary>
    /// Walks panels, borders, scroll viewers and content controls, and gives every vertical
    /// StackPanel a reposition transition so siblings glide when one is resized, added or removed;
    /// any other element ends the walk.
    /// </summary>
    public static void Reflow(object? root)
    {
        switch (root)
        {
            // Must precede the Panel case, since a StackPanel is a Panel and the first matching
            // case wins; horizontal stacks fall through to it and are only walked.
            case StackPanel { Orientation: Orientation.Vertical } stack:
                Glide(stack);

                foreach (var child in stack.Children) Reflow(child);

                break;

            case Panel panel:
                foreach (var child in panel.Children) Reflow(child);

                break;

            case Border border:
                Reflow(border.Child);

                break;

            case ScrollViewer scroll:
                Reflow(scroll.Content);

                break;

            case ContentControl { Content: var inner }:
                Reflow(inner);

                break;
        }
    }

    private static void Glide(Panel panel)
    {
        // Existing transitions are left untouched, and staggering is off so all siblings move
        // together.
        if (!Enabled || panel.ChildrenTransitions is { Count: > 0 })
            return;

        panel.ChildrenTransitions = [ new RepositionThemeTransition { IsStaggeringEnabled = false } ];
    }

    /// <summary>
    /// Reconciles the panel's children with items by key (or by the item itself), fading out
    /// missing ones, creating new ones with make, and moving kept ones into order; duplicate keys
    /// share one element, and after the first call it returns the newly created elements.
    /// </summary>
    public static List<UIElement> Sync<T>(Panel panel, IReadOnlyList<T> items, Func<T, UIElement> make, Func<T, object>? key = null, bool byReference = false)
    {
        var flow    = Flows.GetValue(panel, _ => new Flow(byReference));
        var fresh   = new List<UIElement>();

        Glide(panel);

        var ids     = items.Select(item => key?.Invoke(item) ?? item!).ToList();
        // Built with Shown's comparer so membership agrees with the dictionary's keys.
        var wanted  = new HashSet<object>(ids, flow.Shown.Comparer);

        // Snapshotted with ToList because Shown is modified inside the loop.
        foreach (var pair in flow.Shown.Where(pair => !wanted.Contains(pair.Key)).ToList())
        {
            var (_, element) = pair;

            flow  .Shown.Remove(pair.Key);
            flow.Leaving.Add(element);

            // The element stays in Leaving, and in the panel, until Leave removes it.
            Leave(panel, element, () => flow.Leaving.Remove(element));
        }

        var at = 0;

        for (var i = 0; i < items.Count; i++)
        {
            // Leaving elements still occupy slots, so they are skipped: with Children [X leaving,
            // B] and items [B], at moves to 1, finds B and leaves it in place.
            while (at < panel.Children.Count && flow.Leaving.Contains(panel.Children[at]))
                at++;

            UIElement element;

            if (!flow.Shown.TryGetValue(ids[i], out element!))
            {
                element = make(items[i]);

                flow.Shown[ids[i]] = element;

                panel.Children.Insert(at, element);

                // The first Sync fills the panel without animation; later additions rise in.
                if (flow.Primed)
                {
                    Rise(element, rise: 6, ms: Normal);
                    fresh.Add(element);
                }
            }
            else
            {
                if (at >= panel.Children.Count || !ReferenceEquals(panel.Children[at], element))
                {
                    panel.Children.Remove(element);
                    // Removing the element can shorten Children by one, so the index is clamped to
                    // stay valid.
                    panel.Children.Insert(Math.Min(at, panel.Children.Count), element);
                }
            }

            at++;
        }

        flow.Primed = true;

        return fresh;
    }

    /// <summary>
    /// Only the system setting is checked, so the fade-out still runs while Still is set.
    /// </summary>
    public static void Leave(Panel panel, UIElement element, Action? gone = null)
    {
        if (!Enabled)
        {
            panel.Children.Remove(element);
            gone?.Invoke();

            return;
        }

        // Neighbours get a reposition transition so they slide into the freed slot once the
        // element is removed.
        Glide(panel);

        // Fading without losing the slot would leave a full-height blank between the neighbours.

        element.IsHitTestVisible = false;

        Fade(element, 0, 150);

        var timer = panel.DispatcherQueue.CreateTimer();

        // Fires just after the 150 ms fade ends, so removal happens once the element is already
        // invisible.
        timer.Interval     = TimeSpan.FromMilliseconds(160);
        timer.IsRepeating  = false;

        timer.Tick += (_, _) =>
        {
            panel.Children.Remove(element);
            gone?.Invoke();
        };

        timer.Start();
    }

    public static void Reveal(UIElement? element, bool atBottom = false)
    {
        if (element == null)
            return;

        // Low priority lets pending higher-priority dispatcher work run first; atBottom aligns the
        // element's bottom with the viewport's bottom.
        element.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>

            element.StartBringIntoView(atBottom

                                       ? new BringIntoViewOptions
                                         {
                                             AnimationDesired     = Enabled,
                                             VerticalAlignmentRatio  = 1,
                                             VerticalOffset          = -24 // breathing room under a bottom-anchored stack.
                                         }
                                       : new BringIntoViewOptions
                                         {
                                             AnimationDesired     = Enabled
                                         }));
    }

    /// <summary>
    /// The same small entrance Sync gives newly added items, for content that has been replaced in
    /// place.
    /// </summary>
    public static void Swap(UIElement element) => Rise(element, rise: 6, ms: Normal);

    /// <summary>A storyboard step from one value to another, eased out.</summary>
    public static DoubleAnimation Animation(double from, double to, TimeSpan time) => new()
    {
        From = from,
        To = to,
        Duration = time,
        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
    };
}
