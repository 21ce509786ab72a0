/*
 * Builds the review step of the visit wizard and saves the visit. ReviewSafety turns the page's
 * safety-check state (checkStatus, checkResult, lastCheckComplete) into one coloured verdict
 * panel. Tile and Missing lay out single captured values, and ReviewCard wraps each step's content
 * with a Change button that sends the user back to that step through GoTo. Save_Click captures the
 * draft and prescriptions, turns them into a NewVisit with VisitOf, and stores it through
 * App.Data. After a successful save it discards the draft, notifies the shell, offers printing and
 * opens the patient's records.
 */
using System.Text.Json.Nodes;
using Ixralio.Core.Data;
using Ixralio.Core.Safety;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;

using static Ixralio.Windows.Services.Clinical;
using static Ixralio.Windows.Services.Ui;

namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage : Page
{
    // The plain-language verdict panel for the visit's safety check.
    private Border ReviewSafety()
    {
        // With no check result there is nothing to list, so the panel falls back to the
        // status-only wording.
        var findings = checkResult is null ? [] : SafetyFindings.Items(checkResult);
        // Despite its name, resolved holds the count from SafetyFindings.Unresolved, and it is
        // zero when there is no result.
        var resolved = checkResult is null ? 0 : SafetyFindings.Unresolved(checkResult).Count;

        string text;
        string background;
        string border;
        string foreground;
        bool bold = false, strong = false;
        string? icon = null;
        // The "ready" cases are tried in order, so findings win over unchecked medicines. For
        // example, 2 findings and 3 unresolved items show the warnings panel, not the
        // could-not-check message.
        switch (checkStatus)
        {
            case "error":
                text = "The safety check did not work. Open Medicines and try again.";
                background = "#FEF2F2"; border = "#FCA5A5"; foreground = "#991B1B";
                bold = true;
                break;
            case "ready" when findings.Count > 0:
            {
                // A null highest level falls back to the medium (orange) palette.
                var level = SafetyFindings.Highest(findings) ?? "medium";
                (background, border, foreground) = level switch
                {
                    "high" => ("#FEE2E2", "#FCA5A5", "#450A0A"),
                    "medium" => ("#FFEDD5", "#FDBA74", "#431407"),
                    _ => ("#FEF9C3", "#FDE047", "#422006"),
                };
                // The noun follows the count: 1 gives "1 safety warning.", and 3 gives "3 safety
                // warnings.".
                text = $"{findings.Count} safety {(findings.Count == 1 ? "warning" : "warnings")}. Please check before saving.";
                icon = "\uE7BA"; bold = true; strong = true;
                break;
            }
            case "ready" when resolved > 0:
                // The wording depends on lastCheckComplete, which decides whether the upload will
                // still check these medicines.
                text = lastCheckComplete
                    ? "Some medicines could not be checked. Please check them yourself."
                    : "Some medicines could not be checked on this PC. They are checked when the visit uploads.";
                (background, border, foreground) = ("#FFFFFF", "#E2E8F0", "#475569");
                break;
            case "ready":
                text = "No safety warnings.";
                background = "#ECFDF5"; border = "#A7F3D0"; foreground = "#065F46";
                icon = "\uE930";
                break;
            case "nolists":
                text = "The safety lists are not on this PC yet. The medicines are checked when the visit uploads.";
                (background, border, foreground) = ("#FFFFFF", "#E2E8F0", "#475569");
                break;
            // Any other status, such as a check still running, shows the neutral "checking" text.
            default:
                text = "Checking the medicines are safe…";
                (background, border, foreground) = ("#FFFFFF", "#E2E8F0", "#475569");
                break;
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        // An icon is set only for the warnings and no-warnings cases, so the other panels show
        // text alone.
        if (icon is not null)
        {
            row.Children.Add(new LucideIcon(){Glyph=icon, FontSize= 13, Foreground=Brush(foreground), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0)});
        }
        row.Children.Add(new TextBlock
        {
            Text = text, FontSize = 12, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Foreground = Brush(foreground), TextWrapping = TextWrapping.Wrap, MaxWidth = 560,
        });

        // The stripe colour is used only in the warnings case: high is red, medium is orange, and
        // anything else is yellow.
        var stripe = strong
            ? SafetyFindings.Highest(findings) switch
            {
                "high" => "#EF4444", "medium" => "#F97316", _ => "#FACC15",
            }
            : border;
        // In the warnings case the panel gets a 6-wide stripe on the left edge; otherwise it has a
        // hairline border all round.
        return new Border
        {
            Background = Brush(background), BorderBrush = Brush(strong ? stripe : border),
            BorderThickness = strong ? new Thickness(6, Hair, Hair, Hair) : new Thickness(Hair), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 9, 12, 10), Child = row,
        };
    }

    /// <summary>
    /// Returns the Label of the first option whose Value equals route, and ?? turns a null label
    /// into an empty string.
    /// </summary>
    private static string RouteLabel(string route) =>
        Routes.FirstOrDefault(option => option.Value == route).Label ?? "";

    // A review value that was skipped shows as dim italic, not a blank tile.
    private static TextBlock Missing(string text) => new()
    {
        Text = text, FontSize = 14, FontStyle = global::Windows.UI.Text.FontStyle.Italic,
        Foreground = Brush("#94A3B8"),
    };

    // A label above a value; a dim italic placeholder stands in when nothing's there.
    private static Border Tile(string label, string? value, string empty)
    {
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(new TextBlock
        {
            Text = label, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brush("#64748B"),
        });
        // A null, empty or whitespace-only value shows the placeholder; any other value is trimmed
        // before it is shown.
        if (string.IsNullOrWhiteSpace(value))
            stack.Children.Add(Missing(empty));
        else
            stack.Children.Add(new TextBlock
            {
                Text = value.Trim(), FontSize = 14, FontWeight = FontWeights.Medium,
                Foreground = Brush("#1E293B"), TextWrapping = TextWrapping.Wrap,
            });
        return new Border
        {
            Background = Brush("#F8FAFC"), BorderBrush = Brush("#E2E8F0"), BorderThickness = new Thickness(Hair),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(14), Child = stack,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
    }

    /// <summary>
    /// number is both the "Step n" caption and the step that Change returns to. A non-null icon is
    /// drawn through Glance.Icon instead of Ui.Icon(glyph).
    /// </summary>
    private Border ReviewCard(int number, string title, string glyph, UIElement content, bool compact, string? icon = null)
    {
        // The header has three columns: the icon tile, the headings in the stretching middle
        // column, and the Change button at the right.
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        header.Children.Add(new Border
        {
            Style = Style("IconTile"), Width = 40, Height = 40, VerticalAlignment = VerticalAlignment.Center,
            Child = icon is null ? Ui.Icon(glyph, 17, Brush("#185791")) : Glance.Icon(icon, 17, "#185791"),
        });

        var heading = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        heading.Children.Add(new TextBlock
        {
            Text = $"Step {number}", FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = Brush("#185791"), TextTrimming = TextTrimming.CharacterEllipsis,
        });
        heading.Children.Add(new TextBlock
        {
            Text = title, Style = Style("SectionTitle"), FontSize = 18, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(heading, 1);
        header.Children.Add(heading);

        var change = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        change.Children.Add(new LucideIcon { Glyph = "\uE70F", FontSize = 12 });
        change.Children.Add(new TextBlock { Text = "Change", FontSize = 14 });
        var button = new Button { Content = change, Padding = new Thickness(12, 6, 12, 7), VerticalAlignment = VerticalAlignment.Center };
        // The tooltip and the accessible name both use the lowercased title, so "Medicines"
        // becomes "Change medicines".
        ToolTipService.SetToolTip(button, "Change " + title.ToLowerInvariant());
        AutomationProperties.SetName(button, "Change " + title.ToLowerInvariant());
        button.Click += (_, _) => GoTo(number);
        Grid.SetColumn(button, 2);
        header.Children.Add(button);

        var inner = new StackPanel { Spacing = 16 };
        inner.Children.Add(header);
        inner.Children.Add(content);
        return new Border { Style = Style("Card"), Padding = new Thickness(24), Child = inner };
    }

    /// <summary>
    /// Saves what the wizard captured: a new visit with CreateVisit, the visit being edited with
    /// UpdateVisit. Then the draft goes, a sync is asked for, the prescription is offered for
    /// printing, and the patient's records open on the saved visit. A refusal stays on review.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // finished stops a second save once one has succeeded, and a page with no patient cannot
        // save.
        if (finished || patient is null) return;
        // The visit counts as safety-checked only when the check is ready and complete and its key
        // still matches the current inputs. A check made before the medicines changed therefore
        // does not count.
        var visit = VisitOf(Capture(), Prescriptions(), checkStatus == "ready" && lastCheckComplete && checkedKey == CheckKey());
        // editing is copied before the await, so the store call uses the visit being edited at the
        // moment of the click.
        var edited = editing;
        // The button stays disabled while the store call runs, which blocks a second click; it is
        // re-enabled only if the save is refused.
        SaveButton.IsEnabled = false;
        ErrorBar.IsOpen = false;
        Visit saved;
        try
        {
            saved = await App.Data(store => edited is null ? store.CreateVisit(patientLocalId, visit) : store.UpdateVisit(edited.LocalId, visit));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            SaveButton.IsEnabled = true;
            ErrorBar.Title = "The visit was not saved";
            ErrorBar.Message = exception.Message;
            ErrorBar.IsOpen = true;
            return;
        }
        // Once the visit is stored, the page is marked finished, the pending safety check is
        // cancelled and the saved draft is removed.
        finished = true;
        pendingCheck?.Cancel();
        Drafts.Remove(DraftKey);
        ShellPage.Current?.Changed();
        // Printing is offered only when the saved visit has prescriptions or requested tests, and
        // it is awaited before the page navigates away.
        if (saved.Prescriptions.Count > 0 || saved.TestsRequested.Count > 0) await PrescriptionPrinter.PrintAsync(XamlRoot, patient, saved);
        // Opens the patient's "records" view with the newly saved visit selected.
        ShellPage.Current?.Open(typeof(PatientPage), new PatientPage.Place(patientLocalId, "records", saved.LocalId));
    }

    /// <summary>
    /// The visit a captured draft saves as. An emptied fee box counts as no fee; the requested
    /// tests go with it, so an edit replaces the stored ones.
    /// </summary>
    internal static NewVisit VisitOf(Draft draft, IReadOnlyList<NewPrescription> prescriptions, bool safetyChecked) =>
        new(draft.VisitDate, draft.Complaint, Clinical.Examination(draft.Exam), draft.Tests, draft.Diagnosis, draft.DiagnosisStatus,
            draft.Notes, double.IsNaN(draft.Charge) ? 0 : (decimal)draft.Charge, prescriptions, safetyChecked)
        {
            TestsRequested = draft.Requested,
        };

    /// <summary>
    /// Returns true only when the primary action is chosen; closing the dialog or pressing cancel
    /// gives false.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string action, string? message = null, string cancel = "Not now")
    {
        var dialog = new ContentDialog { Title = title, PrimaryButtonText = action, CloseButtonText = cancel, DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot};
        // The body text is added only when a message is given; otherwise the dialog shows just the
        // title and the buttons.
        if (message is not null) dialog.Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Width = 420, FontSize = 14 };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
