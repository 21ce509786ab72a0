using System.Net.Http;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage : Page
{
    /// <summary>
    /// The local notes and visits are shown before the server call, so alerts work at once and stay
    /// up offline. ShowRecord runs again once the fetch settles.
    /// </summary>
    private async Task LoadRecordAsync()
    {
        var (notes, visits) = await App.Data(store => (
            store.GetNotes(patientLocalId),
            store.GetVisits(patientLocalId)));
        recordNotes = notes.OrderByDescending(note => note.Important).ThenByDescending(note => note.CreatedAt, StringComparer.Ordinal).ToList();
        // The visit being edited is left out so it can't raise an alert against itself. Only the
        // 15 newest are kept. The ordinal sort on the date text is newest first only while dates
        // share one fixed, sortable format.
        recordVisits = [.. visits.Where(visit => visit.LocalId != editing?.LocalId).OrderByDescending(visit => visit.VisitDate, StringComparer.Ordinal).Take(15)];
        ShowRecord();
        if (Records is not var (api, serverId))
        {
            // Without a server id the patient was never sent up. With one, the client is simply
            // unavailable.
            recordProblem = patient?.ServerId == null ? "This patient hasn't reached Ixralio yet." : "Offline.";
            ShowRecord();
            return;
        }
        try
        {
            serverRecord = await api.GetVisitRecordAsync(serverId, editing?.ServerId, CancellationToken.None);
            recordProblem = null;
        }
        catch (Exception exception) when (exception is RecordsProblem or HttpRequestException or TaskCanceledException)
        {
            recordProblem = exception is RecordsProblem problem ? problem.Message : "Offline.";
        }
        ShowRecord();
    }

    // the count of sent reports and replies the doctor hasn't reviewed, so the Record tab
    // header can mark that something is new without opening the overlay.
    private void ShowRecord()
    {
        if (patient == null) return;
        // Unreviewed sent reports plus unreviewed replies, e.g. 2 + 1 gives "3 new". With no
        // server record the count is 0 and the badge hides.
        var unread = (serverRecord == null ? 0 : serverRecord.SentReports.Count(report => report.Status == "UNREVIEWED")) + (serverRecord?.Replies.Count(reply => !reply.Reviewed) ?? 0);
        RecordNewBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        RecordNewText.Text = $"{unread} new";
        ShowAlerts();
        ShowSentCard();
        if (RecordOverlay.Visibility == Visibility.Visible) FillRecord();
    }

    // the server's alerts when the record has been fetched, the local ones while offline.
    private List<RecordAlert> RecordAlerts() => PatientAlerts.WithoutRepeats(serverRecord is {} server ? patient == null ? [.. server.Alerts] : PatientAlerts.WithStatus(server.Alerts, patient) : LocalAlerts());

    private List<RecordAlert> LocalAlerts() => patient is { } current ? PatientAlerts.Local(current, allergies, recordNotes, today) : [];

    // the alerts worked out while the doctor types in this tab, so a diagnosis already on the
    // record and drugs overlapping an ongoing course are caught well before the visit reaches
    // the server.
    private List<RecordAlert> LiveAlerts()
    {
        var alerts = new List<RecordAlert>();
        if (patient is not { } current) return alerts;
        var diagnosis = DiagnosisBox.Text.Trim();
        if (diagnosis.Length >= 3)
        {
            foreach (var entry in Services.History.Diseases(current).Where(entry => SharesTerm(diagnosis, entry.Primary)))
                alerts.Add(new("dx-history-" + entry.Primary, "low", $"{entry.Primary} is already on the record", entry.Secondary, Section: "history"));
            // recordVisits is sorted newest first, so earlier[0] is the latest matching visit. Its
            // date and prescriptions are the ones shown.
            var earlier = recordVisits!.Where(visit => visit.Diagnosis is { } saved && SharesTerm(diagnosis, saved)).ToList();
            if (earlier.Count > 0)
            {
                var given = earlier[0].Prescriptions.Select(item => (item.Medication + " " + item.Dosage).Trim()).ToList();
                // One earlier diagnosis is "low". Two or more count as recurring and become
                // "medium".
                alerts.Add(new("dx-before", earlier.Count >= 2 ? "medium" : "low",
                    earlier.Count == 1 ? $"Diagnosed before on {DateText(earlier[0].VisitDate)}: {earlier[0].Diagnosis}" : $"Recurring: diagnosed {earlier.Count} times before, last {DateText(earlier[0].VisitDate)}",
                    given.Count > 0 ? "Given then: " + string.Join(", ", given) : null, Section: "visits"));
            }
        }
        var regular = Services.History.Medications(current);
        // Names under three characters are skipped. Duplicates differing only in case give one
        // alert, keyed by the first spelling.
        foreach (var name in medicines.Select(row => row.Name.Text.Trim()).Where(name => name.Length >= 3).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Only the first matching regular drug is reported, even if several match.
            var overlap = regular.FirstOrDefault(entry => SharesTerm(name, entry.Primary));
            if (overlap != null)
                alerts.Add(new("rx-regular-" + name, "medium", $"Already takes {overlap.Primary} regularly",
                    $"Prescribing {name} as well: check it is not a double dose.", Section: "history"));
        }
        // OrderBy is stable, so alerts of equal level keep the order they were added. LevelRank
        // must hold every level used here.
        return [.. alerts.OrderBy(alert => LevelRank[alert.Level])];
    }

    // free-text matching on word level - the same drug can be written as "Augmentin 625" or
    // "Augmentin Duo", so one has to name the other. Very short words are ignored so two
    // strangers do not match over "500".
    private static string Normalize(string text) => System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9 ]+", " "), @"\s+", " ").Trim();

    private static bool SharesTerm(string a, string b)
    {
        var left = Normalize(a);
        var right = Normalize(b);
        // Text with nothing left after normalising never matches.
        if (left == "" || right == "") return false;
        // Containment alone is enough. A three-letter entry like "flu" matches "influenza".
        if (left.Contains(right, StringComparison.Ordinal) || right.Contains(left, StringComparison.Ordinal)) return true;
        // Word matches need five or more characters. "augmentin" links the two Augmentin
        // spellings, while "500" links nothing.
        var words = left.Split(' ').Where(word => word.Length >= 5).ToHashSet();
        return right.Split(' ').Any(word => word.Length >= 5 && words.Contains(word));
    }

    // the alert pills: the live ones first, then the record's - and for a female patient the
    // reproductive question when her answer has gone stale. Up to six shown, with an expand
    // toggle for the rest.
    private void ShowAlerts()
    {
        // Returns only when the page is neither loaded nor has a patient. Either one is enough to
        // rebuild.
        if (!IsLoaded && patient == null) return;
        var all = LiveAlerts().Concat(PatientAlerts.MergedChips(RecordAlerts())).ToList();
        AlertsPanel.Children.Clear();
        AlertsPanel.Visibility = all.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // the alerts open playing back - chips pouring in, one by one - on the first fill
        // only. After that the row is live: a diagnosis typed in or a medication added only
        // adds its own chip, the ones already showing do not jump.
        var playIn = seenChips.Count == 0;
        var index = 0;
        // The chips are rebuilt on every call. seenChips alone decides which get an entrance.
        foreach (var alert in alertsExpanded ? all : all.Take(6))
        {
            var chip = AlertChip(alert);
            AlertsPanel.Children.Add(chip);
            if (seenChips.Add(alert.Id))
            {
                // Chips past the sixth only appear once expanded, so they enter like the first
                // fill. The stagger is capped at 8 × 35 = 280 ms.
                if (playIn || index >= 6) Services.Motion.Rise(chip, 5, ms: 320, delayMs: playIn ? Math.Min(index, 8) * 35 : 0);
                else Services.Motion.Rise(chip, 0, ms: 420);
            }
            index++;
        }
        if (all.Count > 6)
        {
            // With 9 alerts this reads "+3 more".
            var toggle = new HyperlinkButton { Content = alertsExpanded ? "Show fewer" : $"+{all.Count - 6} more", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Services.Ui.Brush("#DCEBFA"), Padding = new Thickness(6, 3, 6, 3) };
            toggle.Click += (_, _) => { alertsExpanded = !alertsExpanded; ShowAlerts(); };
            AlertsPanel.Children.Add(toggle);
        }
        ShowStatusQuestion();
    }

    /// <summary>
    /// The reproductive chip opens a status picker instead of the record.
    /// </summary>
    private Button AlertChip(RecordAlert alert) => alert.Id != "reproductive"
        ? PatientAlerts.Chip(alert, true, () => OpenRecord(alert.Section))
        : PatientAlerts.StatusChip(alert, true, patient?.ReproductiveStatus, status => ChangeStatusAsync(status));

    // the question shows for a female patient whose recorded answer has gone stale. Its
    // choices carry the answer's own words; "Other" and "Not now" are always there.
    private void ShowStatusQuestion()
    {
        if (patient == null || patient.Gender != "Female")
        {
            StatusQuestionCard.Visibility = Visibility.Collapsed;
            return;
        }
        // A pending confirmation takes precedence over the question.
        if (statusAnswered != null)
        {
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            grid.Children.Add(new Services.LucideIcon { Icon = "check", FontSize = 14, Foreground = Services.Ui.Brush("#6EE7B7"), VerticalAlignment = VerticalAlignment.Center });
            var text = new TextBlock { Text = statusAnswered, FontSize = 14, Foreground = Services.Ui.Brush("#E6F0FA"), TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            StatusQuestionCard.Child = grid;
            StatusQuestionCard.Visibility = Visibility.Visible;
            return;
        }
        var current = patient.ReproductiveStatus;
        var question = statusQuestionPutAway ? null : ReproductiveStatus.Ask(current, ParseInstant(patient.ReproductiveStatusUpdatedAt), patient.AgeOn(today), DateTimeOffset.UtcNow);
        // No question is shown when no status was ever recorded, even if Ask returns one.
        if (question == null || current == null)
        {
            StatusQuestionCard.Visibility = Visibility.Collapsed;
            return;
        }
        var stack = new StackPanel { Spacing = 10 };
        var prompt = new Grid { ColumnSpacing = 10 };
        prompt.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        prompt.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        prompt.Children.Add(new Services.LucideIcon { Icon = "circle-question-mark", FontSize = 15, Foreground = Services.Ui.Brush("#DCEBFA"), VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 2, 0, 0) });
        var promptText = new TextBlock { Text = question.Message, FontSize = 14, Foreground = Services.Ui.Brush("#E6F0FA"), TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(promptText, 1);
        prompt.Children.Add(promptText);
        stack.Children.Add(prompt);
        var answers = new Services.WrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6, Margin = new(25, 0, 0, 0) };
        for (var i = 0; i < question.Answers.Count; i++)
        {
            var choice = question.Answers[i];
            var keep = choice == "KEEP";
            // The first answer is highlighted only when the question marks it as likely.
            var button = HeadingButton(keep ? question.KeepLabel : ReproductiveStatus.Answer(choice), question.Likely && i == 0);
            button.Click += async (_, _) =>
            {
                // One flag covers every answer button, so a second click during a save is dropped.
                if (statusSaving) return;
                statusSaving = true;
                answers.Opacity = 0.6;
                // KEEP saves the current status again with confirm set, which is what makes it "as
                // of today".
                bool ok = await ChangeStatusAsync(keep ? current : choice, confirm: keep);
                statusSaving = false;
                answers.Opacity = 1;
                if (ok) Answered(keep ? "Confirmed: " + StatusLabel(current) + ", as of today." : "Saved: " + StatusLabel(choice) + ". Medication checks now use it.");
            };
            answers.Children.Add(button);
        }
        var other = HeadingButton("Other", false);
        ToolTipService.SetToolTip(other, "Choose another status");
        other.Flyout = (FlyoutBase)PatientAlerts.StatusMenu(current, async status => { if (await ChangeStatusAsync(status)) Answered("Saved: " + StatusLabel(status) + ". Medication checks now use it."); });
        answers.Children.Add(other);
        var later = new HyperlinkButton { Content = "Not now", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Services.Ui.Brush("#DCEBFA"), Padding = new(8, 4, 8, 5) };
        later.Click += (_, _) => { statusQuestionPutAway = true; ShowStatusQuestion(); };
        answers.Children.Add(later);
        stack.Children.Add(answers);
        StatusQuestionCard.Child = stack;
        StatusQuestionCard.Visibility = Visibility.Visible;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(StatusQuestionCard, question.Message);
    }

    // the answer swaps itself for a confirmation, then goes away.
    private void Answered(string text)
    {
        // The question stays away after the confirmation clears. It is not asked again on this
        // page.
        statusQuestionPutAway = true;
        statusAnswered = text;
        ShowStatusQuestion();
        // the timer captures the text, so it only clears an answer still showing this one - a
        // choice made in the meantime isn't taken down early.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(6);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => { if (statusAnswered == text) { statusAnswered = null; ShowStatusQuestion(); } };
        timer.Start();
    }

    /// <summary>
    /// Saves the pregnancy / breastfeeding status on the patient's record straight away, as the
    /// picker does, then rechecks the medicines against it. False when the store refuses it.
    /// </summary>
    private async Task<bool> ChangeStatusAsync(string status, bool confirm = false)
    {
        try
        {
            patient = await App.Data(store =>
            {
                store.SetReproductiveStatus(patientLocalId, status, confirm);
                return store.GetPatient(patientLocalId);
            }) ?? patient;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ErrorBar.Title = "The status was not saved";
            ErrorBar.Message = exception.Message;
            ErrorBar.IsOpen = true;
            return false;
        }
        ShellPage.Current?.Changed();
        ScheduleCheck(immediate: true);
        ShowAlerts();
        if (RecordOverlay.Visibility == Visibility.Visible) FillRecord();
        return true;
    }

    /// <summary>
    /// Codes missing from Options show as the raw code. The default tuple's label is null.
    /// </summary>
    private static string StatusLabel(string status) => ReproductiveStatus.Options.FirstOrDefault(option => option.Item1 == status).Item2 ?? status;

    /// <summary>
    /// A null or unparseable timestamp gives null.
    /// </summary>
    private static DateTimeOffset? ParseInstant(string? instant) =>
        DateTimeOffset.TryParse(instant, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;

    // the pill-shaped answer buttons; the likely answer stands out in white.
    private static Button HeadingButton(string text, bool primary)
    {
        var (background, hover, pressed, foreground, border) = primary
            ? ("#FFFFFF", "#E6F0FA", "#D3E3F3", "#0F2C48", "#FFFFFF")
            : ("#1C456D", "#265A8C", "#173A5C", "#FFFFFF", "#3D6C9C");
        return new Button
        {
            Content = text,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Padding = new(12, 4, 12, 5),
            CornerRadius = new(14),
            Background = Services.Ui.Brush(background),
            Foreground = Services.Ui.Brush(foreground),
            BorderBrush = Services.Ui.Brush(border),
            BorderThickness = new(1),
            Resources =
            {
                ["ButtonBackgroundPointerOver"] = Services.Ui.Brush(hover),
                ["ButtonBackgroundPressed"] = Services.Ui.Brush(pressed),
                ["ButtonForegroundPointerOver"] = Services.Ui.Brush(foreground),
                ["ButtonForegroundPressed"] = Services.Ui.Brush(foreground),
                ["ButtonBorderBrushPointerOver"] = Services.Ui.Brush(border),
                ["ButtonBorderBrushPressed"] = Services.Ui.Brush(border),
            },
        };
    }
}
