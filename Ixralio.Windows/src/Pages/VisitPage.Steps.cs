/*
 * Drives the new-visit wizard: the click handlers change the current step (1 to 4) or the step-1
 * part, then call Render, which redraws the whole pane from that state. Render sets the header,
 * animates the four progress segments, shows exactly the panel for the current step and part,
 * slides it in, sets the buttons, lays out the step's content and scrolls to the top. Shared state
 * includes step, part, reviewed, shownPanel and the cached segment fills. Size changes reflow the
 * write and medicine layouts, and rebuild the review only when the width changes.
 */
using System;
using System.Linq;
using System.Globalization;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Symbol = Microsoft.UI.Xaml.Controls.Symbol;
using SymbolIcon = Microsoft.UI.Xaml.Controls.SymbolIcon;

namespace Ixralio.Windows.Pages;

// New visit — one pane at a time. The complaint, examination, and tests are
// three parts of the first step; the diagnosis and medicines get a step each,
// and the last step is the review.
public sealed partial class VisitPage : Page
{
    /// <summary>
    /// Sets each step-1 tab's text, border and dot from the current part and from which parts have
    /// content, then decides whether Skip is offered.
    /// </summary>
    private void ShowProgress()
    {
        // The parts of step 1: each tab's dot turns into a tick once that part
        // has something in it.
        if (heart == null) return;
        // Flags are in the same order as the parts array below: complaint, examination, tests. The
        // tests part counts as filled if the results text is not blank or at least one test is
        // requested.
        bool[] filled = [complaints.Count > 0, Clinical.Examination(Examination()) != "",
            testResults.Trim() != "" || requestedTests.Count > 0];
        (Button Tab, Border Dot, string Index)[] parts = [(ComplaintTab, ComplaintDot, "1"), (ExamTab, ExamDot, "2"), (TestsTab, TestsDot, "3")];
        for (int i = 0; i < parts.Length; i++)
        {
            var (tab, dot, index) = parts[i];
            // Tab Tags must hold the same strings that part holds, or no tab is ever marked
            // current.
            bool current = (string)tab.Tag == part;
            tab.Foreground = Ui.Brush(current ? "#FFFFFF" : "#E6F0FA");
            tab.BorderBrush = Ui.Brush(current ? "#FFFFFF" : "#00FFFFFF");
            // Filled takes priority over current, so the current tab shows the green dot once its
            // part has content.
            dot.Background = Ui.Brush(filled[i] ? "#34D399" : current ? "#FFFFFF" : "#1C456D");
            var mark = (TextBlock)dot.Child;
            // A filled dot shows an icon glyph in the icon font; an empty one shows its number in
            // the app font.
            mark.Text = filled[i] ? "\uE73E" : index;
            mark.FontFamily = filled[i] ? new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets") : (FontFamily)Application.Current.Resources["AppFont"];
            mark.FontSize = filled[i] ? 10 : 11;
            mark.Foreground = Ui.Brush(filled[i] || current ? "#0F2C48" : "#E6F0FA");
        }

        // Skip goes straight on to the diagnosis once a complaint is in.
        SkipButton.Visibility = step == 1 && part != "tests" && complaints.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Redraws the whole pane from step and part; every navigation handler ends by calling this.
    /// </summary>
    private void Render()
    {
        // Once the review has been reached, Back is no longer offered on steps 2 and 3.
        if (step == 4) reviewed = true;

        // StepNames is indexed by step - 1, so step has to stay between 1 and 4.
        StepRun.Text = $"Step {step} of 4";
        StepNameRun.Text = " · " + StepNames[step - 1];
        TitleText.Text = step == 4 ? "Review and save" : StepNames[step - 1];
        HintText.Visibility = DateChip.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
        // VisitDate must be exactly four-digit year, month and day joined by hyphens, or
        // ParseExact throws. It is shown as day, short month name and year.
        DateChipText.Text = DateOnly.ParseExact(VisitDate, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("d MMM yyyy", CultureInfo.GetCultureInfo("en-GB"));
        // The four steps as segments, filled as you pass through.
        Border[] segments = [Seg1, Seg2, Seg3, Seg4];
        // On the very first render no fills exist yet, so every segment is set regardless of its
        // recorded state, and Motion.Fill receives false as its third argument only on that pass.
        bool firstLight = segmentFills[0] is null;
        for (int i = 0; i < segments.Length; i++)
        {
            if (segmentFills[i] is null)
            {
                segments[i].Background = Ui.Brush("#1C456D");
                // The white fill Border is created once per segment and cached in segmentFills;
                // later renders reuse it.
                segments[i].Child = (segmentFills[i] = new Border { Background = Ui.Brush("#FFFFFF"), CornerRadius = segments[i].CornerRadius });
            }

            // Segments before index step are on, so on step 2 the first two are filled.
            bool on = i < step;
            // After the first pass only segments whose state changed are animated.
            if (firstLight || on != segmentFilled[i])
            {
                Motion.Fill(segmentFills[i], on, !firstLight, 380);
                segmentFilled[i] = on;
            }
        }
        PartTabs.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;

        HeadFoot.Visibility = step == 1 ? Visibility.Collapsed : Visibility.Visible;

        ShowProgress();
        Scroller.Background = Ui.Brush(step == 3 ? "#FFFFFF" : "#FAFCFD");

        Visibility When(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;
        ComplaintPanel.Visibility = When(step == 1 && part == "complaint");
        ExamPanel.Visibility = When(step == 1 && part == "examination");
        TestsPanel.Visibility = When(step == 1 && part == "tests");
        DiagnosisPanel.Visibility = When(step == 2);
        MedicinesPanel.Visibility = When(step == 3);
        if (step == 3) LoadUsual();
        ReviewPanel.Visibility = When(step == 4);

        // The panel key is the part name on step 1 and the step number as text otherwise; both are
        // looked up in PanelOrder for direction.
        string current = step == 1 ? part : step.ToString(CultureInfo.InvariantCulture);
        if (current != shownPanel)
        {
            // shownPanel starts empty, so the first render shows the panel without sliding.
            if (shownPanel != "")
            {
                // Which way it slides is whether the new step comes after or before
                // the one being left.
                bool forward = Array.IndexOf(PanelOrder, current) >= Array.IndexOf(PanelOrder, shownPanel);

                // Slide out and back in rather than fading: a page materialising in place is what pages do, sliding is what reads as going somewhere.
                Motion.Slide(new[] { ComplaintPanel, ExamPanel, TestsPanel, DiagnosisPanel, MedicinesPanel, ReviewPanel }.First(panel => panel.Visibility == Visibility.Visible), forward ? 22 : -22, 360, true);

                // The header only slides when the move is to or from a step past the first.
                if (Array.IndexOf(PanelOrder, current) > 2 || Array.IndexOf(PanelOrder, shownPanel) > 2)
                    foreach (var element in new UIElement[] { StepLine, TitleText, HintText })
                        Motion.Slide(element, forward ? 10 : -10, 360, true);
            }
            shownPanel = current;
        }

        CancelLeft.Visibility = When(step == 1);
        CancelRight.Visibility = When(step != 1);
        SavingText.Visibility = When(step == 4);
        // && binds tighter than ||: Back shows on step 1 past the complaint part, or on steps 2
        // and 3 before the review was reached.
        BackButton.Visibility = When(step == 1 && part != "complaint" || (step is 2 or 3) && !reviewed);
        NextButton.Visibility = When(step < 4);
        SaveButton.Visibility = When(step == 4);
        // Step 3 falls through to the default label, and the button is hidden on step 4 anyway.
        NextText.Text = step switch { 1 => part == "tests" ? "Next: Diagnosis" : "Next", 2 => "Next: Medicines", _ => "Next: Review" };

        // Each step lays its own content out for the pane's current width.
        if (step == 2) ShowDiagnosisContext();
        if (step == 3) ShowMedicineLayout();
        if (step == 4) ShowReview();

        // Each render returns the scroller to the top without animation.
        Scroller.ChangeView(null, 0, null, disableAnimation: true);
    }

    private void Part_Click(object sender, RoutedEventArgs e)
    {
        // A sender without a string Tag falls back to the complaint part.
        part = (sender as FrameworkElement)?.Tag as string ?? "complaint";
        Render();
    }

    // Moving past step 1 needs a presenting complaint.
    private bool ComplaintGiven()
    {
        // Only the complaint text box is checked, not the list of complaints.
        if (!string.IsNullOrWhiteSpace(ComplaintBox.Text)) return true;
        // Switching part here means the caller's Render shows the complaint pane next to the
        // error.
        part = "complaint";
        ErrorBar.Title = "Add the presenting complaint";
        ErrorBar.Message = "Say why the patient came in, then go on to the diagnosis.";
        ErrorBar.IsOpen = true;
        return false;
    }

    /// <summary>
    /// Within step 1, Next walks the parts in order; only leaving the tests part checks for a
    /// complaint.
    /// </summary>
    private void Next_Click(object sender, RoutedEventArgs e)
    {
        ErrorBar.IsOpen = false;
        if (step == 1)
        {
            // The index + 1 is safe here because the last part, tests, is handled by the branch
            // below.
            if (part != "tests") { part = Parts[Array.IndexOf(Parts, part) + 1]; }
            else if (ComplaintGiven()) { step = 2; }
        }
        else if (step == 2) { step = 3; }
        else if (MedicinesComplete()) { foreach (var row in medicines) Settle(row); step = 4; }
        else return;
        // This render also runs when ComplaintGiven failed, which shows the complaint part it
        // selected.
        Render();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // Skip jumps from any step-1 part straight to the diagnosis, under the same complaint
        // check.
        ErrorBar.IsOpen = false;
        if (ComplaintGiven()) step = 2;
        // Runs even on failure so the complaint part and error bar appear.
        Render();
    }
    private void Back_Click(object sender, RoutedEventArgs e)
    {
        ErrorBar.IsOpen = false;
        // Math.Max keeps Back on the first part. On other steps it drops one step.
        if (step == 1) part = Parts[Math.Max(0, Array.IndexOf(Parts, part) - 1)];
        else step -= 1;
        Render();
    }

    /// <summary>
    /// Sets the step directly with no complaint or medicine checks.
    /// </summary>
    private void GoTo(int target)
    {
        step = target;
        Render();
    }

    // Leaving asks first once anything is written.
    private void Cancel_Click(object sender, RoutedEventArgs e) => GoBack();

    /// <summary>
    /// Ignored until ready is set. The review is a full rebuild, so it reruns only on a width
    /// change, not a height change.
    /// </summary>
    private void Scroller_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!ready) return;
        ShowWriteLayout();
        ShowMedicineLayout();
        if (step == 4 && e.NewSize.Width != e.PreviousSize.Width) ShowReview();
    }

    // The two-column layout only makes sense with room for both columns; on a narrow
    // pane the side panel moves underneath rather than squeezing the writing surface.
    private void ShowWriteLayout()
    {
        // A width of 0 (before the first layout pass) counts as wide. At 800, for example, the
        // side card drops to row 1 of column 0 with 16 of spacing.
        bool wide = Scroller.ActualWidth >= 1000 || Scroller.ActualWidth == 0;
        foreach (var (grid, card) in new (Grid, Border)[]
        {
            (ComplaintWrite, ComplaintQuickArea), (DiagnosisWrite, DiagnosisQuickArea)
        })
        {
            // Collapsing the second column to 0 lets the card take the full width in row 1.
            grid.ColumnDefinitions[1].Width = wide ? new GridLength(320) : new GridLength(0);
            grid.RowSpacing = wide ? 0 : 16;
            Grid.SetColumn(card, wide ? 1 : 0);
            Grid.SetRow(card, wide ? 0 : 1);
        }
    }

    private void ShowReview()
    {
        // Rebuilt on each call, since the arrangement depends on the pane's width.
        ReviewCards.Children.Clear();

        // The review is laid out for the scroller's current width; 1000 and above counts as wide.
        double width = Scroller.ActualWidth;
        bool wide = width >= 1000;

        // Each tile gets the given fallback text when its value is empty.
        var tiles = new[]
        {
            Tile("Presenting complaint", ComplaintBox.Text, "Not entered"),
            Tile("Examination", string.Join("\n", ExaminationLines()), "Not recorded"),
            Tile("Test results", testResults, "Not recorded"),
            Tile("Tests requested", string.Join(", ", requestedTests.Select(test => test.Label)), "None"),
        };
        // Tiles are packed row by row into as many columns as the width allows.
        int columns = width >= 1250 ? 3 : width >= 620 ? 2 : 1;
        var tilesGrid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        for (int i = 0; i < columns; i++) tilesGrid.ColumnDefinitions.Add(new ColumnDefinition());
        // Ceiling division: 4 tiles in 3 columns make 2 rows; in 2 columns, 2 rows; in 1 column, 4
        // rows.
        for (int r = 0; r < (tiles.Length + columns - 1) / columns; r++)
            tilesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < tiles.Length; i++)
        {
            // Tiles fill left to right: with 3 columns the fourth tile goes to row 1, column 0.
            Grid.SetColumn(tiles[i], i % columns);
            Grid.SetRow(tiles[i], i / columns);
            tilesGrid.Children.Add(tiles[i]);
        }
        ReviewCards.Children.Add(ReviewCard(1, "Visit details", "\uE8BD", tilesGrid, false));

        UIElement diagnosisCard;
        if (string.IsNullOrWhiteSpace(DiagnosisBox.Text)) diagnosisCard = Missing("No diagnosis recorded");
        else
        {
            var block = new StackPanel { Spacing = 12 };
            block.Children.Add(new TextBlock { Text = DiagnosisBox.Text.Trim(), FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#172D49"), TextWrapping = TextWrapping.WrapWholeWords });
            // An empty status shows no chip; exactly CONFIRMED shows the green chip with a tick;
            // any other value reads as not confirmed yet.
            if (diagnosisStatus.Value != "")
            {
                bool confirmed = diagnosisStatus.Value == "CONFIRMED";
                var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                if (confirmed) chip.Children.Add(new LucideIcon { Glyph = "\uE73E", FontSize = 10, Foreground = Ui.Brush("#065F46") });
                chip.Children.Add(new TextBlock { Text = confirmed ? "Confirmed" : "Not confirmed yet", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(confirmed ? "#065F46" : "#FFFFFF") });
                block.Children.Add(new Border { Background = Ui.Brush(confirmed ? "#D1FAE5" : "#0F2C48"), CornerRadius = new CornerRadius(12), Padding = new Thickness(11, 4, 11, 5), HorizontalAlignment = HorizontalAlignment.Left, Child = chip });
            }
            diagnosisCard = block;
        }

        var prescriptions = Prescriptions();
        var list = new StackPanel { Spacing = 16 };
        if (prescriptions.Count == 0) list.Children.Add(Missing("No medicines"));
        else
        {
            var rows = new StackPanel();
            for (int i = 0; i < prescriptions.Count; i++)
            {
                var p = prescriptions[i];
                var details = new StackPanel { Spacing = 6 };
                details.Children.Add(new TextBlock { Text = p.Medication, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#172D49"), TextWrapping = TextWrapping.WrapWholeWords });
                var properties = new WrapPanel();
                // Blank parts are dropped, and duration gets a "for " prefix only when present, so
                // a medicine with only a dosage shows one pill.
                foreach (var piece in new[] { p.Dosage, RouteLabel(p.Route), p.Frequency, string.IsNullOrWhiteSpace(p.Duration) ? "" : "for " + p.Duration }.Where(piece => !string.IsNullOrWhiteSpace(piece)))
                    properties.Children.Add(new Border { Background = Ui.Brush("#F1F5F9"), CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 2, 9, 3), Child = new TextBlock { Text = piece, FontSize = 12, FontWeight = FontWeights.Medium, Foreground = Ui.Brush("#334155") } });
                // The properties row is added only when at least one pill exists.
                if (properties.Children.Count > 0) details.Children.Add(properties);
                if (!string.IsNullOrWhiteSpace(p.Instructions)) details.Children.Add(new TextBlock { Text = p.Instructions.Trim(), FontSize = 12, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.WrapWholeWords });

                var row = new Grid { ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = Ui.Brush("#0F2C48"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 8, 0, 0) });
                Grid.SetColumn(details, 1);
                row.Children.Add(details);
                // The divider sits at the top of each row but the first.
                rows.Children.Add(new Border { BorderBrush = Ui.Brush("#E2E8F0"), BorderThickness = new Thickness(0, i == 0 ? 0 : Ui.Hair, 0, 0), Padding = new Thickness(16, 12, 16, 12), Child = row });
            }
            // Rows share one outer border, and the per-row top borders act as dividers inside it.
            list.Children.Add(new Border { BorderBrush = Ui.Brush("#E2E8F0"), BorderThickness = new Thickness(Ui.Hair), CornerRadius = new CornerRadius(4), Background = Ui.Brush("#FFFFFF"), Child = rows });

            // Any flagged medicines get a safety note under the list.
            if (CheckedRows().Count > 0) list.Children.Add(ReviewSafety());
        }

        // The diagnosis card gets the wide flag; the visit details and medicine cards always get
        // false.
        var diagnosis = ReviewCard(2, "Diagnosis", "\uE9D9", diagnosisCard, wide, null);
        var medicines = ReviewCard(3, "Medicines", "\uE8A5", list, false, "pill");

        // On wide panes the notes and the fee sit side by side; narrow panes stack them.
        Grid.SetColumnSpan(NotesCard, wide ? 1 : 2);

        // Wide: the fee card sits at row 0, column 1. Narrow: it moves to row 1, column 0,
        // spanning both columns under the notes.
        Grid.SetColumn(FeeCard, wide ? 1 : 0);
        Grid.SetColumnSpan(FeeCard, wide ? 1 : 2);
        Grid.SetRow(FeeCard, wide ? 0 : 1);
        // ReviewFoot persists across calls, unlike ReviewCards, so its two rows are added only the
        // first time.
        if (ReviewFoot.RowDefinitions.Count == 0)
        {
            ReviewFoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ReviewFoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        if (!wide)
        {
            ReviewCards.Children.Add(diagnosis);
            ReviewCards.Children.Add(medicines);
        }
        else
        {
            // Side by side on wide panes: a fixed-width diagnosis column next to the medicines.
            var pair = new Grid { ColumnSpacing = 20 };
            // The diagnosis column stays at 304 while the medicines take the rest of the width.
            pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(304) });
            pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Top alignment keeps each card at its own height rather than stretching to the taller
            // one.
            diagnosis.VerticalAlignment = VerticalAlignment.Top;
            medicines.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(medicines, 1);
            pair.Children.Add(diagnosis);
            pair.Children.Add(medicines);
            ReviewCards.Children.Add(pair);
        }
    }

}
