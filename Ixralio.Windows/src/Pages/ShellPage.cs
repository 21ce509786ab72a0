#pragma warning disable CS1591

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Ixralio.Windows.Services;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Windows.System;

namespace Ixralio.Windows.Pages;

// The search arrives after a breath, the way a question does. While the
// turn is reading the records, the box says so plainly — a sign that the
// read failed reads as "no results", which is the lie this page never
// tells.
public sealed partial class ShellPage
{
    public static ShellPage Current { get; private set; }

    /// <summary>
    /// This is true only once the frame's content is a loaded element.
    /// </summary>
    public bool PageReady => ContentFrame.Content is FrameworkElement { IsLoaded: true };

    private KeyboardAccelerator SearchShortcut(VirtualKey key, VirtualKeyModifiers modifiers)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += (_, args) =>
        {
            if (XamlRoot is null || Guide.Visibility == Visibility.Visible) return;
            if (!SearchKeys.Free(XamlRoot, this)) return;
            // A bare key while another box is being typed in stays that
            // box's own.
            if (modifiers == VirtualKeyModifiers.None && SearchKeys.IsTyping(XamlRoot)
                && SearchLayer.Visibility != Visibility.Visible) return;
            // A bare key while the search is already open just types into it.
            if (modifiers == VirtualKeyModifiers.None && SearchLayer.Visibility == Visibility.Visible) return;
            // The key is claimed only when the search actually opens.
            args.Handled = true;
            OpenSearch();
        };
        return accelerator;
    }

    private void OpenSearch()
    {
        if (SearchLayer.Visibility != Visibility.Visible)
        {
            // Each open is a deliberate act with its own answer; nothing
            // from the last one lingers to be mistaken for this one.
            var focused = Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(XamlRoot) as UIElement;
            focusBeforeSearch = focused;
            // Clearing the last answer here means the first redraw shows no stale results.
            searchAnswer = null;
            SearchBox.Text = "";
            ShowSearchResults();
            // The top margin is 12% of the page height but never under 64; e.g. a height of 800
            // gives 96.
            SearchRise.Margin = new Thickness(16, Math.Max(64, ActualHeight * 0.12), 16, 16);
            // The panel width is the page width less 32, kept between 320 and 640; e.g. a width of
            // 500 gives 468.
            SearchPanel.Width = Math.Min(640, Math.Max(320, ActualWidth - 32));
            SearchLayer.Visibility = Visibility.Visible;
            Motion.FadeIn(SearchBackdrop);
            Motion.Rise(SearchRise);
        }
        // Focus and selection run on a later dispatcher turn, after the layer is shown. They also
        // run when the box is already open, so the shortcut reselects what was typed.
        DispatcherQueue.TryEnqueue(() =>
        {
            SearchBox.Focus(FocusState.Programmatic);
            SearchBox.SelectAll();
        });
    }

    private void CloseSearch(bool restoreFocus)
    {
        if (SearchLayer.Visibility != Visibility.Visible) return;
        SearchLayer.Visibility = Visibility.Collapsed;
        searchTimer?.Stop();
        // Closing also moves the turn on, so a search still in flight when the box closes is
        // discarded when it returns.
        searchTurn++;
        searchAiCancel?.Cancel();
        SearchLoading.Visibility = Visibility.Collapsed;
        SearchBox.Text = "";
        searchAnswer = null;
        searchAi = null;
        searchEdited = null; searchAiReadings.Clear();
        // Focus goes back only to an element still in a visual tree.
        if (restoreFocus && focusBeforeSearch is { XamlRoot: not null } element)
        {
            element.Focus(FocusState.Programmatic);
        }
        focusBeforeSearch = null;
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            CloseSearch(restoreFocus: true);
            return;
        }
        var shift = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
            .HasFlag(global::Windows.UI.Core.CoreVirtualKeyStates.Down);
        // Keys are marked handled only when the results list used them, so other keys still reach
        // the text box.
        if (searchResults?.Key(e.Key, shift) == true)
        {
            e.Handled = true;
        }
    }

    private void SearchBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        // Every stroke starts a new question, and a question not yet
        // answered is not a search just made: another stroke means the
        // first search is already wrong. searchAi does not clear here;
        // an AI reading whose query no longer matches the box is not shown.
        var query = SearchBox.Text.Trim();
        // Each keystroke takes a new turn number, which the timer tick captures. Only the tick
        // whose turn is still current may publish its answer.
        var turn = ++searchTurn;
        searchTimer?.Stop();
        searchAiCancel?.Cancel();
        // Below two characters, or with no database open, nothing is searched and the wait
        // indicator is hidden.
        if (query.Length < 2 || AppServices.Current.Database is not { } database)
        {
            SearchLoading.Visibility = Visibility.Collapsed;
            ShowSearchResults();
            return;
        }
        SearchLoading.Visibility = Visibility.Visible;
        ShowSearchResults();
        // Nothing is searched a letter at a time: each stroke restarts the
        // wait, so a burst of typing costs one search, and the firm words
        // of a question that has paused get theirs.
        searchTimer = DispatcherQueue.CreateTimer();
        // A one-shot 160 ms wait. The timer is recreated on each keystroke, so only the last pause
        // fires a search.
        searchTimer.Interval = TimeSpan.FromMilliseconds(160);
        searchTimer.IsRepeating = false;
        searchTimer.Tick += async (_, _) =>
        {
            SearchAnswer answer;
            try
            {
                answer = await App.Data(store =>
                {
                    var hits = new ClinicSearch(database, store).Find(query);
                    // Read returns no filter for a query that isn't about dates or readings, and
                    // then Smart stays null.
                    var filter = SmartSearch.Read(query, store.Today);
                    return new SearchAnswer(query, hits, false,
                        filter is { } ? SmartSearch.Find(database, store, filter) : null);
                });
            }
            catch (Exception ex) when (ex is System.Data.Common.DbException or InvalidOperationException)
            {
                // A failed read becomes an answer with no hits and Failed set. The footer then
                // says the records couldn't be searched, never that nothing matched.
                answer = new SearchAnswer(query, [], true, null);
            }
            // The search awaited the records, so this turn may be stale by now. Another keystroke
            // or a close has moved searchTurn on, and a late answer is dropped rather than shown
            // against a different query.
            if (turn != searchTurn) return;
            searchAnswer = answer;
            SearchLoading.Visibility = Visibility.Collapsed;
            ShowSearchResults();
            // The AI is only asked about answers that actually read the records; a failed search
            // gets no AI reading.
            if (!answer.Failed) AskAiIfWorthIt(answer, turn);
        };
        searchTimer.Start();
    }

    private async void RemoveSearchTag(string key)
    {
        var query = SearchBox.Text.Trim();
        SearchBox.Focus(FocusState.Programmatic);
        if (ShownVisits(query) is not { } smart || AppServices.Current.Database is not { } database) return;
        var filter = SmartSearch.Without(smart.Filter, key);
        // Removing the last fact leaves nothing to search. The edit is stored with a null result
        // instead of running an empty filter.
        if (SmartSearch.IsEmpty(filter))
        {
            searchEdited = (query, null);
            ShowSearchResults();
            return;
        }
        // This is set before redrawing so the count is replaced by a ring while the rerun reads.
        searchEditing = true;
        ShowSearchResults();
        try
        {
            var found = await App.Data(store => SmartSearch.Find(database, store, filter, smart.Ai));
            // The edit is keyed to the query it was made for, so typing anything else makes it
            // stop applying.
            searchEdited = (query, found);
        }
        catch (Exception ex) when (ex is System.Data.Common.DbException or InvalidOperationException) { }
        finally
        {
            searchEditing = false;
        }
        // The box may have been closed while the rerun was reading; redrawing then is skipped.
        if (SearchLayer.Visibility == Visibility.Visible) ShowSearchResults();
    }

    // The smart read on screen: a correction by hand wins, then the AI read
    // once it is done, and otherwise the plain search's own answer.
    private SmartSearchResult? ShownVisits(string query)
    {
        var answer = searchAnswer;
        // The smart read applies only while the box still holds the query it answered.
        if (answer is null || answer.Query != query) return null;
        // A correction by hand wins even when its result is null. Removing every chip hides the
        // visits section instead of falling back to the AI or plain read.
        if (searchEdited is (var meant, var found) && meant == query) return found;
        return searchAi is { Status: "Done", Smart: { } smart } && searchAi.Query == query
            ? smart : answer.Smart;
    }

    private void ShowSearchResults()
    {
        if (searchResults is null) return;
        var query = SearchBox.Text.Trim();
        // While the turn is still reading, no "nothing here" is shown — the
        // wait shows in the box. An answer that has failed says what
        // failed; it never claims it found nothing.
        var answered = query.Length >= 2 && searchAnswer is { } current && current.Query == query;
        // The AI reading is used only if it belongs to the same query as the current answer.
        var ai = answered && searchAi is { } read && read.Query == query ? read : null;
        var visits = ShownVisits(query);
        var entries = new List<SearchResults.Entry>();
        if (visits is not null)
            entries.AddRange(visits.Hits.Select(FoundVisit));
        if (answered)
            entries.AddRange(searchAnswer!.Hits.Select(Found));
        var lowered = query.ToLowerInvariant();
        // An empty query lists every place. A one-letter query searches no records but still
        // filters places.
        entries.AddRange(Places()
            .Where(place => lowered == "" || (place.Title + " " + place.Subtitle)
                .Contains(lowered, StringComparison.OrdinalIgnoreCase)));
        var footer = new StackPanel();
        if (query.Length < 2)
        {
            footer.Children.Add(new TextBlock
            {
                Text = "Find visits by date or reading: “before 3 March”, “high BP last month”, “pallor in 2025”.",
                FontSize = 12,
                Foreground = Ui.Brush("#8AA0BA"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(10, 8, 10, 2)
            });
        }
        if (visits is not null)
            footer.Children.Add(VisitsRead(visits));
        if (ai is { Status: "Reading" })
        {
            var reading = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9,
                Padding = new Thickness(12, 13, 12, 13)
            };
            reading.Children.Add(new LoadingDots { Size = 5, VerticalAlignment = VerticalAlignment.Center });
            reading.Children.Add(new TextBlock
            {
                Text = "Reading what you're looking for…",
                FontSize = 14,
                Foreground = Ui.Brush("#64748B"),
                VerticalAlignment = VerticalAlignment.Center
            });
            footer.Children.Add(reading);
        }
        // The standing message appears only when nothing at all is listed, not even a matching
        // place.
        if (answered && visits is null && entries.Count == 0)
        {
            // While the AI is still reading, no verdict is given yet; the reading row says so
            // instead.
            if (ai is not { Status: "Reading" })
            {
                var standing = new StackPanel
                {
                    Margin = new Thickness(10, 12, 10, 8),
                    Spacing = 5
                };
                standing.Children.Add(new TextBlock
                {
                    Text = searchAnswer.Failed
                        ? "The records couldn't be searched just now. Try again in a moment."
                        : ai?.Status == "Done"
                            ? $"Couldn't tell what to look for in “{query}”. Try words like “visits before 3 March” or “high blood pressure”."
                            : $"No patients, appointments, visits, notes or medicines match “{query}”.",
                    FontSize = 14,
                    Foreground = Ui.Brush("#64748B"),
                    TextWrapping = TextWrapping.Wrap
                });
                // When the AI failed and gave a reason, that reason is shown under the message.
                if (ai is { Status: "Failed", Message: { } why })
                    standing.Children.Add(new TextBlock
                    {
                        Text = why,
                        FontSize = 12,
                        Foreground = Ui.Brush("#94A3B8"),
                        TextWrapping = TextWrapping.Wrap
                    });
                footer.Children.Add(standing);
            }
        }
        // The footer is passed only when it holds something.
        searchResults.Show(entries, SearchText.Words(query), null, footer.Children.Count > 0 ? footer : null);
    }

    // The visits read plainly as what was asked, each fact its own
    // crossable chip; crossing one off reruns the search without it. While
    // a removal is still asking the records, the count is replaced by a
    // ring, so the wait shows in the list and never as a confident count.
    private UIElement VisitsRead(SmartSearchResult smart)
    {
        var outer = new StackPanel
        {
            Margin = new Thickness(10, 8, 10, 4),
            Spacing = 7
        };
        var chips = new WrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
        if (smart.Ai)
        {
            // Said once, as the chips' sender: the AI read the words, never a
            // record, and the chips below say how it read them.
            var stated = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(0, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            stated.Children.Add(new LucideIcon
            {
                Icon = "sparkles",
                FontSize = 11,
                Foreground = Ui.Brush("#7A5BD0"),
                VerticalAlignment = VerticalAlignment.Center
            });
            stated.Children.Add(new TextBlock
            {
                Text = "Read by AI",
                FontSize = 11.5,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Ui.Brush("#7A5BD0"),
                VerticalAlignment = VerticalAlignment.Center
            });
            ToolTipService.SetToolTip(stated,
                "The AI read your search. Only your words were sent, never a record.");
            chips.Children.Add(stated);
        }
        foreach (var chip in smart.Chips)
        {
            var body = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            body.Children.Add(new TextBlock
            {
                Text = chip.Label,
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                Foreground = Ui.Brush("#1D4F88"),
                VerticalAlignment = VerticalAlignment.Center
            });
            var remove = new Button
            {
                Style = Ui.Style("GhostIconButton"),
                Width = 18, Height = 18, MinWidth = 0, MinHeight = 0,
                CornerRadius = new CornerRadius(3),
                IsTabStop = false, AllowFocusOnInteraction = false,
                VerticalAlignment = VerticalAlignment.Center,
                Content = new LucideIcon { Icon = "x", FontSize = 11, Foreground = Ui.Brush("#7193BB") }
            };
            ToolTipService.SetToolTip(remove, "Search without this");
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(remove, $"Search without {chip.Label}");
            var key = chip.Key;
            remove.Click += (_, _) => RemoveSearchTag(key);
            body.Children.Add(remove);
            var pill = new Border
            {
                Child = body,
                BorderThickness = new Thickness(1),
                BorderBrush = Ui.Brush("#D3E3F6"),
                Background = Ui.Brush("#F3F8FE"),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 3, 2)
            };
            if (chip.Full is { } full) ToolTipService.SetToolTip(pill, full);
            chips.Children.Add(pill);
        }
        if (chips.Children.Count > 0) outer.Children.Add(chips);
        outer.Children.Add(searchEditing
            ? new LoadingDots { Size = 5, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 4) }
            : new TextBlock
        {
            Text = VisitCount(smart),
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Ui.Brush("#8AA0BA")
        });
        return outer;
    }

    // The cap is never hidden behind the count: past 3,000 the answer is
    // the newest 3,000, and the banner says so.
    private static string VisitCount(SmartSearchResult smart)
    {
        if (smart.Total == 0) return "No visits match all of these.";
        // Counts are formatted with a fixed culture, so grouping does not depend on the machine's
        // settings.
        var english = System.Globalization.CultureInfo.GetCultureInfo("en-GB");
        string Count(long value) => value.ToString("N0", english);
        // E.g. 250 total with 200 hits gives "The newest 200 of 250". With 40 total and 40 hits it
        // gives "40, newest first".
        var found = smart.Total > smart.Hits.Count
            ? $"The newest {smart.Hits.Count} of {Count(smart.Total)}"
            : $"{Count(smart.Total)}, newest first";
        // When the read was capped, the suffix says the count covers only the newest 3,000 visits.
        return smart.Capped
            ? $"{found}, from the newest {3000.ToString("N0", english)} visits"
            : found;
    }

    // Visits already match the whole query per field, so they need no
    // ranking here; the order they arrive in (date, newest first) is the
    // answer to "when".
    private SearchResults.Entry FoundVisit(ClinicSearchHit hit) => new(
        "", "stethoscope", hit.Title, hit.Subtitle, null,
        Open: () => OpenRecord(new PatientPage.Place(
            hit.PatientLocalId ?? "", "records", hit.ItemLocalId, hit.Key)),
        Tone: "blue");

    /// <summary>
    /// Any kind not listed here falls through to Medicines.
    /// </summary>
    private SearchResults.Entry Found(ClinicSearchHit hit)
    {
        return hit.Kind switch
        {
            "patient" => new SearchResults.Entry(
                "Patients", "users", hit.Title, hit.Subtitle, null,
                Open: () => OpenPatient(hit.PatientLocalId!, ActionStart.None),
                Tone: "blue",
                Extra: ("Start visit", () => OpenPatient(hit.PatientLocalId!, ActionStart.Consult))),
            "appointment" => new SearchResults.Entry(
                "Appointments", "calendar", hit.Title, hit.Subtitle, null,
                Open: () => Go(typeof(AppointmentsPage), hit.ItemLocalId), Tone: "blue"),
            "visit" => new SearchResults.Entry(
                "Visits", "stethoscope", hit.Title, hit.Subtitle, null,
                Open: () => OpenRecord(new PatientPage.Place(
                    hit.PatientLocalId ?? "", "records", hit.ItemLocalId, hit.Key)),
                Tone: "blue"),
            "prescription" => new SearchResults.Entry(
                "Prescriptions", "pill", hit.Title, hit.Subtitle, null,
                Open: () => OpenRecord(new PatientPage.Place(
                    hit.PatientLocalId ?? "", "records", hit.ItemLocalId, hit.Key)),
                Tone: "blue"),
            "note" => new SearchResults.Entry(
                "Notes", "sticky-note", hit.Title, hit.Subtitle, null,
                Open: () => OpenRecord(new PatientPage.Place(
                    hit.PatientLocalId ?? "", "notes", hit.ItemLocalId, hit.Key)),
                Tone: "blue"),
            _ => new SearchResults.Entry(
                "Medicines", "pill", hit.Title, hit.Subtitle, null, Open: () => Go(typeof(StockpilePage)),
                Tone: "blue")
        };
    }

    private enum ActionStart { None, Consult }

    // Consult goes straight into a new visit, the way the patient page's own Start visit does.
    private void OpenPatient(string localId, ActionStart start) =>
        Go(start == ActionStart.Consult ? typeof(VisitPage) : typeof(PatientPage), localId);

    // A search that found nothing, in words the rules could not place, is read by the AI: only
    // the words are sent, and the visits are then searched here with the filter it read.
    private async void AskAiIfWorthIt(SearchAnswer answer, int turn)
    {
        if (!AiService.Ready || AiService.Api is not { } api || AppServices.Current.Database is not { } database
            || !SmartSearch.WorthAskingAi(answer.Query, answer.Hits.Count > 0, answer.Smart)) return;
        var cancel = searchAiCancel = new System.Threading.CancellationTokenSource();
        searchAi = new AiReading(answer.Query, "Reading");
        ShowSearchResults();
        AiReading read;
        try
        {
            if (!searchAiReadings.TryGetValue(answer.Query, out var filter))
                searchAiReadings[answer.Query] = filter = SmartSearch.Clean(await api.ReadSearchAsync(answer.Query, cancel.Token));
            read = new AiReading(answer.Query, "Done",
                SmartSearch.IsEmpty(filter) ? null : await App.Data(store => SmartSearch.Find(database, store, filter, true)));
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is AiProblem or NotLinkedException or System.Data.Common.DbException or InvalidOperationException)
        {
            read = new AiReading(answer.Query, "Failed", Message: ex.Message);
        }
        // A newer keystroke or a close has moved the turn on; this reading belongs to another query.
        if (turn != searchTurn) return;
        searchAi = read;
        ShowSearchResults();
    }

    // The record opens on the matching patient itself when it is already
    // showing (restoring its tab and page); only a different patient, or
    // none showing, takes the navigation trip.
    private void OpenRecord(PatientPage.Place place)
    {
        // When the matching patient is already showing, the place opens in that page without
        // navigating.
        if (ContentFrame.Content is PatientPage current && current.Shows(place.PatientLocalId))
        {
            current.OpenPlace(place);
            return;
        }
        Go(typeof(PatientPage), place);
    }

    private IEnumerable<SearchResults.Entry> Places()
    {
        yield return New("Dashboard", "layout-grid", () => Go(typeof(TodayPage)));
        yield return New("Patients", "users", () => Go(typeof(PatientsPage)));
        yield return New("Appointments", "calendar", () => Go(typeof(AppointmentsPage)));
        yield return New("Earnings", "chart-line", () => Go(typeof(EarningsPage)));
        yield return New("Medicine stockpile", "pill", () => Go(typeof(StockpilePage)));
        yield return New("Prescription", "file-text", () => Go(typeof(PrescriptionSetupPage)));
        yield return New("Messages", "messages-square", () => Nav_Click(MessagesLink, new RoutedEventArgs()));
        yield return New("Settings", "settings", () => Go(typeof(SettingsPage)));
        yield return Setting("Your account", "account");
        yield return Setting("Clinic profile", "clinic");
        yield return Setting("Staff", "staff");
        yield return Setting("Subscription", "subscription");
        // The credits entry appears only when Enabled is exactly true; false or null both hide it.
        if (AiService.Enabled == true) yield return Setting("AI credits", "credits");
        yield return Setting("Sync", "sync");
        yield return Setting("Privacy and security", "privacy");
    }
}
