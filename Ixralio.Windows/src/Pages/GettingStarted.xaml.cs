/*
 * Runs a first-run overlay in two phases: a setup form whose fields are copied live onto a sample
 * prescription header, then a guided tour that highlights parts of the workspace. ShowSetup fills
 * the form. Save_Click checks the fields, writes them through App.Data unless in preview, and then
 * calls ShowTour. ShowTour builds the step list as the welcome, then the caller's stops, then a
 * closing stop, and ShowStep renders the step at index. Place picks where the card sits around the
 * step's target and either draws at once or runs a timer that glides from the last positions Draw
 * stored. Close hides both layers and stops any running glide.
 */
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using VirtualKey = Windows.System.VirtualKey;

namespace Ixralio.Windows.Pages;

public sealed partial class GettingStarted : UserControl
{
    /// <summary>
    /// Set by ShowSetup; when true, Save_Click writes nothing and raises no Saved event, but still
    /// opens the tour.
    /// </summary>
    private bool preview;
    /// <summary>
    /// Position in steps: 0 is the welcome and steps.Count - 1 is the closing stop.
    /// </summary>
    private int index;
    /// <summary>
    /// Blocks a second Save_Click, such as a second Enter press, while the awaits of the first are
    /// still running.
    /// </summary>
    private bool saving;

    /// <summary>
    /// Pad widens the target's bounds on every side to make the hole. Gap separates the hole from
    /// the card. Edge is the margin the card keeps from the layer's sides. ArrowHalf centres the
    /// arrow element on its point.
    /// </summary>
    private const double Pad = 6;
    private const double Gap = 16;
    private const double Edge = 16;
    private const double ArrowHalf = 7;

    /// <summary>
    /// The positions last passed to Draw; each glide starts from these, so Draw updates them on
    /// every frame.
    /// </summary>
    private Rect hole;
    private Point cardAt;
    private Point arrowAt;
    private bool hasHole;
    /// <summary>
    /// False until the first step of a tour is placed, so that step snaps into place instead of
    /// gliding from where an earlier tour left things.
    /// </summary>
    private bool placedOnce;
    /// <summary>
    /// The running glide timer, kept so a new placement or Close can stop it.
    /// </summary>
    private DispatcherQueueTimer? glide;

    /// <summary>Role placeholders. Writing your own is always possible.</summary>
    private static readonly string[] Roles =
    [
        "General practitioner", "Family physician", "Consultant physician",
        "Paediatrician", "Obstetrician and gynaecologist", "Dermatologist",
        "Cardiologist", "Psychiatrist", "ENT surgeon", "Dental surgeon",
    ];

    /// <summary>The order in which each preferred side gives way to the others.</summary>
    private static readonly Dictionary<string, string[]> Sides = new()
    {
        ["right"] = ["right", "bottom", "left", "top"],
        ["left"] = ["left", "bottom", "right", "top"],
        ["bottom"] = ["bottom", "top", "right", "left"],
        ["top"] = ["top", "bottom", "right", "left"],
    };

    /// <summary>The stops between the welcome and the last one, built each time the tour opens.</summary>
    public Func<IReadOnlyList<Stop>>? Stops { get; set; }

    /// <summary>One step of the tour. No <see cref="Target"/> means the step sits in the middle.</summary>
    public sealed record Stop(
        string Title,
        string Body,
        string Icon,
        FrameworkElement? Target = null,
        string Side = "right");

    private List<Stop> steps = [];

    /// <summary>Fires with the page the doctor picks on the last stop of the tour.</summary>
    public event Action<string>? Chosen;
    /// <summary>
    /// Raised only after the settings have been written; never raised in preview.
    /// </summary>
    public event Action? Saved;

    public bool IsOpen => Visibility == Visibility.Visible;

    public GettingStarted() => InitializeComponent();

    /// <summary>Fills the setup form from the saved settings. <paramref name="previewOnly"/>
    /// shows it without saving anything.</summary>
    public void ShowSetup(ClinicSettings settings, string accountName, bool previewOnly = false)
    {
        preview = previewOnly;
        NameBox.Text = string.IsNullOrWhiteSpace(settings.PractitionerName) ? accountName : settings.PractitionerName;
        RoleBox.Text = string.IsNullOrWhiteSpace(settings.PractitionerRole) ? "Medical practitioner" : settings.PractitionerRole;
        // A stored clinic name of "My Clinic" is shown as empty, so the field asks for a real name
        // instead of keeping that one.
        ClinicBox.Text = settings.ClinicName == "My Clinic" ? "" : settings.ClinicName;
        PhoneBox.Text = settings.ClinicPhone ?? "";
        EmailBox.Text = settings.ClinicEmail ?? "";
        AddressBox.Text = settings.ClinicAddress ?? "";
        // Starts from the clinic's own currency, falling back to LKR.
        CurrencyBox.ItemsSource = ClinicStore.Currencies;
        CurrencyBox.SelectedItem = ClinicStore.Currencies.Contains(settings.CurrencyCode) ? settings.CurrencyCode : "LKR";
        SetupProblem.IsOpen = false;
        // Renders the sample header from the fields just filled, before the layer is shown.
        ShowSheet();
        TourLayer.Visibility = Visibility.Collapsed;
        SetupLayer.Visibility = Visibility.Visible;
        Visibility = Visibility.Visible;
        Motion.FadeIn(SetupLayer, 240);
        Motion.Rise(SetupPanel, 10, 360, 0, 0.98f);
        // Focus is queued at low priority so it runs after the layer becomes visible. It lands on
        // the first empty required field, checking name, then role, then clinic, and otherwise on
        // the Save button. The cast gives the conditional chain a shared type.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            (NameBox.Text.Trim() == "" ? NameBox
                : RoleBox.Text.Trim() == "" ? RoleBox
                : ClinicBox.Text.Trim() == "" ? (Microsoft.UI.Xaml.UIElement)ClinicBox
                : SaveButton).Focus(FocusState.Programmatic));
    }

    /// <summary>Every field that changes re-flows the sheet on the left.</summary>
    private void Detail_Changed(object sender, TextChangedEventArgs e)
    {
        // Any edit dismisses the last validation message.
        SetupProblem.IsOpen = false;
        ShowSheet();
    }

    /// <summary>Narrows the role suggestions as the doctor types.</summary>
    private void Role_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only the user's typing filters the suggestion list. Other text changes leave ItemsSource
        // as it is, but the sheet is refreshed either way.
        if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
        {
            var typed = sender.Text.Trim();
            // For example, typing "surg" keeps "ENT surgeon" and "Dental surgeon". Typing
            // "Dermatologist" exactly gives an empty list, because an exact match is left out.
            sender.ItemsSource = typed == "" ? Roles
                : Roles.Where(role => role.Contains(typed, StringComparison.OrdinalIgnoreCase)
                    && !role.Equals(typed, StringComparison.OrdinalIgnoreCase)).ToArray();
        }
        ShowSheet();
    }

    /// <summary>Mirrors the typed details onto the sample prescription header.</summary>
    private void ShowSheet()
    {
        var name = NameBox.Text.Trim();
        // Names already starting with "Dr " or "Dr." in any case are shown as typed. Any other
        // name N is shown as "Dr. N".
        var prefix = name.StartsWith("Dr ", StringComparison.OrdinalIgnoreCase)
                     || name.StartsWith("Dr.", StringComparison.OrdinalIgnoreCase);

        ApplyText(SheetClinic, ClinicBox.Text.Trim(), "Your clinic");
        // An empty name stays empty, so ApplyText shows the placeholder instead of a bare "Dr. ".
        ApplyText(SheetName, name == "" || prefix ? name : $"Dr. {name}", "Your name");
        SheetRole.Text = RoleBox.Text.Trim() == "" ? "Your role" : RoleBox.Text.Trim();

        var contact = false;
        foreach (var (block, raw) in new[] { (SheetAddress, AddressBox.Text), (SheetPhone, PhoneBox.Text), (SheetEmail, EmailBox.Text) })
        {
            // Several lines are joined into one, with blank lines and surrounding spaces dropped.
            // For example, "12 Main St\r\n\r\n Colombo " becomes "12 Main St, Colombo".
            var lines = string.Join(", ", raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            block.Text = lines;
            block.Visibility = lines == "" ? Visibility.Collapsed : Visibility.Visible;
            // contact is true if any of the three fields has text. Exactly one of SheetContact and
            // SheetContactBlank is shown.
            contact |= lines != "";
        }
        SheetContact.Visibility = contact ? Visibility.Visible : Visibility.Collapsed;
        SheetContactBlank.Visibility = contact ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Placeholder-looking until typed, the way the sheet on the right renders its own.</summary>
    internal static void ApplyText(TextBlock block, string text, string blank)
    {
        // Empty text shows the blank wording in the lighter colour; otherwise the text shows in
        // the darker one.
        block.Text = text == "" ? blank : text;
        block.Foreground = Ui.Brush(text == "" ? "#A9B9CB" : "#172D49");
    }

    /// <summary>Enter saves from any field, unless the role's suggestion list is open to take it.</summary>
    private void Box_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter while the role suggestions are open is left to the AutoSuggestBox so it can take
        // the highlighted suggestion. Keys other than Enter are not handled here.
        if (e.Key != VirtualKey.Enter || (sender is AutoSuggestBox suggest && suggest.IsSuggestionListOpen)) return;
        e.Handled = true;
        Save_Click(sender, e);
    }

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (saving) return;
        SetupProblem.IsOpen = false;

        // The checks run in order and stop at the first failure, so only one message shows and
        // focus goes to that field. Text is trimmed for checking only.
        if (NameBox.Text.Trim() == "") { Refuse("Enter your name as it should appear on prescriptions.", NameBox); return; }
        if (RoleBox.Text.Trim() == "") { Refuse("Enter your role or speciality.", RoleBox); return; }
        if (RoleBox.Text.Trim().Length > 120) { Refuse("Keep your role to 120 characters or fewer.", RoleBox); return; }
        if (ClinicBox.Text.Trim() == "") { Refuse("Enter your clinic's name.", ClinicBox); return; }
        // Email is optional and checked only for an '@': "" passes, "clinic.lk" is refused.
        if (EmailBox.Text.Trim() is { Length: > 0 } mail && !mail.Contains('@'))
        { Refuse("Enter a valid clinic email address.", EmailBox); return; }

        // The busy state is set before the first await, and the finally block resets it on every
        // way out of the try.
        saving = true;
        SaveButton.IsEnabled = false;
        SaveText.Text = "Saving…";
        // An ArgumentException from the save is shown as a setup problem focused on ClinicBox, and
        // the tour does not open.
        try
        {
            if (!preview)
            {
                // Through App.Data into ClinicStore, the same way Settings saves.
                var settings = await App.Data(store => store.GetSettings());
                // The record copy keeps every stored setting not on the form. Box text is stored
                // as typed, untrimmed. If no currency is selected, the stored code is kept.
                var practitioner = settings with
                {
                    PractitionerName = NameBox.Text,
                    PractitionerRole = RoleBox.Text,
                    ClinicName = ClinicBox.Text,
                    ClinicPhone = PhoneBox.Text,
                    ClinicEmail = EmailBox.Text,
                    ClinicAddress = AddressBox.Text,
                    CurrencyCode = CurrencyBox.SelectedItem as string ?? settings.CurrencyCode,
                };
                await App.Data(store => store.UpdateSettings(practitioner, true));
                Saved?.Invoke();
            }

            // Uses the same "Dr" rule as ShowSheet, so the welcome title matches the sample
            // header.
            var typed = NameBox.Text.Trim();
            var named = typed.StartsWith("Dr ", StringComparison.OrdinalIgnoreCase)
                        || typed.StartsWith("Dr.", StringComparison.OrdinalIgnoreCase) ? typed : $"Dr. {typed}";
            ShowTour(named);
        }
        catch (ArgumentException problem) { Refuse(problem.Message, ClinicBox); }
        finally
        {
            saving = false;
            SaveButton.IsEnabled = true;
            SaveText.Text = "Save and continue";
        }
    }

    /// <summary>Shows what is wrong and puts the caret in the field that needs it.</summary>
    private void Refuse(string message, Control box)
    {
        SetupProblem.Message = message;
        SetupProblem.IsOpen = true;
        box.Focus(FocusState.Programmatic);
        Motion.Reveal(SetupProblem, true);
    }

    /// <summary>
    /// May be called without a name to open the tour on its own; the welcome then uses the generic
    /// wording.
    /// </summary>
    public void ShowTour(string? doctorName = null)
    {
        var welcome = doctorName is null
            ? new Stop("Welcome to Ixralio", "A one-minute tour of where everything lives, so you can see your first patient without hunting for buttons.", "")
            : new Stop($"You're set up, {doctorName}", "Your details are saved. Now a one-minute tour of where everything lives, so you can see your first patient without hunting for buttons.", "");
        // Stops is called again each time the tour opens, so its targets come from the current
        // interface. With no Stops set, the tour has only the welcome and closing stops.
        var stops = Stops?.Invoke() ?? [];
        var all = new List<Stop>(2 + stops.Count);
        all.Add(welcome);
        all.AddRange(stops);
        all.Add(new Stop(
            "You're ready for your first patient",
            "That is the whole workspace. Add a patient to begin, or set up how your prescription prints first.",
            "circle-check"));
        steps = all;
        index = 0;
        // Clearing this makes the first step of a reopened tour snap into place.
        placedOnce = false;
        SetupLayer.Visibility = Visibility.Collapsed;
        TourLayer.Visibility = Visibility.Visible;
        Visibility = Visibility.Visible;
        Motion.FadeIn(TourLayer, 240);
        ShowStep();
    }

    private bool Touring => IsOpen && TourLayer.Visibility == Visibility.Visible;

    private void ShowStep()
    {
        // steps always holds at least the welcome and closing stops, so index 0 and steps.Count -
        // 1 are always valid.
        var step = steps[index];
        var first = index == 0;
        var last = index == steps.Count - 1;

        Art.Visibility = first ? Visibility.Visible : Visibility.Collapsed;
        StepTile.Visibility = first ? Visibility.Collapsed : Visibility.Visible;
        StepHead.ColumnSpacing = first ? 0 : 12;
        if (!first) StepIcon.Icon = step.Icon;
        StepTile.Background = last ? Ui.Back("teal") : Ui.Back("blue");
        StepIcon.Foreground = last ? Ui.Fore("teal") : Ui.Fore("blue");
        // Only the middle stops are counted. With five steps, indexes 1 to 3 read "STEP 1 OF 3" to
        // "STEP 3 OF 3".
        StepCount.Text = first ? "GETTING STARTED" : last ? "ALL DONE" : $"STEP {index} OF {steps.Count - 2}";
        StepTitle.Text = step.Title;
        StepBody.Text = step.Body;

        NextMoves.Visibility = last ? Visibility.Visible : Visibility.Collapsed;
        BackIcon.Visibility = first ? Visibility.Collapsed : Visibility.Visible;
        BackText.Text = first ? "Skip tour" : "Back";
        NextText.Text = last ? "Go to my dashboard" : first ? "Show me around" : "Next";
        NextIcon.Visibility = last ? Visibility.Collapsed : Visibility.Visible;

        // Kept intentionally narrow by default. The first and last stops can afford the
        // breathing room; the middle ones sit on top of real controls and must not.
        Card.Width = first || last ? 430 : 368;
        // The bar fills by index / (Count - 1). For example, five steps at index 2 on a 368-wide
        // card give 368 * 2 / 4 = 184. Math.Max keeps the divisor from reaching zero.
        Progress.Width = Card.Width * index / Math.Max(1, steps.Count - 1);

        Motion.Rise(CardWords, 4, 260, 0, 1);
        // Forces a layout pass so Card.ActualHeight reflects the new text and width before Place
        // measures it.
        Card.UpdateLayout();
        Place(animate: placedOnce);
        placedOnce = true;
        NextButton.Focus(FocusState.Programmatic);
    }

    private void Layer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A resize moves everything at once, without a glide. The check on steps skips resizes
        // that happen before any tour has opened.
        if (Touring && steps.Count > 0) Place(animate: false);
    }

    private void Place(bool animate)
    {
        var width = Layer.ActualWidth;
        var height = Layer.ActualHeight;
        // Returns while the layer has not been laid out, since nothing can be placed yet.
        if (width <= 0 || height <= 0) return;

        var step = steps[index];
        Rect? target = null;
        // A target that is unset, hidden or not yet measured leaves the card centred with no hole.
        if (step.Target is { } element && element.ActualWidth > 0 && element.ActualHeight > 0
            && element.Visibility == Visibility.Visible)
        {
            // The element's bounds in layer coordinates, widened by Pad. For example, a 100x40
            // element at (200,50) gives the hole (194,44,112,52).
            var raw = element.TransformToVisual(Layer).TransformBounds(
                new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            target = new Rect(raw.X - Pad, raw.Y - Pad, raw.Width + Pad * 2, raw.Height + Pad * 2);
        }

        var cardWidth = Card.Width;
        // Falls back to the measured size while the card has not been arranged yet.
        var cardHeight = Card.ActualHeight > 0 ? Card.ActualHeight : Card.DesiredSize.Height;

        // Start in the middle, which is where every step without a target sits.
        var toCard = new Point((width - cardWidth) / 2, (height - cardHeight) / 2);
        Point? toArrow = null;
        if (target is { } rect)
        {
            var cx = rect.X + rect.Width / 2;
            var cy = rect.Y + rect.Height / 2;
            // Each preferred side is tried in turn, and the card takes the first that fits.
            foreach (var side in Sides.GetValueOrDefault(step.Side, Sides["right"]))
            {
                if (side is "right" or "left")
                {
                    // For example, a hole whose Right is 306 gives x = 322. A 368-wide card in a
                    // 1000-wide layer fits, since 690 <= 984.
                    var x = side == "right" ? rect.Right + Gap : rect.X - Gap - cardWidth;
                    if (x < Edge || x + cardWidth > width - Edge) continue;
                    // Centres the card on the target, then keeps it inside the margins. Math.Max
                    // stops the upper limit falling below Edge when the card is taller than the
                    // layer.
                    var y = Math.Clamp(cy - cardHeight / 2, Edge, Math.Max(Edge, height - cardHeight - Edge));
                    toCard = new Point(x, y);
                    // The arrow sits on the card edge that faces the target, at the target's
                    // centre, but never closer than 22 to the card's corners.
                    toArrow = new Point(side == "right" ? x : x + cardWidth, Math.Clamp(cy, y + 22, y + cardHeight - 22));
                    break;
                }
                else
                {
                    var y = side == "bottom" ? rect.Bottom + Gap : rect.Y - Gap - cardHeight;
                    if (y < Edge || y + cardHeight > height - Edge) continue;
                    var x = Math.Clamp(cx - cardWidth / 2, Edge, Math.Max(Edge, width - cardWidth - Edge));
                    toCard = new Point(x, y);
                    toArrow = new Point(Math.Clamp(cx, x + 22, x + cardWidth - 22), side == "bottom" ? y : y + cardHeight);
                    break;
                }
            }
        }

        // With no target, the hole becomes a zero-size rectangle at the centre, so a glide shrinks
        // the highlight away to the middle.
        var toHole = target ?? new Rect(width / 2, height / 2, 0, 0);
        // With no arrow, it is parked at the card's centre and hidden by opacity.
        var toArrowPoint = toArrow ?? new Point(toCard.X + cardWidth / 2, toCard.Y + cardHeight / 2);
        Arrow.Opacity = toArrow is null ? 0 : 1;

        // Cancel any glide already in flight, so an old timer cannot overwrite the new positions.
        glide?.Stop();

        // Snaps when animation is not wanted or when Motion.Enabled is false.
        if (!animate || !Motion.Enabled)
        {
            Draw(toHole, toCard, toArrowPoint, target is not null);
            return;
        }

        var fromHole = hole;
        var fromCard = cardAt;
        var fromArrow = arrowAt;
        // When no hole was showing, the glide starts from a zero-size rectangle at the target's
        // centre, so the highlight grows outward from there.
        if (!hasHole && target is { } targetRect) fromHole = new Rect(targetRect.X + targetRect.Width / 2, targetRect.Y + targetRect.Height / 2, 0, 0);

        var started = DateTimeOffset.Now;
        // The hole stays drawn while it shrinks away from an earlier target. The last frame then
        // uses whether this step has a target.
        var showHole = target is not null || hasHole;
        glide = DispatcherQueue.CreateTimer();
        glide.Interval = TimeSpan.FromMilliseconds(12);
        glide.Tick += (timer, _) =>
        {
            // The glide lasts 420 ms, ticking every 12 ms, and progress is capped at 1.
            var progress = Math.Min(1, (DateTimeOffset.Now - started).TotalMilliseconds / 420.0);
            // Ease-out quartic: at progress 0.5, eased = 1 - 0.5^4 = 0.9375.
            var eased = 1 - Math.Pow(1 - progress, 4);

            double Mix(double from, double end) => from + (end - from) * eased;
            Draw(
                new Rect(Mix(fromHole.X, toHole.X), Mix(fromHole.Y, toHole.Y), Mix(fromHole.Width, toHole.Width), Mix(fromHole.Height, toHole.Height)),
                new Point(Mix(fromCard.X, toCard.X), Mix(fromCard.Y, toCard.Y)),
                new Point(Mix(fromArrow.X, toArrowPoint.X), Mix(fromArrow.Y, toArrowPoint.Y)),
                progress < 1 ? showHole : target is not null);
            if (progress >= 1) timer.Stop();
        };
        glide.Start();
    }

    private void Draw(Rect window, Point card, Point arrow, bool showHole)
    {
        // Stored so the next glide starts from exactly what is on screen.
        hole = window;
        cardAt = card;
        arrowAt = arrow;
        hasHole = showHole;

        // The dim overlay is rebuilt at the layer's current size on every draw.
        Dim.Data = Cutout(Layer.ActualWidth, Layer.ActualHeight, showHole ? window : null);
        // The ring is hidden when the hole is not shown or is 1 wide or less.
        Ring.Opacity = showHole && window.Width > 1 ? 1 : 0;
        Ring.Width = Math.Max(0, window.Width);
        Ring.Height = Math.Max(0, window.Height);
        Canvas.SetLeft(Ring, window.X);
        Canvas.SetTop(Ring, window.Y);
        // Only the card is rounded to whole pixels; the ring and arrow keep fractional positions.
        Canvas.SetLeft(Card, Math.Round(card.X));
        Canvas.SetTop(Card, Math.Round(card.Y));
        Canvas.SetLeft(Arrow, arrow.X - ArrowHalf);
        Canvas.SetTop(Arrow, arrow.Y - ArrowHalf);
    }

    /// <summary>The whole workspace, with one rounded rectangle left clear. EvenOdd is what punches a hole
    /// through a single path without two surfaces having to agree on where the edges are.</summary>
    private static GeometryGroup Cutout(double width, double height, Rect? opening)
    {
        var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
        group.Children.Add(new RectangleGeometry { Rect = new Rect(0, 0, width, height) });
        // An opening 1 wide or less, or 1 tall or less, leaves the layer fully dimmed.
        if (opening is not { Width: > 1, Height: > 1 } rect) return group;

        // Corners rounded to 7, shrunk to fit a small opening.
        var radius = Math.Min(7, Math.Min(rect.Width, rect.Height) / 2);
        // The outline runs clockwise from just right of the top-left corner: each straight edge,
        // then the arc into the next corner.
        var figure = new PathFigure { StartPoint = new Point(rect.X + radius, rect.Y), IsClosed = true, IsFilled = true };
        void Line(double x, double y) => figure.Segments.Add(new LineSegment { Point = new Point(x, y) });
        void Corner(double x, double y) => figure.Segments.Add(new ArcSegment { Point = new Point(x, y), Size = new Size(radius, radius), SweepDirection = SweepDirection.Clockwise });
        Line(rect.Right - radius, rect.Y);
        Corner(rect.Right, rect.Y + radius);
        Line(rect.Right, rect.Bottom - radius);
        Corner(rect.Right - radius, rect.Bottom);
        Line(rect.X + radius, rect.Bottom);
        Corner(rect.X, rect.Bottom - radius);
        Line(rect.X, rect.Y + radius);
        Corner(rect.X + radius, rect.Y);

        var path = new PathGeometry();
        path.Figures.Add(figure);
        group.Children.Add(path);
        return group;
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // Next on the closing stop closes the tour.
        if (index >= steps.Count - 1) { Close(); return; }
        index++;
        ShowStep();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // On the welcome this button reads "Skip tour", so it closes the tour.
        if (index == 0) { Close(); return; }
        index--;
        ShowStep();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Hands off to a page and leaves the tour behind, so the doctor lands on it unobstructed.</summary>
    private void NextMove_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag names the page. A missing Tag gives "".
        var page = (sender as FrameworkElement)?.Tag as string ?? "";
        // Closing before raising Chosen hides the overlay before the page is opened.
        Close();
        Chosen?.Invoke(page);
    }

    private void Layer_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (!Touring) return;
        switch (e.Key)
        {
            case VirtualKey.Escape: e.Handled = true; Close(); break;
            // Arrow keys do nothing past either end. Unlike the buttons, Right on the closing stop
            // and Left on the welcome do not close the tour.
            case VirtualKey.Right: if (index < steps.Count - 1) { e.Handled = true; Next_Click(sender, e); } break;
            case VirtualKey.Left: if (index > 0) { e.Handled = true; Back_Click(sender, e); } break;
        }
    }

    public void Close()
    {
        // Stops any running glide so its timer cannot redraw after the overlay is hidden.
        glide?.Stop();
        Visibility = Visibility.Collapsed;
        SetupLayer.Visibility = Visibility.Collapsed;
        TourLayer.Visibility = Visibility.Collapsed;
    }
}
