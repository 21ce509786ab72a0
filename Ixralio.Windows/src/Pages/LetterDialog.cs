using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Ixralio.Windows.Pages;

/// <summary>
/// Write a letter for a patient — a sick-leave certificate, a fitness certificate, or a
/// referral — from fields the doctor fills in.
///
/// <para>The wording comes from Core's <c>ClinicLetters</c>. This dialog reads the patient's
/// allergies, regular medicines, past illnesses and last visit from the record, shows the
/// letter — editable, because the doctor is in charge of what it says — and hands the confirmed
/// text to <c>LetterPrinter</c> for preview and printing.</para>
///
/// <para>The name and the age come from the patient, every date from the calendar. A letter is
/// kept in the patient's clinical notes only if the doctor leaves that ticked.</para>
/// </summary>
public static class LetterDialog
{
    /// <summary>A diagnosis from a visit at most this many days ago is offered as the sick-leave reason.</summary>
    private const int ReasonFromVisitWithinDays = 7;

    /// <summary>Opens the letter writer. True if a letter was kept in the patient's notes.</summary>
    public static async Task<bool> ShowAsync(XamlRoot root, string patientLocalId)
    {
        var data = await App.Data(store =>
        {
            var patient = store.GetPatient(patientLocalId);
            // A missing patient makes the whole dialog return false before any UI is built.
            if (patient is null) return null!;
            var visits = store.GetVisits(patientLocalId)
                .OrderByDescending(visit => visit.VisitDate, StringComparer.Ordinal).ToList();
            return new LetterData(patient,
                store.GetAllergies(patientLocalId).Select(a => a.Medication).ToList(),
                visits.FirstOrDefault(), store.Today);
        });
        if (data is null) return false;
        var (patient, allergies, lastVisit, today) = data;
        int? age = patient.AgeOn(today);
        DateOnly? lastVisitDay = lastVisit is not null
            && DateOnly.TryParseExact(lastVisit.VisitDate, "yyyy-MM-dd", out DateOnly day) ? day : null;

        var kind = new ComboBox
        {
            Header = "Letter",
            ItemsSource = ClinicLetters.Kinds.Select(option => option.Label).ToList(),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var unfitFor = new ComboBox
        {
            Header = "Unfit for", ItemsSource = ClinicLetters.Activities, IsEditable = true,
            Text = "work", SelectedIndex = 0, MinWidth = 150,
        };
        var from = new CalendarDatePicker
        {
            Header = "From",
            Date = new DateTimeOffset(today.ToDateTime(TimeOnly.MinValue)),
            MinWidth = 170,
            DateFormat = "{day.integer} {month.abbreviated} {year.full}",
        };
        // NaN leaves the box empty, so the doctor has to choose a number. Until then the text
        // carries the placeholder.
        var days = new NumberBox
        {
            Header = "Days", Minimum = 1, Maximum = 365, Value = double.NaN,
            PlaceholderText = "How many", MinWidth = 110,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            SmallChange = 1, LargeChange = 7,
        };
        // The last visit's diagnosis is offered only if that visit has a parseable date within the
        // window. For example, a visit three days ago gives 3 ≤ 7 and counts, while one ten days
        // ago does not.
        string reason = lastVisitDay is { } day0 && today.DayNumber - day0.DayNumber <= ReasonFromVisitWithinDays
            && lastVisit?.Diagnosis is { Length: > 0 } diagnosis ? diagnosis : "";
        var reasonBox = new TextBox
        {
            Header = "Reason", Text = reason, MaxLength = 300,
            PlaceholderText = "Leave empty to write \"on medical grounds\"",
        };
        var remarks = new TextBox
        {
            Header = "Remarks (optional)", MaxLength = 500,
            PlaceholderText = "For example: Should rest at home.",
        };
        var sickPanel = new StackPanel { Spacing = 10 };
        var sickRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        sickRow.Children.Add(unfitFor);
        sickRow.Children.Add(from);
        sickRow.Children.Add(days);
        sickPanel.Children.Add(sickRow);
        sickPanel.Children.Add(reasonBox);
        // A non-empty reason can only come from the visit check above, so lastVisitDay has a value
        // here.
        if (reason != "")
            sickPanel.Children.Add(new TextBlock
            {
                Text = "From the visit on " + ClinicLetters.LongDate(lastVisitDay!.Value) + ". Change it, or clear it if the patient would rather it wasn't named.",
                Style = Ui.Style("Caption"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, -4, 0, 0),
            });

        var fitFor = new ComboBox
        {
            Header = "Fit to resume", ItemsSource = ClinicLetters.Activities, IsEditable = true,
            Text = "work", SelectedIndex = 0, MinWidth = 150,
        };
        var fitFrom = new CalendarDatePicker
        {
            Header = "From",
            Date = new DateTimeOffset(today.ToDateTime(TimeOnly.MinValue)),
            MinWidth = 170,
            DateFormat = "{day.integer} {month.abbreviated} {year.full}",
        };
        var fitPanel = new StackPanel { Spacing = 10 };
        var fitRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        fitRow.Children.Add(fitFor);
        fitRow.Children.Add(fitFrom);
        fitPanel.Children.Add(fitRow);

        var to = new TextBox
        {
            Header = "To", MaxLength = 200,
            PlaceholderText = "For example: Dr N. Perera, Consultant Cardiologist, Teaching Hospital Kandy",
        };
        var why = new TextBox
        {
            Header = "Reason for referral", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            Height = 76, MaxLength = 2000, PlaceholderText = "What you'd like the specialist to see to",
        };
        var referPanel = new StackPanel { Spacing = 10 };
        referPanel.Children.Add(to);
        referPanel.Children.Add(why);
        referPanel.Children.Add(new TextBlock
        {
            Text = "Allergies, regular medicines, past illnesses and the last visit are filled in from the record below. Check them before printing.",
            Style = Ui.Style("Caption"), TextWrapping = TextWrapping.Wrap,
        });

        var text = new TextBox
        {
            Header = "Letter text (check it, and change anything)",
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            Height = 210, MaxLength = ClinicLetters.MaxLength, FontSize = 13.5,
        };
        ScrollViewer.SetVerticalScrollBarVisibility(text, ScrollBarVisibility.Auto);

        // Whether the text in the box is still what the fields made, or something the doctor
        // wrote by hand. Changing a field rewrites the text — unless a hand-edited text is
        // there, in which case the change waits behind a button that says so, because
        // retyping twenty millilitres isn't a click away from losing.
        bool handEdited = false;
        string composed = "";
        var rewrite = new HyperlinkButton
        {
            Content = "Write it again from the fields", Visibility = Visibility.Collapsed,
            Padding = new Thickness(0), FontSize = 13,
        };

        // SelectedIndex can be -1 while the selection is being cleared, so the first kind is used
        // then.
        string KindId() => ClinicLetters.Kinds[Math.Max(kind.SelectedIndex, 0)].Kind;
        // A cleared picker has no date, and the letter then uses today.
        DateOnly Day(CalendarDatePicker picker) => picker.Date is { } date ? DateOnly.FromDateTime(date.Date) : today;
        // An empty box reads as NaN and gives null. A typed fraction is rounded, so 2.6 becomes 3.
        int? Days() => double.IsNaN(days.Value) ? null : (int)Math.Round(days.Value);

        string Compose()
        {
            switch (KindId())
            {
                case ClinicLetters.SickLeave:
                    int? chosenDays = Days();
                    string sick = ClinicLetters.SickLeaveText(
                        patient.FullName, age, today, reasonBox.Text, Day(from), chosenDays ?? 1,
                        Normalised(unfitFor, "work"), remarks.Text);
                    // With no day count chosen, the text is composed for one day and that phrase
                    // is swapped for a bracketed placeholder, which the print button then refuses.
                    // This relies on SickLeaveText writing exactly "for 1 day, on" for a single
                    // day; if that wording changes, the swap silently stops happening.
                    return chosenDays is not null ? sick : sick.Replace("for 1 day, on", "for [number of] days, from");
                case ClinicLetters.Fitness:
                    return ClinicLetters.FitnessText(
                        patient.FullName, age, today, Day(fitFrom), Normalised(fitFor, "work"), remarks.Text);
                default:
                    var facts = new ClinicLetters.ReferralFacts
                    {
                        Name = patient.FullName, Age = age, Gender = patient.Gender,
                        PatientNumber = patient.PatientNumber, To = to.Text, Reason = why.Text,
                        Allergies = allergies, AllergicToUnknown = patient.AllergicToUnknownDrugs,
                        RegularMedicines = History.Medications(patient).Select(Line).ToList(),
                        PastIllnesses = History.Diseases(patient).Select(Line).ToList(),
                        LastVisit = lastVisitDay,
                        LastDiagnosis = lastVisit is { Diagnosis.Length: > 0 } visit
                            ? visit.Diagnosis + (visit.DiagnosisStatus == "PROVISIONAL" ? " (provisional)" : "") : null,
                        LastFindings = lastVisit?.InvestigationFindings,
                        LastPrescription = lastVisit?.Prescriptions
                            .Select(line => string.Join(" · ", new[]
                            {
                                (line.Medication + " " + line.Dosage).Trim(), line.Frequency, line.Duration,
                            }.Where(part => !string.IsNullOrWhiteSpace(part))))
                            .ToList() ?? new List<string>(),
                    };
                    return ClinicLetters.ReferralText(facts);
            }
        }

        void Regenerate()
        {
            if (handEdited) return;
            // composed must be set before text.Text, because setting the text raises TextChanged
            // straight away, and the handler compares against composed.
            composed = Compose();
            text.Text = composed;
        }

        void ShowFields()
        {
            string id = KindId();
            sickPanel.Visibility = id == ClinicLetters.SickLeave ? Visibility.Visible : Visibility.Collapsed;
            fitPanel.Visibility = id == ClinicLetters.Fitness ? Visibility.Visible : Visibility.Collapsed;
            referPanel.Visibility = id == ClinicLetters.Referral ? Visibility.Visible : Visibility.Collapsed;
            // Remarks are the same field under different pages, so the box moves, not the value.
            if (remarks.Parent is Panel parent) parent.Children.Remove(remarks);
            if (id == ClinicLetters.SickLeave) sickPanel.Children.Add(remarks);
            else if (id == ClinicLetters.Fitness) fitPanel.Children.Add(remarks);
        }

        text.TextChanged += (_, _) =>
        {
            // Line endings are normalised on both sides first, so the box's own rewrite of the
            // endings in composed text does not count as a hand edit. Only a real difference marks
            // the text as the doctor's own.
            if (Lines(text.Text) == Lines(composed)) return;
            handEdited = true;
            rewrite.Visibility = Visibility.Visible;
        };
        rewrite.Click += (_, _) => { handEdited = false; rewrite.Visibility = Visibility.Collapsed; Regenerate(); };
        // A change of letter kind always discards a hand-edited text and recomposes it, since the
        // old wording belongs to another kind of letter. ShowFields runs first so the right panel
        // holds the remarks box.
        kind.SelectionChanged += (_, _) => { handEdited = false; rewrite.Visibility = Visibility.Collapsed; ShowFields(); Regenerate(); };
        foreach (var box in new TextBox[] { reasonBox, remarks, to, why })
            box.TextChanged += (_, _) => Regenerate();
        // An editable combo's typed text is only settled once it is submitted or the box loses
        // focus, so the letter is rewritten then as well as on a pick from the list.
        foreach (var box in new ComboBox[] { unfitFor, fitFor })
        {
            box.SelectionChanged += (_, _) => Regenerate();
            box.TextSubmitted += (_, _) => Regenerate();
            box.LostFocus += (_, _) => Regenerate();
        }
        from.DateChanged += (_, _) => Regenerate();
        fitFrom.DateChanged += (_, _) => Regenerate();
        days.ValueChanged += (_, _) => Regenerate();
        ShowFields();
        Regenerate();

        var keep = new CheckBox { Content = "When you print, keep a copy in " + patient.FirstName + "'s clinical notes", IsChecked = true };
        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false };
        var panel = new StackPanel { Spacing = 12, Width = 520 };
        panel.Children.Add(kind);
        panel.Children.Add(sickPanel);
        panel.Children.Add(fitPanel);
        panel.Children.Add(referPanel);
        panel.Children.Add(text);
        panel.Children.Add(rewrite);
        panel.Children.Add(keep);
        panel.Children.Add(error);

        var dialog = new AppDialog
        {
            XamlRoot = root, Title = "Write a letter", Note = patient.FullName, Glyph = "\uE8A5",
            Content = new ScrollViewer { Content = panel, MaxHeight = 600, Padding = new Thickness(0, 0, 14, 0) },
            PrimaryButtonText = "Preview and print", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary, MaxDialogWidth = 640,
        };
        (string kind, string text)? letter = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            try
            {
                string id = KindId();
                if (id == ClinicLetters.SickLeave && Days() is null)
                    throw new ArgumentException("Choose how many days the certificate covers.");
                // The checked, trimmed, LF-only text is what is printed and kept, not the raw box
                // contents.
                string content = Lines(text.Text).Trim();
                if (content == "")
                    throw new ArgumentException("The letter is empty.");
                // Any bracketed placeholder left in the text means a required part was never
                // filled in.
                if (content.Contains("[number of]", StringComparison.Ordinal)
                    || content.Contains("[Reason for referral]", StringComparison.Ordinal))
                    throw new ArgumentException("Fill in the part in square brackets first.");
                letter = (id, content);
                error.IsOpen = false;
            }
            catch (ArgumentException ask)
            {
                error.Message = ask.Message;
                error.IsOpen = true;
                // Cancel keeps the dialog open with the message shown, and the text the doctor
                // typed is left as it was.
                args.Cancel = true;
            }
        };
        // kept is the text last saved to the notes in this session, or null if nothing was saved.
        string? kept = null;
        while (true)
        {
            // letter is only set by a primary click that passed the checks, because a failed check
            // cancels the close. The result is true if any round kept a note, even when the last
            // round was cancelled.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary || letter is null) return kept is not null;
            var chosen = letter.Value;
            if (!await LetterPrinter.PreviewAsync(root, patient,
                ClinicLetters.Heading(chosen.kind), chosen.text, async () =>
                {
                    // Printing the same text again adds no second note. A text changed between
                    // rounds is kept as a new note.
                    if (keep.IsChecked != true || kept == chosen.text) return;
                    await App.Data(store => store.AddNote(patientLocalId,
                        ClinicLetters.NoteTitle(chosen.kind, today), chosen.text));
                    kept = chosen.text;
                    ShellPage.Current?.Changed();
                }))
                return kept is not null;
            // The doctor gets the dialog back with the text they wrote, rather than having to
            // find it again.
        }
    }

    /// <summary>
    /// Medicines and illnesses land on a referral as one phrase each, with the trailing
    /// "not recorded" of a field the doctor left blank stripped: an incomplete record is not
    /// news on a letter that says what the patient had.
    /// </summary>
    private static string Line(History.Entry entry)
    {
        // The secondary details are split on " · " and any part ending in "not recorded" is
        // dropped. For example, "500 mg · Dose not recorded" becomes "Metformin (500 mg)", and
        // with nothing left only the primary text remains.
        var details = entry.Secondary.Split(" · ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => !part.EndsWith("not recorded", StringComparison.Ordinal)).ToList();
        return details.Count == 0 ? entry.Primary : entry.Primary + " (" + string.Join(" · ", details) + ")";
    }

    /// <summary>
    /// Turns both CRLF and lone CR into LF, so texts compare the same however the box stored their
    /// line endings.
    /// </summary>
    private static string Lines(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    private static string Normalised(ComboBox box, string fallback)
    {
        string typed = (box.Text ?? "").Trim();
        // Typed text wins over the list selection. A blank box falls back to the selected item,
        // then to the fallback.
        return typed.Length > 0 ? typed : box.SelectedItem as string ?? fallback;
    }

    private record LetterData(Patient Patient, List<string> Allergies, Visit? LastVisit, DateOnly Today);
}
