using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using System.Diagnostics;

namespace Ixralio.Windows.Pages;

public sealed partial class ShellPage : Page
{
    // The active tab pops onto a brighter ground, and literally glides tab to tab.
    // One shared translucent white — not two near-identical greys — so it reads as
    // a ground of its own without tinting teal.
    private static readonly Brush ActiveBackground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0x1F, 255, 255, 255));
    private static readonly Brush ActiveForeground = new SolidColorBrush(Colors.White);
    private static readonly Brush IdleForeground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0xFF, 196, 214, 232));
    private static readonly Brush ActiveBar = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0xFF, 124, 192, 242));
    private static readonly Brush NoBar = new SolidColorBrush(Colors.Transparent);
    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // A missing or non-string Tag becomes "", which matches no case below, so the click does
        // nothing.
        var tag = (sender as FrameworkElement)?.Tag as string ?? "";
        if (tag.StartsWith("web:", StringComparison.Ordinal))
        {
            // Web tags read "web:<path>|<second part>", and both parts are required because web[1]
            // is passed on.
            var web = tag.Substring("web:".Length).Split('|');
            var area = web[0];
            var attention = AiService.Attention;
            // Unread messages take precedence over reports. With Messages 0 and Reports 2 the
            // reports view opens; with Messages 1 and Reports 2 the attention list opens.
            if (area == "/messages" && attention is not null && attention.Messages + attention.Reports > 0)
                area = attention.Messages > 0
                    ? "/messages?show=attention"
                    : "/messages?view=reports";
            Go(typeof(WebPage), new WebArea(area, web[1]));
            return;
        }
        switch (tag)
        {
            case "Dashboard": Go(typeof(TodayPage)); break;
            case "Patients": Go(typeof(PatientsPage)); break;
            case "Appointments": Go(typeof(AppointmentsPage)); break;
            case "Earnings": Go(typeof(EarningsPage)); break;
            // The page opens with "restock" only while the Stockpile tab's count is above zero.
            case "Stockpile": Go(typeof(StockpilePage), navCounts.GetValueOrDefault(StockpileLink).Number > 0 ? "restock" : null); break;
            case "Prescription": Go(typeof(PrescriptionSetupPage)); break;
            case "Subscription": Go(typeof(SettingsPage), "subscription"); break;
            case "Settings": Go(typeof(SettingsPage)); break;
            case "Web":
                // UseShellExecute hands the URL to the default browser; without it .NET would try
                // to run the URL as an executable.
                Process.Start(new ProcessStartInfo(AppServices.Current.ServerUrl.ToString()) { UseShellExecute = true });
                break;
        }
    }
    private async void AddPatient_Click(object sender, RoutedEventArgs e)
    {
        var patient = await PatientDialog.AddAsync(XamlRoot);
        // A null result leaves the current page as it is.
        if (patient != null) Open(typeof(PatientPage), patient.LocalId);
    }
    /// <summary>Going UP the hierarchy lands plain (no slide-in) — the landing
    /// page should settle, not move, since you're leaving a child for a parent.</summary>
    public void GoUp(Type page, object? parameter = null) => Go(page, parameter, true);

    // ---- Hierarchy back: BACK lands on the parent the page was reached from ----
    // "Patients > patient > Visit": BACK from the visit lands on Patients (which
    // animates back DOWN to it, since it's where the page just traveled from),
    // rather than unwinding every visited trail to the first thing ever opened.
    public bool CanGoBack => BackTarget() >= 0;

    public void GoBack()
    {
        var target = BackTarget();
        if (target < 0) return;

        var parent = ContentFrame.BackStack[target];
        Leave(LinkFor(parent.SourcePageType, parent.Parameter), () =>
        {
            // Drop everything pushed after the parent: the current child AND
            // anything beyond it in its trail.
            while (ContentFrame.BackStack.Count > target + 1)
                ContentFrame.BackStack.RemoveAt(ContentFrame.BackStack.Count - 1);
            // Set before Frame.GoBack, because ContentFrame_Navigated reads this flag and then
            // clears it.
            arrivingByUp = true;
            // After the trim the parent is the last BackStack entry, so this lands exactly on it.
            ContentFrame.GoBack(new SuppressNavigationTransitionInfo());
        });
    }

    /// <summary>Index of the page BACK should land on: the most recent entry
    /// that's a genuinely higher destination. The current page again (same type,
    /// same parameter) isn't one, and VisitPage is always masked out (it's
    /// PatientPage's detail, never a destination in its own right).</summary>
    private int BackTarget()
    {
        var currentType = ContentFrame.Content?.GetType();
        // Scanning newest first means the nearest qualifying entry wins.
        for (var index = ContentFrame.BackStack.Count - 1; index >= 0; index--)
        {
            var entry = ContentFrame.BackStack[index];
            if (entry.SourcePageType == typeof(VisitPage)) continue;
            // An entry with the current type and an equal parameter is the page already on screen,
            // so BACK skips it rather than doing nothing visible.
            if (entry.SourcePageType == currentType && Equals(entry.Parameter, currentParameter)) continue;
            return index;
        }
        // -1 means there is no target: CanGoBack is false and GoBack returns early.
        return -1;
    }

    private void ContentFrame_Navigated(object sender, NavigationEventArgs e)
    {
        // Kept for BackTarget, which compares back-stack parameters against it.
        currentParameter = e.Parameter;
        if (arrivingByUp)
            // Already arrived via an animated close back to this exact page —
            // don't add a second transition on top of it.
            Motion.EnterPage(ContentFrame.Content, false, 0f);
        else
            // Forwards — and back-to-a-page-we-never-actually-arrived-at (reached
            // sideways, then BACK) both get the slide-in: it's a genuinely new
            // arrival either way.
            Motion.EnterPage(ContentFrame.Content, true, 7f);
        // Cleared so that only the navigation started by GoBack skips the slide-in.
        arrivingByUp = false;
        var link = LinkFor(e.SourcePageType, e.Parameter);
        // Skipped when the link is unchanged, so a navigation within one tab doesn't restart the
        // glide.
        if (link != shownLink) ShowActive(link);
    }

    /// <summary>Which nav link represents a page — including web sub-areas,
    /// which each live under the link of the tab that hosts them.</summary>
    private Button? LinkFor(Type page, object? parameter)
    {
        if (page == typeof(WebPage))
        {
            var area = parameter as WebArea;
            // Order matters. Fixed paths come first, then areas opened from a patient stay under
            // Patients, and last comes the web tab whose tag holds ":<path>|"; for example,
            // "/queue" matches "web:/queue|queue". With no WebArea the search text is ":|", which
            // no shown tag contains, so no link is lit.
            return area?.Path switch
            {
                "/prescription" => PrescriptionLink,
                "/billing" => SettingsLink,
                _ when area?.UpPage == typeof(PatientPage) => PatientsLink,
                _ => WebLinks.FirstOrDefault(link => ((string)link.Tag).Contains($":{area?.Path.Split('?')[0]}|", StringComparison.Ordinal)),
            };
        }
        // Pages are matched by type name, and SubscriptionPage shares SettingsLink with
        // SettingsPage.
        return page.Name switch
        {
            nameof(TodayPage) => DashboardLink,
            nameof(PatientsPage) or nameof(PatientPage) or nameof(VisitPage) => PatientsLink,
            nameof(AppointmentsPage) => AppointmentsLink,
            nameof(EarningsPage) => EarningsLink,
            nameof(StockpilePage) => StockpileLink,
            nameof(PrescriptionSetupPage) => PrescriptionLink,
            nameof(SubscriptionPage) => SettingsLink,
            nameof(SettingsPage) => SettingsLink,
            _ => null,
        };
    }

    /// <summary>The embedded server's WORKFLOW pages — the doctor's working day,
    /// distinct from the cloud account (subscription/billing), which stays native.</summary>
    private Button[] WebLinks => [QueueLink, TestsLink, MessagesLink];

    private void ShowActive(Button? active)
    {
        // This must run before shownLink is updated below, since the glide starts from the
        // previously shown link.
        var glided = Glide(shownLink, active);
        foreach (var link in new[] { DashboardLink, PatientsLink, AppointmentsLink, EarningsLink, StockpileLink, PrescriptionLink, SettingsLink }.Concat(WebLinks))
        {
            var isActive = link == active;
            // While gliding, the active tab takes its foreground at once and its background and
            // bar only when the landing timer fires.
            var paintNow = isActive && !glided;
            link.Background = paintNow ? ActiveBackground : new SolidColorBrush(Colors.Transparent);
            link.Foreground = isActive ? ActiveForeground : IdleForeground;
            link.BorderBrush = paintNow ? ActiveBar : NoBar;
        }
        // The landing timer checks this value, so a tab left before the glide lands isn't painted.
        shownLink = active;
    }

    /// <summary>The navigation glide: a single pill sliding down the sidebar to the
    /// chosen tab, easing as it lands with its bar settling on when it arrives.
    /// Declined (returns false) when there's nothing to glide between, motion is
    /// off, or Reduced Motion is on — those take the static path exactly as before.</summary>
    private bool Glide(Button? from, Button? to)
    {
        if (!Motion.Enabled || Motion.Still || from is null || to is null || from == to) return false;
        // Positions are measured against NavHost, so both buttons must sit in NavList.
        if (!NavList.Children.Contains(from) || !NavList.Children.Contains(to)) return false;
        // A zero height means the tab hasn't been laid out yet, so its position can't be used.
        if (from.ActualHeight == 0 || to.ActualHeight == 0) return false;

        var fromY = (float)from.TransformToVisual(NavHost).TransformPoint(new global::Windows.Foundation.Point()).Y;
        var toY = (float)to.TransformToVisual(NavHost).TransformPoint(new global::Windows.Foundation.Point()).Y;

        // Line up with the destination's rectangle (FILLS the whole tab),
        // so it reads as that tab's ground gliding rather than floating ON it.
        NavGlide.Height = to.ActualHeight;
        // First tap lands (and picks the bar) correctly placed — not at the old pill size.
        NavGlideBar.Margin = new Microsoft.UI.Xaml.Thickness(to.Padding.Left - 11, to.Padding.Top + 1, 0, to.Padding.Bottom + 1);

        var glide = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(NavGlide);
        // The "Translation" animation below has no effect until translation is enabled on the
        // element.
        Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.SetIsTranslationEnabled(NavGlide, true);
        var compositor = glide.Compositor;
        // This stops a fade left running by an earlier landing, so the pill shows at full opacity
        // for this glide.
        glide.StopAnimation(nameof(Microsoft.UI.Composition.Visual.Opacity));
        glide.Opacity = 1;

        var translation = compositor.CreateVector3KeyFrameAnimation();
        translation.InsertKeyFrame(0f, new System.Numerics.Vector3(0, fromY, 0));
        translation.InsertKeyFrame(1f, new System.Numerics.Vector3(0, toY, 0),
            compositor.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(0.16f, 1f), new System.Numerics.Vector2(0.30f, 1f)));  // expressive out
        translation.Duration = TimeSpan.FromMilliseconds(420);
        glide.StartAnimation("Translation", translation);

        // A landing still pending from an earlier glide must not paint its
        // colours under this one.
        glideLanding?.Stop();
        glideLanding = DispatcherQueue.CreateTimer();
        // Against the 420 ms glide, 360 ms paints the tab in the last 60 ms, when the ease-out
        // curve has the pill almost at rest.
        glideLanding.Interval = TimeSpan.FromMilliseconds(360);
        glideLanding.IsRepeating = false;
        glideLanding.Tick += (timer, _) =>
        {
            timer.Stop();
            // A later navigation changes shownLink; painting at that point would light a tab that
            // is no longer active.
            if (shownLink == to)
            {
                to.Background = ActiveBackground;
                to.BorderBrush = ActiveBar;
            }
            // Painted on landing, not when the glide starts — filling during its
            // flight read as the new tab arriving BEFORE the pill itself.
            var vanish = compositor.CreateScalarKeyFrameAnimation();
            // With only an end keyframe, the fade runs from the current opacity (1) to 0 over 220
            // ms, leaving the tab's own painted ground in its place.
            vanish.InsertKeyFrame(1f, 0);
            vanish.Duration = TimeSpan.FromMilliseconds(220);
            glide.StartAnimation(nameof(Microsoft.UI.Composition.Visual.Opacity), vanish);
        };
        glideLanding.Start();

        return true;
    }
}
