/*
 * Shows an AI-written summary for one patient and lets the user make a new one. ShowAsync is the
 * entry point. When the patient changes it loads a cached copy from the local database, renders,
 * and then asks the server for the stored summary, at most once every 20 seconds. GenerateAsync
 * requests a new summary and saves it under the same per-patient key. Answer turns a SummaryResult
 * and the latest PatientTrends into the element tree, using the static builders below it. Every
 * await is followed by a check that the patient id still matches, so a late reply for another
 * patient is dropped.
 */
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Windows.UI;
using Button = Microsoft.UI.Xaml.Controls.Button;
using FontIcon = Microsoft.UI.Xaml.Controls.FontIcon;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientSummaryPanel : UserControl
{
    static readonly string[] Stages = ["Reading the whole record…", "Linking history, medicines and allergies…", "Piecing the story together…", "Writing the summary…"];
    /// <summary>
    /// Colour of the hairline rules between sections and of the dividers between trend tiles.
    /// </summary>
    const string Rule = "#EEF0F6";
    /// <summary>
    /// Height given to both kinds of sparkline (measure lines and visit columns), so every tile's
    /// chart has the same height.
    /// </summary>
    const double SparkHeight = 44;
    /// <summary>
    /// Minimum gap between stored-summary checks in ShowAsync. checkedAt is reset on a patient
    /// change, so the first show of a patient always checks.
    /// </summary>
    static readonly TimeSpan RecheckEvery = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Looks up the icon for an AttentionItem.Kind. Flags falls back to the same glyph as "other"
    /// for any kind missing here.
    /// </summary>
    static readonly Dictionary<string, string> AttentionGlyph = new()
    {
        ["allergy"] = "\uE7BA", ["pregnancy"] = "\uEB51", ["diagnosis"] = "\uE95E",
        ["medication"] = "\uE7B8", ["report"] = "\uE9D2", ["appointment"] = "\uE787",
        ["note"] = "\uE70B", ["other"] = "\uE946",
    };

    /// <summary>
    /// Server id of the patient being shown, or null. Each async path compares its own id with this
    /// after awaiting and discards its result if they differ.
    /// </summary>
    int? patientId;
    /// <summary>
    /// hidden is flipped by Toggle and cleared by a successful generation. ShowTrends will not
    /// re-render while it is set.
    /// </summary>
    bool localChanges, hidden;
    /// <summary>
    /// While loading is true, GenerateAsync refuses to start again, ShowAsync skips the server
    /// check, and ShowTrends holds back. fresh is a one-shot flag: Answer reads and clears it, so
    /// entry animations play only on the first build after a new result.
    /// </summary>
    bool loading, fresh, wasWorking;
    /// <summary>
    /// fromCopy marks a result read from the local cache. While it is set, the footer stamp never
    /// claims the summary is up to date.
    /// </summary>
    bool upToDate, reused, fromCopy;
    bool showDetails;
    SummaryResult result;
    string error;
    CreditsLeft credits;
    PatientTrends trends;
    /// <summary>
    /// Time of the last stored-summary check. MinValue makes the 20-second gap test pass at once.
    /// </summary>
    DateTimeOffset checkedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Signature of the trends last accepted by ShowTrends. An identical snapshot skips a
    /// re-render.
    /// </summary>
    string trendsShown = "";

    /// <summary>
    /// False while the control is collapsed, even when a summary is loaded.
    /// </summary>
    public bool HasSummary => result != null && Visibility == Visibility.Visible;
    public event Action HasSummaryChanged;

    public PatientSummaryPanel()
    {
        // The handler is attached on Loaded and detached on Unloaded, so the static AiService
        // event holds no reference to a panel that has left the tree.
        Loaded += (_, _) => AiService.Changed += OnAiChanged;
        Unloaded += (_, _) => AiService.Changed -= OnAiChanged;

        // Queues the render on this control's dispatcher, so a Changed raised off the UI thread
        // still renders on the UI thread.
        void OnAiChanged() => DispatcherQueue.TryEnqueue(() => AiService.Safely(Render));
    }

    /// <summary>
    /// pendingChanges is stored on every call, but per-patient state is reset only when serverId
    /// differs from the shown patient. Repeat calls for the same patient just re-render and may
    /// recheck the server.
    /// </summary>
    public async Task ShowAsync(int? serverId, bool pendingChanges)
    {
        bool changed = serverId != patientId;
        localChanges = pendingChanges;
        if (changed)
        {
            patientId = serverId;
            // Clears everything from the previous patient, so their summary, error or credits can
            // never appear under the new one.
            result = null; error = null; credits = null;

            checkedAt = DateTimeOffset.MinValue;
            // The id == patientId test is needed because ReadCopyAsync awaits: if another
            // ShowAsync switched patients meanwhile, this copy belongs to the wrong patient and is
            // ignored.
            if (serverId is int id && await ReadCopyAsync(id) is { } saved && id == patientId)
            {
                // fresh is set so a cached summary still animates in when the patient is opened.
                result = saved; upToDate = saved.UpToDate; fromCopy = true;
                fresh = true;
            }
        }
        // Renders before any network call, so the cached copy (or the empty state) appears at
        // once.
        Render();
        // Skips the check while generating (that run will set the result), when the AI service
        // isn't ready, or within 20 seconds of the last check. Example: last check at t=0s, shown
        // again at t=15s: 15 is not over 20, so no request.
        if (patientId is int loaded && !loading && AiService.Ready
                && DateTimeOffset.Now - checkedAt > RecheckEvery)
            await CheckStoredAsync(loaded);
    }

    async Task CheckStoredAsync(int id)
    {
        // Stamped before the request, so a ShowAsync arriving while it is in flight sees a recent
        // check and doesn't start a second one.
        checkedAt = DateTimeOffset.Now;
        try
        {
            // ShowAsync calls this only after AiService.Ready has been tested.
            var fetched = await AiService.Api!.GetSummaryAsync(id, CancellationToken.None);
            // Drops the reply if a generation began meanwhile or the user moved to another
            // patient.
            if (!loading && id == patientId)
            {
                if (fetched == null)
                {
                    // The server has no summary, so the one on screen is cleared and null is
                    // written in place of the cached copy.
                    if (result != null) { result = null; await SaveCopyAsync(id, null); }
                }
                else
                {
                    // Animates only when the generation time differs, meaning a different summary
                    // from the one on screen. An identical recheck updates quietly.
                    if (result?.GeneratedAt != fetched.GeneratedAt) fresh = true;
                    result = fetched; upToDate = fetched.UpToDate;
                    await SaveCopyAsync(id, fetched);
                }
                // The result now comes from the server, so the stamp may say "up to date" if the
                // server flags it so.
                fromCopy = false;
                Render();
            }
        }
        catch (AiProblem) { }
        catch (NotLinkedException) { }
    }

    async Task GenerateAsync()
    {
        // Allows only one generation at a time, and needs both a patient and an API client.
        if (loading || patientId is not { } id || AiService.Api is not { } api) return;
        // error and reused are cleared before the loading render, so no stale message shows beside
        // the progress state.
        loading = true; error = null; reused = false;
        Render();

        try
        {
            var made = await api.SummarizeAsync(id, CancellationToken.None);
            // The patient changed while waiting, so the result is neither shown nor cached. The
            // finally block still clears loading and re-renders for the current patient.
            if (id != patientId) return;
            credits = made.Credits;
            AiService.Used(made.Credits);
            reused = made.Reused;
            upToDate = true;
            fromCopy = false;
            result = made;
            // Un-hides the panel so a summary the user just asked for is visible even if they had
            // collapsed it.
            hidden = false;
            fresh = true;

            // A fresh generation counts as a check, so ShowAsync won't fetch the same summary
            // again within 20 seconds.
            checkedAt = DateTimeOffset.Now;
            await SaveCopyAsync(id, made);
        }
        catch (AiProblem problem)
        {
            // Offline gets a fixed message that says no credits were used. Every other problem
            // kind shows the server's own message.
            error = problem.Kind == AiProblemKind.Offline
                ? "Ixralio couldn't be reached, so no summary was made and no credits were used. Check the internet connection and try again."
                : problem.Message;
            if (problem.Kind == AiProblemKind.NoCredits) AiService.OutOfCredits();
        }
        catch (NotLinkedException ex) { error = ex.Message; }
        finally { loading = false; Render(); }
    }

    /// <summary>
    /// Per-patient meta key; for example, id 42 gives "ai_summary:42".
    /// </summary>
    static string CopyKey(int id) => $"ai_summary:{id}";

    /// <summary>
    /// Returns null both when nothing is stored and when the stored JSON can't be deserialized, so
    /// a damaged copy just means no cached summary. Exceptions outside the filter still propagate.
    /// </summary>
    static async Task<SummaryResult> ReadCopyAsync(int id)
    {
        try
        {
            string json = await App.Data(_ => AppServices.Current.Database.GetMeta(CopyKey(id)));
            return json == null ? null
                : System.Text.Json.JsonSerializer.Deserialize<SummaryResult>(json);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
                or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }

    static async Task SaveCopyAsync(int id, SummaryResult summary)
    {

        // Credits and Reused describe one particular run, so they are blanked before caching.
        // Otherwise a copy reloaded later would report that run's spend or reuse.
        string json = summary == null ? null : System.Text.Json.JsonSerializer.Serialize(
            summary with { Credits = null, Reused = false });
        // A failed write is ignored. The summary on screen does not depend on the cache.
        try { await App.Data(_ => AppServices.Current.Database.SetMeta(CopyKey(id), json)); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Accepts a new trends snapshot. It re-renders only when something the tiles display has
    /// changed.
    /// </summary>
    public void ShowTrends(PatientTrends latest)
    {
        trends = latest;
        // The signature covers each measure's key, value, date and point count, then the total
        // visit count and each month's count. Example: a new weight reading changes that measure's
        // value or count, so the string differs and the tiles rebuild; a refresh with identical
        // data returns early.
        string shaped = string.Join("|", Measures(latest).Select(measure =>
            $"{measure.Key}={measure.Value}@{measure.Date}#{measure.Lines[0].Values.Count}"))
            + $"|{latest.TotalVisits}|" + string.Join(",", latest.VisitsByMonth.Select(month => month.Count));
        if (shaped == trendsShown) return;
        trendsShown = shaped;
        // If nothing is rendered now, the snapshot is kept in trends and used by the next Answer
        // build.
        if (result != null && !loading && !hidden) Render();
    }

    /// <summary>
    /// The visits tile appears only when the patient has more than one visit in total.
    /// </summary>
    static bool ShowsVisits(PatientTrends record) => record.TotalVisits > 1;
    /// <summary>
    /// Passes 3 instead of 4 when the visits tile takes one of the tile slots.
    /// </summary>
    static List<SummaryMeasure> Measures(PatientTrends record) =>
        record.SummaryMeasures(ShowsVisits(record) ? 3 : 4);

    /// <summary>
    /// Overlays an amber dot on the button's top-right corner. The negative margins push it past
    /// the corner, and IsHitTestVisible false lets clicks reach the button.
    /// </summary>
    static Grid Attention(Button button)
    {
        var dot = new Border
        {
            Width = 11, Height = 11, CornerRadius = new CornerRadius(5.5),
            Background = Ui.Brush("#F59E0B"), BorderBrush = Ui.Brush("#FFFFFF"),
            BorderThickness = new Thickness(2), IsHitTestVisible = false,

            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -4, -4, 0)
        };
        return new Grid { Children = { button, dot } };
    }

    StackPanel Answer(SummaryResult made)
    {

        // Reads fresh once and clears it, so re-renders from trend updates or AI service changes
        // build the same content without replaying animations.
        bool freshnow = fresh; fresh = false;
        var parts = new List<UIElement>();

        var answer = new StackPanel();
        string note = made.Summary.Overview;
        // lead is the shortest opening text that ends in '.', '!' or '?' followed by whitespace or
        // the end of the text. If nothing matches, it is the whole overview.
        string lead = Regex.Match(note, @"^.+?[.!?](?=\s|$)") is { Success: true } m ? m.Value : note;
        string headline = made.Summary.Headline != "" ? made.Summary.Headline : lead;
        // With a headline, the whole overview goes to the details. Without one, the first sentence
        // becomes the headline and the rest goes to the details. Example: "Stable. Reviewed
        // today." gives headline "Stable." and more "Reviewed today.". A one-sentence overview
        // leaves more empty, so no details paragraph is added.
        string more = made.Summary.Headline != "" ? note : note[lead.Length..].Trim();
        parts.Add(new TextBlock
        {

            Text = headline, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            LineHeight = 26, CharacterSpacing = -10,
            Foreground = Ui.Brush("#10233C"), TextWrapping = TextWrapping.Wrap
        });

        // The at-a-glance pills appear only when there is at least one problem or medicine. Each
        // list gets its own row.
        if (made.Summary.ActiveProblems.Count > 0 || made.Summary.Medications.Count > 0)
        {
            var glance = new StackPanel { Spacing = 9, Margin = new Thickness(0, 14, 0, 0) };
            if (made.Summary.ActiveProblems.Count > 0)
                glance.Children.Add(GlanceRow("\uE95E", "Problems",
                    made.Summary.ActiveProblems.Select(item => item.Problem),
                    "#EFF6FF", "#BFDBFE", "#1E40AF"));
            if (made.Summary.Medications.Count > 0)
                glance.Children.Add(GlanceRow("\uE7B8", "Medicines",
                    made.Summary.Medications.Select(item => item.Name),
                    "#F5F3FF", "#DDD6FE", "#5B21B6"));
            parts.Add(glance);
        }

        // Sorted by the core Attention rules. The badge shows how many items there are.
        var needed = Attention(made.Summary.NeedsAttention);
        if (needed.Count > 0)
        {
            var badge = new Border
            {
                Background = Ui.Brush("#FDECC8"), CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 1, 8, 2), HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = needed.Count.ToString(), FontSize = 11,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = Ui.Brush("#92400E")
                }
            };
            parts.Add(Part("Needs attention", "\uE7BA", Flags(needed, freshnow), "#92400E", badge));
        }

        // The "From the record" section needs a snapshot from ShowTrends. Until one arrives, the
        // summary renders without tiles.
        if (trends is { } latest)
        {
            var tiles = new List<FrameworkElement>();
            // tiles.Count is passed as each tile's index, so chart draw delays follow tile order.
            if (ShowsVisits(latest)) tiles.Add(VisitsTile(latest, tiles.Count, freshnow));
            foreach (var measure in Measures(latest))
                tiles.Add(MeasureTile(measure, tiles.Count, freshnow));

            if (tiles.Count > 0)
                parts.Add(Part("From the record", "chart-line", Tiles(tiles, freshnow), "#64748B",
                    new TextBlock
                    {
                        Text = "the latest readings and how they have moved", FontSize = 12,
                        Foreground = Ui.Brush("#8492A6"), TextTrimming = TextTrimming.CharacterEllipsis
                    }));
        }

        // The details are always built and only collapsed. The toggle can then flip visibility in
        // place without a full re-render.
        var details = new StackPanel
        {
            Spacing = 20, Padding = new Thickness(0, 16, 0, 0),
            Visibility = showDetails ? Visibility.Visible : Visibility.Collapsed
        };
        if (more != "")
            details.Children.Add(new TextBlock
            {
                Text = more, FontSize = 15, LineHeight = 26,
                Foreground = Ui.Brush("#334155"), TextWrapping = TextWrapping.Wrap
            });

        var records = new List<UIElement>();
        if (made.Summary.ActiveProblems.Count > 0)
            records.Add(Defs("Active problems", "\uE95E", made.Summary.ActiveProblems.Select(item => (item.Problem, item.Detail))));
        if (made.Summary.Medications.Count > 0)
            records.Add(Defs("Medications", "\uE7B8", made.Summary.Medications.Select(item => (item.Name, item.Detail))));
        // Problems and medicines sit side by side only when both exist. A single list takes the
        // full width.
        if (records.Count == 2)
            details.Children.Add(PageKit.Columns(28, records.ToArray()));
        else
            foreach (var record in records) details.Children.Add(record);

        // Timeline fills this list with each entry, so the toggle handler can animate the entries
        // when the details open.
        var course = new List<UIElement>();
        if (made.Summary.RecentCourse.Count > 0)
            details.Children.Add(Timeline(made.Summary.RecentCourse, course));

        var toggleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        toggleRow.Children.Add(new TextBlock
        {
            Text = showDetails ? "Hide full summary" : "Show full summary", FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });
        toggleRow.Children.Add(Ui.Icon(showDetails ? "\uE70E" : "\uE70D", 11));
        var expand = new HyperlinkButton
        {
            Content = toggleRow,
            Padding = new Thickness(0, 4, 6, 4), VerticalAlignment = VerticalAlignment.Center
        };
        // Updates the existing elements directly instead of calling Render. showDetails persists,
        // so the next rebuild opens in the same state.
        expand.Click += (_, _) =>
        {
            showDetails = !showDetails;
            details.Visibility = showDetails ? Visibility.Visible : Visibility.Collapsed;
            ((TextBlock)toggleRow.Children[0]).Text = showDetails ? "Hide full summary" : "Show full summary";
            ((LucideIcon)toggleRow.Children[1]).Glyph = showDetails ? "\uE70E" : "\uE70D";
            // A -8 bottom margin tightens the space under the footer while the details are
            // collapsed.
            answer.Margin = new Thickness(0, 0, 0, showDetails ? 0 : -8);
            // Animates only when expanding. Collapsing just hides the details.
            if (!showDetails) return;
            var revealed = details.Children.ToList();
            AiKit.Stagger(revealed);
            // Each entry starts 160 ms plus 60 ms per position, capped at the eleventh. Entry 0
            // starts at 160 ms, entry 3 at 340 ms, and entries 10 and later all start at 760 ms.
            for (int index = 0; index < course.Count; index++)
                Motion.Rise(course[index], 6, 380, 160 + Math.Min(index, 10) * 60);
        };

        // Says "up to date" only when the server flagged it and the result didn't come from the
        // local cache, since a cached flag may be stale. The date uses invariant culture, so month
        // names don't follow the system language.
        var stamp = new TextBlock
        {
            Text = "Generated " + made.GeneratedAt.ToLocalTime().ToString("d MMM yyyy, hh:mm tt",
                       System.Globalization.CultureInfo.InvariantCulture) + "  ·  "
                   + (upToDate && !fromCopy
                       ? "Up to date with the record, so refreshing uses no credits"
                       : "From the record as it was then"),
            FontSize = 12, Foreground = Ui.Brush("#64748B"),
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(stamp, 1);
        // The toggle takes an auto-width first column. The stamp fills the rest and aligns right,
        // wrapping if space is short.
        var row = new Grid
        {
            ColumnSpacing = 20, Margin = new Thickness(0, 8, 0, 0),
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() },
            Children = { expand, stamp }
        };
        var footer = new StackPanel { Children = { Hairline(), row } };
        parts.Add(footer);

        // details is added after all parts, so expanded content opens below the footer row.
        // Keeping it out of parts also keeps it out of the initial stagger.
        foreach (var part in parts) answer.Children.Add(part);
        answer.Children.Add(details);
        answer.Margin = new Thickness(0, 0, 0, showDetails ? 0 : -8);
        if (freshnow) AiKit.Stagger(parts);
        return answer;
    }

    /// <summary>
    /// Sorting is delegated to the core Attention rules. This overload is chosen over the Button
    /// one by parameter type.
    /// </summary>
    static List<AttentionItem> Attention(List<AttentionItem> items) =>
        Ixralio.Core.Sync.Attention.Sorted(items);

    /// <summary>
    /// The negative horizontal margins extend the rule 20 units beyond the content on each side.
    /// </summary>
    static UIElement Hairline() => new Border
    {
        Height = Ui.Hair, Background = Ui.Brush(Rule),
        Margin = new Thickness(-20, 18, -20, 0)
    };

    /// <summary>
    /// Builds the common section shape: rule, title row with an optional aside (such as the count
    /// badge) in the second column, then the content.
    /// </summary>
    static StackPanel Part(string title, string glyph, UIElement content,
        string colour = "#64748B", FrameworkElement aside = null)
    {
        var heading = AiKit.SectionTitle(title, glyph, colour);
        // The title's own margin is zeroed, so spacing comes only from the head grid's margin.
        heading.Margin = new Thickness(0);
        heading.VerticalAlignment = VerticalAlignment.Center;
        var head = new Grid
        {
            ColumnSpacing = 10, Margin = new Thickness(0, 15, 0, 11),
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() },
            Children = { heading }
        };
        if (aside != null)
        {
            aside.VerticalAlignment = VerticalAlignment.Center;
            aside.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(aside, 1);
            head.Children.Add(aside);
        }
        return new StackPanel { Children = { Hairline(), head, content } };
    }

    static Grid GlanceRow(string glyph, string label, IEnumerable<string> names,
        string back, string edge, string fore)
    {
        // The fixed 112-unit label column keeps the Problems and Medicines pills starting at the
        // same x position.
        var grid = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(112) },
                                  new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } }
        };
        var label_ = AiKit.SectionTitle(label, glyph, "#64748B");
        label_.Margin = new Thickness(0, 4, 0, 0);
        label_.VerticalAlignment = VerticalAlignment.Top;

        var wrap = new WrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
        foreach (var name in names)
        {

            // Long names are cut at 260 units with an ellipsis. The tooltip carries the full text.
            var pill = new Border
            {
                Background = Ui.Brush(back), BorderBrush = Ui.Brush(edge),
                BorderThickness = new Thickness(Ui.Hair), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 3, 10, 4), MaxWidth = 260,
                Child = new TextBlock
                {
                    Text = name, FontSize = 12.5, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = Ui.Brush(fore), TextTrimming = TextTrimming.CharacterEllipsis
                }
            };
            ToolTipService.SetToolTip(pill, name);
            wrap.Children.Add(pill);
        }
        Grid.SetColumn(wrap, 1);
        grid.Children.Add(label_);
        grid.Children.Add(wrap);
        return grid;
    }

    static StackPanel Flags(List<AttentionItem> attention, bool arriving)
    {
        var stack = new StackPanel { Spacing = 12 };
        for (int index = 0; index < attention.Count; index++)
        {
            var item = attention[index];
            // Allergies get red tones. Every other kind uses amber.
            bool allergy = item.Kind == "allergy";
            var row = new Grid
            {
                ColumnSpacing = 12,
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto },
                                      new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } }
            };
            row.Children.Add(new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(8), VerticalAlignment = VerticalAlignment.Top,
                Background = Ui.Brush(allergy ? "#FEE2E2" : "#FEF3C7"),
                Child = Ui.Icon(AttentionGlyph.GetValueOrDefault(item.Kind, "\uE946"), 13,
                                   Ui.Brush(allergy ? "#B91C1C" : "#B45309"))
            });
            var text = new StackPanel { Spacing = 2, Padding = new Thickness(0, 3, 0, 0) };
            // A title over 60 characters with no detail reads as a sentence, so it gets a lighter
            // weight and a softer colour than a short heading-like title.
            bool sentence = item.Detail == "" && item.Title.Length > 60;
            text.Children.Add(new TextBlock
            {
                Text = item.Title, FontSize = 14, TextWrapping = TextWrapping.Wrap,
                FontWeight = sentence ? Microsoft.UI.Text.FontWeights.Medium : Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Ui.Brush(sentence ? "#334155" : "#1F2937")
            });
            if (item.Detail != "")
                text.Children.Add(new TextBlock
                {
                    Text = item.Detail, FontSize = 13, Foreground = Ui.Brush("#64748B"),
                    TextWrapping = TextWrapping.Wrap
                });
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            stack.Children.Add(row);
            // Rows start 200 ms plus 60 ms each, capped at the ninth row (680 ms).
            if (arriving) Motion.Rise(row, 6, 380, 200 + Math.Min(index, 8) * 60);
        }
        return stack;
    }

    /// <summary>
    /// Lays the tiles out again whenever the grid's width changes.
    /// </summary>
    static Grid Tiles(List<FrameworkElement> tiles, bool arriving)
    {
        var grid = new Grid();
        var cells = tiles.Select(tile => new Border
        {
            Child = tile, BorderBrush = Ui.Brush(Rule)
        }).ToList();

        for (int index = 0; index < cells.Count; index++)
        {
            grid.Children.Add(cells[index]);
            if (arriving) Motion.Rise(cells[index], 6, 420, 180 + index * 80);
        }

        int shown = 0;
        void Arrange(double width)
        {
            // Below 520 units, at most two tiles per row. A width of 0 (the first call, before
            // layout) puts all tiles in one row.
            int columns = width > 0 && width < 520 ? Math.Min(2, cells.Count) : cells.Count;
            // Layout work runs only when the column count actually changes, not on every size
            // change.
            if (columns == shown) return;
            shown = columns;
            // In a single row, at least 3 column definitions are made, so one or two tiles take a
            // third each rather than stretching. Example: 2 tiles give 3 definitions, and the
            // third column stays empty.
            int definitions = columns == cells.Count ? Math.Max(columns, 3) : columns;
            grid.ColumnDefinitions.Clear(); grid.RowDefinitions.Clear();
            for (int index = 0; index < definitions; index++)
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Ceiling division: 5 tiles in 2 columns give (5+1)/2 = 3 rows.
            for (int index = 0; index < (cells.Count + columns - 1) / columns; index++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int index = 0; index < cells.Count; index++)
            {
                int row = index / columns, place = index % columns;
                // A tile alone at the start of the final row spans every column. Example: 3 tiles
                // in 2 columns puts index 2 in row 1, place 0, so it spans both columns.
                bool last = columns < cells.Count
                    && place == 0 && index == cells.Count - 1;
                Grid.SetRow(cells[index], row);
                Grid.SetColumn(cells[index], place);
                Grid.SetColumnSpan(cells[index], last ? definitions : 1);
                // A left hairline on every tile but the first in a row forms the vertical
                // dividers.
                cells[index].BorderThickness = new Thickness(
                    place == 0 ? 0 : Ui.Hair, 0, 0, 0);
                // Each divider gets 16 units on both sides. The outer edges and a spanning last
                // tile get none.
                cells[index].Padding = new Thickness(
                    place == 0 ? 0 : 16, 0, last || place == definitions - 1 ? 0 : 16, 0);
                // Rows after the first are spaced 16 units apart.
                cells[index].Margin = new Thickness(0, row == 0 ? 0 : 16, 0, 0);
            }
        }

        Arrange(0);
        grid.SizeChanged += (_, e) => Arrange(e.NewSize.Width);
        return grid;
    }

    /// <summary>
    /// Builds one tile: label and date on top, value with a smaller unit, an optional flag pill,
    /// the chart, then the note.
    /// </summary>
    static StackPanel Tile(string label, string when, string value, string unit,
        UIElement pill, FrameworkElement chart, UIElement note)
    {
        var labelText = new TextBlock
        {
            Text = label, FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = Ui.Brush("#556275"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The label may be trimmed with an ellipsis, so the tooltip gives the full text.
        ToolTipService.SetToolTip(labelText, label);
        var whenText = new TextBlock { Text = when, FontSize = 12, Foreground = Ui.Brush("#8492A6") };
        Grid.SetColumn(whenText, 1);
        var top = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } },
            Children = { labelText, whenText }
        };
        var figure = new TextBlock
        {
            FontSize = 22, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Ui.Brush("#0F172A"), CharacterSpacing = -20,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        figure.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = value });
        if (unit != "")
            figure.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = " " + unit, FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                Foreground = Ui.Brush("#64748B"), CharacterSpacing = 0
            });
        var figureRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(0, 2, 0, 0)
        };
        figureRow.Children.Add(figure);
        if (pill != null) figureRow.Children.Add(pill);
        chart.Margin = new Thickness(0, 6, 0, 0);
        // MinHeight 17 holds space for the note, so tiles whose note is text, a legend or an icon
        // line keep matching heights.
        return new StackPanel { Children = { top, figureRow, chart, new Border
        {
            Margin = new Thickness(0, 5, 0, 0), MinHeight = 17, Child = note
        } } };
    }

    static TextBlock NoteText(string text) => new()
    {
        Text = text, FontSize = 11.5, Foreground = Ui.Brush("#64748B"),
        TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
    };

    static StackPanel MeasureTile(SummaryMeasure measure, int index, bool arriving)
    {
        // Blood pressure has two colours, one per line. Weight and pulse use fixed colours, and
        // any other tone gets Charts.LabColour.
        string[] hues = measure.Tone switch
        {
            "bp" => new[] { "#1D70C2", "#D9792B" },
            "weight" => new[] { "#6150C8" },
            "pulse" => new[] { "#C2417A" },
            _ => new[] { Charts.LabColour(measure.Tone) }
        };
        // Colours are chosen by line index modulo the palette length, so extra lines reuse colours
        // instead of failing.
        var lines = measure.Lines.Select((line, at) => new Charts.Series(
            line.Name, hues[at % hues.Length], line.Values)).ToList();

        // Only "HIGH" and "LOW" get a pill. Any other flag shows none.
        var flag = measure.Flag switch
        {
            "HIGH" => FlagPill("High", "arrow-up-right", "#FEF2F2", "#FECACA", "#B91C1C"),
            "LOW" => FlagPill("Low", "arrow-down-right", "#FFFBEB", "#FDE68A", "#B45309"),
            _ => null
        };
        var note = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        // With several lines the note becomes a colour legend. With one line it describes the
        // change, or "One reading so far" when there is no change.
        if (lines.Count > 1)
        {
            foreach (var line in lines)
            {
                note.Children.Add(new Border
                {
                    Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                    Background = Ui.Brush(line.Colour),
                    VerticalAlignment = VerticalAlignment.Center
                });
                var name = NoteText(line.Name);
                name.Margin = new Thickness(0, 0, 7, 0);
                note.Children.Add(name);
            }
        }
        else if (measure.Change is { } change)
        {
            note.Children.Add(Ui.Icon(change.Delta == 0 ? "minus"
                : change.Delta > 0 ? "trending-up" : "trending-down", 11, Ui.Brush("#64748B")));
            // Example: a Delta of -2.5 gives "Down " followed by PatientTrends.Format(2.5) and "
            // since " plus the short date. A Delta of 0 gives "No change since …".
            note.Children.Add(NoteText((change.Delta == 0 ? "No change"
                : (change.Delta > 0 ? "Up" : "Down") + " "
                + PatientTrends.Format(Math.Abs(change.Delta)))
                + " since " + Charts.ShortDate(change.Date)));
        }
        else note.Children.Add(NoteText("One reading so far"));

        // Draw animation runs only for a fresh result, starting 360 ms plus 110 ms per tile index.
        var chart = Charts.Line(lines, SparkHeight, draw: arriving, delayMs: 360 + index * 110);
        int shown = measure.Lines[0].Values.Count;
        // TrimEnd removes the trailing space left when Unit is empty. Example: "Weight: 3
        // readings, the latest 82 kg".
        AutomationProperties.SetName(chart, $"{measure.Label}: {shown} {(shown == 1 ? "reading" : "readings")}, the latest {measure.Value} {measure.Unit}".TrimEnd());
        return Tile(measure.Label, Charts.ShortDate(measure.Date), measure.Value, measure.Unit,
            flag, chart, note);
    }

    static Border FlagPill(string text, string icon, string back, string edge, string fore)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        content.Children.Add(Ui.Icon(icon, 10, Ui.Brush(fore)));
        content.Children.Add(new TextBlock
        {
            Text = text, FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Ui.Brush(fore)
        });
        return new Border
        {
            Background = Ui.Brush(back), BorderBrush = Ui.Brush(edge),
            BorderThickness = new Thickness(Ui.Hair), CornerRadius = new CornerRadius(9),
            Padding = new Thickness(7, 1, 8, 2), VerticalAlignment = VerticalAlignment.Center,
            Child = content
        };
    }

    /// <summary>
    /// total is the sum of the monthly counts, so it can be lower than the lifetime TotalVisits.
    /// Example: 9 visits overall with 4 in the months shown gives "4 visits" and the note "9 in
    /// all".
    /// </summary>
    static StackPanel VisitsTile(PatientTrends record, int index, bool arriving)
    {
        int total = record.VisitsByMonth.Sum(month => month.Count);
        var chart = Charts.Columns(record.VisitsByMonth, "#0F9A9E", SparkHeight,
            draw: arriving, delayMs: 360 + index * 110);
        AutomationProperties.SetName(chart, $"Visits each month over the last 12 months: {total} in all");
        return Tile("Visits", "12 months", total.ToString(),
            total == 1 ? "visit" : "visits", null, chart,
            NoteText(record.TotalVisits > total
                ? $"{record.TotalVisits} in all" : "Each column is a month"));
    }

    /// <summary>
    /// Builds a titled list of name/detail pairs. The detail line is added only when it isn't
    /// empty.
    /// </summary>
    static StackPanel Defs(string title, string glyph, IEnumerable<(string Name, string Detail)> rows)
    {
        var stack = new StackPanel { Spacing = 10 };
        var head = AiKit.SectionTitle(title, glyph, "#64748B");
        head.Margin = new Thickness(0, 0, 0, 1);
        stack.Children.Add(head);
        foreach (var (name, detail) in rows)
        {
            var entry = new StackPanel { Spacing = 1 };
            entry.Children.Add(new TextBlock
            {
                Text = name, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Ui.Brush("#0F172A"), TextWrapping = TextWrapping.Wrap
            });
            if (detail != "")
                entry.Children.Add(new TextBlock
                {
                    Text = detail, FontSize = 13, Foreground = Ui.Brush("#64748B"),
                    TextWrapping = TextWrapping.Wrap
                });
            stack.Children.Add(entry);
        }
        return stack;
    }

    /// <summary>
    /// Builds the "Recent course" timeline and adds each entry to entries, so the caller can
    /// animate them when the details open.
    /// </summary>
    static StackPanel Timeline(List<SummaryCourse> course, List<UIElement> entries)
    {
        var column = new StackPanel();
        var head = AiKit.SectionTitle("Recent course", "\uE81C", "#64748B");
        head.Margin = new Thickness(0, 0, 0, 11);
        column.Children.Add(head);

        // The 2-unit left border of this panel draws the timeline's vertical line.
        var begun = new StackPanel
        {
            Margin = new Thickness(4, 0, 0, 0),
            BorderBrush = Ui.Brush("#DDD9FA"), BorderThickness = new Thickness(2, 0, 0, 0),
            Padding = new Thickness(17, 0, 0, 0), Spacing = 13
        };
        foreach (var point in course)
        {
            var entry = new Grid();
            // The -23 left margin pulls each dot back across the 17-unit padding and the border,
            // so it sits on the vertical line.
            entry.Children.Add(new Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(5),
                Background = Ui.Brush("#8B5CF6"),
                BorderBrush = Ui.Brush("#FFFFFF"), BorderThickness = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(-23, 5, 0, 0)
            });
            var words = new StackPanel { Spacing = 1 };
            if (point.Date != "")
                words.Children.Add(new TextBlock
                {
                    Text = Ixralio.Core.Sync.Attention.ShortDates(point.Date), FontSize = 11.5, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = Ui.Brush("#7C3AED")
                });
            words.Children.Add(new TextBlock
            {
                Text = point.Summary, FontSize = 14, Foreground = Ui.Brush("#1E293B"),
                TextWrapping = TextWrapping.Wrap
            });
            entry.Children.Add(words);
            begun.Children.Add(entry);
            entries.Add(entry);
        }
        column.Children.Add(begun);
        return column;
    }

    /// <summary>
    /// Unhiding sets fresh, so the summary animates back in. Hiding clears it.
    /// </summary>
    void Toggle(object _, RoutedEventArgs e) { hidden = !hidden; fresh = !hidden; Render(); }
    /// <summary>
    /// Event handler wrapper. GenerateAsync catches AiProblem and NotLinkedException itself and
    /// shows them as messages.
    /// </summary>
    async void Generate(object _, RoutedEventArgs e) => await GenerateAsync();
}
