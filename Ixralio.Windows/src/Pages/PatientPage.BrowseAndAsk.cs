/*
 * Two handlers for the patient page. One lets the user pick a local PDF or image and starts a new
 * report draft from it. The other asks the patient, after confirmation, to send results for the
 * visit's pending tests. Both re-render the page once their state has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using static Ixralio.Windows.Services.Charts;
using static Ixralio.Windows.Services.History;
using static Ixralio.Windows.Services.Glance;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Page, IRefreshable
{
    /// <summary>
    /// Let the user pick a file and open a new report card for it, titled after the file and dated today.
    /// </summary>
    private async void OnBrowseFile(object? sender, RoutedEventArgs args)
    {
        FileOpenPicker picker = new()
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            ViewMode = PickerViewMode.List
        };

        // These filters limit the picker to PDFs and common image types, and a FileOpenPicker
        // needs at least one filter before it can open.
        foreach (string filter in new[] { ".pdf", ".jpg", ".jpeg", ".png", ".webp", ".heic", ".bmp", ".gif" })
        {
            picker.FileTypeFilter.Add(filter);
        }

        // The picker is modal and native; it needs the window it runs from.
        MainWindow? window = ((App)Microsoft.UI.Xaml.Application.Current).Window;
        if (window is not null) { WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window)); }

        StorageFile? file = await picker.PickSingleFileAsync();
        // Cancelling the picker returns before any draft state changes.
        if (file is null) { return; }

        string title = Path.GetFileNameWithoutExtension(file.Name);
        // Clearing the report being edited before setting the new draft keeps only one of the two
        // active.
        editingReport = null;
        // Titles are cut to 120 characters, so a 150-character file name keeps its first 120.
        newReport = new ReportDraft { FileName = file.Name, Title = title.Length > 120 ? title[..120] : title, ReportDate = ReportsToday };
        SayReports(null);
        Render(false);
    }

    /// <summary>
    /// Ask the patient, by a message with a link, for the results of the tests still waiting on them.
    /// </summary>
    private async Task AskForResultsAsync(TestRequestRow test, int serverVisitId)
    {
        // Tests qualify only if they are not busy and their status is OPEN or TAKEN; an unknown
        // visit yields an empty list, so the method returns.
        List<TestRequestRow> waiting = (visitTests.GetValueOrDefault(serverVisitId)?.Tests ?? []).Where(each => !testsBusy.Contains(each.Id)).Where(each => each.Status is "OPEN" or "TAKEN").ToList();
        if (waiting.Count == 0) { return; }

        AppDialog dialog = new AppDialog()
        {
            XamlRoot = this.XamlRoot,
            Title = $"Ask {patient?.FullName ?? "the patient"} for the results?",
            Glyph = "\uE724",
            Content = $"They get a link by message to send a photo or PDF of {string.Join(", ", waiting.Select(each => each.Label))}.",
            PrimaryButtonText = "Send",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) { return; }

        string? message = null;
        // The lambda captures the server's reply in message, and every waiting test id is passed
        // along with the first one.
        await ChangeTestsAsync(serverVisitId, waiting[0].Id, async (api, patientId) => message = await api.AskForResultsAsync(patientId, serverVisitId, CancellationToken.None), waiting.Select(each => each.Id));
        // The result is recorded only when the server returned a message.
        if (message is not null) { testsSaid = new(serverVisitId, true, message); }
        if (tab == "records") { Render(false); }
    }
}
