/*
 * Runs the medication interaction check for the visit being edited and renders its outcome into
 * the page's safety panel. CheckAsync snapshots the checked rows, calls SafetyService, and stores
 * the status string, result and completeness in shared page fields before asking ShowSafety to
 * redraw. ShowSafety picks what to build from that status ("idle", "checking", "error", "nolists"
 * or, by default, findings), and ShowFindings either shows a green chip listing what was checked
 * or hands the findings to SafetyView and adds a sources chip. Chips built by Island keep their
 * open state in openIslands, so a redraw leaves whatever the clinician expanded still expanded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Ixralio.Core.Data;
using Ixralio.Core.Safety;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage : Page
{
    /// <summary>
    /// Can be started again before an earlier call finishes (on edits or from the retry button); a
    /// run counter makes sure only the newest call's result is kept.
    /// </summary>
    private async Task CheckAsync()
    {
        var rows = CheckedRows();
        var key = CheckKey();
        // Each call takes a fresh number; after any await, a mismatch with checkRun means a newer
        // check has started and this one must not touch the page.
        var run = ++checkRun;

        // With nothing to check, the panel goes back to idle without calling the service.
        if (rows.Count == 0)
        {
            checkStatus = "idle";
            checkResult = null;
            ShowSafety();
            return;
        }

        checkStatus = "checking";
        ShowSafety();

        try
        {
            var sync = AppServices.Current.Sync;
            // The (CheckId, Settled) pairs are captured before the await so checkedMedications
            // later describes exactly what was sent, even if rows change during the check.
            var medications = rows.Select(row => (row.CheckId, row.Settled)).ToList();
            // Dose and frequency are trimmed text straight from the row's boxes, and each
            // medication carries the stock strength looked up from its settled name.
            var resolvable = rows.Select(row => new SafetyCheck.Medication(row.CheckId,
                row.Settled, row.Dose.Text.Trim(), row.Frequency.Text.Trim(), row.RouteValue, StockStrength(row.Settled))).ToList();
            var outcome = await SafetyService.CheckAsync(
                patientLocalId, resolvable, sync.Api, online: !sync.WorkOffline, patientServerId: patient?.ServerId,
                // The secondary dose check is weight-aware only when the doctor has
                // typed a weight.
                weightKg: DoseCheck.ReadWeightKg(weightBox?.Text));
            // A stale run drops its outcome silently; the newer run will set status and redraw.
            if (run != checkRun) return;
            // A null outcome is shown as the "Safety lists not on this PC yet" notice rather than
            // as an error.
            if (outcome is null)
            {
                checkStatus = "nolists";
                checkResult = null;
                lastCheckComplete = false;
            }
            else
            {
                checkStatus = "ready";
                checkResult = outcome.Result;
                lastCheckComplete = outcome.Complete;
                // The checked medications and key change only on a successful check, so after an
                // error or a null outcome they still describe the last completed one.
                checkedMedications = medications;
                checkedKey = key;
            }
        }
        catch (Exception exception)
        {
            App.Log(exception);
            // The exception is logged even for a stale run, but only the current run replaces the
            // panel with the error card.
            if (run != checkRun) return;
            checkStatus = "error";
            checkResult = null;
            checkError = "The interaction check could not be completed. Try again before continuing.";
            lastCheckComplete = false;
        }

        ShowSafety();
        // When the page is on step 4 the review is rebuilt too, so it reflects the new safety
        // status.
        if (step == 4) ShowReview();
    }

    // --- Safety panel ---

    // The rendering is the shared SafetyView; what stays here is this page's frame:
    // its messages, sources card, and the error a failed check leaves in place of
    // the panel.

    private static (string Background, string Text, string Border, string Accent, string Backing, string Chip, string Marker)
        LevelLook(string level) => SafetyView.LevelLook(level);

    private static string ShortDate(string iso) => SafetyView.ShortDate(iso);

    /// <summary>
    /// Redraws the safety panel from checkStatus and checkResult, which CheckAsync sets before
    /// calling it.
    /// </summary>
    private void ShowSafety()
    {
        var showAside = NamedRows().Count > 0;
        AsideHint.Visibility = showAside ? Visibility.Collapsed : Visibility.Visible;
        // The expand button shows only when there are named rows and the scroller is at least
        // TwoColumnWidth wide.
        ExpandButton.Visibility = !showAside || Scroller.ActualWidth < TwoColumnWidth ? Visibility.Collapsed : Visibility.Visible;

        // A re-check while findings are already on screen dims them in place instead of swapping
        // in the spinner, so the panel does not flicker between results.
        if (checkStatus == "checking" && shownFindings is not null)
        {
            // Keep the last result, dimmed, while the new check runs.
            SafetyPanel.Opacity = 0.55;
            Stick();
            return;
        }
        SafetyPanel.Opacity = 1;
        // Any status other than "ready" forgets the shown findings, so the next set counts as new
        // and animates.
        if (checkStatus != "ready") shownFindings = null;

        SafetyPanel.Children.Clear();
        switch (checkStatus)
        {
            case "checking":
                var working = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                working.Children.Add(new LoadingDots { Size = 6, VerticalAlignment = VerticalAlignment.Center });
                working.Children.Add(new TextBlock { Text = "Checking medication safety…", FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Ui.Brush("#185791") });
                SafetyPanel.Children.Add(Island("checking", working, "#F3F8FD", "#C9DDF1", "#185791", null));
                break;
            case "error":
                SafetyPanel.Children.Add(SafetyError());
                break;
            case "nolists":
                SafetyPanel.Children.Add(Soft("#F3F8FD", "#172D49", "Safety lists not on this PC yet",
                    "They download the first time this PC is online. You can still save: the medicines are checked as soon as the visit uploads, and you'll be told what it finds."));
                break;
            case "idle": break;
            // "ready" lands here; a null result leaves the panel empty.
            default:
                if (checkResult is not null) ShowFindings(checkResult);
                break;
        }
        Stick();
    }

    /// <summary>
    /// Builds the red card for a failed check: icon, title, checkError text and a retry button in a
    /// three-column grid.
    /// </summary>
    private Border SafetyError()
    {
        var copy = new StackPanel();
        copy.Children.Add(new TextBlock { Text = "Safety check unavailable", FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Ui.Brush("#7F1D1D") });
        copy.Children.Add(new TextBlock { Text = checkError, FontSize = 12, Foreground = Ui.Brush("#991B1B"), TextWrapping = TextWrapping.Wrap });
        var retry = new Button
        {
            Content = new TextBlock { Text = "Try again", FontSize = 12 },
            Padding = new Microsoft.UI.Xaml.Thickness(12, 5, 12, 6),
            Foreground = Ui.Brush("#991B1B"),
            BorderBrush = Ui.Brush("#FCA5A5"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Retrying goes through CheckAsync, which takes a new run number like any other check.
        retry.Click += async (_, _) => await CheckAsync();

        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The icon has no column set, so it sits in the first, auto-width column.
        row.Children.Add(new LucideIcon
        {
            Glyph = "\uE7BA",
            FontSize = 16,
            Foreground = Ui.Brush("#EF4444"),
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);
        Grid.SetColumn(retry, 2);
        row.Children.Add(retry);

        return new Border
        {
            Background = Ui.Brush("#FEF2F2"),
            BorderBrush = Ui.Brush("#EF4444"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(6, 0, 0, 0),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
            Padding = new Microsoft.UI.Xaml.Thickness(14),
            Child = row
        };
    }

    private static Border Soft(string back, string fore, string title, string text)
        => SafetyView.Soft(back, fore, title, text);

    // The status chip: a tinted pill that is itself the disclosure control for the
    // details below it, its chevron pointing up when they are open and down when
    // they are not. Without details it is a plain chip that takes no input.
    private StackPanel Island(string key, UIElement label, string back, string edge, string fore, UIElement? details)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(label);
        // The chevron is built either way but only added when there are details to disclose.
        var chevron = new LucideIcon { Glyph = openIslands.Contains(key) ? "\uE70E" : "\uE70D", FontSize = 9 };
        if (details is not null) content.Children.Add(chevron);

        var chip = new Button
        {
            Content = content,
            Padding = new Microsoft.UI.Xaml.Thickness(12, 5, 12, 6),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14),
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Ui.Brush(back),
            BorderBrush = Ui.Brush(edge),
            Foreground = Ui.Brush(fore),
            IsHitTestVisible = details is not null,
            IsTabStop = details is not null
        };

        var island = new StackPanel { Spacing = 8 };
        island.Children.Add(chip);
        // A chip without details gets no box and no click handler.
        if (details is null) return island;

        var box = new Border
        {
            Background = Ui.Brush("#FFFFFF"),
            BorderBrush = Ui.Brush("#E2E8F0"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(Ui.Hair),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
            Padding = new Microsoft.UI.Xaml.Thickness(16),
            Child = details,
            Visibility = openIslands.Contains(key) ? Visibility.Visible : Visibility.Collapsed
        };
        chip.Click += (_, _) =>
        {
            // Toggles membership in one expression: if the key was present, Remove returns true
            // and open is false; if absent, Remove returns false and Add returns true, so open is
            // true.
            var open = !openIslands.Remove(key) && openIslands.Add(key);
            box.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            chevron.Glyph = open ? "\uE70E" : "\uE70D";
            // Only opening animates; closing collapses at once.
            if (open) Motion.FadeIn(box, 240);
        };
        island.Children.Add(box);
        return island;
    }

    // "Sources & scope" always includes the full current-medication list used by the
    // secondary check because the main SafetyCheck call intentionally sends only the
    // new medication IDs. Presenting both sets prevents the clinician from reading the
    // disclosure as incomplete.
    private static StackPanel ScopeDetails(JsonObject result)
    {
        var panel = new StackPanel { Spacing = 12 };
        // A missing or non-array datasetsConsulted counts as empty, and non-object entries are
        // skipped, so the "Checked against" heading appears only with at least one dataset.
        var datasets = (result["datasetsConsulted"] as JsonArray
                        ?? new JsonArray()).OfType<JsonObject>().ToList();
        if (datasets.Count > 0)
        {
            var sources = new StackPanel { Spacing = 2 };
            sources.Children.Add(new TextBlock { Text = "Checked against", FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Ui.Brush("#1E293B") });
            foreach (var dataset in datasets)
            {
                var line = new TextBlock { FontSize = 12, LineHeight = 20, Foreground = Ui.Brush("#475569"), TextWrapping = TextWrapping.Wrap };
                line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = StringOf(dataset["source"]) });
                line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = " · updated " + ShortDate(StringOf(dataset["sourceVersionDate"])), Foreground = Ui.Brush("#94A3B8") });
                sources.Children.Add(line);
            }
            panel.Children.Add(sources);
        }

        var current = result["currentMedicationsChecked"] as JsonArray
                      ?? new JsonArray();
        // Each entry goes through StringOf and blank names are dropped; the heading is shown only
        // if a name survives.
        var currentNames = current
            .Select(StringOf)
            .Where(name => name != "")
            .ToList();
        if (currentNames.Count > 0)
        {
            var used = new StackPanel { Spacing = 2 };
            used.Children.Add(new TextBlock
            {
                Text = "Also checked against the patient's current medications",
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Ui.Brush("#1E293B"),
                TextWrapping = TextWrapping.Wrap,
            });
            used.Children.Add(new TextBlock
            {
                Text = string.Join(", ", currentNames),
                FontSize = 12,
                LineHeight = 20,
                Foreground = Ui.Brush("#475569"),
                TextWrapping = TextWrapping.Wrap,
            });
            panel.Children.Add(used);
        }

        // The disclaimer is appended whether or not either list above was shown.
        panel.Children.Add(new TextBlock { Text = StringOf(result["disclaimer"]), FontSize = 12, LineHeight = 20, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap });
        return panel;
    }

    /// <summary>
    /// Lists each medicine from the last completed check with the interacting drugs known for it on
    /// this PC.
    /// </summary>
    private StackPanel CheckedMedicines()
    {
        var panel = new StackPanel { Spacing = 10 };
        TextBlock Quiet(string text) => new()
        {
            Text = text, FontSize = 12, LineHeight = 19,
            Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap,
        };
        // Names are trimmed, blanks dropped and duplicates merged ignoring case, so "Warfarin" and
        // "warfarin " give one entry.
        foreach (var name in checkedMedications.Select(medication => medication.Item2.Trim())
                     .Where(name => name != "").Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var block = new StackPanel { Spacing = 2 };
            // Three cases follow: null means no local list to show, an empty list means none are
            // listed, otherwise the entries are grouped by severity.
            var proven = SafetyService.InteractsWith(name);
            block.Children.Add(new TextBlock
            {
                Text = proven is null || proven.Count == 0 ? name
                    : $"{name} · checked against {proven.Count} interacting {(proven.Count == 1 ? "drug" : "drugs")}",
                FontSize = 12.5, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = Ui.Brush("#0F172A"), TextWrapping = TextWrapping.Wrap,
            });
            if (proven is null)
            {
                block.Children.Add(Quiet("Checked by ixralio.com: its interaction list is not on this PC to show here."));
            }
            else if (proven.Count == 0)
            {
                block.Children.Add(Quiet("No interacting drugs are listed for it."));
            }
            else
            {
                // Severity is trimmed and grouped ignoring case; a blank severity is grouped as
                // "Listed", so every key is non-empty for the indexing below.
                foreach (var group in proven.GroupBy(entry =>
                             entry.severity.Trim() == "" ? "Listed" : entry.severity.Trim(),
                             StringComparer.OrdinalIgnoreCase))
                {
                    // Normalises the case of the key, e.g. "MAJOR" becomes "Major:" and "moderate"
                    // becomes "Moderate:".
                    var level = char.ToUpperInvariant(group.Key[0]) + group.Key[1..].ToLowerInvariant() + ":";
                    var lower = group.Key.ToLowerInvariant();
                    // Colour follows substrings of the severity: "Contraindicated" or "High" gives
                    // dark red, "Moderate" gives orange-brown, anything else such as "Listed"
                    // gives brown.
                    var colour = lower.Contains("major") || lower.Contains("contra") || lower.Contains("high") || lower.Contains("severe")
                        ? "#991B1B"
                        : lower.Contains("moderate") || lower.Contains("medium") ? "#9A3412" : "#713F12";
                    block.Children.Add(Labelled(level, string.Join(", ", group.Select(entry => entry.with)), colour));
                }
            }
            panel.Children.Add(block);
        }
        return panel;
    }

    /// <summary>
    /// Called from ShowSafety with the stored result after the panel has been cleared.
    /// </summary>
    private void ShowFindings(JsonObject result)
    {
        var items = SafetyFindings.Items(result);
        var unresolved = SafetyFindings.Unresolved(result);
        // The identity joins every finding key and every unresolved reason:name with "|"; it
        // changes whenever the set of findings changes.
        var identity = string.Join("|", items.Select(item => item.Key)
            .Concat(unresolved.Select(entry => entry.Reason + ":" + entry.Drug.Name)));
        // Animate is passed as true only when this identity differs from what was last shown, so a
        // repeat check with the same findings redraws without motion.
        var added = identity != shownFindings;
        shownFindings = identity;

        // No findings and no unresolved medicines means the all-clear chip is shown instead of the
        // findings view.
        if (items.Count == 0 && unresolved.Count == 0)
        {
            // The safe outcome is a green chip whose details list what was checked
            // and the sources behind it.
            var safeChip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            safeChip.Children.Add(new LucideIcon { Glyph = "\uE930", FontSize = 13 });
            safeChip.Children.Add(new TextBlock { Text = "No safety warnings", FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            var sources = ScopeDetails(result);
            // The per-medicine list goes first, above the datasets, current medications and
            // disclaimer from ScopeDetails.
            sources.Children.Insert(0, CheckedMedicines());
            SafetyPanel.Children.Add(Island("clear", safeChip, "#ECFDF5", "#A7F3D0", "#065F46", sources));
            return;
        }

        SafetyView.Findings(SafetyPanel, items, unresolved, new SafetyView.Options(
            Subject: "review before prescribing",
            OpenDots: openDots,
            Animate: added,
            CheckedLater: "as soon as this PC is online (and when the visit uploads)",
            Extra: item =>
            {
                var pair = item.Pair;
                return pair is null ? null : Alternatives(item.Key, pair);
            }));

        // The sources chip always follows the findings, collapsed unless the "scope" key is
        // already open.
        SafetyPanel.Children.Add(Island("scope", new TextBlock { Text = "Sources & scope", FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
            "#F8FAFC", "#E2E8F0", "#475569", ScopeDetails(result)));
    }

    private static TextBlock Labelled(string label, string text, string colour)
        => SafetyView.Labelled(label, text, colour);
}
