/*
 * Builds and keeps up the card where tests are requested for the prescription, and also deletes
 * patient reports and times the medicine dose check. BuildRequestTests makes the card's controls
 * once and keeps them in fields. The add, remove and set methods change requestedTests, then
 * redraw through ShowRequestedTests, which also redraws the chronic-care chips through
 * ShowDueTests. LoadCareDueAsync fills careDueTests from the server and redraws the same way.
 * ScheduleDoseCheck waits 600 ms after the last change, then ScheduleCheck waits 150 ms more and
 * runs CheckAsync unless CheckKey still matches the key of an answer already in.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage
{
    /// <summary>
    /// Delete one of the patient's reports once the doctor confirms it.
    /// </summary>
    private async Task DeleteReportAsync(PatientReport report, HyperlinkButton pressed)
    {
        // With no linked records the method returns at once, before any confirmation is shown.
        if (Records is not { } records) return;
        // A report with stored bytes gets the warning about the file; one with SizeBytes of zero
        // gets the message about the values read from it instead.
        var message = report.SizeBytes > 0
            ? "Delete “" + report.Title + "”? The stored file will be removed permanently."
            : "Delete “" + report.Title + "” and the values read from it?";
        if (!await ConfirmAsync("Delete this report?", "Delete", message, "Cancel")) return;
        // The pressed link is relabelled and disabled so it cannot send a second delete while the
        // server call runs.
        pressed.Content = "Deleting…";
        pressed.IsEnabled = false;
        try
        {
            await records.Api.DeleteReportAsync(records.Id, report.Id, default);
            // The local list is filtered only after the server call returns, so on a handled
            // failure reports keeps the entry; every entry with the same Id is dropped.
            reports = reports.Where(item => item.Id != report.Id).ToList();
            SayReports(null, false);
            // RecordsChanged runs only when the delete succeeded.
            RecordsChanged();
        }
        catch (RecordsProblem problem)
        {
            // Only these two exception types are shown to the doctor; any other one leaves this
            // method.
            SayReports(problem.Message, true);
        }
        catch (NotLinkedException)
        {
            SayReports("This PC is no longer linked to Ixralio.", true);
        }
        // Redraws the reports after success and after either handled failure alike.
        ShowReports();
    }

    private bool RequestsFull => requestedTests.Count >= RequestedTests.Max;
    /// <summary>
    /// Keys are compared ignoring case, so "FBC" and "fbc" count as the same test.
    /// </summary>
    private bool Requested(string key)
    {
        return requestedTests.Any(test =>
            string.Equals(test.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The card where the doctor searches for tests, picks common ones and
    /// sees the tests already asked for.
    /// </summary>
    private void BuildRequestTests()
    {
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        heading.Children.Add(new LucideIcon { Icon = "flask-conical", FontSize = 15, Foreground = Ui.Brush("#185791") });
        heading.Children.Add(new TextBlock
        {
            Text = "Tests to request",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#1E293B")
        });
        var title = new StackPanel { Spacing = 2 };
        title.Children.Add(heading);
        title.Children.Add(new TextBlock
        {
            Text = "They print on the prescription, and each is followed until its result is in.",
            FontSize = 12,
            Foreground = Ui.Brush("#64748B"),
            TextWrapping = TextWrapping.Wrap
        });

        // Kept in a field because ShowRequestedTests enables, disables and relabels it as the list
        // fills.
        requestFinder = new AutoSuggestBox
        {
            PlaceholderText = "Find a test, e.g. FBC or SGPT",
            QueryIcon = new SymbolIcon(Symbol.Find),
            FontSize = 14,
            Width = 288,
            MaxSuggestionListHeight = 360,
            UpdateTextOnSelect = false,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(requestFinder, "Find a test to request");
        requestFinder.TextChanged += (box, args) =>
        {
            // Only typing refreshes the suggestions, so setting box.Text in code, as
            // QuerySubmitted does, does not search again.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
            var found = RequestedTests.Find(box.Text);
            // An empty result gives null rather than an empty list.
            box.ItemsSource = found.Count == 0 ? null : found.Select(RequestOption).ToList();
        };
        requestFinder.QuerySubmitted += (box, args) =>
        {
            // A picked suggestion carries its key; typed text takes the best match.
            var key = args.ChosenSuggestion is FrameworkElement { Tag: string chosen }
                ? chosen
                : RequestedTests.Find(args.QueryText).FirstOrDefault().Item1;
            // When typed text matches nothing, FirstOrDefault gives the default tuple, whose key
            // is null, so nothing is added.
            if (key is null) return;
            // Because TextChanged ignores changes made in code, the suggestions are cleared by
            // hand on the next line.
            box.Text = "";
            box.ItemsSource = null;
            AddRequestedTest(key);
        };

        var top = new Grid { ColumnSpacing = 16 };
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(title);
        // The title stays in the first column and takes the spare width; the finder sits in the
        // Auto column on the right.
        Grid.SetColumn(requestFinder, 1);
        top.Children.Add(requestFinder);

        // Starts collapsed; ShowDueTests shows it only while some due test is not yet requested.
        requestDue = new WrapPanel
        {
            HorizontalSpacing = 6,
            VerticalSpacing = 6,
            Margin = new Thickness(0, 12, 0, 0),
            Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetName(requestDue, "Due for chronic care");
        requestQuick = new WrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6, Margin = new Thickness(0, 12, 0, 0) };
        AutomationProperties.SetName(requestQuick, "Common tests");
        requestChosen = new WrapPanel { HorizontalSpacing = 8, VerticalSpacing = 8, Margin = new Thickness(0, 12, 0, 0) };
        AutomationProperties.SetName(requestChosen, "Tests requested");
        requestNone = new TextBlock
        {
            Text = "No tests requested.",
            FontSize = 14,
            FontStyle = global::Windows.UI.Text.FontStyle.Italic,
            Foreground = Ui.Brush("#94A3B8"),
            Margin = new Thickness(0, 12, 0, 0)
        };

        var body = new StackPanel();
        body.Children.Add(top);
        body.Children.Add(requestDue);
        body.Children.Add(requestQuick);
        body.Children.Add(requestChosen);
        body.Children.Add(requestNone);
        TestsPanel.Children.Add(new Border { Style = Ui.Style("Card"), Padding = new Thickness(16), Child = body });
        // Fills the panels just made; ShowRequestedTests does nothing until requestQuick is set,
        // so this call has to come after the fields are assigned.
        ShowRequestedTests();
    }

    /// <summary>One suggestion under the search box; groups stand out.</summary>
    private FrameworkElement RequestOption((string Key, string Label, string Detail) option)
    {
        // Group keys are told apart by their "group:" prefix, matched with case.
        var group = option.Key.StartsWith("group:", StringComparison.Ordinal);
        var already = Requested(option.Key);
        // The key in Tag is what QuerySubmitted reads back when this suggestion is picked.
        var item = new StackPanel { Tag = option.Key, Padding = new Thickness(0, 3, 0, 4) };
        // An already requested option is dimmed but still listed; picking it reaches
        // AddRequestedTest, which ignores it.
        item.Opacity = already ? 0.5 : 1;
        item.Children.Add(new TextBlock
        {
            Text = option.Label + (already ? " · already requested" : ""),
            FontSize = 14,
            FontWeight = group ? FontWeights.SemiBold : FontWeights.Medium,
            Foreground = Ui.Brush(group ? "#1E40AF" : "#1E293B"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        item.Children.Add(new TextBlock
        {
            Text = option.Detail,
            FontSize = 12,
            Foreground = Ui.Brush("#64748B"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        AutomationProperties.SetName(item, option.Label + ", " + option.Detail + (already ? ", already requested" : ""));
        return item;
    }

    /// <summary>
    /// Put a test on the prescription, unless the list is full, it is already
    /// there or it is not a test the app knows.
    /// </summary>
    private void AddRequestedTest(string key)
    {
        // LabelFor returning null is how an unknown key is refused.
        if (RequestsFull || Requested(key) || RequestedTests.LabelFor(key) is not { } label) return;
        // Clean can return nothing or a test under a different key, so the result is checked again
        // before adding, which keeps a cleaned key from appearing twice.
        var cleaned = RequestedTests.Clean([new RequestedTest(key, label)]);
        if (cleaned.Count == 0 || Requested(cleaned[0].Key)) return;
        requestedTests.Add(cleaned[0]);
        ShowRequestedTests();
        // Progress is refreshed after each change to the list.
        ShowProgress();
    }

    private void RemoveRequestedTest(RequestedTest test)
    {
        requestedTests.Remove(test);
        ShowRequestedTests();
        ShowProgress();
    }

    /// <summary>
    /// Rebuild the request and the quick choices. A test already on the
    /// request is taken off the quick choices.
    /// </summary>
    private void ShowRequestedTests()
    {
        // Calls made before BuildRequestTests has run, such as from LoadCareDueAsync or
        // SetRequestedTests, draw nothing; the build draws the list later.
        if (requestQuick is null) return;
        var full = RequestsFull;
        requestFinder.IsEnabled = !full;
        requestFinder.PlaceholderText = full ? "Up to 20 tests" : "Find a test, e.g. FBC or SGPT";
        // The due-for-care row is redrawn first with the same full flag.
        ShowDueTests(full);

        requestQuick.Children.Clear();
        // A quick choice disappears once its test is requested and comes back when it is removed.
        foreach (var (key, label) in RequestedTests.Quick.Where(quick => !Requested(quick.Item1)))
        {
            var chip = VisitUi.PickChip(label, false, () => AddRequestedTest(key));
            // When the list is full the chips stay visible but cannot be pressed.
            chip.IsEnabled = !full;
            // The tooltip prefers the full label the app knows, falling back to the short quick
            // label.
            ToolTipService.SetToolTip(chip, RequestedTests.LabelFor(key) ?? label);
            AutomationProperties.SetName(chip, "Request " + (RequestedTests.LabelFor(key) ?? label));
            requestQuick.Children.Add(chip);
        }
        requestQuick.Visibility = requestQuick.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        requestChosen.Children.Clear();
        foreach (var test in requestedTests)
            requestChosen.Children.Add(RequestedChip(test));
        // Exactly one of the chosen panel and the "No tests requested." text is visible at a time.
        requestChosen.Visibility = requestedTests.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        requestNone.Visibility = requestedTests.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>One test asked for, with its name and a button to remove it.</summary>
    private Border RequestedChip(RequestedTest test)
    {
        var remove = new Button
        {
            Content = new LucideIcon { Icon = "x", FontSize = 12, Foreground = Ui.Brush("#1D4ED8") },
            Padding = new Thickness(3),
            MinWidth = 0,
            MinHeight = 0,
            Background = Ui.Brush("#00FFFFFF"),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(remove, "Remove " + test.Label);
        ToolTipService.SetToolTip(remove, "Remove " + test.Label);
        // The handler captures this test, so the button removes the item it was drawn for.
        remove.Click += (_, _) => RemoveRequestedTest(test);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        row.Children.Add(new TextBlock
        {
            Text = test.Label,
            FontSize = 14,
            FontWeight = FontWeights.Medium,
            Foreground = Ui.Brush("#1E3A8A"),
            VerticalAlignment = VerticalAlignment.Center
        });
        row.Children.Add(remove);
        return new Border
        {
            Background = Ui.Brush("#EFF6FF"),
            BorderBrush = Ui.Brush("#BFDBFE"),
            BorderThickness = new Thickness(Ui.Hair),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 3, 4, 3),
            Child = row
        };
    }

    /// <summary>
    /// The tests this patient's chronic conditions are due for and not yet
    /// asked for, each one tap away, and all of them at once when there are
    /// several.
    /// </summary>
    private void ShowDueTests(bool full)
    {
        requestDue.Children.Clear();
        // Due tests already on the request are left out, by the same case-insensitive key compare.
        var left = careDueTests.Where(test => !Requested(test.Item1)).ToList();
        requestDue.Visibility = left.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // With nothing left the panel is emptied and collapsed, and no caption is drawn.
        if (left.Count == 0) return;

        var caption = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 2, 0)
        };
        caption.Children.Add(Glance.Icon("heart-pulse", 13, "#0F766E"));
        caption.Children.Add(new TextBlock
        {
            Text = "Due for chronic care:",
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#475569")
        });
        requestDue.Children.Add(caption);

        foreach (var (key, label, overdue) in left)
        {
            // Overdue tests get amber colours, tests merely due get teal.
            var (back, ink, edge) = overdue
                ? ("#FFFBEB", "#78350F", "#FDE68A")
                : ("#F0FDFA", "#134E4A", "#99F6E4");
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            content.Children.Add(Glance.Icon("plus", 12, ink));
            content.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush(ink)
            });
            if (overdue)
                content.Children.Add(new TextBlock { Text = "· overdue", FontSize = 12.5, Foreground = Ui.Brush(ink) });
            var act = new Button
            {
                Content = content,
                Background = Ui.Brush(back),
                BorderBrush = Ui.Brush(edge),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(10, 3, 11, 4),
                IsEnabled = !full
            };
            ToolTipService.SetToolTip(act, label + ": " + (overdue ? "overdue" : "due"));
            AutomationProperties.SetName(act, $"Request {label}, {(overdue ? "overdue" : "due")} for chronic care");
            act.Click += (_, _) => AddRequestedTest(key);
            requestDue.Children.Add(act);
        }

        // The "Ask for all" link appears only for two or more due tests.
        if (left.Count > 1)
        {
            var all = new HyperlinkButton
            {
                Content = $"Ask for all {left.Count}",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(6, 2, 6, 2),
                IsEnabled = !full
            };
            all.Click += (_, _) =>
            {
                // The list was captured when the chips were drawn; each add redraws the panel, but
                // the loop keeps going, and once the request is full AddRequestedTest silently
                // skips the rest.
                foreach (var test in left)
                    AddRequestedTest(test.Item1);
            };
            requestDue.Children.Add(all);
        }
    }

    /// <summary>
    /// Pick up from the server the tests this patient's chronic care is due
    /// for, when the server offers that.
    /// </summary>
    private async Task LoadCareDueAsync()
    {
        // Nothing is loaded while editing is set or when the visit has no linked records.
        if (editing is not null || Records is not { } records) return;
        try
        {
            // Returns, leaving careDueTests as it was, when the store says the server does not
            // take "care".
            if (!await App.Data(store => store.ServerTakes("care"))) return;
            var care = await records.Api.GetCareAsync(records.Id, default);
            // Keeps only due checks whose request key the app knows; a check is overdue only when
            // its State is exactly "overdue".
            careDueTests = care.Checks
                .Where(check => check.Due && check.RequestKey is not null &&
                                RequestedTests.LabelFor(check.RequestKey) is not null)
                .Select(check => (
                    Key: check.RequestKey!,
                    Label: check.Label,
                    Overdue: check.State == "overdue"))
                .ToList();
            ShowRequestedTests();
        }
        catch (Exception error) when (
            error is RecordsProblem or NotLinkedException)
        {
            // The chips wait until there is something for them to match.
        }
    }

    private void SetRequestedTests(IEnumerable<RequestedTest> tests)
    {
        requestedTests.Clear();
        // The incoming tests replace the current list wholesale and pass through Clean first.
        requestedTests.AddRange(RequestedTests.Clean(tests));
        ShowRequestedTests();
    }

    // Identifies the medicines and doses worth checking. Weight is included
    // because the limits are per kg: the same medicine and dose can stop
    // passing the check when the weight is corrected, not the medicine.
    private string CheckKey()
    {
        // Each checked row becomes "id=settled;dose;frequency;route", rows are joined with "|" and
        // the weight is added last; trimming and lower-casing mean a change of spaces or case
        // alone does not change the key.
        var rows = string.Join("|", CheckedRows()
            .Select(row => $"{row.CheckId}={row.Settled.ToLowerInvariant()};{row.Dose.Text.Trim()};{row.Frequency.Text.Trim()};{row.RouteValue}"));
        return rows
            + $"|weight={Core.Safety.DoseCheck.ReadWeightKg(weightBox?.Text)}";
    }

    // The dose on this medicine's labels when they agree on exactly one:
    // what the check reads against the number the doctor has typed.
    private string StockStrength(string medicine)
    {
        // A blank medicine name gives an empty strength without searching the stock.
        if (medicine.Trim() == "") return "";
        // Stock items match by VisitText.Key on both names and blank dosages are skipped; for
        // example labels of "500 mg" and "500 mg" give "500 mg", while "250 mg" and "500 mg" give
        // "".
        var strengths = stock
            .Where(item => item.Dosage.Trim() != ""
                && VisitText.Key(item.Medication) == VisitText.Key(medicine))
            .Select(item => item.Dosage.Trim())
            .Distinct()
            .ToList();
        return strengths.Count == 1 ? strengths[0] : "";
    }

    private void ScheduleDoseCheck()
    {
        // The timer is made once and reused for every later call.
        if (doseCheckTimer is null)
        {
            doseCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            doseCheckTimer.Tick += (_, _) =>
            {
                // Stopping inside Tick makes the timer fire once per burst instead of every 600
                // ms.
                doseCheckTimer.Stop();
                // No check starts while the status is idle, nor when the key still matches the
                // last checked one.
                if (checkStatus != "idle" && CheckKey() != checkedKey)
                    ScheduleCheck();
            };
        }
        // Restarting on each call pushes the 600 ms wait back, so steady typing delays the check
        // until a pause.
        doseCheckTimer.Stop();
        doseCheckTimer.Start();
    }

    private async void ScheduleCheck(bool immediate = false)
    {
        // Any earlier wait is cancelled, and the new source is stored before awaiting, so a later
        // call cancels this one in turn.
        pendingCheck?.Cancel();
        var pending = pendingCheck = new System.Threading.CancellationTokenSource();
        if (CheckedRows().Count == 0)
        {
            // Nothing left to check, nothing to wait for either. Anything already
            // waiting would otherwise put back an answer for medicines the visit
            // no longer has.
            checkRun++;                       // stop any check already asking
            checkStatus = "idle";
            checkResult = null;
            checkedKey = "";
            ShowSafety();
            return;
        }
        // A short pause, so that a burst of changes is checked once.
        try { await Task.Delay(150, pending.Token); }
        catch (TaskCanceledException) { return; }
        // An answer already in for these same medicines stands.
        if (!immediate && checkStatus == "ready" && checkedKey == CheckKey()) return;
        // Reached when immediate is set, the status is not ready, or the key has changed since the
        // last answer.
        await CheckAsync();
    }
}
