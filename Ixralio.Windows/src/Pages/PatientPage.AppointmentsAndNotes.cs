using System.Globalization;
using System.Linq;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Page, IRefreshable
{
    private UIElement VisitCard(Visit visit, string currency)
    {
        var stack = new StackPanel { Spacing = 12 };
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The date gets its own accent so it reads as a fact to scan rather than body text.
        header.Children.Add(new TextBlock
        {
            Text = Display.Date(visit.VisitDate),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#1F6DB5"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The visit's reason is the card's real title and the deliberate front door; it never
        // wraps into a tiny column, and an unconfirmed safety check waits beside it.
        var reason = new TextBlock
        {
            Text = visit.Reason,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#172D49"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(reason, 1);
        header.Children.Add(reason);
        var opener = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (visit.Pending)
        {
            opener.Children.Add(Ui.Waiting());
        }
        if (visit.SafetyPending || visit.SafetyReview is not null)
        {
            opener.Children.Add(Ui.Chip("Safety check to review", "red", "\uE7BA"));
        }
        var open = new HyperlinkButton { Content = "Open", FontWeight = FontWeights.SemiBold, Padding = new Thickness(8, 3, 8, 4) };
        // The visit id is set before Show, so the records view opens on this visit rather than the
        // last one chosen.
        open.Click += (_, _) => { visitId = visit.LocalId; Show("records"); };
        opener.Children.Add(open);
        Grid.SetColumn(opener, 2);
        header.Children.Add(opener);
        stack.Children.Add(header);

        var grid = new Grid { ColumnSpacing = 24 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var diagnosis = new StackPanel { Spacing = 3 };
        var diagnosisHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        diagnosisHeader.Children.Add(Ui.Label("Diagnosis"));
        // A status chip appears only when a diagnosis text exists. A status with no diagnosis
        // shows just "Not recorded."
        if (visit.Diagnosis is not null && visit.DiagnosisStatus == "CONFIRMED")
        {
            diagnosisHeader.Children.Add(Ui.Chip("Confirmed", "green"));
        }
        else if (visit.Diagnosis is not null && visit.DiagnosisStatus == "PROVISIONAL")
        {
            // The follow-through uses the everyday word rather than the data one — PROVISIONAL is
            // a model label, Not confirmed yet is what it means to a receptionist.
            diagnosisHeader.Children.Add(Ui.Chip("Not confirmed yet", "amber"));
        }
        diagnosis.Children.Add(diagnosisHeader);
        diagnosis.Children.Add(visit.Diagnosis is not null ? Ui.Text(visit.Diagnosis, "Body") : Ui.Text("Not recorded.", "Muted"));
        var right = new StackPanel { Spacing = 5 };
        Grid.SetColumn(right, 1);
        right.Children.Add(Ui.Label("Medicines"));
        if (visit.Prescriptions.Count == 0)
        {
            right.Children.Add(Ui.Text("None prescribed.", "Muted"));
        }
        foreach (Prescription medicine in visit.Prescriptions)
        {
            // The name carries the weight: dosage is context, so it wears no colour rank of its own.
            var line = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap, LineHeight = 21, Foreground = Ui.Brush("#5B6F86") };
            line.Inlines.Add(new Run { Text = medicine.Medication, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#24405F") });
            string regime = Display.Medicine(medicine);
            // An empty regime skips the separator, so the name never trails a lone dot.
            if (regime != "")
            {
                line.Inlines.Add(new Run { Text = "  ·  " + regime });
            }
            right.Children.Add(line);
        }
        grid.Children.Add(diagnosis);
        grid.Children.Add(right);
        stack.Children.Add(grid);
        return new Border
        {
            Style = Ui.Style("Inset"),
            Padding = new Thickness(18, 14, 18, 16),
            Child = stack,
        };
    }

    // Everything dated, split at today: what is still to come and what has passed, each under its
    // own heading because the two mean opposite things for the day ahead. Today's appointments are
    // still to come — the day comes before they start — unlike the agenda, where today is now.
    private void RenderAppointments(Record data)
    {
        // Today starts at local midnight in the record's zone, using that zone's offset on that
        // day. For example, at +05:30 the 3 March boundary is 2 March 18:30 UTC, so an appointment
        // at 9:00 that morning still counts as upcoming.
        var startOfToday = new DateTimeOffset(data.Today.ToDateTime(TimeOnly.MinValue), data.Zone.GetUtcOffset(data.Today.ToDateTime(TimeOnly.MinValue)));
        var upcoming = data.Appointments.Where(a => a.StartsAt >= startOfToday).OrderBy(a => a.StartsAt).ToList();
        // Past is whatever upcoming did not take, not a second date test. No appointment can
        // appear in both lists, and none drops out of both.
        var past = data.Appointments.Except(upcoming).OrderByDescending(a => a.StartsAt).ToList();
        SubNav.Children.Add(NavAction("Schedule appointment", false, Book_Click));
        SubNav.Children.Add(NavItem("Upcoming", null, upcoming.Count, appointmentGroup == "upcoming", () => { appointmentGroup = "upcoming"; Render(); }));
        SubNav.Children.Add(NavItem("Past", null, past.Count, appointmentGroup == "past", () => { appointmentGroup = "past"; Render(); }));
        bool showingPast = appointmentGroup == "past";
        Heading(
            showingPast ? "Past appointments" : "Upcoming appointments",
            showingPast ? "Visited, missed, and cancelled appointments." : "Appointments still to come for this patient.");

        // Any group value other than "past" shows the upcoming list.
        var shown = showingPast ? past : upcoming;
        if (shown.Count == 0)
        {
            Empty(
                "\uE787",
                showingPast ? "No past appointments" : "No upcoming appointments",
                showingPast ? "Appointments appear here once their day has passed." : "Choose Schedule appointment to book one.");
            return;
        }

        if (showingPast)
        {
            // The Came/Missed/Cancelled bar appears only on the past list.
            Body.Children.Add(Glance.SegmentedBar(new[]
            {
                new Glance.Part("Came", Count("Visited", "Completed"), "#1BAF7A"),
                new Glance.Part("Missed", Count("Missed"), "#D03B3B"),
                new Glance.Part("Cancelled", Count("Cancelled"), "#B6C2D0"),
            }, header: null));
        }

        var rows = new StackPanel { Spacing = 8 };
        foreach (Appointment appointment in shown)
        {
            rows.Children.Add(AppointmentRow(appointment, data.Zone));
        }
        Body.Children.Add(rows);

        // Only past appointments are counted. Visited and Completed both fall under "Came".
        int Count(params string[] statuses) => past.Count(a => statuses.Contains(a.Status));
    }

    private UIElement AppointmentRow(Appointment appointment, TimeZoneInfo zone)
    {
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Times are shown in the record's zone, not the machine's. NoteDate, by contrast, uses the
        // machine's local time.
        DateTimeOffset local = TimeZoneInfo.ConvertTime(appointment.StartsAt, zone);
        // The culture is fixed to en-GB, so month names and order do not follow the Windows
        // display language.
        string date = local.ToString("d MMM yyyy", CultureInfo.GetCultureInfo("en-GB"));
        // The two lines state different things: the reason is what the slot is for, the line under
        // it is when. Stacking date and reason at one size meant nobody could say what a row was.
        var text = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 4, 0, 4) };
        text.Children.Add(new TextBlock { Text = appointment.Reason, Style = Ui.Style("RowTitle"), FontSize = 15, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = appointment.HasScheduledTime ? date + " at " + Display.Clock(local) : date + " · Time not specified", FontSize = 13.5, Foreground = Ui.Brush("#64748B") });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        if (appointment.Pending)
        {
            trailing.Children.Add(Ui.Waiting());
        }
        trailing.Children.Add(Glance.StatusBadge(appointment.Status));
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);

        // The row is the control — opening it to change the reason, time, or status is the one
        // action receptionists guessed at, so the whole row is the target with a tooltip saying so.
        var row = new Button { Style = Ui.Style("RowCardButton"), Content = grid };
        ToolTipService.SetToolTip(row, "Change this appointment");
        row.Click += async (_, _) =>
        {
            if (await AppointmentDialog.ShowAsync(XamlRoot, patient!, existing: appointment))
            {
                await RefreshAsync();
            }
        };
        // The negative margin cancels the padding, so the ring has room to draw without moving the
        // row in the layout.
        return Mark("appointment-" + appointment.LocalId, new Border
        {
            Child = row,
            Tag = "search-ring",
            Padding = new Thickness(3),
            Margin = new Thickness(-3),
            CornerRadius = new CornerRadius(9),
        });
    }

    // Notes were plain rows before, while the other records had always been browsed per item.
    // They came in as a flat list that put every other record under it. They got the section nav
    // and one-at-a-time reading; Edit and Delete keep working against the chosen note.
    private void RenderNotes(Record data)
    {
        SubNav.Children.Add(NavAction("Add clinical note", true, AddNote_Click));
        // A stale or null noteId falls back to the first note. Chosen is null only when the
        // patient has no notes, and that is the one path that draws the empty state.
        ClinicalNote? chosen = data.Notes.FirstOrDefault(n => n.LocalId == noteId) ?? data.Notes.FirstOrDefault();
        foreach (ClinicalNote note in data.Notes)
        {
            SubNav.Children.Add(NavItem(
                (note.Important ? "★ " : "") + note.Title,
                NoteDate(note),
                null,
                note == chosen,
                () => { noteId = note.LocalId; Render(); }));
        }
        if (chosen is null)
        {
            Heading("Clinical notes", "Things worth remembering about this patient between visits.");
            Empty("\uE70B", "No clinical notes recorded", "Choose Add clinical note to write the first one.");
            return;
        }
        var delete = WordLink("Delete", true);
        ToolTipService.SetToolTip(delete, "Delete this note");
        // The delete task is discarded, so the click returns before the delete finishes.
        delete.Click += (_, _) => _ = DeleteNoteAsync(chosen);
        var edit = WordLink("Edit", false);
        ToolTipService.SetToolTip(edit, "Edit this note");
        edit.Click += async (_, _) =>
        {
            if (await EditNoteAsync(chosen))
            {
                await RefreshAsync();
            }
        };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Top };
        actions.Children.Add(edit);
        actions.Children.Add(delete);
        Heading(chosen.Title, NoteDate(chosen), actions);
        var facts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (chosen.Important)
        {
            facts.Children.Add(Ui.Chip("Important", "amber", "\uE735"));
        }
        if (chosen.Pending)
        {
            facts.Children.Add(Ui.Waiting());
        }
        if (facts.Children.Count > 0)
        {
            Body.Children.Add(facts);
        }
        // A clinical note is running prose. The body text style is tuned for one short line (15 px
        // at 21 px — fine for a diagnosis), so an eight-point note wrapped into a narrow column with
        // the lines crammed together. Selectable too, so the words can be lifted out and pasted.
        var noteText = Ui.Text(chosen.Content, "Body");
        noteText.FontSize = 15;
        noteText.LineHeight = 23;
        noteText.IsTextSelectionEnabled = true;
        // A one-line allergy has a short pill; a paragraph of notes has a long one. Left alone,
        // every pill grows to its longest voice and the cross-fade widens a column sentence by
        // sentence — Notes is tall enough that you feel it, Allergies is not.
        Body.Children.Add(Mark("note-" + chosen.LocalId, new Border
        {
            Child = noteText,
            Padding = new Thickness(10, 6, 10, 8),
            Margin = new Thickness(-10, -6, -10, -8),
            CornerRadius = new CornerRadius(6),
        }));
    }

    /// <summary>
    /// A CreatedAt that does not parse leaves the subtitle empty rather than throwing.
    /// </summary>
    private static string NoteDate(ClinicalNote note) =>
        DateTimeOffset.TryParse(note.CreatedAt, out DateTimeOffset when) ? when.ToLocalTime().ToString("d MMM yyyy", CultureInfo.GetCultureInfo("en-GB")) : "";

    // The name and its actions belong on one line while the pane is wide: a clinical name can be
    // long, and Delete and Edit then spread to mean "edit this note" rather than "every screen".
    // Under the threshold the names get the whole line and the actions wrap beneath rather than
    // squeeze off or hide behind an overflow icon.
    private void HeaderGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 700 px the actions move to row 1 under the name column. At or above 700 px they
        // sit at the end of the first row.
        bool wrap = e.NewSize.Width < 700;
        Grid.SetRow(HeaderActions, wrap ? 1 : 0);
        Grid.SetColumn(HeaderActions, wrap ? 1 : 2);
        HeaderActions.Margin = wrap ? new Thickness(0, 14, 0, 0) : new Thickness(0, 6, 0, 0);
    }

    private void Up_Click(object sender, RoutedEventArgs e) => ShellPage.Current?.GoUp(typeof(PatientsPage), null);

    // The response to the mouse's own Back button: one click steps back rather than straight out to
    // the list. The parent stays on the stack, so the heading's up chevron still leaves in a single
    // click — two different exits, both wanted. With no remembered view, back is just back.
    private void HistoryBack_Click(object sender, RoutedEventArgs e)
    {
        // When no earlier view is remembered, the shell's own back handles the click.
        if (viewHistory.Count == 0)
        {
            ShellPage.Current?.GoBack();
            return;
        }
        // The history works as a stack: the most recent view is restored and removed before the
        // fields are reassigned.
        ViewState previous = viewHistory[^1];
        viewHistory.RemoveAt(viewHistory.Count - 1);
        tab = previous.Tab;
        overviewSection = previous.OverviewSection;
        appointmentGroup = previous.AppointmentGroup;
        visitId = previous.VisitId;
        noteId = previous.NoteId;
        // The flag stays raised only while this render runs. Finally clears it even if Render
        // throws, so the next ordinary navigation is never treated as a step back.
        steppingBack = true;
        try
        {
            Render(true);
        }
        finally
        {
            steppingBack = false;
        }
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (patient is null)
        {
            return;
        }
        // A null result means the dialog closed without saving, so nothing is reloaded.
        Patient? saved = await PatientDialog.ShowAsync(XamlRoot, patient);
        if (saved is not null)
        {
            await RefreshAsync();
        }
    }

    // WhatsApp only writes to real mobile numbers. A fixed landline still gets the button — asking
    // Windows is the real test, and being wrong costs a receptionist one copy-paste instead of the
    // button being missing for every patient on the list.
    private static bool CanWhatsApp(string phone)
    {
        // Worked through: "077 123 4567" gives digits "0771234567", which becomes "94771234567",
        // 11 digits, true. "0094 77 123 4567" loses its 00 and gives the same 11 digits. A number
        // written with a leading + is never rewritten.
        string number = phone.Trim();
        string digits = new(number.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            return false;
        }
        if (!number.StartsWith('+'))
        {
            if (digits.StartsWith("00", System.StringComparison.Ordinal))
            {
                digits = digits[2..];
            }
            else if (digits.StartsWith('0'))
            {
                digits = "94" + digits[1..]; // local format, assumed Sri Lanka
            }
        }
        // The result must be between 8 and 15 digits. Fifteen is the longest number the
        // international numbering plan allows. Text with no digits at all was already refused
        // above.
        return digits.Length is >= 8 and <= 15;
    }

    // Both of these used to be single buttons that assumed the date or the wording, alongside the
    // calendar, which asks. The picker opens on today; the wording is drafted, never sent.
    private async void Book_Click(object sender, RoutedEventArgs e)
    {
        if (patient is null)
        {
            return;
        }
        if (await AppointmentDialog.ShowAsync(XamlRoot, patient))
        {
            // After a booking the screen returns to Upcoming, whatever group was showing before.
            appointmentGroup = "upcoming";
            await RefreshAsync();
        }
    }

    private void RecordVisit_Click(object sender, RoutedEventArgs e) =>
        ShellPage.Current?.Open(typeof(VisitPage), patientLocalId);

    private async void Letter_Click(object sender, RoutedEventArgs e)
    {
        if (await LetterDialog.ShowAsync(XamlRoot, patientLocalId))
        {
            // Clearing the selection lets the refreshed list fall back to its first note.
            noteId = null;
            await RefreshAsync();
        }
    }

    private async void AddNote_Click(object sender, RoutedEventArgs e)
    {
        if (await EditNoteAsync(existing: null))
        {
            // Clearing the selection lets the refreshed list fall back to its first note.
            noteId = null;
            await RefreshAsync();
        }
    }
}
