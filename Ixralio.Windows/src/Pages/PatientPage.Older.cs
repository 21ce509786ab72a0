/*
 * Shows one patient's chart: basic details, care checks, appointments, visits, documents,
 * allergies and dated notes. Navigation loads the patient from the local store and paints it. A
 * background pull then fetches detail, visits, calendar and documents from the server, merges them
 * locally and repaints in online mode. Render rebuilds every section from the `patient` object;
 * RenderNotes and RenderAllergies read the store directly. Each change made through a dialog
 * writes to the store, tells the shell with `Changed()`, then calls RefreshAsync so the page
 * repaints from the updated data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Core.Text;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace Ixralio.Windows.Pages;

/// <summary>Everything the clinic knows about one patient, in the web app's section order. It paints from
/// the local store immediately; visits, calendar, and documents come straight from the server when online.</summary>
public sealed partial class PatientPage : Page, IRefreshable
{
    /// <summary>
    /// The patient's local id, taken from the navigation parameter or the saved `patientId`
    /// setting, and used to load and change this chart's store rows.
    /// </summary>
    string? patientLocalId;
    /// <summary>
    /// Assigned in OnNavigatedTo before any rendering; the page navigates back instead of rendering
    /// if no patient is found.
    /// </summary>
    Patient patient = null!;
    bool sideCollapsed;                 // the wide layout's context column (allergies)
    /// <summary>
    /// `onlineOnly` is set by Render to the opposite of its `online` argument, so note-date clicks
    /// can repaint in the same mode.
    /// </summary>
    bool busy, onlineOnly;
    /// <summary>
    /// Set just before navigating to VisitPage from a visit card's Continue or Edit button.
    /// </summary>
    string editingVisit = "";           // the local id of a visit being edited, empty when not

    public PatientPage() => InitializeComponent();

    /// <summary>
    /// The page stays disabled until the patient is found, so nothing can be clicked against an
    /// unset `patient`.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        IsEnabled = false;
        await App.Data(store =>
        {
            // An explicit string parameter wins; otherwise the stored `patientId` setting is used.
            patientLocalId = (e.Parameter as string) ?? store.GetSetting("patientId", "");
            if (patientLocalId is not null) store.MarkPatientVisited(patientLocalId);
        });
        // Leaves the page when there is no id or the store has no such patient, so Render never
        // runs on a missing chart.
        if (patientLocalId is null || await App.Store.GetPatientAsync(patientLocalId) is not { } existing)
        {
            ShellPage.Current?.Content.GoBack();
            return;
        }
        patient = existing;
        IsEnabled = true;
        await RefreshAsync();
        // Not awaited: the local paint shows at once, and the server data repaints the page
        // whenever it arrives.
        _ = RefreshLiveAsync();          // online reads update the page once they land
    }

    // ---- big sections -----------------------------------------------------------------------------

    async Task RefreshLiveAsync()
    {
        // Patients with no server id have nothing to fetch, so the page stays in whatever mode the
        // local refresh painted.
        if (patient.ServerId is not { } serverId) return;
        Patient? fresh = await App.Api.GetPatientAsync(serverId);
        if (fresh is null)
        {
            // The server no longer has it (another device deleted the record while this one was
            // open): leave rather than answer sync errors until the user rereads the chart. The
            // navigation drops this page from the stack, so no pass through Render runs on a patient
            // the local store has left.
            ShellPage.Current?.Content.GoBack();
            return;
        }
        // Pulls run in this order and all finish before attachments are hydrated and the page
        // repaints, so Render sees the merged local data.
        await SyncRunner.PullPatientDetailAsync(fresh);
        await SyncRunner.PullVisitsAsync(fresh);
        await SyncRunner.PullCalendarAsync(fresh);
        await SyncRunner.PullPatientDocumentsAsync(fresh);
        await App.Data(store => store.HydrateAttachments(patient.LocalId));
        await Render(online: true);
    }

    /// <summary>
    /// Null until the first Render chooses a default; it is kept across renders so refreshes keep
    /// the end the user picked.
    /// </summary>
    string? appointmentGroup;            // which end of the list is open (web's pill switcher)

    async Task Render(bool online)
    {
        // Offline renders hide the appointment toggle and the edit buttons, and show connect
        // prompts instead.
        onlineOnly = !online;
        DateTimeOffset now = CalendarPage.NowIn(patient);
        // Midnight of the patient's calendar date at their wall-clock offset, so a scheduled
        // appointment earlier today still counts as upcoming.
        DateTimeOffset startOfToday = new(CalendarPage.LocalCalendarDate(now), CalendarPage.WallClockOffset(now));
        List<Appointment> upcoming = [.. patient.Appointments.Where(a => a.Status == "Scheduled" && a.StartsAt >= startOfToday).OrderBy(a => a.StartsAt)];
        // Past is every appointment not in the upcoming list, newest first, so a future
        // appointment whose status is not Scheduled is listed here.
        List<Appointment> past = [.. patient.Appointments.Except(upcoming).OrderByDescending(a => a.StartsAt)];
        int CountStatus(params string[] statuses) => past.Count(a => statuses.Contains(a.Status));

        // One pill shows one end of the calendar at a time, never both: an established patient's
        // history is dozens of appointments, which buried the scheduled ones. Upcoming is what
        // people come here for, so that is what opens; no-shows get their own end of the toggle
        // because a missed appointment needs the person's attention.
        if (appointmentGroup is null)
            appointmentGroup = upcoming.Count > 0 ? "upcoming" : "past";
        // The past end switches to no-shows only when they outnumber the other past appointments.
        // For example, 3 no-shows out of 5 past gives 3 > 2 and shows only the no-shows; 2 out of
        // 5 gives 2 > 3, false, and shows the 3 others.
        bool noShowEnd = appointmentGroup == "past"
            && CountStatus("No-show") > past.Count - CountStatus("No-show");

        AppHeader.Patient = patient;
        PatientInfo.Children.Clear();
        PatientInfo.Children.Add(new TextBlock { Text = patient.LocalTimezone + "  ·  " + patient.Sex, FontSize = 13, Style = Ui.Style("Icy") });
        // Care chips come from server data and are cleared offline; the pills are estimated from
        // appointments and appear in both modes.
        Chips.Sources = online ? patient.CareChecks : [];
        CarePills.ItemsSource = CareCheck.Visible(patient.Appointments.Estimated(patient.CareChecks));
        AppointmentsHeader.Text = "Appointments";
        AppointmentList.Children.Clear();
        ReconnectPrompt.Visibility = online ? Visibility.Collapsed : Visibility.Visible;
        if (online)
        {
            // Takes the brushes from the shell's actual theme, falling back to Light when there is
            // no shell.
            ElementTheme toggleTheme = ShellPage.Current?.Content.ActualTheme ?? ElementTheme.Light;
            // Arguments: the open end, the two pill labels, a summary of what is shown, one
            // callback for each end, then three theme brushes.
            AppointmentList.Children.Add(new AppointmentToggle(appointmentGroup,
                $"Upcoming {upcoming.Count}", $"Past {past.Count}",
                appointmentGroup == "upcoming" ? upcoming.Count + " upcoming" : noShowEnd ? "No-shows" : "Past " + past.Count,
                () =>
                {
                    appointmentGroup = "upcoming";
                    Render(online: true);
                },
                () =>
                {
                    appointmentGroup = "past";
                    Render(online: true);
                },
                AppTheme.Brush(toggleTheme, "ClinicBlue"), AppTheme.Brush(toggleTheme, "SoftSurface"), AppTheme.Brush(toggleTheme, "Line")));
        }
        appointmentGroup ??= "upcoming";
        IEnumerable<Appointment> shown = appointmentGroup == "upcoming"
            ? upcoming
            : noShowEnd ? past.Where(a => a.Status == "No-show") : past.Where(a => a.Status != "No-show");
        foreach (Appointment appointment in shown) AppointmentList.Children.Add(AppointmentView(appointment));
        if (noShowEnd) AppointmentList.Children.Add(new TextBlock
        {
            Text = "No-shows are patients who missed their appointment and are never rescheduled.",
            FontSize = 12, TextWrapping = TextWrapping.Wrap, Style = Ui.Style("Icy"),
            Margin = new Thickness(0, 2, 0, 0),
        });
        // Only when nothing was added above, so this message never sits under the toggle together
        // with entries.
        if (!AppointmentList.Children.Any())
            AppointmentList.Children.Add(new TextBlock { Text = online ? (appointmentGroup == "upcoming" ? "No upcoming appointments" : "No past appointments") + "." : "Connect to load this patient's appointments.", FontSize = 13, Style = Ui.Style("Icy") });

        VisitList.Children.Clear();
        // Online, visits keep their stored order. Offline, drafts come first, then at most 10
        // other visits by ArchivedAt, newest first; visits with no ArchivedAt count as MinValue
        // and sort last.
        IEnumerable<Visit> visible = online
            ? patient.Visits
            : patient.Visits.Where(v => v.Status == "Draft").Concat(patient.Visits.Where(v => v.Status != "Draft")
                .OrderByDescending(v => v.ArchivedAt ?? DateTimeOffset.MinValue).Take(10));
        foreach (Visit visit in visible)
        {
            Border card = new() { Padding = new(14), Style = Ui.Style("Card"), Tag = visit };
            StackPanel content = new() { Spacing = 10 };
            StackPanel header = new() { Spacing = 2 };
            header.Children.Add(new TextBlock { Text = $"{visit.VisitDate:MMM d, yyyy}  ·  {visit.Engagement}", FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            header.Children.Add(new TextBlock { Text = visit.Status == "Draft" ? "Draft — not yet in the chart" : $"by {visit.ProviderName}", FontSize = 12, Style = Ui.Style("Secondary") });
            content.Children.Add(header);
            if (visit.Status == "Draft")                                                   // web's callout, not a label
                content.Children.Add(new Border { Background = AppTheme.Brush(Settings.Theme, "WarmSurface"), CornerRadius = new(6), Padding = new(10, 7, 10, 7),
                    BorderBrush = AppTheme.Brush(Settings.Theme, "WarmLine"), BorderThickness = new(1),
                    Child = new TextBlock { Text = "Draft — not yet in the chart", FontSize = 12, TextWrapping = TextWrapping.Wrap, Style = Ui.Style("SecondaryText") } });
            // Only an explicit false shows the warning, and visits carrying the transcription note
            // are exempt.
            if (visit.ProviderChecked == false && visit.ProviderNote != "Transcribed from an earlier record.")
                content.Children.Add(new TextBlock { Text = "⚠ Awaiting provider verification.", FontSize = 12, TextWrapping = TextWrapping.Wrap, Style = Ui.Style("Orange") });
            // When the check-in text gives a reading, it replaces the presenting, diagnosis, plan
            // and prescription lines.
            if (NumberedText.Reading(visit.CheckIn) is { } summary)                 // web parses 'key: value' so each answer sits on its own line
                content.Children.Add(new TextBlock { Text = summary, TextWrapping = TextWrapping.Wrap, Style = Ui.Style("SecondaryText") });
            else
            {
                content.Children.Add(Line("Presenting", visit.PresentingCondition));
                content.Children.Add(Line("Diagnosis", visit.Diagnosis));
                content.Children.Add(Line("Plan", visit.Plan));
                // Prescription is shown only when it has text; the other three lines are always
                // added.
                if (HasText(visit.Prescription)) content.Children.Add(Line("Prescription", visit.Prescription));
            }
            if (visit.SafetyMatches.Count > 0)
            {
                InfoBar warning = new() { Severity = InfoBarSeverity.Warning, IsOpen = true, Title = $"Safety check — {visit.SafetyMatches.Count} allergy match(es)", Message = "" };
                warning.Message = string.Join(Environment.NewLine, visit.SafetyMatches.Select(m => m.Summary));
                // Closing the warning records the dismissal in the store for this visit.
                warning.Closed += async (_, _) => await App.Data(store => store.DismissSafetyReview(visit.LocalId));
                content.Children.Add(warning);
            }
            StackPanel actions = Ui.FlexRow(10);
            actions.VerticalAlignment = VerticalAlignment.Center;
            void Action(string text, RoutedEventHandler open) { Button b = new() { Content = text, FontSize = 12, Padding = new(11, 4, 11, 5) }; b.Click += open; actions.Children.Add(b); }
            // Only online renders offer editing; printing below is offered in both modes.
            if (online) Action(visit.Status == "Draft" ? "Continue" : "Edit", (_, _) => { editingVisit = visit.LocalId; Frame.Navigate(typeof(VisitPage), visit.LocalId); });
            else actions.Children.Add(new TextBlock { Text = "Connect to change records.", FontSize = 12, Style = Ui.Style("Icy") });
            Action("Print", async (_, _) => await Ixralio.Windows.Services.PrescriptionPrinter.PrintAsync(XamlRoot, patient, visit));
            content.Children.Add(actions);
            card.Child = content;
            VisitList.Children.Add(card);
        }
        if (!VisitList.Children.Any())
            VisitList.Children.Add(new TextBlock { Text = online ? "No clinical visits yet." : "Connect to load visits.", FontSize = 13, Style = Ui.Style("Icy") });

        DocumentList.Children.Clear();
        // Documents with a Removed value are hidden.
        foreach (AttachedDocument document in patient.Documents.Where(d => d.Removed is null))
        {
            DocumentList.Children.Add(DocumentView(document, online));
        }
        if (!DocumentList.Children.Any())
            DocumentList.Children.Add(new TextBlock { Text = online ? "No attached documents yet." : "Connect to load attached documents.", FontSize = 13, Style = Ui.Style("Icy") });

        RenderAllergies(); RenderNotes();
        Settings.LastVisitedPatients = Settings.LastVisitedPatients;   // raise the rail once this chart has opened
    }

    /// <summary>Dated notes: the doctor's favorite first, then the most recently updated. One is open
    /// at a time; the row of dates above it picks another.</summary>
    void RenderNotes()
    {
        NoteList.Children.Clear();
        // The store receives the chosen note id along with the patient's id.
        List<ClinicalNote> notes = App.Store.ClinicalNotes(patient.LocalId, noteId);
        if (notes.Count == 0)
        {
            NoteList.Children.Add(new TextBlock { Text = "No notes yet. Click New note to start the chart's running log.", FontSize = 13, TextWrapping = TextWrapping.Wrap, Style = Ui.Style("Icy") });
            return;
        }
        // Falls back to the first note when `noteId` is empty or no longer matches, for example
        // after the chosen note was deleted.
        ClinicalNote chosen = notes.FirstOrDefault(note => note.LocalId == noteId) ?? notes[0];
        StackPanel timeline = Ui.FlexRow(6);
        foreach (ClinicalNote note in notes)
        {
            Button date = new() { Content = note.Date?.ToString("MMM d, yyyy") ?? "Undated", FontSize = 12, Padding = new(10, 3, 10, 4) };
            if (note.LocalId == chosen.LocalId) date.Style = Ui.Style("PrimaryButton");
            date.Click += (_, _) =>
            {
                noteId = note.LocalId;
                // Repaints the whole page in its current mode, and that picks the new note.
                Render(!onlineOnly);
            };
            timeline.Children.Add(date);
        }
        NoteList.Children.Add(timeline);
        StackPanel card = new() { Spacing = 6 };
        card.Children.Add(new TextBlock { Text = chosen.Title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        card.Children.Add(new TextBlock { Text = chosen.Summary, MaxLines = 4, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap });
        StackPanel noteActions = Ui.FlexRow(10);
        noteActions.Children.Add(Ui.Link("Edit...", (_, _) => EditNote(chosen)));
        noteActions.Children.Add(Ui.Link("Delete", async (_, _) =>
        {
            // Nothing is deleted unless the Delete button of the confirmation is chosen.
            if (!await Confirm($"Delete the note \"{chosen.Title}\"?", "Delete")) return;
            await App.Data(store => store.DeleteNote(chosen.LocalId));
            ShellPage.Current?.Changed();
            await RefreshAsync();
        }));
        card.Children.Add(noteActions);
        NoteList.Children.Add(card);
    }

    /// <summary>
    /// Local id of the note to open; empty means the first note in store order.
    /// </summary>
    string noteId = "";

    /// <summary>
    /// Repaints only after a save; cancelling the dialog leaves the page as it was.
    /// </summary>
    async void EditNote(ClinicalNote chosen)
    {
        if (await NoteDialogAsync(chosen))
        {
            noteId = chosen.LocalId;      // saved, so the chart reopens on it instead of the first note
            await RefreshAsync();
        }
    }

    /// <summary>The full note editor. No autosave, no rich text: plain words and one timestamp,
    /// decided by the doctor.</summary>
    async System.Threading.Tasks.Task<bool> NoteDialogAsync(ClinicalNote? existing)
    {
        // Passing null opens an empty editor and saves a new note; passing a note prefills the
        // editor and saves over it.
        TextBox title = new() { PlaceholderText = "Title", Text = existing?.Title ?? "" };
        TextBox content = new() { PlaceholderText = "Write the note", Text = existing?.Content ?? "", TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Height = 220 };
        CheckBox important = new() { Content = "Start of care — the chart opens here", IsChecked = existing?.Important ?? false };
        InfoBar error = new() { Severity = InfoBarSeverity.Error, IsOpen = false, Title = "Could not save", Message = "" };
        ContentDialog dialog = new()
        {
            Title = existing is null ? "New note" : "Edit note",
            Content = new StackPanel { Spacing = 8, Width = 520, Children = { title, content,
                new TextBlock { Text = "Saved with today's date. Pin the note the chart should open on.", FontSize = 12, Style = Ui.Style("Icy") },
                important, error } },
            PrimaryButtonText = "Save", SecondaryButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot,
        };
        // The deferral keeps the dialog open while the save runs. Setting `Cancel` on empty
        // content or on an exception keeps it open with the error shown, so a Primary result means
        // the note was saved.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                // Only the content is required; the title is trimmed but may be empty.
                string text = content.Text.Trim();
                if (text.Length < 1)
                {
                    error.Message = "Write some notes before saving."; error.IsOpen = true; args.Cancel = true; return;
                }
                await App.Data(store => store.SaveNote(patient.LocalId, existing?.LocalId, title.Text.Trim(), text, important.IsChecked == true));
                ShellPage.Current?.Changed();
            }
            catch (Exception ex)
            {
                error.Message = ex.Message; error.IsOpen = true; args.Cancel = true;
            }
            finally
            {
                // Completed in every case, so the dialog never stays waiting after a failure.
                deferral.Complete();
            }
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    void RenderAllergies()
    {
        AllergyList.Children.Clear();
        List<Allergy> allergies = App.Store.Allergies(patient);
        // The empty message shows only when there are no confirmed allergies and no reported ones
        // either.
        if (allergies.Count == 0 && !patient.ReportedAllergies.Any())
        {
            AllergyList.Children.Add(new TextBlock { Text = "No known allergies recorded.", FontSize = 13, Style = Ui.Style("Icy") });
        }
        foreach (Allergy allergy in allergies)
        {
            // The first strip has no bottom padding and each later one gets 8, because the count
            // is read before the strip is added.
            AllergyList.Children.Add(new Border { Style = Ui.Style("EmergencyStrip"), Padding = new(0, 0, 0, AllergyList.Children.Count == 0 ? 0 : 8),
                Child = new StackPanel { Spacing = 3, Children = {
                    new TextBlock { Text = allergy.Medication, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Ui.Red },
                    new TextBlock { Text = allergy.Reaction, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Red },
                    Ui.Link("Remove", async (_, _) =>
                    {
                        if (!await Confirm($"Remove the allergy to {allergy.Medication}?", "Remove")) return;
                        await App.Data(store => store.RemoveAllergy(allergy.LocalId));
                        ShellPage.Current?.Changed();
                        await RefreshAsync();
                    })
                } } });
        }
        // Allergies reported on forms stay unconfirmed until the user settles them with one of the
        // two buttons.
        if (patient.ReportedAllergies.Any())
        {
            Button confirm = new() { Content = "Confirm", FontSize = 12 };
            Button none = new() { Content = "None of these", FontSize = 12 };
            // Both buttons are disabled before the store call, so a second click cannot settle the
            // list twice.
            async Task Settle(List<string> confirmed)
            {
                confirm.IsEnabled = none.IsEnabled = false;
                await App.Data(store => { store.SettleReportedAllergies(patientLocalId, confirmed); return true; });
                ShellPage.Current?.Changed();
                await RefreshAsync();
            }
            // Confirm passes every reported medication name; None of these passes an empty list.
            confirm.Click += async (_, _) => await Settle([.. patient.ReportedAllergies.Select(r => r.Medication)]);
            none.Click += async (_, _) => await Settle([]);
            StackPanel settleButtons = Ui.FlexRow(8);
            settleButtons.Children.Add(confirm);
            settleButtons.Children.Add(none);
            AllergyList.Children.Add(new InfoBar { Severity = InfoBarSeverity.Warning, IsOpen = true, Title = "Reported by forms — unconfirmed", Message = ReportedAllergy.Summary(patient.ReportedAllergies), Content = settleButtons });
        }
    }

    /// <summary>A yes/no confirmation dialog; Cancel is the default so a stray Enter changes nothing.
    /// </summary>
    Task<bool> Confirm(string text, string accept = "Delete")
    {
        ContentDialog dialog = new() { Title = "Confirm", Content = text, PrimaryButtonText = accept, SecondaryButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Secondary, XamlRoot = XamlRoot };
        // True only when the accept button closed the dialog; Cancel or Escape gives false.
        return dialog.ShowAsync().AsTask().ContinueWith(t => t.Result == ContentDialogResult.Primary);
    }

    async void AddAllergy_Click(object sender, RoutedEventArgs e)
    {
        TextBox medication = new() { PlaceholderText = "Medication name" };
        ContentDialog dialog = new()
        {
            Title = "Add allergy",
            Content = new StackPanel { Spacing = 8, Width = 420, Children = { medication } },
            PrimaryButtonText = "Save", SecondaryButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        string name = medication.Text.Trim();
        // A blank or whitespace-only name closes the dialog without saving anything.
        if (name.Length == 0) return;
        await App.Data(store => store.AddAllergy(patientLocalId, name));
        ShellPage.Current?.Changed();
        await RefreshAsync();
    }

    async void DeleteChart_Click(object sender, RoutedEventArgs e)
    {
        // Only charts with a server id can be deleted here; for others the click does nothing.
        if (patient.ServerId is not { } serverId) return;
        string phrase = "DELETE EVERYTHING";
        TextBox confirm = new() { PlaceholderText = $"Type {phrase} to confirm" };
        AppDialog dialog = new()
        {
            Title = "Delete this patient record?",
            Content = new StackPanel { Spacing = 8, Children = {
                new TextBlock { Text = $"This permanently deletes {patient.DisplayName} and its entire chart from the server and this computer. It cannot be undone.", TextWrapping = TextWrapping.Wrap },
                confirm
            } },
            PrimaryButtonText = "Delete record", SecondaryButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Secondary, IsPrimaryButtonEnabled = false,
            XamlRoot = XamlRoot,
        };
        // The delete button turns on only while the trimmed text equals the phrase exactly.
        confirm.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = confirm.Text.Trim() == phrase;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        string localId = patient.LocalId;
        string entered = confirm.Text.Trim();
        // Mirror the server first (so its protected-phrase check runs), then drop the local copy --
        // the server path cascades the patient's visits, allergies, documents, and check-in forms.
        try
        {
            await App.Api.DeletePatientAsync(serverId, entered);
        }
        catch (Exception ex)
        {
            await new ContentDialog { Title = "Could not delete", Content = ex.Message, CloseButtonText = "OK", XamlRoot = XamlRoot }.ShowAsync();
            return;
        }
        // The local delete gets the same typed phrase, and then the page leaves the deleted chart.
        await App.Data(store => store.DeletePatient(localId, entered));
        ShellPage.Current?.Changed();
        ShellPage.Current?.Content.GoBack();
    }

    // ---- layout and navigation --------------------------------------------------------------------

    void Layout_Display(RelativePanel sender, object? args)
    {
        double width = sender.ActualWidth;
        // Wide: content column plus a fixed right column. Mid: single centred column (the left
        // rail belongs to the shell, so 'left' would double it). Narrow: single column wider than
        // the rail leaves.
        RelativePanel.SetRightOf(ContentColumn, width >= 1040 ? MetaColumn : null);
        ContentColumn.Width = width >= 1280 ? 850 : width >= 1040 ? 760 : double.NaN;
        ContentColumn.HorizontalAlignment = width >= 1040 ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        NarrowContextToggle.Visibility = width < 1040 ? Visibility.Visible : Visibility.Collapsed;
        // Below 1040 the collapse flag decides; at wider widths the meta column always shows and
        // the flag is kept for later.
        MetaColumn.Visibility = width < 1040 && sideCollapsed ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Flips the collapse flag; the toggle is visible only below 1040, and Layout_Display applies
    /// the same flag on later size changes.
    /// </summary>
    void NarrowContextToggle_Click(object sender, RoutedEventArgs e)
    {
        sideCollapsed = !sideCollapsed;
        MetaColumn.Visibility = sideCollapsed ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---- helpers ----------------------------------------------------------------------------------

    /// <summary>One care check's mark button: it records the check on the server with its kind.</summary>
    Button CareButton(CareCheck check, bool online, bool busy, string text, string kind, bool primary = false)
    {
        Button button = new() { Content = text, FontSize = 13, Padding = new(11, 4, 11, 5), IsEnabled = online && !busy };
        if (primary) button.Style = Ui.Style("PrimaryButton");
        // The accessible name joins the check's label and the button text, so screen readers can
        // tell identical buttons apart.
        AutomationProperties.SetName(button, check.Label + ": " + text);
        button.Click += async (_, _) => await ChangeCareAsync(check.Item, api => api.MarkCareAsync(patient.ServerId.Value, check.Item, kind, CancellationToken.None));
        return button;
    }

    /// <summary>Takes a care check's mark back on the server.</summary>
    RoutedEventHandler UndoCare(CareCheck check, int markId) =>
        async (_, _) => await ChangeCareAsync(check.Item, api => api.UndoCareAsync(patient.ServerId.Value, markId, CancellationToken.None));
}
