/*
 * Draws an icon on top of FontIcon, either by mapping a name to a code point in a bundled icon
 * font or by showing a raw glyph from the system icon fonts. Whichever of Icon or Glyph is set
 * last decides the font. Changes to Width or Height call Fit, which sizes the font to the smaller
 * side unless the caller has set a FontSize of their own. Looping spins the element's composition
 * visual while it is on and Motion allows movement.
 */
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;

namespace Ixralio.Windows.Services;

/// <summary>A Lucide icon by name, or a single Segoe Fluent glyph. Set only Width/Height and the
/// icon fills that box.</summary>
public sealed partial class LucideIcon : FontIcon
{
    // Font and names from the npm package lucide-static (ISC licence, Assets/Fonts/lucide-LICENSE.txt).
    private static readonly FontFamily Lucide = new("ms-appx:///Assets/Fonts/lucide.ttf#lucide");
    /// <summary>
    /// The second family in the list is a fallback for systems without the first.
    /// </summary>
    private static readonly FontFamily Fluent = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private string icon = "";
    private bool looping;
    /// <summary>
    /// The font size Fit last set, so that Fit can tell its own value apart from one the caller
    /// set.
    /// </summary>
    private double fitted = double.NaN;

    public LucideIcon()
    {
        // Both callbacks refit the icon when either side of the box changes.
        RegisterPropertyChangedCallback(WidthProperty, (_, _) => Fit());
        RegisterPropertyChangedCallback(HeightProperty, (_, _) => Fit());
    }

    /// <summary>A Lucide name such as "flask-conical"; an unknown name draws nothing.</summary>
    public string Icon
    {
        get => icon;
        set
        {
            icon = value;
            FontFamily = Lucide;
            // The Lucide font is set with every name, so an Icon set after a Glyph switches the
            // font back; a name missing from Names gives an empty glyph.
            base.Glyph = Names.TryGetValue(value, out var code) ? char.ConvertFromUtf32(code) : "";
        }
    }

    /// <summary>One Segoe Fluent code point such as "\uE73E".</summary>
    public new string Glyph
    {
        get => base.Glyph;
        set
        {
            // Clears the name, so Icon reads empty once a raw glyph is shown.
            icon = "";
            FontFamily = Fluent;
            base.Glyph = value;
        }
    }

    /// <summary>Turns the icon round while set (the sync pill's arrows).</summary>
    public bool Looping
    {
        get => looping;
        set
        {
            looping = value;
            var visual = ElementCompositionPreview.GetElementVisual(this);
            // Turning Looping off, or motion being off, stops the spin and sets the icon back
            // upright.
            if (!looping || !Motion.Moves)
            {
                visual.StopAnimation("RotationAngleInDegrees");
                visual.RotationAngleInDegrees = 0;
                return;
            }
            // The pivot is the centre of the box. Width falls back to FontSize and Height falls
            // back to that width, so a 16 px icon with no box turns about (8, 8).
            double size = double.IsNaN(Width) ? FontSize : Width;
            visual.CenterPoint = new Vector3((float)size / 2, (float)(double.IsNaN(Height) ? size : Height) / 2, 0);
            var turn = visual.Compositor.CreateScalarKeyFrameAnimation();
            turn.InsertKeyFrame(0, 0);
            turn.InsertKeyFrame(1, 360, visual.Compositor.CreateLinearEasingFunction());
            turn.Duration = TimeSpan.FromMilliseconds(1000);
            turn.IterationBehavior = AnimationIterationBehavior.Forever;
            visual.StartAnimation("RotationAngleInDegrees", turn);
        }
    }

    private void Fit()
    {
        // A FontSize set by the caller wins over the box.
        if (double.IsNaN(Width) && double.IsNaN(Height)) return;
        // fitted equals FontSize only when Fit set it, so Fit keeps refitting its own value but
        // never overrides one the caller chose.
        if (ReadLocalValue(FontSizeProperty) != DependencyProperty.UnsetValue && FontSize != fitted) return;
        // A missing side takes the other side's value, and with both sides set the smaller wins: a
        // 20 by 14 box gives a FontSize of 14.
        fitted = Math.Min(double.IsNaN(Width) ? Height : Width, double.IsNaN(Height) ? Width : Height);
        FontSize = fitted;
    }

    // Only the names the app uses (generated from lucide-static's font/codepoints.json).
    private static readonly Dictionary<string, int> Names = new()
    {
        ["activity"] = 0xE038, ["app-window"] = 0xE426, ["arrow-down"] = 0xE042, ["arrow-down-right"] = 0xE045,
        ["arrow-left"] = 0xE048, ["arrow-right"] = 0xE049, ["arrow-up"] = 0xE04A, ["arrow-up-down"] = 0xE37D,
        ["arrow-up-right"] = 0xE04D, ["baby"] = 0xE2CE, ["bell"] = 0xE059, ["bell-ring"] = 0xE224, ["bold"] = 0xE05D,
        ["building-2"] = 0xE290, ["calendar"] = 0xE063, ["calendar-check"] = 0xE2B7, ["calendar-clock"] = 0xE304,
        ["calendar-plus"] = 0xE2BC, ["chart-line"] = 0xE2A5, ["check"] = 0xE06C, ["chevron-down"] = 0xE06D,
        ["chevron-up"] = 0xE070, ["circle-alert"] = 0xE077, ["circle-check"] = 0xE226, ["circle-dashed"] = 0xE4B0,
        ["circle-question-mark"] = 0xE082, ["circle-stop"] = 0xE083, ["clock"] = 0xE087, ["cloud"] = 0xE088, ["cloud-off"] = 0xE08D,
        ["cloud-upload"] = 0xE091, ["contact"] = 0xE09C, ["copy"] = 0xE09E, ["corner-down-left"] = 0xE0A1,
        ["download"] = 0xE0B2, ["droplet"] = 0xE0B4, ["eye"] = 0xE0BA, ["file-text"] = 0xE0CC, ["file-up"] = 0xE32A,
        ["flask-conical"] = 0xE0D5, ["heart-pulse"] = 0xE36E, ["history"] = 0xE1F5, ["house"] = 0xE0F5,
        ["image"] = 0xE0F6, ["inbox"] = 0xE0F7, ["info"] = 0xE0F9, ["italic"] = 0xE0FB, ["layout-grid"] = 0xE0FF,
        ["list"] = 0xE106, ["list-ordered"] = 0xE1D1, ["list-plus"] = 0xE23F, ["lock"] = 0xE10B, ["log-out"] = 0xE10E, ["mailbox"] = 0xE3D4, ["maximize-2"] = 0xE113,
        ["message-circle"] = 0xE116, ["messages-square"] = 0xE40D, ["minus"] = 0xE11C, ["package-x"] = 0xE26A,
        ["pencil"] = 0xE1F9, ["phone"] = 0xE133, ["pill"] = 0xE3BD, ["plus"] = 0xE13D, ["printer"] = 0xE141, ["redo-2"] = 0xE2A0,
        ["refresh-cw"] = 0xE145, ["remove-formatting"] = 0xE3B3, ["ruler"] = 0xE14B, ["save"] = 0xE14D,
        ["search"] = 0xE151, ["send"] = 0xE152, ["settings"] = 0xE154, ["shopping-bag"] = 0xE15B,
        ["sparkles"] = 0xE412, ["stethoscope"] = 0xE2F1, ["sticky-note"] = 0xE303, ["syringe"] = 0xE2F2,
        ["tags"] = 0xE35C, ["text-align-center"] = 0xE182, ["text-align-end"] = 0xE183, ["text-align-start"] = 0xE185,
        ["thermometer"] = 0xE186, ["trash-2"] = 0xE18E, ["trending-down"] = 0xE190, ["trending-up"] = 0xE191,
        ["triangle-alert"] = 0xE193, ["trophy"] = 0xE373, ["underline"] = 0xE19A, ["undo-2"] = 0xE2A1,
        ["user-plus"] = 0xE1A2, ["user-round"] = 0xE468, ["users"] = 0xE1A4, ["wallet"] = 0xE204, ["weight"] = 0xE530,
        ["x"] = 0xE1B2,
    };
}
