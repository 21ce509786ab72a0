using Windows.Storage.Pickers;
using Ixralio.Core;
using Ixralio.Core.Data;
using Ixralio.Core.Security;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Ixralio.Windows.Pages;

/// <summary>The patient's chart.</summary>
public sealed partial class PatientPage : Page, IRefreshable
{
    /// <summary>Everything the summary needs.</summary>
    sealed partial record Record(
        Patient Patient,
        DateOnly Today,
        TimeZoneInfo Zone,
        string? Currency,
        List<Allergy> Allergies,
        List<ClinicalNote> Notes,
        List<Visit> Visits,
        List<Appointment> Appointments);

    /// <summary>An entry of the record that the search can match, and where it lives.</summary>
    internal sealed record Candidate(string Kind, string Title, string Where, Place Place, IReadOnlyList<string> Fields);

    internal sealed record RecordHit(Candidate Candidate, string Snippet);

    /// <summary>The patient and the list that the candidate helpers add to.</summary>
    struct CandidateScope
    {
        public string id;
        public List<Candidate> list;
    }

    /// <summary>A tab and the card or list entry inside it that an action meant to open or highlight.</summary>
    public sealed record Place(
        string PatientLocalId,
        string Tab,
        string? Item = null,
        string? Mark = null);

    /// <summary>The full blood count tests: key, label and unit.</summary>
    static readonly (string Key, string Label, string Unit)[] FbcTests =
    [
        ("platelets", "Platelets", "×10⁹/L"),
        ("pcv", "PCV", "%"),
        ("wbc", "WBC", "×10⁹/L"),
    ];

    /// <summary>The order in which the kinds of entries are listed.</summary>
    static readonly string[] KindOrder =
        ["visit", "prescription", "history", "allergy", "note", "appointment", "report", "message", "information"];

    static readonly Thickness HistoryRowPadding = new(0, 10, 0, 10);

    async void LogCall_Click(object sender, RoutedEventArgs e) => await LogCallAsync();

    /// <summary>
    /// Drops the time of day. The offset follows the value's Kind: Utc gives a zero offset, and
    /// Local or Unspecified gives the local zone's offset on that date.
    /// </summary>
    internal static DateTimeOffset AsOffset(DateTime day) => new DateTimeOffset(day.Date);

    void Record_Click(object sender, RoutedEventArgs e) =>
        ShellPage.Current?.Open(typeof(VisitPage), patientLocalId!);

    /// <summary>
    /// ToDateTime gives an Unspecified midnight, so the offset is the local zone's offset on that
    /// day.
    /// </summary>
    internal static DateTimeOffset AsOffset(DateOnly day) => new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue));

    void LabForm_Click(object sender, RoutedEventArgs e)
    {
        labEntryOpen = !labEntryOpen;
        // Clearing labSaid keeps an earlier message from showing when the form is toggled again.
        labSaid = null;
        // False means the scroll position is not kept, unlike the store-change re-render.
        Render(false);
    }

    /// <summary>The name of the group a test belongs to, for the card mark.</summary>
    internal static string GroupLabel(string key)
    {
        var test = LabCatalogue.Find(key);
        // A key the catalogue doesn't know is shown as "Custom". A known test's GroupId must be
        // listed in Groups, or First throws.
        return test is null ? "Custom" : LabCatalogue.Groups.First(group => group.Id == test.GroupId).Label;
    }

    /// <summary>The place a candidate points at.</summary>
    static Place Medical(string tab, string item, string mark, ref CandidateScope scope) =>
        new(scope.id, tab, item, mark);

    /// <summary>
    /// Every history candidate opens the overview tab's history list, with a mark of "history-"
    /// plus the card.
    /// </summary>
    static void Medical(string card, string label, string title, string[] fields, ref CandidateScope scope) =>
        scope.list.Add(new Candidate("history", title, $"Medical history · {label}",
            Medical("overview", "history", $"history-{card}", ref scope), fields));

    /// <summary>Re-renders the overview summary, keeping the scroll position, when it is in view.</summary>
    void HistoryStore_Changed() {
        if (tab == "overview" && overviewSection == "summary")
        {
            Render(true);
        }
    }


    /// <summary>Enables the header's back control when there is a view to go back to here or in the shell.</summary>
    void UpdateHistoryButtons()
    {
        // With no shell page, the shell side counts as unable to go back.
        HistoryBackButton.IsEnabled = viewHistory.Count > 0 || (ShellPage.Current?.CanGoBack ?? false);
    }

    /// <summary>A stored date in either shape: "YYYY-MM-DD" or "YYYY-MM-DDTHH:mm:ss".</summary>
    internal static DateOnly ParseStored(string date) => DateOnly.ParseExact(date[..10], "yyyy-MM-dd");

    /// <summary>
    /// Runs a sync read, giving null instead of a records problem or a missing link.
    /// </summary>
    internal static async Task<T?> ReadQuietly<T>(Func<Task<T>> read) where T : class
    {
        try
        {
            // Awaiting inside the try means failures from the running read are caught too, not
            // just failures thrown while starting it. Any other exception still reaches the
            // caller.
            return await read();
        }
        catch (Exception exception) when (exception is RecordsProblem or NotLinkedException)
        {
            return null;
        }
    }

    /// <summary>The number a row's disclosure header counts.</summary>
    internal static string Readings(int count) =>
        count != 1 ? $"{count} readings" : "1 reading";

    sealed class ReportDraft
    {
        /// <summary>
        /// The strings and list start empty rather than null. ReportDate starts at DateOnly's
        /// default until it is set.
        /// </summary>
        public DateOnly ReportDate;
        public string FileName = "";
        public string Title = "";
        public string Status = "";
        public List<string> Conditions = [];
        public string Note = "";
    }
}
