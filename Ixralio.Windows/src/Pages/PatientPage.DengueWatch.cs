using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml.Controls;
namespace Ixralio.Windows.Pages;

/// <summary>
/// Ending a dengue watch, and deleting a recorded call.
/// </summary>
public sealed partial class PatientPage : Page, IRefreshable
{
    /// <summary>
    /// Ending the watch, once it has been confirmed. It stops results being asked for
    /// and leaves the counts on the record.
    /// </summary>
    private async Task EndDengueWatchAsync()
    {
        var ok = await new AppDialog
        {
            XamlRoot = XamlRoot, Title = "End the dengue watch?", Note = patient?.FullName, Glyph = "\uE9CA",
            Content = "The counts stay on the record, and no more results are asked for. The patient's page keeps working for up to a week.",
            PrimaryButtonText = "End the watch", CloseButtonText = "Keep it", DefaultButton = ContentDialogButton.Primary,
        }.ShowAsync();
        if (ok != ContentDialogResult.Primary) return;
        await ChangeDengueAsync("end", async (api, id) => { await api.EndDengueAsync(id); return null; });
    }

    /// <summary>
    /// Deleting a call already on the record. It is confirmed before it comes off.
    /// </summary>
    private async Task DeleteCallAsync(Ixralio.Core.Sync.PhoneCall call)
    {
        // Nothing happens without a connection to the service.
        if (Connection is not (var api, var id)) return;
        // Only one deletion runs at a time. A second request made meanwhile is ignored.
        if (callBusy is not null) return;
        var ok = await new AppDialog
        {
            XamlRoot = XamlRoot, Title = "Delete this call?", Note = patient?.FullName, Glyph = "\uE74D",
            Content = $"{call.Heading}, {call.When}. It comes off the record, and out of the next visit's alerts.",
            PrimaryButtonText = "Delete", CloseButtonText = "Cancel", Danger = true,
        }.ShowAsync();
        if (ok != ContentDialogResult.Primary) return;
        // The call is marked busy and the last error cleared before redrawing, so the row shows
        // the deletion is under way.
        callBusy = call.Id;
        callsSaid = null;
        Render();
        try
        {
            await api.DeleteCallAsync(id, call.Id);
            // The call leaves the local list only after the service has deleted it.
            calls?.RemoveAll(existing => existing.Id == call.Id);
        }
        catch (Exception ex) when (ex is Ixralio.Core.Sync.RecordsProblem or Ixralio.Core.Sync.NotLinkedException)
        {
            // Only these two failures are shown to staff. Any other exception escapes.
            callsSaid = ex.Message;
        }
        finally
        {
            callBusy = null;
            if (tab == "overview") Render();
        }
    }
}
