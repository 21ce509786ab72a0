/*
 * Loads a synced patient's reports, messages, visit record, lab values, chronic care, dengue watch
 * and calls from the records service at once, then folds the results into the page's fields. An
 * unsynced patient or an offline PC gets explanatory notes instead. A null result leaves earlier
 * data in place, and its note is set only when nothing was shown before. Overview sections left
 * without data fall back to the summary.
 */
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml.Controls;
namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Page, IRefreshable
{
    private async Task FetchProfileDataAsync()
    {
        var serverId = patient?.ServerId;
        // With no server id there is nothing to ask for, so cached data and notes are cleared for
        // this patient.
        if (serverId is null)
        {
            profileReports = null;
            profileReportsNote = "This patient was added on this PC and has not synced yet, so there are no reports to show.";
            thread = null;
            threadNote = "This patient was added on this PC and has not synced yet, so nothing has been sent to them.";
            return;
        }
        var api = PageKit.Online ? AppServices.Current.Records : null;
        if (api is null)
        {
            // Data already loaded stays visible offline; the note only appears when nothing was
            // loaded.
            if (profileReports is null) profileReportsNote = "Reports are kept on ixralio.com. They show here when this PC is online.";
            if (thread is null) threadNote = "Messages are sent and kept by ixralio.com. They show here when this PC is online.";
            return;
        }
        var reportsTask = ReadQuietly(() => api.GetReportsAsync(serverId.Value));
        var threadTask = ReadQuietly(() => api.GetMessagesAsync(serverId.Value));
        var recordTask = ReadQuietly(() => api.GetVisitRecordAsync(serverId.Value, null));
        var labsTask = ReadQuietly(() => api.GetLabValuesAsync(serverId.Value));
        var careTask = ReadCareAsync(api, serverId.Value);
        var dengueTask = ReadDengueAsync(api, serverId.Value);
        var callsTask = ReadCallsAsync(api, serverId.Value);
        // All seven reads run concurrently, and the fields are changed only once every one has
        // finished.
        await Task.WhenAll(reportsTask, threadTask, recordTask, labsTask, careTask, dengueTask, callsTask);
        // The patient may have changed during the await; results for an earlier patient are
        // dropped rather than shown on the current one.
        if (patient?.ServerId != serverId) return;

        var reports = reportsTask.Result;
        if (reports is not null)
        {
            profileReports = reports;
            profileReportsNote = null;
        }
        else if (profileReports is null)
        {
            profileReportsNote = "The reports couldn't be read just now. They show here when ixralio.com can be reached.";
        }
        var conversation = threadTask.Result;
        if (conversation is not null)
        {
            thread = conversation;
            threadNote = null;
        }
        else if (thread is null)
        {
            threadNote = "The messages couldn't be read just now. They show here when ixralio.com can be reached.";
        }
        var record = recordTask.Result;
        // Flags is used when present, otherwise Alerts.
        if (record is not null) serverAlerts = (record.Flags ?? record.Alerts).ToList();
        var labs = labsTask.Result;
        if (labs is not null) profileLabValues = labs;
        var chronicCare = careTask.Result;
        if (chronicCare is not null)
        {
            care = chronicCare;
        }
        else if (overviewSection == "chronic-care" && care is null)
        {
            overviewSection = "summary";
        }
        // A care record with no conditions also closes the chronic-care section, even when freshly
        // read.
        if (care is { Conditions.Count: 0 } && overviewSection == "chronic-care")
            overviewSection = "summary";
        var watch = dengueTask.Result;
        // Only when Item1 is true is dengue replaced, so a successful read can clear it with a
        // null Item2.
        if (watch.Item1) dengue = watch.Item2;
        if (dengue is null && overviewSection == "dengue-watch") overviewSection = "summary";
        var said = callsTask.Result;
        if (said is not null)
        {
            calls = said;
            callsNote = null;
        }
        else if (calls is null)
        {
            callsNote = "They show here when ixralio.com can be reached.";
        }
        if (!callsTaken && overviewSection == "phone-calls") overviewSection = "summary";
        ShowAlertChips();
        // Only the overview tab is redrawn here.
        if (tab == "overview") Render();
    }
}
