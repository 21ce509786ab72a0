/*
 * Holds the page's per-person state and builds two of its cards: the logged phone calls and the
 * care register's checks. Calls are fetched only once callsTaken is set, and care only when the
 * local store says the server takes "care"; both readers turn a RecordsProblem or
 * NotLinkedException into null, so the card just has nothing to show. The card and row builders
 * read the busy fields (callBusy, careBusy) to disable their buttons, so one change runs at a
 * time. ChangeCareAsync sets careBusy, redraws, runs the change, re-reads care, and then redraws
 * again if the overview tab is showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

using global::Windows.ApplicationModel.DataTransfer;
using global::Windows.Storage.Streams;

namespace Ixralio.Windows.Pages;

/// <summary>
///  The record of one person on one page: among the rest, the phone calls logged with her and the
///  clinic's care checks that are due, each of which can be marked here.
/// </summary>
public sealed partial class PatientPage : Page, IRefreshable
{
    /// <summary>
    /// Gates ReadCallsAsync: while this is false no request is sent and the calls stay null.
    /// </summary>
    private bool callsTaken;
    /// <summary>
    /// Null means not read or the read failed, and an empty list means none logged; CallsHint takes
    /// the first entry as the latest call.
    /// </summary>
    private List<PhoneCall>? calls;
    private string? callsNote;
    private string? callsSaid;
    /// <summary>
    /// Any non-null value disables the delete button on every call card, not just the card being
    /// deleted.
    /// </summary>
    private int? callBusy;
    private PatientCare? care;
    /// <summary>
    /// Message from the last failed care change; ChangeCareAsync clears it when a new change
    /// starts.
    /// </summary>
    private string? careSaid;
    /// <summary>
    /// Item of the check being changed; while set, ChangeCareAsync refuses to start another change
    /// and the matching row's buttons are disabled.
    /// </summary>
    private string? careBusy;
    private DengueWatch? dengue;
    private (string Item, bool Done)? dengueSaid;
    private string? dengueBusy;
    private ReportDraft? newReport;
    private (int ReportId, ReportDraft Draft)? editingReport;
    private bool labEntryOpen;
    private string? labGroupId;
    private DateOnly? labMeasuredOn;
    private readonly Dictionary<string, (string Value, string Unit)> labDrafts = [];
    private readonly List<(string Test, string Value, string Unit)> labCustom = [];
    private string? labSaid;
    private bool labBusy;
    private readonly HashSet<int> labRemoving = [];
    private readonly Dictionary<string, FrameworkElement> marks = [];
    private string? pendingMark;
    private DateTimeOffset pendingMarkAt;
    private string? flashingMark;
    private DateTimeOffset flashingUntil;
    private string? placedAppointment;
    private readonly SearchResults recordResults = new(384);
    private readonly TextBlock recordFoot = new() { FontSize = 12.5, Foreground = Ui.Brush("#64748B"), Margin = new Thickness(16, 3, 16, 7), TextWrapping = TextWrapping.Wrap };
    private Border? recordPanel;
    private (string Query, bool Wanted, bool Complete)? recordSearched;
    private const int PerKind = 6;
    private readonly Dictionary<int, VisitTestRequests> visitTests = [];
    private string? testsCannotMessage;
    private readonly HashSet<int> testsTried = [];
    private readonly HashSet<int> testsBusy = [];
    private (int VisitId, bool Worked, string Text)? testsSaid;

    private string? patientLocalId;
    private Patient? patient;
    private Record? record;
    private bool counterInUse;
    private bool stockpileInUse;
    /// <summary>Which section of the page is shown.</summary>
    private string tab = "overview", overviewSection = "summary";
    internal string? appointmentGroup;
    private string? visitId, noteId;
    private bool trendsAsTable;
    private int trendColumnsShown;
    private readonly PatientSummaryPanel summaryPanel;
    private MedicalHistoryEditor? historyEditor;
    private bool historyJustAdded;
    private List<RecordAlert>? serverAlerts;
    private bool alertsExpanded;
    private readonly List<ViewState> viewHistory = [];
    private ViewState? shownState;
    private bool steppingBack;
    private string? shownTab, shownView;



    private List<PatientReport>? profileReports;
    private List<LabValue>? profileLabValues;
    private string? profileReportsNote;
    private string? profileReportsSaid;
    private readonly HashSet<int> profileReportsBusy = [];
    private bool profileReportsSaidWell;
    private PatientThread? thread;



    private string? threadNote;
    private string? threadSaid;
    private readonly HashSet<int> threadBusy = [];
    private readonly Dictionary<int, string?> replyNotes = [];


    private ReportScanner? profileScanner;
    private UIElement? scannerFrame;
    private List<string>? listedConditions;
    private string? vitalShown;
    private string? historyShown;
    private PapersReader? papersReader;
    private UIElement? papersFrame;
    private bool? serverReadsPapers;
    private int historyColumnsShown;

    /// <summary>The calls card's hint: none logged, or the day of the latest call.</summary>
    private string? CallsHint => calls is null ? null : calls.Count == 0 ? "None logged" : "Last on " + calls[0].Day;

    /// <summary>
    /// Returns null rather than throwing, both before calls are taken in and when the API fails
    /// with a RecordsProblem or NotLinkedException; any other exception still propagates.
    /// </summary>
    private async Task<List<PhoneCall>?> ReadCallsAsync(RecordsApi api, int serverId)
    {
        if (!callsTaken)
            return null;
        try
        {
            // CancellationToken.None means the request runs to the end even if the page moves on.
            return await api.GetCallsAsync(serverId, CancellationToken.None);
        }
        catch (Exception e) when (e is RecordsProblem or NotLinkedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The text takes the star column and the delete button sits in the auto-width column 1; the
    /// button is enabled only when online and while no call is being deleted.
    /// </summary>
    private Border CallCard(PhoneCall call, bool online)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var words = new StackPanel { Spacing = 5 };
        var title = new TextBlock { Style = Ui.Style("RowTitle"), FontSize = 14.5, TextWrapping = TextWrapping.Wrap };
        title.Inlines.Add(new Run { Text = call.Heading });
        title.Inlines.Add(new Run { Text = " · " + call.When, FontWeight = FontWeights.Normal, Foreground = Ui.Brush("#5B6F86") });
        words.Children.Add(title);
        // The "Said:" line appears only when Reported has a value, while "Advised:" is always
        // shown.
        if (call.Reported is { } reported)
            words.Children.Add(CallLine("Said: ", reported, "#334155"));
        words.Children.Add(CallLine("Advised: ", call.Advice, "#0F172A"));
        words.Children.Add(new TextBlock
        {
            Text = "Logged by " + call.LoggedByName + " from " + call.From,
            FontSize = 12.5,
            Foreground = Ui.Brush("#5B6F86"),
            Margin = new Thickness(0, 3, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        grid.Children.Add(words);

        var delete = new Button
        {
            Content = Glance.Icon("trash-2", 15, "#64748B"),
            Padding = new Thickness(7),
            VerticalAlignment = VerticalAlignment.Top,
            Background = Ui.Brush("#00FFFFFF"),
            BorderBrush = Ui.Brush("#00FFFFFF"),
            IsEnabled = online && callBusy is null,
        };
        // The call's time goes into the accessible name so screen readers can tell the delete
        // buttons apart.
        AutomationProperties.SetName(delete, "Delete the call of " + call.When);
        ToolTipService.SetToolTip(delete, "Delete this call");
        // The handler captures this card's call, so each button deletes only its own entry.
        delete.Click += async (_, _) => await DeleteCallAsync(call);
        Grid.SetColumn(delete, 1);
        grid.Children.Add(delete);

        return new Border { Style = Ui.Style("Card"), Padding = new Thickness(16, 13, 10, 14), Child = grid };
    }

    /// <summary>
    /// A semibold grey label run followed by the text in the given colour; selection is on so the
    /// text can be copied.
    /// </summary>
    private static TextBlock CallLine(string label, string text, string colour)
    {
        var line = new TextBlock { FontSize = 14, Foreground = Ui.Brush(colour), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        line.Inlines.Add(new Run { Text = label, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#5B6F86") });
        line.Inlines.Add(new Run { Text = text });
        return line;
    }

    private static StackPanel CallWords(string icon, string text) =>
        new() { Orientation = Orientation.Horizontal, Spacing = 7, Children = { Glance.Icon(icon, 14, null), new TextBlock { Text = text } } };

    /// <summary>True when the person is under at least one condition the clinic's care register follows.</summary>
    private bool HasCare => care?.Conditions is { Count: > 0 };

    /// <summary>How many checks are due.</summary>
    private int CareDueCount => care?.Checks.Count(check => check.Due) ?? 0;

    /// <summary>The care card's hint, in words.</summary>
    private string CareHint
    {
        get
        {
            // CareDueCount is 0 while care is null, so before care is read the hint reads "Nothing
            // due"; with 3 due checks it reads "3 checks due".
            var due = CareDueCount;
            return due switch
            {
                0 => "Nothing due",
                1 => "1 check due",
                _ => $"{due} checks due",
            };
        }
    }

    /// <summary>
    /// The store check sits inside the try, so a matching exception from it also yields null; when
    /// the server does not take "care", no API call is made.
    /// </summary>
    private async Task<PatientCare?> ReadCareAsync(RecordsApi api, int serverId)
    {
        try
        {
            if (!await App.Data<bool>(store => store.ServerTakes("care")))
                return null;
            return await api.GetCareAsync(serverId, CancellationToken.None);
        }
        catch (Exception e) when (e is RecordsProblem or NotLinkedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Three columns by two rows: icon, words and badge on row 0, and the mark actions on row 1
    /// spanning columns 1 and 2 so they sit under the words and badge.
    /// </summary>
    private FrameworkElement CareRow(CareCheck check, bool online, bool last)
    {
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Any state not listed, including "ok", gets the green check icon and the "good" tone.
        var (icon, colour, tone) = check.State switch
        {
            "overdue" => ("circle-alert", "#D97706", "warn"),
            "due" => ("clock", "#0D9488", "info"),
            "requested" => ("flask-conical", "#2563EB", "info"),
            _ => ("circle-check", "#059669", "good"),
        };
        grid.Children.Add(new Border { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0), Child = Glance.Icon(icon, 18, colour) });

        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock { Text = check.Label, Style = Ui.Style("RowTitle"), FontSize = 14.5, TextWrapping = TextWrapping.Wrap });
        words.Children.Add(new TextBlock { Text = check.Every + " · " + check.LastText, FontSize = 13, Foreground = Ui.Brush("#5B6F86"), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);

        var badge = Glance.Badge(check.StateText, tone, null, null);
        badge.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(badge, 2);
        grid.Children.Add(badge);

        // Only the row whose Item matches careBusy counts as busy, yet ChangeCareAsync still
        // ignores clicks on any row while a change runs.
        var busy = careBusy == check.Item;
        var actions = new WrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6, Margin = new Thickness(0, 8, 0, 0) };
        AutomationProperties.SetName(actions, check.Label + ": mark");
        // A check marked today shows only an undo link; if it lacks a MarkId it falls through to
        // the mark buttons below.
        if (check.MarkedToday && check.MarkId is int markId)
        {
            var undo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            undo.Children.Add(Glance.Icon("undo-2", 13, null));
            // For a LastHow of "ELSEWHERE" this reads "Undo done elsewhere"; an unknown code gives
            // "Undo mark".
            undo.Children.Add(new TextBlock { Text = "Undo " + MarkWords(check.LastHow).ToLowerInvariant(), FontSize = 13.5, FontWeight = FontWeights.SemiBold });
            var undoButton = new HyperlinkButton
            {
                Content = undo,
                Padding = new Thickness(6, 3, 6, 3),
                Margin = new Thickness(-6, 0, 0, 0),
                IsEnabled = online && !busy,
            };
            AutomationProperties.SetName(undoButton, check.Label + ": undo " + MarkWords(check.LastHow).ToLowerInvariant());
            undoButton.Click += async (_, _) => await UndoCareMarkAsync(check, markId);
            actions.Children.Add(undoButton);
        }
        else if (check.State != "ok")
        {
            // "Done" is offered only for exam checks, while "Done elsewhere" and "Not needed" are
            // offered for every row that is not ok.
            if (check.Exam)
                actions.Children.Add(CareMarkButton(check, "Done", "DONE", true, online, busy));
            actions.Children.Add(CareMarkButton(check, "Done elsewhere", "ELSEWHERE", false, online, busy));
            actions.Children.Add(CareMarkButton(check, "Not needed", "NOT_NEEDED", false, online, busy));
        }
        // The second row is added only when it has buttons, so rows with no actions stay one line
        // tall.
        if (actions.Children.Count > 0)
        {
            Grid.SetRow(actions, 1);
            Grid.SetColumn(actions, 1);
            Grid.SetColumnSpan(actions, 2);
            grid.Children.Add(actions);
        }

        // The last row drops its bottom hairline so the list does not end on a divider.
        return new Border
        {
            Padding = new Thickness(18, 13, 16, 13),
            Child = grid,
            BorderBrush = Ui.Brush("#E8EEF5"),
            BorderThickness = last ? new Thickness(0) : new Thickness(0, 0, 0, Ui.Hair),
        };
    }

    /// <summary>
    /// Maps a stored mark code to its button words, with "Mark" as the fallback for any other code.
    /// </summary>
    private static string MarkWords(string how) => how switch
    {
        "DONE" => "Done",
        "ELSEWHERE" => "Done elsewhere",
        "NOT_NEEDED" => "Not needed",
        _ => "Mark",
    };

    private async Task ChangeCareAsync(string item, Func<RecordsApi, Task> change)
    {
        // A second change started while one is busy, or with no connection, is dropped rather than
        // queued.
        if (Connection is not { } connection || careBusy != null)
            return;
        careBusy = item;
        careSaid = null;
        // Redrawing before the await shows the busy state and disabled buttons while the change
        // runs.
        Render(false);
        try
        {
            await change(connection.Api);
            CareChips.Forget();
            // Care is read again from the server instead of being patched locally, so the rows
            // show the server's view after the change.
            var fresh = await ReadCareAsync(connection.Api, connection.ServerId);
            // The person shown may have changed during the awaits, so the fresh care is kept only
            // if it is still the same server id; a null read keeps the old care.
            if (fresh != null && patient?.ServerId == connection.ServerId)
                care = fresh;
        }
        catch (Exception e) when (e is RecordsProblem or NotLinkedException)
        {
            // Only these two exception kinds become a shown message; others propagate once the
            // finally block has run.
            careSaid = e.Message;
        }
        finally
        {
            // Cleared in finally so a failed change does not leave the care buttons disabled; the
            // redraw happens only if the overview tab is still showing.
            careBusy = null;
            if (tab == "overview")
                Render(false);
        }
    }
}
