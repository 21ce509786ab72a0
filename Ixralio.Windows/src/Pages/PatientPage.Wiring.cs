/*
 * Wires the patient page's controls for clinical notes, the dengue watch and reports to handlers
 * that change data and then refresh the page. Notes are written to the local store through
 * App.Data, and the shell is notified with Changed. Dengue and report changes go to the records
 * API; for reports this goes through Connection, which is read when a button is clicked. The
 * report editor works on a ReportDraft that its input handlers fill in. After a save or delete,
 * the cached profileReports list is updated and Render(false) redraws the page. API failures are
 * shown as report messages through SayReports instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Foundation;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Page, IRefreshable
{
    // ------------------------------------------------------- notes ---

    /// <summary>The note dialog's Save: adds a new note for this patient
    /// or updates the one being edited. A rejected note keeps the dialog
    /// open with the reason shown.</summary>
    private TypedEventHandler<ContentDialog, ContentDialogButtonClickEventArgs> SaveNoteHandler(
        ClinicalNote? existing, TextBox title, TextBox content, CheckBox important, InfoBar error) =>
        async (_, args) =>
        {
            // The deferral makes the dialog wait for the async save, so setting args.Cancel after
            // the await still keeps the dialog open. Completing it in finally means the dialog
            // never stays stuck.
            var deferral = args.GetDeferral();
            try
            {
                if (existing == null)
                {
                    // IsChecked is a nullable bool, so an indeterminate checkbox is saved as not
                    // important.
                    await App.Data(store =>
                        store.AddNote(patientLocalId, title.Text, content.Text, important.IsChecked ?? false));
                }
                else
                {
                    await App.Data(store =>
                        store.UpdateNote(existing.LocalId, title.Text, content.Text, important.IsChecked ?? false));
                }
                // This is reached only when the store call did not throw, so a rejected note does
                // not notify the shell.
                ShellPage.Current?.Changed();
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException)
            {
                error.Message = e.Message;
                error.IsOpen = true;
                // Only ArgumentException and InvalidOperationException become a visible reason and
                // keep the dialog open; any other exception is not caught here.
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

    // ------------------------------------------ dengue patient case ---

    /// <summary>Dengue card's Change onset / End dengue buttons.</summary>
    private void WireDengueButtons(ButtonBase changeOnset, ButtonBase endDengue, DengueWatch watch)
    {
        // The watch is captured when the buttons are wired, so the onset change starts from the
        // watch that was shown.
        changeOnset.Click += async (_, _) => await ChangeOnsetAsync(watch);
        endDengue.Click += async (_, _) => await EndDengueWatchAsync();
    }

    /// <summary>One FBC day: a chosen day is removed from the recorded
    /// days, any other day is added in order.</summary>
    private RoutedEventHandler FbcDayToggle(DengueWatch watch, int picked, bool chosen) =>
        async (_, _) =>
        {
            // For example, with FbcDays [3,5], picking 4 when it is not chosen sends [3,4,5], and
            // picking 5 when it is chosen sends [3]. Where removes every copy of the picked day.
            var next = chosen
                ? watch.FbcDays.Where(value => value != picked).ToList()
                : watch.FbcDays.Append(picked).Order().ToList();
            // The key is formed from the day, for example "day-4". Only the FBC list is passed;
            // the onset and the last argument are null.
            await ChangeDengueAsync($"day-{picked}", async (api, id) =>
            {
                await api.ChangeDengueAsync(id, null, next, null, CancellationToken.None);
                return null;
            });
        };

    /// <summary>Under the onset picker: which fever day today would be
    /// for the picked onset date.</summary>
    private static void ShowFeverDayPreview(TextBlock then, CalendarDatePicker picker, DateOnly today)
    {
        void Update()
        {
            // A cleared picker (null Date) blanks the preview text instead of computing a fever
            // day.
            then.Text = picker.Date is { } picked
                ? $"Today would be day {Dengue.FeverDay(DateOnly.FromDateTime(picked.Date), today)} of fever."
                : "";
        }

        // Runs once at wiring time so the preview matches the picker's starting date before any
        // change.
        Update();
        picker.DateChanged += (_, _) => Update();
    }

    /// <summary>The onset change sent for a picked day (yyyy-MM-dd).</summary>
    private static Func<RecordsApi, int, Task<string>> OnsetChange(string day) =>
        async (api, id) =>
        {
            // Only the onset day is sent; the FBC list and the last argument are null.
            await api.ChangeDengueAsync(id, day, null, null, CancellationToken.None);
            return null!;
        };

    // --------------------------------------------------- reports ---

    /// <summary>Wires a report editor (new when <paramref name="report"/>
    /// is null) to its draft; returns the callbacks for a status pick and
    /// a condition change.</summary>
    private (Action StatusChosen, Action ConditionsChanged) WireReportEditor(
        ReportDraft draft,
        PatientReport? report,
        Choice result,
        TextBox title,
        TextBox note,
        CalendarDatePicker date,
        Button save,
        Button cancel)
    {
        // Saving needs a title that is not all whitespace and a picked status. An empty status is
        // what an unreviewed report starts with.
        bool CanSave() => draft.Title.Trim() != "" && draft.Status != "";

        date.DateChanged += (_, args) =>
        {
            // If the date is cleared (NewDate null), the draft keeps its previous ReportDate.
            if (args.NewDate is { } picked)
            {
                draft.ReportDate = DateOnly.FromDateTime(picked.Date);
            }
        };

        // The note is optional, so it does not re-check whether Save is allowed.
        note.TextChanged += (_, _) => draft.Note = note.Text;

        title.TextChanged += (_, _) =>
        {
            draft.Title = title.Text;
            save.IsEnabled = CanSave();
        };

        save.Click += async (_, _) =>
        {
            // With no connection the click does nothing, and the button stays enabled.
            if (Connection is not { } connection)
            {
                return;
            }
            var (api, patientId) = connection;
            // The button is disabled while the request runs so it cannot be sent twice.
            save.IsEnabled = false;
            save.Content = "Saving…";
            // Invariant culture keeps the format yyyy-MM-dd whatever the PC's locale is.
            var reportDate = draft.ReportDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            try
            {
                if (report == null)
                {
                    var added = await api.AddReportAsync(
                        patientId, draft.FileName, draft.Title.Trim(), reportDate,
                        draft.Status, draft.Conditions, draft.Note, CancellationToken.None);
                    var current = profileReports ?? new List<PatientReport>();
                    // The new report goes first. If no list was cached yet, the result is a
                    // one-item list.
                    profileReports = [added, .. current];
                    newReport = null;
                    SayReports("Report saved.", true);
                }
                else
                {
                    var updated = await api.UpdateReportAsync(
                        patientId, report.Id, draft.Title.Trim(), reportDate,
                        draft.Status, draft.Conditions, draft.Note, CancellationToken.None);
                    // The saved copy replaces only the entry with the same Id. If no list is
                    // cached, it stays null.
                    profileReports = profileReports?.Select(item => item.Id == report.Id ? updated : item).ToList();
                    editingReport = null;
                    SayReports(null, false);
                }
            }
            catch (RecordsProblem problem)
            {
                SayReports(problem.Message, false);
            }
            catch (NotLinkedException)
            {
                SayReports("This PC is no longer linked to Ixralio.", false);
            }
            // Runs after success and after either handled failure. Another exception skips it.
            Render(false);
        };

        cancel.Click += (_, _) =>
        {
            // Cancel discards the draft by clearing whichever editor this is: the new one or the
            // one being edited.
            if (report == null)
            {
                newReport = null;
            }
            else
            {
                editingReport = null;
            }
            Render(false);
        };

        void StatusChosen()
        {
            // An empty choice is put back to the draft's status. If the status is also empty, the
            // equality check below ends the call.
            if (result.Value == "")
            {
                result.Set(draft.Status);
            }
            if (result.Value == draft.Status)
            {
                return;
            }
            draft.Status = result.Value;
            // A normal report carries no conditions.
            if (draft.Status == "NORMAL")
            {
                draft.Conditions.Clear();
            }
            // Copies the current title text into the draft before Render(false) redraws the
            // editor.
            draft.Title = title.Text;
            Render(false);
        }

        void ConditionsChanged()
        {
            draft.Title = title.Text;
            Render(false);
        }

        return (StatusChosen, ConditionsChanged);
    }

    /// <summary>A report row's Edit and Delete links.</summary>
    private void WireReportRow(PatientReport report, ButtonBase edit, HyperlinkButton delete)
    {
        edit.Click += (_, _) =>
        {
            // Clearing newReport means opening an edit closes any new-report editor, so only one
            // editor is open at a time.
            newReport = null;
            // An unreviewed report starts with an empty status, so Save stays off until a status
            // is picked. A date that does not parse as yyyy-MM-dd falls back to ReportsToday.
            editingReport = (report.Id, new ReportDraft
            {
                Title = report.Title,
                Status = report.Unreviewed ? "" : report.Status,
                Conditions = report.Conditions.ToList(),
                Note = report.Note ?? "",
                ReportDate = DateOnly.TryParseExact(
                    report.ReportDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var reportDate)
                    ? reportDate
                    : ReportsToday,
            });
            Render(false);
        };

        delete.Click += async (_, _) =>
        {
            if (Connection is not { } connection)
            {
                return;
            }
            var (api, patientId) = connection;
            // SizeBytes > 0 means a stored file exists, so the warning says it will be removed.
            // Otherwise the warning names the values read from the report.
            var message = report.SizeBytes > 0
                ? $"Delete “{report.Title}”? The stored file will be removed permanently."
                : $"Delete “{report.Title}” and the values read from it?";
            var answer = await new AppDialog
            {
                XamlRoot = XamlRoot,
                Title = "Delete this report?",
                Content = message,
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                Glyph = "\uE74D",
                Danger = true,
            }.ShowAsync();
            // Any answer other than Delete, such as Cancel or closing the dialog, leaves the
            // report as it is.
            if (answer != ContentDialogResult.Primary)
            {
                return;
            }
            delete.Content = "Deleting…";
            delete.IsEnabled = false;
            try
            {
                await api.DeleteReportAsync(patientId, report.Id, CancellationToken.None);
                // On success the report is also removed from the cached list, so the redraw no
                // longer shows it.
                profileReports = profileReports?.Where(item => item.Id != report.Id).ToList();
                SayReports(null, false);
            }
            catch (RecordsProblem problem)
            {
                SayReports(problem.Message, false);
            }
            catch (NotLinkedException)
            {
                SayReports("This PC is no longer linked to Ixralio.", false);
            }
            Render(false);
        };
    }

    // ------------------------------------------------------- labs ---

    /// <summary>Whether a lab test has a value typed in but not yet saved.</summary>
    private bool HasLabDraft(LabCatalogue.Test test) =>
        labDrafts.TryGetValue(test.Key, out var entry) && entry.Item1.Trim() != "";
}
