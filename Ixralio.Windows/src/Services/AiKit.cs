using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Windows.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Shape = Microsoft.UI.Xaml.Shapes.Shape;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Ixralio.Windows.Services;

/// <summary>
/// The one AI aesthetic, shared by the translator, the email writer and the workspace.
/// Two signatures only: the violet sparkle and the "znamenitý wandering dots" orb.
/// Every animation here is composition-thread: it keeps running while the writer reflows
/// and calls the server, and the UI it has just handed off to never waits on it.
/// </summary>
public static class AiKit
{
    public const string Violet = "#6D28D9";
    public const string VioletHover = "#5B21B6";
    public const string VioletEdge = "#DDD6FE";
    public const string VioletSoft = "#F5F3FF";
    public const string VioletText = "#6D28D9";

    // the classic ten-pointed sparkle, one three-segment figure, origin at the pointed top of its outer star
    private const string SparkleData = "M12,2 C12.9,8.2 15.8,11.1 22,12 C15.8,12.9 12.9,15.8 12,22 C11.1,15.8 8.2,12.9 2,12 C8.2,11.1 11.1,8.2 12,2 Z M19.5,1 C19.8,2.8 20.7,3.7 22.5,4 C20.7,4.3 19.8,5.2 19.5,7 C19.2,5.2 18.3,4.3 16.5,4 C18.3,3.7 19.2,2.8 19.5,1 Z M4.5,16.5 C4.7,17.7 5.3,18.3 6.5,18.5 C5.3,18.7 4.7,19.3 4.5,20.5 C4.3,19.3 3.7,18.7 2.5,18.5 C3.7,18.3 4.3,17.7 4.5,16.5 Z";

    /// <summary>Each row rises in turn, a waterfall rather than one slab.</summary>
    public static void Stagger(IList<UIElement> items, int startAt = 0)
    {
        for (var i = 0; i < items.Count; i++)
            Motion.Rise(items[i], 6, 380, Math.Min(i + startAt, 12) * 55);
    }

    // ---------------------------------------------------------------- working

    /// <summary>
    /// The active-action mark: the same sparkle, fading and shrinking as it pulses.
    /// The one motion a person can't help reading as "working".
    /// </summary>
    public static UIElement Working()
    {
        var mark = Sparkle(15, Ui.Brush("#FFFFFF"));
        mark.Loaded += (_, _) =>
        {
            if (!Motion.Moves) return;                 // a frozen sparkle, not a breathing one
            var visual = ElementCompositionPreview.GetElementVisual(mark);
            var compositor = visual.Compositor;
            // The centre is set in Loaded because ActualWidth and ActualHeight are 0 before
            // layout. Scaling then shrinks the mark around its middle, not its corner.
            visual.CenterPoint = new Vector3((float)mark.ActualWidth / 2F, (float)mark.ActualHeight / 2F, 0);

            var fade = compositor.CreateScalarKeyFrameAnimation();
            fade.InsertKeyFrame(0, 1F); fade.InsertKeyFrame(0.5F, 0.55F); fade.InsertKeyFrame(1, 1F);
            fade.Duration = TimeSpan.FromMilliseconds(1100);
            fade.IterationBehavior = AnimationIterationBehavior.Forever;
            visual.StartAnimation("Opacity", fade);

            var scale = compositor.CreateVector3KeyFrameAnimation();
            scale.InsertKeyFrame(0, Vector3.One);
            scale.InsertKeyFrame(0.5F, new Vector3(0.88F, 0.88F, 1));
            scale.InsertKeyFrame(1, Vector3.One);
            scale.Duration = TimeSpan.FromMilliseconds(1100);
            scale.IterationBehavior = AnimationIterationBehavior.Forever;
            visual.StartAnimation("Scale", scale);
        };
        return mark;
    }

    public static Path Sparkle(double size, Brush? fill = null)
    {
        // The path data is a XAML mini-language string, so it is parsed through XamlReader rather
        // than assigned to Data directly.
        var path = (Path)XamlReader.Load(
            $"<Path xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Data=\"{SparkleData}\" />");
        path.Fill = fill ?? Ui.Brush(Violet);
        // Uniform stretch fits the path's 24-unit figure into size × size without distorting it.
        path.Stretch = Stretch.Uniform;
        path.Width = size;
        path.Height = size;
        path.VerticalAlignment = VerticalAlignment.Center;
        return path;
    }

    private static global::Windows.UI.Color Hex(string hex)
    {
        return Ui.Brush(hex).Color;
    }

    // ---------------------------------------------------------------- chrome

    public static Border Panel(UIElement content) => new()
    {
        Background = Ui.Brush("#FFFFFF"),
        BorderBrush = Ui.Brush(VioletEdge),
        BorderThickness = new Thickness(Ui.Hair),
        CornerRadius = new CornerRadius(6),
        Child = content,
    };

    public static Grid Header(Orb orb, string title, TextBlock subtitle, Panel actions)
    {
        var grid = new Grid { ColumnSpacing = 14, Padding = new Thickness(20, 16, 20, 14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The orb spans both rows, so the subtitle and a stacked button strip sit beside it, not
        // below it.
        Grid.SetRowSpan(orb, 2);
        orb.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(orb);

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        var word = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        word.Children.Add(new TextBlock
        {
            Text = title, FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Ui.Brush("#0F172A"),
        });
        word.Children.Add(Badge());
        titles.Children.Add(word);

        subtitle.FontSize = 12.5;
        subtitle.Foreground = Ui.Brush("#64748B");
        subtitle.TextWrapping = TextWrapping.Wrap;
        titles.Children.Add(subtitle);
        Grid.SetColumn(titles, 1);
        grid.Children.Add(titles);

        actions.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        // a button strip narrower than the form stacks under the title, so window controls
        // are never cut off or squeezed into covering the subtitle
        grid.SizeChanged += (_, e) =>
        {
            var narrow = e.NewSize.Width < 520;
            // This returns early when the layout already matches the width. Rows and columns are
            // moved only when the 520 threshold is crossed, not on every resize.
            if (narrow == (Grid.GetRow(actions) == 1)) return;
            Grid.SetColumn(actions, narrow ? 1 : 2);
            Grid.SetRow(actions, narrow ? 1 : 0);
            grid.RowSpacing = narrow ? 10 : 0;
            actions.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        };
        return grid;
    }

    /// <summary>The "AI" tag that labels the whole feature.</summary>
    public static Border Badge() => new()
    {
        Background = Ui.Brush(Violet),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(7, 1, 7, 2),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = "AI", FontSize = 10, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            CharacterSpacing = 80, Foreground = Ui.Brush("#FFFFFF"),
        },
    };

    /// <summary>Generate · Improve · Shorten · Detect language, all one shape.</summary>
    // the violet the whole AI surface shares. It goes on the Foreground as well as the
    // background, because the theme's control colours are derived from the accent and
    // reset whenever the app window activates - they are not what the template uses.
    public static Button Button(string text, UIElement mark, RoutedEventHandler click)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(mark);
        row.Children.Add(new TextBlock { Text = text, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center });

        var button = new Button { Content = row, Padding = new Thickness(14, 8, 16, 9),
            VerticalAlignment = VerticalAlignment.Center };
        Violetize(button);
        button.Click += click;
        return button;
    }

    /// <summary>Repaints a button's every state in the violet, on foreground and background alike.</summary>
    public static void Violetize(Button button)
    {
        // Button-local resources take precedence over the theme keys of the same name for this
        // button only.
        void bag(string key, string hex) => button.Resources[key] = Ui.Brush(hex);
        bag("ButtonBackground", Violet);
        bag("ButtonBackgroundPointerOver", VioletHover);
        bag("ButtonBackgroundPressed", "#4C1D95");
        bag("ButtonBackgroundDisabled", "#EEF0F6");
        bag("ButtonForeground", "#FFFFFF");
        bag("ButtonForegroundPointerOver", "#FFFFFF");
        bag("ButtonForegroundPressed", "#FFFFFF");
        bag("ButtonForegroundDisabled", "#94A3B8");
        bag("ButtonBorderBrush", Violet);
        bag("ButtonBorderBrushPointerOver", VioletHover);
        bag("ButtonBorderBrushPressed", "#4C1D95");
        bag("ButtonBorderBrushDisabled", "#EEF0F6");
        button.Foreground = Ui.Brush("#FFFFFF");

        // the theme redraws the whole visual on a state change, which re-reads the accent - so the
        // palette above alone is not enough: the text has to be put back as it changes
        button.IsEnabledChanged += (_, _) => button.Foreground =
            Ui.Brush(button.IsEnabled ? "#FFFFFF" : "#94A3B8");
    }

    // ---------------------------------------------------------------- glance

    /// <summary>"12 left this week" - one quiet, tabular line under the window.</summary>
    public static TextBlock Quota(string text, bool warn = false) => new()
    {
        Text = text, FontSize = 12,
        FontWeight = warn ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
        Foreground = Ui.Brush(warn ? "#B45309" : "#8A9BB0"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(20, 0, 20, 12),
    };

    public static Border Error(string text)
    {
        var box = new Border
        {
            Background = Ui.Brush("#FEF2F2"), BorderBrush = Ui.Brush("#FECACA"), BorderThickness = new Thickness(Ui.Hair),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(12, 8, 12, 9), Margin = new Thickness(20, 0, 20, 14),
        };
        box.Child = new TextBlock { Text = text, FontSize = 13, Foreground = Ui.Brush("#991B1B"), TextWrapping = TextWrapping.Wrap };
        // The notice rises as soon as it is created, so it is meant to be built at the moment it
        // is shown.
        Motion.Rise(box, rise: 6, ms: 300);
        return box;
    }

    /// <summary>A part of the feature that could not start - quiet, not red.</summary>
    public static Border Unavailable(string title, string text, string glyph = "\uE753")
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        grid.Children.Add(new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(5),
            Background = Ui.Brush("#EEF2F6"), VerticalAlignment = VerticalAlignment.Top,
            Child = Ui.Icon(glyph, 14, Ui.Brush("#475569")),
        });

        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock { Text = title, FontSize = 13.5, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Ui.Brush("#334155") });
        words.Children.Add(new TextBlock { Text = text, FontSize = 12.5, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);

        var box = new Border
        {
            Background = Ui.Brush("#F8FAFC"), BorderBrush = Ui.Brush("#E2E8F0"), BorderThickness = new Thickness(Ui.Hair),
            CornerRadius = new CornerRadius(5), Padding = new Thickness(14, 11, 14, 12), Margin = new Thickness(20, 0, 20, 16),
            Child = grid,
        };
        Motion.Rise(box, rise: 6, ms: 300);
        return box;
    }

    // ---------------------------------------------------------------- thinking

    public sealed record Stage(string Label);

    /// <summary>
    /// A named stage with a rail filling towards the answer, under a skeleton of the
    /// output's shape. The stages tick on a timer because real duration ranges are what
    /// earn a stage; the request itself decides when this is replaced.
    /// </summary>
    public static StackPanel Thinking(IReadOnlyList<string> stages)
    {
        var panel = new StackPanel { Spacing = 14, Padding = new Thickness(0, 2, 0, 4) };

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 8 };
        var label = new TextBlock
        {
            Text = stages[0], FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Ui.Brush("#475569"),
        };
        words.Children.Add(label);

        var rail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var bars = stages.Select((_, i) => new Border
        {
            Width = 18, Height = 4, CornerRadius = new CornerRadius(2),
            Background = Ui.Brush(i == 0 ? "#8B5CF6" : "#E2E8F0"),
        }).ToList();
        foreach (var bar in bars) rail.Children.Add(bar);
        // There is one bar per stage, built in the same order, so bars[index] always belongs to
        // the label shown.
        words.Children.Add(rail);
        head.Children.Add(words);
        panel.Children.Add(head);
        panel.Children.Add(Skeleton(3));

        var index = 0;
        var timer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2600) };
        timer.Tick += (_, _) =>
        {
            // The rail stops on the last stage and stays there until the request replaces the
            // panel. Bar i lights with stage i.
            if (index >= stages.Count - 1) { timer.Stop(); return; }
            label.Text = stages[++index];
            bars[index].Background = Ui.Brush("#8B5CF6");
            Motion.Rise(label, 6, 420);
        };
        // The index is not reset, so after an unload and a reload the ticking resumes from the
        // current stage.
        panel.Loaded += (_, _) => timer.Start();
        panel.Unloaded += (_, _) => timer.Stop();
        return panel;
    }

    /// <summary>Three shimmering lines the size of the answer that is coming.</summary>
    public static StackPanel Skeleton(int lines)
    {
        var widths = new[] { 0.92, 0.78, 0.86, 0.64 };
        var panel = new StackPanel { Spacing = 10 };
        for (var i = 0; i < lines; i++)
        {
            var row = new Grid();
            // The widths cycle every four lines. The two star columns sum to 1, so a bar at 0.92
            // fills 92% of its row.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[i % widths.Length], GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - widths[i % widths.Length], GridUnitType.Star) });
            var bar = new Border
            {
                Height = 10, CornerRadius = new CornerRadius(5), Background = Ui.Brush("#EDE9FE"),
            };
            row.Children.Add(bar);
            panel.Children.Add(row);

            // Each row starts its shimmer 120 ms after the one above, which staggers the pulse
            // down the block.
            var delay = i * 120;
            bar.Loaded += (_, _) => Shimmer(bar, delay);
        }
        return panel;
    }

    private static void Shimmer(UIElement bar, double delayMs)
    {
        // Shimmer runs at each Loaded of the bar.
        if (!Motion.Enabled) return;                   // a frozen bar reads as a loading state, not a wound
        var visual = ElementCompositionPreview.GetElementVisual(bar);
        var compositor = visual.Compositor;
        var anim = compositor.CreateScalarKeyFrameAnimation();
        anim.InsertKeyFrame(0, 1);
        anim.InsertKeyFrame(0.5F, 0.45F);
        anim.InsertKeyFrame(1, 1);
        anim.Duration = TimeSpan.FromMilliseconds(1400);
        anim.DelayTime = TimeSpan.FromMilliseconds(delayMs);
        anim.IterationBehavior = AnimationIterationBehavior.Forever;
        // The opacity dips to 0.45 at mid-cycle and returns to 1 every 1.4 s.
        visual.StartAnimation("Opacity", anim);
    }

    // ---------------------------------------------------------------- misc

    public static StackPanel SectionTitle(string text, string glyph, string colour = "#64748B") => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 7,
        Margin = new Thickness(0, 0, 0, 8),
        Children =
        {
            Ui.Icon(glyph, 12, Ui.Brush(colour)),
            new TextBlock
            {
                Text = text.ToUpperInvariant(), FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                CharacterSpacing = 120, Foreground = Ui.Brush(colour), VerticalAlignment = VerticalAlignment.Center,
            },
        },
    };

    public static Border Section(UIElement content, bool warn = false) => new()
    {
        Background = Ui.Brush(warn ? "#FFFBEB" : "#FAF9FF"),
        BorderBrush = Ui.Brush(warn ? "#FDE68A" : "#ECE9FB"), BorderThickness = new Thickness(Ui.Hair),
        CornerRadius = new CornerRadius(6), Padding = new Thickness(16, 13, 16, 14),
        Child = content,
    };

    public static Border Tag(string text, string back, string fore, string? glyph = null)
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        if (glyph is not null) inner.Children.Add(Ui.Icon(glyph, 10, Ui.Brush(fore)));
        inner.Children.Add(new TextBlock { Text = text, FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = Ui.Brush(fore) });
        return new Border
        {
            Background = Ui.Brush(back), CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2, 8, 3), VerticalAlignment = VerticalAlignment.Center,
            Child = inner,
        };
    }

    public static Button IconButton(string glyph, string tip, RoutedEventHandler click)
    {
        var button = new Button { Style = Ui.Style("GhostIconButton"), Content = Ui.Icon(glyph, 13), VerticalAlignment = VerticalAlignment.Center };
        // The content is only a glyph, so the tip doubles as the automation name that screen
        // readers announce.
        ToolTipService.SetToolTip(button, tip);
        AutomationProperties.SetName(button, tip);
        button.Click += click;
        return button;
    }

    // ---------------------------------------------------------------- orb

    /// <summary>
    /// The "znamenitý wandering dots" gradient as one composition tree. Four blobs run
    /// independent lissajous paths driven by a single shared clock, and every drift is an
    /// expression animation - so the whole thing keeps moving on the compositor thread while
    /// the editor reflows and the HTTP request is in flight.
    /// </summary>
    public sealed class Orb : Grid
    {
        private const float Sphere = 220;   // the reference sphere every offset below is measured against
        private const float Loop = 6;       // base period of the whole field, in seconds

        // glows are built from a radial fade of stepped colour stops rather than a shadow;
        // a blur's sigma is a third of its nominal size
        private const float Softness = 1f / 3f;

        // the resting scales the breath swells up from
        private const float BodyLow = 0.988F;     // ~1.2% up for the breath
        /// <summary>
        /// The halo rests lower than the body and swings wider (0.96 to 1.04 against 0.988 to
        /// 1.012).
        /// </summary>
        private const float GlowLow = 0.96F;      // and 4% down for the glow, so the swell reads through the pull

        private readonly float size;
        private readonly bool glow;
        private OrbState state;

        private Compositor? compositor;
        private CompositionPropertySet? clock;
        private ShapeVisual? body;
        private SpriteVisual? halo;

        /// <summary>
        /// size sets the rendering scale: the diameter in DIPs. Every margin and travel
        /// inside is proportional, so the reference panel keeps its proportions at any
        /// size. glow controls the outer falloff only - a small dot turns it off or a
        /// ball gets muddy, and the dot is still the same balanced field.
        /// </summary>
        public Orb(double size = 42, bool glow = true)
        {
            this.size = (float)size;
            this.glow = glow;
            Width = Height = size;
            VerticalAlignment = VerticalAlignment.Center;
            Loaded += Arrived;
            // Stopping the clock drops its controller. When the orb is loaded again, Animate finds
            // none and starts t afresh from 0.
            Unloaded += (_, _) => clock?.StopAnimation("t");
        }

        /// <summary>Changing the state keeps the phase of the motion, only the tempo and breath move.</summary>
        public OrbState State
        {
            get => state;
            set
            {
                // With Motion.Still set, Done is stored as Idle, so the swell-and-settle never
                // plays then.
                if (value == OrbState.Done && Motion.Still) value = OrbState.Idle;
                // Setting the same state again is a no-op and does not restart any animation.
                if (state == value) return;
                state = value;
                // Before the first Loaded, or before Build has run, the state is only stored.
                // Arrived applies it with arriving set.
                if (IsLoaded && body is not null) Animate(arriving: false);
            }
        }

        private void Build()
        {
            compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;
            // All geometry below is in reference units of a 440-wide field. At the default size of
            // 42, scale = 42 / 440 ≈ 0.0955, so a blob orbit of 120 travels about 11.5 DIPs.
            var scale = size / (Sphere * 2);
            var centre = size / 2;

            // Every layer is a full-size disc, so each blob's gradient is clipped to the orb's
            // outline and never shows outside it.
            CompositionSpriteShape Circle(CompositionBrush fill)
            {
                var geometry = compositor!.CreateEllipseGeometry();
                geometry.Center = new Vector2(centre);
                geometry.Radius = new Vector2(centre);
                var shape = compositor.CreateSpriteShape(geometry);
                shape.FillBrush = fill;
                return shape;
            }

            var content = compositor.CreateContainerVisual();
            content.Size = new Vector2(size);

            // the halo sits under the body, larger than it, so the falloff belongs
            // to the orb rather than to its container
            if (glow)
            {
                const float haloRadius = 270;
                // Reach(270, 90) = 270 + 2.5 · 90 / 3 = 345, about 32.9 DIPs at size 42. The halo
                // is about 66 DIPs wide and sits about 12 DIPs outside the element on every side.
                var reach = Reach(haloRadius, 90) * scale;
                halo = compositor.CreateSpriteVisual();
                halo.Size = new Vector2(reach * 2);
                halo.Offset = new Vector3(centre - reach, centre - reach, 0);
                halo.CenterPoint = new Vector3(reach, reach, 0);
                halo.Brush = Soft(haloRadius, 90, "#8EC5FF", 0.6F);
                content.Children.InsertAtTop(halo);
            }

            body = compositor.CreateShapeVisual();
            body.Size = new Vector2(size);
            body.CenterPoint = new Vector3(centre, centre, 0);
            body.Shapes.Add(Circle(compositor.CreateColorBrush(Hex("#7DB9FF"))));

            clock = compositor.CreatePropertySet();
            clock.InsertScalar("t", 0);

            // tau turns one Loop into a full turn: 2π / 6 ≈ 1.047 rad per second. Because Across
            // and Down are whole numbers, at t = 6 every blob angle is 2π·k + ph, the same as at t
            // = 0, so the Forever wrap of the clock shows no seam. A fractional multiplier would
            // jump at each wrap.
            const float tau = MathF.PI * 2f / Loop;
            foreach (var b in Blobs)
            {
                var reach = Reach(b.Size / 2, b.Blur) * scale;
                var brush = Soft(b.Size / 2, b.Blur, b.Colour, b.Opacity);
                // Absolute mapping puts the centre and radius in the shape visual's DIPs. That is
                // why the radius here, and the orbit in the expression, are multiplied by scale.
                brush.MappingMode = CompositionMappingMode.Absolute;
                brush.EllipseRadius = new Vector2(reach);

                // ("znamenitý wandering dots") :  cx + cos(t*kx + ph) * r ,  cy + sin(t*ky + ph) * r
                var path = compositor.CreateExpressionAnimation(
                    "Vector2(cx + Cos(clock.t * kx + ph) * r, cx + Sin(clock.t * ky + ph) * r)");
                path.SetReferenceParameter("clock", clock);
                path.SetScalarParameter("cx", centre);
                path.SetScalarParameter("kx", tau * b.Across);
                path.SetScalarParameter("ky", tau * b.Down);
                path.SetScalarParameter("ph", b.Phase);
                path.SetScalarParameter("r", b.Orbit * scale);
                brush.StartAnimation("EllipseCenter", path);

                body.Shapes.Add(Circle(brush));
            }

            // the specular top edge
            var gloss = Soft(105, 55, "#FFFFFF", 0.55F);
            var glossReach = Reach(105, 55) * scale;
            gloss.MappingMode = CompositionMappingMode.Absolute;
            gloss.EllipseCenter = new Vector2(centre - 70 * scale, centre - 100 * scale);
            // 170 / 210 flattens the highlight into a wider-than-tall ellipse.
            gloss.EllipseRadius = new Vector2(glossReach, glossReach * 170 / 210);
            body.Shapes.Add(Circle(gloss));

            content.Children.InsertAtTop(body);
            ElementCompositionPreview.SetElementChildVisual(this, content);
        }

        // how far a blob's last visible step reaches from its centre: the fade ends at
        // 2.5 sigma past its edge
        private static float Reach(float radius, float blur) => radius + 2.5F * blur * Softness;

        private CompositionRadialGradientBrush Soft(float radius, float blur, string colour, float opacity)
        {
            var brush = compositor!.CreateRadialGradientBrush();
            var sigma = blur * Softness;
            var reach = Reach(radius, blur);
            var tint = Hex(colour);

            foreach (var (n, level) in Edge)
            {
                var stop = compositor.CreateColorGradientStop(
                    System.Math.Max(0, (radius + n * sigma) / reach),
                    global::Windows.UI.Color.FromArgb((byte)Math.Round(level * opacity * 255), tint.R, tint.G, tint.B));
                brush.ColorStops.Add(stop);
            }
            return brush;
        }

        // ---------------------------------------------------------------- motion

        private void Arrived(object s, RoutedEventArgs e) { if (body is null) Build(); Animate(arriving: true); }

        private void Animate(bool arriving)
        {
            // Animate runs from the State setter as well as from Arrived, so this guards any call
            // made before Build.
            if (compositor is null || body is null || clock is null) return;

            // without moves the field still reads: thinking keeps its wider presence,
            // and everything else rests where it came out of the oven
            if (!Motion.Enabled)
            {
                // Without motion only the halo's static scale tells thinking apart. The body keeps
                // its built scale of 1.
                if (halo is not null) halo.Scale = new Vector3(state == OrbState.Thinking ? 1.12F : 1F, state == OrbState.Thinking ? 1.12F : 1F, 1);
                return;
            }

            // The clock is started only once and then reused, so a state change alters the tempo
            // without resetting t. That is what keeps the phase of the motion across states.
            var controller = clock.TryGetAnimationController("t");
            if (controller is null)
            {
                var drive = compositor.CreateScalarKeyFrameAnimation();
                drive.InsertKeyFrame(0, 0);
                // The last key frame equals Loop, with linear easing, so t reads in seconds and
                // runs from 0 to 6 over the 6-second duration.
                drive.InsertKeyFrame(1, Loop, compositor.CreateLinearEasingFunction());
                drive.Duration = TimeSpan.FromSeconds(Loop);
                drive.IterationBehavior = AnimationIterationBehavior.Forever;
                clock.StartAnimation("t", drive);
                controller = clock.TryGetAnimationController("t");
            }
            // PlaybackRate 2 makes t run at two seconds per second while thinking, doubling every
            // blob's speed from the same position.
            if (controller is not null) controller.PlaybackRate = state == OrbState.Thinking ? 2f : 1f;

            if (state == OrbState.Thinking)
            {
                // Repeat replaces any running Scale animation on the visual, so a pending settle
                // is cut off here.
                Repeat(body, 0.99F, 1.08F, 550);
                if (halo is not null) Repeat(halo, 1F, 1.16F, 550);
                return;
            }

            if (state == OrbState.Done)
            {
                Once(body, 1.14F, BodyLow, 700, then: Breathe);
                // The halo gets no follow-up of its own. Its breath starts from the Breathe that
                // the body's completion calls.
                if (halo is not null) Once(halo, 1.30F, GlowLow, 700);
                return;
            }

            if (arriving)
            {
                Breathe();
                return;
            }

            Once(body, 1F, BodyLow, 300, then: Breathe);
            if (halo is not null) Once(halo, 1F, GlowLow, 300);
        }

        private void Breathe()
        {
            // A completion can arrive after the state has moved to Thinking. This check keeps a
            // late Breathe from replacing the thinking pulse.
            if (body is null || state == OrbState.Thinking) return;
            Repeat(body, BodyLow, 1.012F, 1500);
            if (halo is not null) Repeat(halo, GlowLow, 1.04F, 1500);
        }

        private void Repeat(Visual visual, float low, float high, double halfMs)
        {
            var ease = compositor!.CreateCubicBezierEasingFunction(new Vector2(0.37F, 0), new Vector2(0.63F, 1));
            var anim = compositor.CreateVector3KeyFrameAnimation();
            anim.InsertKeyFrame(0, new Vector3(low, low, 1));
            anim.InsertKeyFrame(0.5F, new Vector3(high, high, 1), ease);
            anim.InsertKeyFrame(1, new Vector3(low, low, 1), ease);
            anim.Duration = TimeSpan.FromMilliseconds(halfMs * 2);
            anim.IterationBehavior = AnimationIterationBehavior.Forever;
            visual.StartAnimation("Scale", anim);
        }

        private void Once(Visual visual, float peak, float end, double ms, Action? then = null)
        {
            var ease = compositor!.CreateCubicBezierEasingFunction(new Vector2(0.22F, 1), new Vector2(0.36F, 1));
            var anim = compositor.CreateVector3KeyFrameAnimation();
            // Starting from the current scale lets a state change interrupt a breath mid-swell
            // without a jump.
            anim.InsertExpressionKeyFrame(0, "this.StartingValue");
            // Only a peak above 1 adds the overshoot key frame at 30%. The plain settle at 605
            // passes 1 and eases straight to its end value.
            if (peak > 1) anim.InsertKeyFrame(0.3F, new Vector3(peak, peak, 1), ease);
            anim.InsertKeyFrame(1, new Vector3(end, end, 1), ease);
            anim.Duration = TimeSpan.FromMilliseconds(ms);

            // The scoped batch tracks just this one Scale animation, so Completed reports its end.
            // Completed is raised off the UI thread, so the follow-up is queued back onto the
            // dispatcher.
            var batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);
            visual.StartAnimation("Scale", anim);
            batch.End();
            if (then is not null)
                batch.Completed += (_, _) => DispatcherQueue.TryEnqueue(() => then());
        }

        private static readonly Blob[] Blobs =
        {
            new("#1E7BFF", 1.00F, 380,  0.0F, 120, 60, 1, 2),
            new("#7FE0D2", 1.00F, 300,  2.1F, 130, 55, 1, 1),
            new("#B7AEF7", 1.00F, 300,  4.2F, 120, 55, 2, 1),
            new("#0E4A97", 0.55F, 260,  5.4F, 150, 70, 1, 2),   // a wide, soft shadow
        };

        // the brush stop levels, in units of sigma from the blob's edge: full inside,
        // half at the edge, gone at 2.5 sigma
        private static readonly (float N, float Level)[] Edge =
        {
            (-2.50F, 1.000F), (-1.50F, 0.933F), (-0.75F, 0.773F), (0, 0.500F),
            (0.75F, 0.227F), (1.50F, 0.067F), (2.50F, 0F),
        };

        private sealed record Blob(
            string Colour, float Opacity, float Size, float Phase, float Orbit, float Blur, int Across, int Down);
    }

    public enum OrbState { Idle, Thinking, Done }
}
