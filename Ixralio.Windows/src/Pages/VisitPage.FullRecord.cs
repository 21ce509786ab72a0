/*
 * Rebuilds the patient record panel of the visit page from state the page already holds: the
 * patient, their allergies, clinical notes, past visits, and an optional server record. FillRecord
 * fills a navigation strip of tab buttons, then clears the record body and refills it with
 * sections in a fixed order: alerts, sent by the patient, phone calls, medical history, clinical
 * notes, lab values, reports and past visits. Each tab calls JumpTo with a section id. When
 * serverRecord is null, the sections that depend on it show a muted placeholder, and
 * recordProblem, if set, supplies the reason. Because the tab strip and the body are cleared
 * before they are filled, the method can be called again to redraw the whole record.
 */
using Microsoft.Data.Sqlite;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using Ixralio.Core;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;

namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage : Page
{
    void FillRecord()
    {
        // With no patient loaded, the method returns before touching any control, so whatever the
        // panels showed before stays on screen.
        if (patient is null) return;
        // Age can be null; the years part then becomes an empty string, and the filter below drops
        // it.
        int? age = patient.AgeOn(today);

        RecordName.Text = patient.FullName;
        // Blank parts are filtered out before joining, so there are no doubled separators. For
        // example, a male patient with no age and no phone shows only his number and "Male" joined
        // by " · ". The reproductive label appears only for female patients whose status is
        // neither null nor "NONE".
        RecordFacts.Text = string.Join(" · ", new[]
        {
            patient.PatientNumber,
            age is { } years ? $"{years} years" : "",
            patient.Gender,
            patient.Gender == "Female" && patient.ReproductiveStatus is not (null or "NONE")
                ? ReproductiveLabel(patient.ReproductiveStatus)
                : "",
            patient.Phone
        }.Where(part => !string.IsNullOrWhiteSpace(part)));

        // The tab buttons are removed before they are re-added, so calling this again does not
        // duplicate them.
        RecordNav.Children.Clear();
        foreach ((string id, string label) in RecordSections)
        {
            Button tab = new()
            {
                Content = label,
                Style = (Style)Resources["HeadTab"],
                BorderBrush = new SolidColorBrush(Colors.Transparent)
            };
            // Each handler captures its own id, because the foreach variable is a fresh variable
            // on every iteration. Each tab therefore jumps to its own section.
            tab.Click += (_, _) => JumpTo(id);
            RecordNav.Children.Add(tab);
        }

        RecordBody.Children.Clear();

        // Live alerts come first, followed by the record-derived ones, and they are shown in that
        // order.
        List<RecordAlert> alerts = LiveAlerts().Concat(RecordAlerts()).ToList();
        var alertPanel = new StackPanel { Spacing = 8 };
        if (alerts.Count == 0) alertPanel.Children.Add(Muted("Nothing on the record to warn about."));
        foreach (var alert in alerts)
        {
            // The alert level picks the background, border and text colours. Any level other than
            // "high" or "medium", including null, falls through to the neutral slate set.
            var (background, border, text) = alert.Level switch
            {
                "high" => ("#FEF2F2", "#FECACA", "#450A0A"),
                "medium" => ("#FFFBEB", "#FDE68A", "#451A03"),
                _ => ("#F8FAFC", "#E2E8F0", "#1E293B")
            };
            var act = new StackPanel { Spacing = 2 };
            act.Children.Add(new TextBlock
            {
                Text = alert.Text,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush(text),
                TextWrapping = TextWrapping.Wrap
            });
            // The detail line is added only when Detail is non-null and non-empty.
            if (alert.Detail is { Length: > 0 } more)
            {
                act.Children.Add(new TextBlock
                {
                    Text = more,
                    FontSize = 13,
                    Foreground = Ui.Brush(text),
                    Opacity = 0.8,
                    TextWrapping = TextWrapping.Wrap
                });
            }
            alertPanel.Children.Add(new Border
            {
                Background = Ui.Brush(background),
                BorderBrush = Ui.Brush(border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 8, 12, 9),
                Child = act
            });
        }
        // The footer wording depends on whether a server record was read. When there is none and
        // recordProblem is set, trailing periods are trimmed so the parenthesis closes cleanly.
        // For example, a problem of "Offline." becomes "(Offline).".
        alertPanel.Children.Add(Muted(serverRecord is not null
            ? "Worked out from what is stored on the record, by fixed rules. No AI is used."
            : "Worked out on this PC from what it keeps, by fixed rules. No AI is used. "
              + (recordProblem is { } missing
                  ? "Lab values, reports and what the patient sent need a connection ("
                    + missing.TrimEnd('.') + ")." : "")));
        RecordBody.Children.Add(Section("alerts", "Alerts", "\uE7BA", alertPanel));

        // This section has three states: the received content, a connection message carrying the
        // problem text, or "Reading…" when there is neither a record nor a problem.
        RecordBody.Children.Add(Section("sent", "Sent by the patient", "\uE8BD",
            serverRecord is { } received ? SentContent(received)
                : Muted(recordProblem is { } problem ? "This needs a connection to Ixralio. " + problem : "Reading…")));

        RecordBody.Children.Add(Section("calls", "Phone calls", "\uE717", CallsContent()));

        var history = new StackPanel { Spacing = 14 };
        // The allergy list combines the recorded medicine names with "an unknown drug" when that
        // flag is set. A non-empty list is drawn in red.
        var allergicTo = allergies.Select(allergy => allergy.Medication)
            .Concat(patient.AllergicToUnknownDrugs ? ["an unknown drug"] : []).ToList();
        history.Children.Add(Field("Allergies",
            allergicTo.Count > 0 ? string.Join(", ", allergicTo) : "No medicine allergies recorded",
            allergicTo.Count > 0 ? "#B91C1C" : null));
        List<(string Kind, string Label)> noMedicine = History.OtherAllergies(patient);
        if (noMedicine.Count > 0)
        {
            // An entry with an empty label shows its kind alone, without the parentheses.
            history.Children.Add(Field("Other allergies (not medicines)",
                string.Join(", ", noMedicine.Select(entry => entry.Label != "" ? $"{entry.Kind} ({entry.Label})" : entry.Kind)), "#92400E"));
        }
        // An empty blood-group label is shown as "None recorded".
        history.Children.Add(Field("Blood group", History.BloodGroupLabel(patient.BloodGroup) is { Length: > 0 } blood ? blood : "None recorded"));
        // The reproductive status field is added only for female patients, which matches the
        // header rule above.
        if (patient.Gender == "Female") history.Children.Add(StatusField());
        history.Children.Add(Field("Past and current conditions",
            Lines(History.Diseases(patient).Select(entry => Join(entry.Primary, entry.Secondary)))));
        history.Children.Add(Field("Regular medicines",
            Lines(History.Medications(patient).Select(entry => Join(entry.Primary, entry.Secondary)))));
        history.Children.Add(Field("Past surgeries",
            Lines(History.Surgeries(patient).Select(entry => Join(entry.Primary, entry.Secondary)))));
        history.Children.Add(Field("Social history",
            Lines(History.Social(patient).Select(item => $"{item.Label}: {item.Value}"))));
        history.Children.Add(Field("Family history",
            Lines(History.Family(patient).Select(item => $"{item.Label}: {item.Value}"))));
        // At most 8 vaccinations are listed, followed by a summary line for the rest. For example,
        // 11 entries give 8 lines plus "and 3 earlier". Empty date, next-due or other parts are
        // dropped before joining.
        List<Ixralio.Windows.Services.History.Vaccination> vaccinations = History.Vaccinations(patient);
        history.Children.Add(Field("Vaccinations",
            Lines(vaccinations.Take(8).Select(entry => string.Join(" · ", new[]
            {
                entry.Vaccine, entry.Dose, entry.Date != "" ? ShortDate(entry.Date) : "",
                entry.NextDue != "" ? "next due " + ShortDate(entry.NextDue) : ""
            }.Where(part => part != "")))
            .Concat(vaccinations.Count > 8 ? [$"and {vaccinations.Count - 8} earlier"] : []))));
        // This field is skipped both when there is no server record and when that record has no
        // upcoming appointment.
        if (serverRecord?.Upcoming is { } nextOne)
            history.Children.Add(Field("Next appointment", $"{DateTimeText(nextOne.Date)} · {nextOne.Reason}"));
        RecordBody.Children.Add(Section("history", "Medical history", "\uE81C", history));

        var notes = new StackPanel { Spacing = 8 };
        if (recordNotes.Count == 0) notes.Children.Add(Muted("No notes."));
        foreach (ClinicalNote note in recordNotes)
        {
            var inside = new StackPanel { Spacing = 4 };
            var heading = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            // Important notes get an amber prefix here and amber box colours below. Other notes
            // get a plain white box.
            if (note.Important)
                heading.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "Important · ", Foreground = Ui.Brush("#B45309") });
            heading.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = note.Title });
            heading.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = "   " + DateText(note.CreatedAt),
                FontWeight = FontWeights.Normal,
                Foreground = Ui.Brush("#64748B")
            });
            inside.Children.Add(heading);
            inside.Children.Add(new TextBlock
            {
                Text = note.Content,
                FontSize = 14,
                Foreground = Ui.Brush("#334155"),
                TextWrapping = TextWrapping.Wrap
            });
            notes.Children.Add(Box(inside,
                note.Important ? "#FCD34D" : "#E2E8F0",
                note.Important ? "#FFFBEB" : "#FFFFFF"));
        }
        RecordBody.Children.Add(Section("notes", "Clinical notes", "\uE8A5", notes));

        var results = new StackPanel { Spacing = 6 };
        // There are three outcomes: no server record gives the connection message, an empty list
        // gives "No lab values on record.", and otherwise each value gets a row.
        if (serverRecord is null)
            results.Children.Add(Muted("Lab values need a connection to Ixralio."));
        else if (serverRecord.Labs.Count == 0)
            results.Children.Add(Muted("No lab values on record."));
        else foreach (LatestLab value in serverRecord.Labs)
        {
            // Only the flags "HIGH" and "LOW" count as abnormal. Any other flag, or none, is drawn
            // in the normal colour.
            bool abnormal = value.Flag is "HIGH" or "LOW";
            // Three fixed-width columns keep the label, value and date aligned from row to row,
            // since each row is its own Grid. The fourth column takes the remaining width for the
            // source.
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            SolidColorBrush ink = Ui.Brush(abnormal ? "#991B1B" : "#1E293B");
            AddCell(row, 0, new TextBlock
            {
                Text = value.Label,
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                Foreground = ink,
                TextWrapping = TextWrapping.Wrap
            });
            // For example, a value of 7.2 with unit mmol/L and flag HIGH reads "7.2 mmol/L
            // (High)".
            AddCell(row, 1, new TextBlock
            {
                Text = $"{value.Value} {value.Unit}" + (abnormal ? value.Flag == "HIGH" ? " (High)" : " (Low)" : ""),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = ink
            });
            AddCell(row, 2, new TextBlock
            {
                Text = DateText(value.Date),
                FontSize = 14,
                Foreground = Ui.Brush("#64748B")
            });
            AddCell(row, 3, new TextBlock
            {
                Text = value.Source,
                FontSize = 13,
                Foreground = Ui.Brush("#64748B"),
                TextWrapping = TextWrapping.Wrap
            });
            results.Children.Add(row);
        }
        RecordBody.Children.Add(Section("labs", "Latest lab values", "\uE8A5", results));

        var reportList = new StackPanel { Spacing = 8 };
        if (serverRecord is null)
            reportList.Children.Add(Muted("Reports need a connection to Ixralio."));
        else if (serverRecord.Reports.Count == 0)
            reportList.Children.Add(Muted("No reports."));
        else foreach (RecordReport report in serverRecord.Reports)
        {
            var row = new WrapPanel { HorizontalSpacing = 8, VerticalSpacing = 4 };
            row.Children.Add(new TextBlock { Text = report.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = DateText(report.Date), FontSize = 14, Foreground = Ui.Brush("#64748B"), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(StatusChip(report.Status));
            // FlagChip can return null, and only a non-null chip is added to the row.
            Border? flag = FlagChip(report.Flag);
            if (flag is not null) row.Children.Add(flag);
            if (report.FromPatient) row.Children.Add(Ui.Chip("From the patient", "green"));
            if (report.Conditions.Count > 0)
            {
                row.Children.Add(new TextBlock
                {
                    Text = "(" + string.Join(", ", report.Conditions) + ")",
                    FontSize = 14,
                    Foreground = Ui.Brush("#991B1B"),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            // The open-file link is offered only when the report has a file.
            if (report.HasFile) row.Children.Add(OpenFileLink(report.Id, report.Title));
            reportList.Children.Add(row);
        }
        RecordBody.Children.Add(Section("reports", "All reports", "\uE8A5", reportList));

        var past = new StackPanel { Spacing = 8 };
        // An empty visit list is described as the first visit, but any visits that do exist are
        // still listed below.
        if (recordVisits.Count == 0) past.Children.Add(Muted("This is the first visit."));
        foreach (Visit entry in recordVisits)
        {
            var inside = new StackPanel { Spacing = 3 };
            inside.Children.Add(new TextBlock
            {
                Text = $"{DateText(entry.VisitDate)} · {entry.Reason}",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            // A status of "CONFIRMED" shows "(confirmed)", and any other non-empty status shows
            // "(provisional)". A null or empty status adds nothing.
            if (entry.Diagnosis is { Length: > 0 })
                inside.Children.Add(Small("Diagnosis: " + entry.Diagnosis
                    + (entry.DiagnosisStatus is { Length: > 0 }
                        ? entry.DiagnosisStatus == "CONFIRMED" ? " (confirmed)" : " (provisional)"
                        : "")));
            if (entry.InvestigationFindings is { Length: > 0 })
                inside.Children.Add(Small("Tests: " + entry.InvestigationFindings));
            if (entry.Prescriptions.Count > 0)
            {
                // Trim removes the trailing space left when a prescription's dosage is empty.
                inside.Children.Add(Small("Medicines: " +
                    string.Join(", ", entry.Prescriptions.Select(item => $"{item.Medication} {item.Dosage}".Trim()))));
            }
            if (entry.Notes is { Length: > 0 }) inside.Children.Add(Small("Notes: " + entry.Notes));
            past.Children.Add(Box(inside, "#E2E8F0", "#FFFFFF"));
        }
        RecordBody.Children.Add(Section("visits", "Past visits", "\uE787", past));
    }
}
