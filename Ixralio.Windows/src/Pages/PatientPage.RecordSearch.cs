/*
 * Searches one patient's open record and shows the hits in a palette that drops under the search
 * box. SetUpRecordSearch builds the palette and its closing handlers. The shortcut, focus, text
 * and key handlers all lead to ShowRecordResults, which flattens the record into candidates with
 * RecordCandidates, then filters and ranks them with MatchRecord before handing entries to
 * recordResults. RecordResultsOpen is the state these handlers read and set to open or close the
 * palette. recordSearched remembers whether reports and the message thread were loaded when the
 * results were built, so RecordChanged can rebuild them once either arrives.
 */
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Page = Microsoft.UI.Xaml.Controls.Page;
using ScrollEventArgs = Microsoft.UI.Xaml.Controls.Primitives.ScrollEventArgs;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using static Ixralio.Windows.Services.Ui;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Page, IRefreshable
{
    /// <summary>
    /// Builds the palette and hangs it, collapsed, in RecordResultsAnchor; it must run before
    /// ShowRecordResults or RecordSearchField_SizeChanged can use recordPanel.
    /// </summary>
    private void SetUpRecordSearch()
    {
        // The results view sits above a footer strip. The shadow falls on RecordColumns, and the Z
        // translation of 32 lifts the panel so the ThemeShadow has depth to draw.
        recordPanel = new Border
        {
            Background = Ui.Brush("#FFFFFF"),
            BorderBrush = Ui.Brush("#DBE5F0"),
            BorderThickness = new Thickness(Hair),
            CornerRadius = new CornerRadius(6),
            Child = new StackPanel { Children =
            {
                recordResults.View,
                new Border
                {
                    BorderBrush = Ui.Brush("#EDF2F8"), BorderThickness = new Thickness(0, Hair, 0, 0),
                    Padding = new Thickness(16, 8, 16, 9), Child = recordFoot
                }
            }},
            Shadow = new ThemeShadow { Receivers = { RecordColumns } },
            Translation = new Vector3(0, 0, 32)
        };
        // The Grid wrapper is what Motion.Rise animates later, through recordPanel.Parent, so the
        // panel itself keeps its width and shadow untouched.
        Grid layer = new() { Children = { recordPanel } };
        // Places the palette 6 pixels below the anchor's top edge on the canvas.
        Canvas.SetTop(layer, 6);
        RecordResultsAnchor.Children.Add(layer);
        // The palette starts hidden; it is shown only through RecordResultsOpen.
        RecordResultsAnchor.Visibility = Visibility.Collapsed;
        /* Opening a result closes the palette and hands the keyboard back to the
           tab of the section on show */
        recordResults.Opened += () =>
        {
            // Closes the palette before focus moves, so the box losing focus does not race with a
            // still-open list.
            RecordResultsOpen = false;
            // Focus is queued on the dispatcher so it lands after the current input event has
            // finished with the box.
            DispatcherQueue.TryEnqueue(() => TabFocusTarget().Focus(FocusState.Pointer));
        };
        // The last argument registers for handled events too, so a click that a child control
        // already consumed still closes the palette.
        AddHandler(PointerPressedEvent, new PointerEventHandler((_, e) =>
        {
            // Any press whose source is outside the search field closes the palette; presses
            // inside it, including on the box, leave it alone.
            if (e.OriginalSource is DependencyObject origin && !IsWithin(origin, RecordSearchField))
                RecordResultsOpen = false;
        }), true);
    }

    /// <summary>
    /// Walks up the visual tree from element and returns true on reaching container by reference;
    /// it returns false once GetParent yields null at the root.
    /// </summary>
    private static bool IsWithin(DependencyObject element, DependencyObject container)
    {
        // Because the walk starts at element itself, an element counts as within itself.
        for (DependencyObject current = element; current is not null; current = VisualTreeHelper.GetParent(current))
            if (ReferenceEquals(current, container)) return true;
        return false;
    }

    /// the palette is as wide as the box it opens under
    private void RecordSearchField_SizeChanged(object sender, SizeChangedEventArgs e)
    { if (recordPanel is not null) recordPanel.Width = e.NewSize.Width; }

    /// the tab a result leaves the keyboard on
    private Button TabFocusTarget() => tab switch
    {
        "records" => RecordsTab,
        "appointments" => AppointmentsTab,
        "notes" => NotesTab,
        _ => OverviewTab
    };

    /// the search shortcut: focus the box with its text selected and bring the
    /// record card into view, unless the doctor is typing elsewhere
    private void RecordSearchShortcut_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // The handler returns without setting Handled when the doctor is typing or the keys are
        // not free, so the key still reaches the focused control.
        if (XamlRoot is null || SearchKeys.IsTyping(XamlRoot) ||
            !SearchKeys.Free(XamlRoot, (UIElement?)ShellPage.Current ?? this))
            return;
        // Marked handled before the queued work, so the accelerator does not also fire elsewhere.
        args.Handled = true;
        // Queued so focus and selection run after the accelerator event completes; SelectAll lets
        // the next keystroke replace the old query.
        DispatcherQueue.TryEnqueue(() =>
        {
            RecordSearchBox.Focus(FocusState.Programmatic);
            RecordSearchBox.SelectAll();
            RecordCard.StartBringIntoView(new BringIntoViewOptions
            {
                AnimationDesired = Motion.Enabled,
                VerticalAlignmentRatio = 0,
                VerticalOffset = 20
            });
        });
    }

    /// <summary>
    /// Reopens the results only for a query of two or more characters; shorter text leaves the
    /// palette and its state untouched.
    /// </summary>
    private void RecordSearchBox_GotFocus(object sender, RoutedEventArgs e)
    { if (RecordSearchBox.Text.Trim().Length >= 2) ShowRecordResults(true); }

    /// <summary>
    /// Losing focus always closes the palette. The query text is kept, so refocusing can bring the
    /// results back.
    /// </summary>
    private void RecordSearchBox_LostFocus(object sender, RoutedEventArgs e)
    { RecordResultsOpen = false; }

    /// <summary>
    /// Every edit rebuilds the results. Text under two characters closes the palette inside
    /// ShowRecordResults.
    /// </summary>
    private void RecordSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    { ShowRecordResults(true); }

    private void RecordSearchBox_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        string query = RecordSearchBox.Text.Trim();
        // Escape works in two steps. With the palette open and a query present, the first press
        // only closes the palette. The next press clears the box and sends the keyboard back to
        // the current tab.
        if (e.Key == global::Windows.System.VirtualKey.Escape)
        {
            e.Handled = true;
            /* The palette first, the text once it has closed */
            if (RecordResultsOpen && query != "") RecordResultsOpen = false;
            else
            {
                // Clearing the text raises TextChanged, which resets the results through
                // ShowRecordResults.
                RecordSearchBox.Text = "";
                TabFocusTarget().Focus(FocusState.Keyboard);
            }
            return;
        }
        /* Enter and Down open the results while they are closed */
        if ((e.Key == global::Windows.System.VirtualKey.Enter || e.Key == global::Windows.System.VirtualKey.Down) &&
            !RecordResultsOpen)
        {
            e.Handled = true;
            ShowRecordResults(true);
            return;
        }
        /* Otherwise the open results take the key */
        bool shift = InputKeyboardSource.GetKeyStateForCurrentThread(global::Windows.System.VirtualKey.Shift)
                         .HasFlag(global::Windows.UI.Core.CoreVirtualKeyStates.Down);
        // The key is marked handled only when recordResults reports it used the key, so unused
        // keys still reach the text box.
        if (RecordResultsOpen && recordResults.Key(e.Key, shift))
            e.Handled = true;
    }

    /// refresh an open palette once the reports or the messages have arrived
    /// since its results were built
    private void RecordChanged()
    {
        // Item2 and Item3 record whether reports and the thread existed when the results were
        // built. For example, a build done while profileReports was null stored false; once the
        // reports load, the expression is true and differs, so the results are rebuilt.
        if (RecordResultsOpen && recordSearched is { } searched &&
            (searched.Item2 != (profileReports is not null) || searched.Item3 != (thread is not null)))
            ShowRecordResults(true);
    }

    private void ShowRecordResults(bool open)
    {
        string query = RecordSearchBox.Text.Trim();
        // A query under two characters, or no loaded record, resets everything. That means closing
        // the palette, swapping the spinner back to the icon and forgetting what was searched, so
        // RecordChanged stops refreshing.
        if (query.Length < 2 || @record is null)
        {
            RecordResultsOpen = false;
            RecordSearchLoading.Visibility = Visibility.Collapsed;
            RecordSearchIcon.Visibility = Visibility.Visible;
            recordSearched = null;
            return;
        }
        // Queries over 120 characters are cut to their first 120 before splitting into words.
        if (query.Length > 120) query = query[..120];
        // The results are still settling when the patient has a server id and either the reports
        // or the thread has neither arrived nor left a note in its place. While that lasts, the
        // spinner replaces the search icon.
        bool settling = patient?.ServerId is int && (profileReports is null && profileReportsNote is null ||
                                                     thread is null && threadNote is null);
        RecordSearchLoading.Visibility = settling ? Visibility.Visible : Visibility.Collapsed;
        RecordSearchIcon.Visibility = settling ? Visibility.Collapsed : Visibility.Visible;
        string[] words = SearchText.Words(query);
        List<RecordHit> hits = MatchRecord(RecordCandidates(@record), words);
        /* What the results were built from, so that late reports or messages refresh them */
        recordSearched = (query, profileReports is not null, thread is not null);
        // The footer names the patient by first name, or says "this record" when no patient is
        // set.
        recordFoot.Text = $"Up and down to move, Enter to open, Esc to close. Press F to search " +
                          (patient is null ? "this" : $"{FirstNameOf(patient)}'s") + " record.";
        List<SearchResults.Entry> entries =
        [
            .. hits.Select(hit =>
            {
                (string label, string glyph) = KindMeta(hit.Candidate.Kind);
                // Each entry's action opens the candidate's Place. Allergies get the amber accent
                // and every other kind gets blue.
                return new SearchResults.Entry(label, glyph, hit.Candidate.Title, hit.Candidate.Where, hit.Snippet,
                                               () => OpenPlace(hit.Candidate.Place),
                                               hit.Candidate.Kind == "allergy" ? "amber" : "blue");
            })
        ];
        // The text after the query is the empty-state message. It adds a loading hint while
        // reports or messages are still settling, because a miss may only mean they have not
        // arrived yet.
        recordResults.Show(entries, words,
            $"Nothing in this record matches “{query}”." + (settling ? " The reports and messages are still loading." : ""));
        /* Only a request to open shows a closed palette */
        if (open && !RecordResultsOpen && XamlRoot is not null)
        {
            /* The palette takes the box's width before it rises */
            recordPanel.Width = RecordSearchField.ActualWidth;
            RecordResultsOpen = true;
            // The palette rises from 8 pixels up over 180 milliseconds, starting at 0.98 scale. It
            // rises only when it was closed, so refreshes of an open palette do not replay the
            // animation.
            Motion.Rise((UIElement)recordPanel.Parent, -8, 180, 0, 0.98f);
        }
    }

    /// what kind, and the mark a result's list carries for it
    private static (string Label, string Glyph) KindMeta(string kind) => kind switch
    {
        "visit" => ("Visits", "stethoscope"),
        "prescription" => ("Prescriptions", "pill"),
        "history" => ("Medical history", "activity"),
        "allergy" => ("Allergies", "triangle-alert"),
        "note" => ("Clinical notes", "sticky-note"),
        "appointment" => ("Appointments", "calendar"),
        "report" => ("Reports", "file-text"),
        "message" => ("Messages", "messages-square"),
        _ => ("Patient information", "user-round")
    };

    /// everything the record holds that the search can reach
    private List<Candidate> RecordCandidates(Record data)
    {
        // The patient's local id goes into the scope that Medical receives by reference, together
        // with the list the candidates collect in.
        string id = data.Patient.LocalId;
        List<Candidate> candidates = [];
        CandidateScope scope = new() { id = id, list = candidates };
        // Both local functions share the one scope through ref, so each call sees the same id and
        // list.
        Place Place(string tab, string item, string mark) => Medical(tab, item, mark, ref scope);
        void AddHistory(string card, string label, string title, params string[] fields) => Medical(card, label, title, fields, ref scope);
        foreach (Visit visit in data.Visits)
        {
            string when = Display.Date(visit.VisitDate);
            // A visit is titled by its diagnosis, or by its reason when the diagnosis is blank.
            // Its fields cover the reason, diagnosis, findings, the described examination lines
            // and the notes.
            candidates.Add(new Candidate("visit",
                string.IsNullOrWhiteSpace(visit.Diagnosis) ? visit.Reason : visit.Diagnosis,
                $"Visit records · {when}",
                Place("records", visit.LocalId, $"visit-{visit.LocalId}"),
                [visit.Reason, visit.Diagnosis, visit.InvestigationFindings,
                 ..Clinical.DescribeExamination(visit.Investigation),
                 visit.Notes]));
            // A prescription's title joins medication and dosage and trims the result, so an empty
            // dosage leaves no trailing space. It points at the parent visit with its own rx-
            // mark.
            foreach (Prescription prescription in visit.Prescriptions)
                candidates.Add(new Candidate("prescription",
                    $"{prescription.Medication} {prescription.Dosage}".Trim(),
                    $"Prescribed · {when}",
                    Place("records", visit.LocalId, $"rx-{prescription.LocalId}"),
                    [Display.Medicine(prescription), prescription.Instructions]));
        }
        /* Medical history, row by row */
        Patient patient = data.Patient;
        // History rows are added with the first letter of their primary text capitalised, and the
        // secondary text is searchable.
        foreach (History.Entry entry in History.Diseases(patient))
            AddHistory("diseases", "Diseases", Capital(entry.Primary), entry.Secondary);
        foreach (History.Entry entry in History.Medications(patient))
            AddHistory("medication", "Medication", Capital(entry.Primary), entry.Secondary);
        foreach (History.Entry entry in History.Surgeries(patient))
            AddHistory("surgeries", "Surgeries", Capital(entry.Primary), entry.Secondary);
        foreach ((string label, string detail) in History.Social(patient))
            AddHistory("social", "Social history", $"{label}: {detail}");
        foreach ((string label, string detail) in History.Family(patient))
            AddHistory("family", "Family history", $"{label}: {detail}");
        /* Vaccinations are found by name and by the word itself */
        foreach (History.Vaccination vaccination in History.Vaccinations(patient))
            AddHistory("vaccinations", "Vaccinations", Capital(vaccination.Vaccine), vaccination.Dose,
                       vaccination.Note, "vaccination", "vaccine", "immunisation");
        // A blood group is listed only when its label is non-empty. The raw value and the words
        // "blood group" are searchable.
        string bloodGroup = History.BloodGroupLabel(patient.BloodGroup);
        if (!string.IsNullOrEmpty(bloodGroup))
            candidates.Add(new Candidate("history", $"Blood group {bloodGroup}",
                "Medical history",
                Place("overview", "history", "history-blood-group"),
                ["blood group", patient.BloodGroup]));
        // Allergies carry the words "allergy" and "allergic" as fields, so searching either word
        // lists them all.
        foreach ((string name, string detail) in History.OtherAllergies(patient))
            candidates.Add(new Candidate("allergy", name, "Medical history · Other allergies",
                Place("overview", "history", "history-allergies"), [detail, "allergy", "allergic"]));
        /* the recorded allergies and the unknown-drugs flag */
        foreach (Allergy allergy in data.Allergies)
            candidates.Add(new Candidate("allergy", allergy.Medication,
                "Medical history · Allergies",
                Place("overview", "history", $"allergy-{allergy.LocalId}"), ["allergy", "allergic"]));
        // The unknown-drugs flag becomes a candidate of its own, so it shows up like a named
        // allergy.
        if (patient.AllergicToUnknownDrugs)
            candidates.Add(new Candidate("allergy", "Unknown drugs",
                "Medical history · Allergies",
                Place("overview", "history", "allergy-unknown"), ["allergy", "allergic"]));
        foreach (ClinicalNote note in data.Notes)
            candidates.Add(new Candidate("note", note.Title, $"Clinical notes · {NoteDate(note)}",
                Place("notes", note.LocalId, $"note-{note.LocalId}"), [note.Content]));
        // Newest appointments come first. MatchRecord keeps this order among equally ranked hits,
        // so the most recent ones survive its per-kind limit. Dates are shown in the record's
        // zone.
        foreach (Appointment appointment in data.Appointments.OrderByDescending(a => a.StartsAt))
        {
            string date = TimeZoneInfo.ConvertTime(appointment.StartsAt, data.Zone)
                              .ToString("d MMM yyyy", CultureInfo.GetCultureInfo("en-GB"));
            candidates.Add(new Candidate("appointment", appointment.Reason,
                $"Appointments · {date} · {appointment.Status}",
                Place("appointments", appointment.LocalId, $"appointment-{appointment.LocalId}"),
                [appointment.Notes, appointment.Status]));
        }
        /* the patient's reports */
        foreach (PatientReport report in profileReports ?? [])
            candidates.Add(new Candidate("report", report.Title,
                $"Reports · {Display.Date(report.ReportDate)}",
                Place("overview", "reports", $"report-{report.Id}"),
                [report.Note, report.FileName, string.Join(", ", report.Conditions),
                 string.Join(", ", System.Linq.Enumerable.Select(report.Results, r => LabCatalogue.Find(r.Key)?.Label ?? r.Key))]));
        /* the message thread: replies, requests still waiting and the other messages sent */
        if (thread is { } current)
        {
            // A reply's answers are searchable as "label: value", along with the doctor's note and
            // the titles of attached files.
            foreach (ThreadReply reply in current.Replies)
                candidates.Add(new Candidate("message", reply.Name,
                    $"Messages · answered {MessageDate(reply.AnsweredAt, true)}",
                    Place("overview", "messages", $"message-{reply.Id}"),
                    [.. System.Linq.Enumerable.Select(reply.Answers, a => $"{a.Label}: {a.Value}"),
                     reply.DoctorNote, .. System.Linq.Enumerable.Select(reply.Files, f => f.Title)]));
            // Waiting requests have no fields and can only be found by their name.
            foreach (ThreadWaiting waiting in current.Waiting)
                candidates.Add(new Candidate("message", waiting.Name,
                    $"Messages · sent {MessageDate(waiting.SentAt, true)}, waiting",
                    Place("overview", "messages", $"message-{waiting.Id}"), []));
            // Other sent messages take their request name when they have one. Otherwise the title
            // comes from the message kind, with "Message" as the fallback.
            foreach (ThreadMessage sent in current.Others)
                candidates.Add(new Candidate("message",
                    sent.RequestName ?? sent.Kind switch { "CONFIRMATION" => "Appointment confirmation", "REMINDER" => "Appointment reminder", _ => "Message" },
                    $"Messages · sent {MessageDate(sent.SentAt, true)}",
                    Place("overview", "messages", $"sent-{sent.Id}"), [sent.Body]));
        }
        // Contact and identity values become candidates titled by the value itself, with the label
        // as a field. A search for "phone" finds the phone number, and so does a search for its
        // digits.
        foreach ((string label, string value, string section) in new[]
        {
            ("Patient number", patient.PatientNumber, "identity"),
            ("Phone", patient.Phone, "contact"),
            ("Email", patient.Email, "contact"),
            ("Gender", patient.Gender, "identity")
        })
        {
            // Blank values are skipped so they make no empty results.
            if (!string.IsNullOrWhiteSpace(value))
                candidates.Add(new Candidate("information", value, $"Patient information · {label}",
                    Place("overview", "information", $"information-{section}"), [label]));
        }
        // Candidates come back in the order they were built, and that order decides ties within a
        // kind.
        return candidates;
    }

    /// <summary>
    /// Uppercases only the first character, culture-invariantly, and returns an empty string as it
    /// is.
    /// </summary>
    private static string Capital(string text)
        => text is "" ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// Keeps the candidates that contain every search word somewhere in their title or fields. It
    /// groups them by KindOrder, with title matches first in each kind, and keeps at most PerKind
    /// of each. A kind that is not listed in KindOrder yields no hits.
    /// </summary>
    internal static List<RecordHit> MatchRecord(List<Candidate> candidates, string[] words)
    {
        // An empty word list matches nothing, rather than everything.
        if (words.Length == 0) return [];
        List<(RecordHit Hit, bool Title)> found = [];
        foreach (Candidate candidate in candidates)
        {
            // Blank fields are dropped so they can neither match nor be picked as a snippet
            // source.
            List<string> fields = [.. candidate.Fields.Where(field => !string.IsNullOrWhiteSpace(field))];
            // Words may be spread across the title and different fields; all of them must appear
            // somewhere.
            if (!SearchText.HasAll([candidate.Title, .. fields], words)) continue;
            string title = candidate.Title.ToLowerInvariant();
            // Title matching is ordinal against the lower-cased title. A hit whose words all fall
            // in the title ranks first and gets no snippet.
            bool inTitle = words.All(word => title.Contains(word, StringComparison.Ordinal));
            // The snippet centres on the first word the title lacks, falling back to the first
            // word. For example, with words "pen" and "rash" and the title "Penicillin", the
            // missing word is "rash".
            string missing = words.FirstOrDefault(word => !title.Contains(word, StringComparison.Ordinal)) ?? words[0];
            // The snippet is taken from the first field that contains that word, ignoring case.
            // When no field contains it, the hit has no snippet.
            string? source = inTitle ? null : fields.FirstOrDefault(value => value.Contains(missing, StringComparison.OrdinalIgnoreCase));
            found.Add((new RecordHit(candidate, source is null ? null : SearchText.Around(source, missing)), inTitle));
        }
        // OrderBy is stable, so within a kind title hits come first and the rest keep their
        // candidate order before Take trims to PerKind.
        return [.. KindOrder.SelectMany(kind => found
            .Where(pair => pair.Hit.Candidate.Kind == kind)
            .OrderBy(pair => pair.Title ? 0 : 1).Take(PerKind).Select(pair => pair.Hit))];
    }
}
