/*
 * Builds and updates the visit page's diagnosis area: lab value rows that need confirmation before
 * removal, a summary of the complaint, findings and abnormal reports, and a diagnosis text box
 * with chips, quick picks and search suggestions. The diagnosis box text is the only store of
 * diagnoses. DiagnosisEntries parses it, AddDiagnosis and RemoveDiagnosis rewrite it, and
 * DiagnosisBox_TextChanged then refreshes the chips, the differential panel, the alerts and the
 * dengue section. While differential is null, the null-conditional calls skip the panel. A few
 * small handlers at the end drive the add-medicine hint and the Shift+Enter shortcut.
 */
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;
using Windows.UI.Core;

namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage : Page
{
    /// <summary>
    /// Lays out four columns: a stretching name trimmed with an ellipsis (its tooltip shows the
    /// full name), the value with its unit, the measured date in a fixed 84px column, and a remove
    /// button. The click is routed through a LabRemoval object holding the callback, entry, button
    /// and row. onRemove receives the entry and a Func&lt;Action&gt;.
    /// </summary>
    static FrameworkElement LabTestRow(LabEntry entry, Func<LabEntry, Func<Action>, Task> onRemove)
    {
        // Adds the unit only when it is non-empty, so "5.4" with "mmol/L" gives "5.4 mmol/L" and a
        // unitless value stays "5.4". This text is used only in the tooltip; the automation name
        // below uses the bare value.
        var shownValue = entry.Unit == "" ? entry.Value : entry.Value + " " + entry.Unit;
        var name = new TextBlock
        {
            Text = entry.Name, FontSize = 13, FontWeight = FontWeights.Medium,
            Foreground = Ui.Brush("#334155"), TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(name, entry.Name);
        var value = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        value.Inlines.Add(new Run
        {
            Text = entry.Value, FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#0F172A"),
        });
        if (entry.Unit != "")
        {
            // The unit is a second, smaller and lighter Run with a leading space, so it reads
            // after the bold value inside the same TextBlock.
            value.Inlines.Add(new Run { Text = " " + entry.Unit, FontSize = 12, Foreground = Ui.Brush("#475569") });
        }
        var measured = new TextBlock
        {
            Text = Display.Date(entry.MeasuredOn), FontSize = 12, Foreground = Ui.Brush("#64748B"),
            TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
        };
        var remove = new Button
        {
            Content = new LucideIcon { Glyph = "\uE74D", FontSize = 13 },
            Style = Ui.Style("GhostIconButton"), VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(remove, "Remove " + entry.Name + " " + entry.Value);
        ToolTipService.SetToolTip(remove, "Remove " + entry.Name + " " + shownValue);
        var row = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new(),
                new() { Width = GridLength.Auto },
                new() { Width = new GridLength(84) },
                new() { Width = GridLength.Auto },
            },
        };
        row.Children.Add(name);
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        Grid.SetColumn(measured, 2);
        row.Children.Add(measured);
        Grid.SetColumn(remove, 3);
        row.Children.Add(remove);
        var removal = new LabRemoval { onRemove = onRemove, entry = entry, remove = remove, shown = row };
        remove.Click += removal.OnRemoveClick;
        return row;
    }

    /// <summary>
    /// Asks for confirmation first. An entry with a ServerId is deleted on the server before any
    /// local change. An entry without one is removed locally only. If the server delete fails, the
    /// entry stays in the list and the error is shown.
    /// </summary>
    async Task RemoveLabEntryAsync(LabEntry entry, Func<Action> waiting)
    {
        if (!await ConfirmAsync("Remove this value?", "Remove",
            $"Remove {entry.Name} {entry.Value}, measured {Display.Date(entry.MeasuredOn)}?", "Cancel"))
        {
            return;
        }
        if (entry.ServerId is { } serverId)
        {
            // With no records connection, a stored value cannot be deleted, so the entry is kept
            // and an explanation goes into labError.
            if (Records is not { } ready)
            {
                labError.Text = "Removing a stored value needs a connection to Ixralio.";
                return;
            }
            var (records, facility) = ready;
            // waiting() starts the caller's busy state and returns the Action that ends it. The
            // failure path calls that Action before showing the error.
            var done = waiting();
            // Only RecordsProblem and NotLinkedException are caught and shown. Any other exception
            // propagates out of this method with the entry still listed.
            try { await records.DeleteLabValueAsync(facility, serverId, CancellationToken.None); }
            catch (Exception problem) when (problem is RecordsProblem or NotLinkedException)
            {
                done();
                labError.Text = problem.Message;
                return;
            }
        }
        // The entry's text is also removed from testResults, so the free-text results stay in step
        // with the list. The list, progress and records state are then refreshed.
        labEntries.Remove(entry);
        testResults = VisitText.RemoveEnteredValue(testResults, entry.Text);
        ShowLabEntries(null);
        ShowProgress();
        RecordsChanged();
    }

    void BuildDiagnosis()
    {
        // Two-segment status choice. Each option carries a label, a stored value and two colours.
        // Changing the selection tells the differential panel its inputs changed.
        diagnosisStatus = new Choice(null, new Choice.Option[]
        {
            new Choice.Option("Not confirmed yet", "PROVISIONAL", "#0F2C48", "#FFFFFF", null),
            new Choice.Option("Confirmed", "CONFIRMED", "#059669", "#FFFFFF", null),
        }, () => differential?.InputsChanged(), "segment");
        StatusHost.Children.Add(diagnosisStatus.View);
        // The panel gets a factory instead of a snapshot, so each call reads the current
        // complaint, findings, diagnosis text and status.
        differential = new DifferentialPanel(() =>
            new DifferentialPanel.Inputs(ComplaintBox.Text, FindingsSummary(), DiagnosisBox.Text, diagnosisStatus.Value));
        DifferentialHost.Content = differential;
        // patient may be null, and then the panel is shown with a null server id.
        differential.Show(patient?.ServerId);
        ShowDiagnosis();
    }

    void ShowDiagnosisContext()
    {
        differential?.InputsChanged();
        // Normalises line endings, trims each line, drops blank lines and joins the rest with ";
        // ". For example, " fever\r\n\r\n cough " becomes "fever; cough".
        var complaint = string.Join("; ", ComplaintBox.Text.Trim().ReplaceLineEndings("\n").Split('\n')
            .Select(line => line.Trim()).Where(line => line != ""));
        ContextComplaint.Text = complaint == "" ? "Nothing entered" : complaint;
        ContextComplaint.FontWeight = complaint == "" ? FontWeights.Normal : FontWeights.SemiBold;
        ContextComplaint.Foreground = Ui.Brush(complaint == "" ? "#64748B" : "#172D49");

        ContextFindings.Children.Clear();
        var findings = FindingsSummary();
        // With no findings, a placeholder is added. The loop below then adds nothing, so the
        // placeholder is the only child.
        if (findings.Count == 0)
        {
            ContextFindings.Children.Add(new TextBlock
            {
                Text = "Nothing recorded", FontSize = 14, Foreground = Ui.Brush("#64748B"),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        foreach (var finding in findings)
        {
            ContextFindings.Children.Add(new Border
            {
                Background = Ui.Brush("#FFFFFF"), BorderBrush = Ui.Brush("#C9DDF1"),
                BorderThickness = new Thickness(Ui.Hair), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 8, 3), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = finding, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#1E293B"),
                },
            });
        }

        // Only abnormal reports are shown, and the whole row collapses when there are none. A
        // report titled "CBC" with conditions a and b reads "Abnormal: CBC (a, b)".
        var abnormal = reports.Where(report => report.Abnormal).ToList();
        ContextReportsRow.Visibility = abnormal.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ContextReports.Children.Clear();
        foreach (var report in abnormal)
        {
            ContextReports.Children.Add(new Border
            {
                Background = Ui.Brush("#FEF2F2"), BorderBrush = Ui.Brush("#FECACA"),
                BorderThickness = new Thickness(Ui.Hair), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 8, 3), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "Abnormal: " + report.Title
                        + (report.Conditions.Count > 0 ? " (" + string.Join(", ", report.Conditions) + ")" : ""),
                    FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#991B1B"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            });
        }
    }

    /// <summary>
    /// Splits on CR, LF and semicolons, trims each piece and drops empties. Entries with equal
    /// VisitText.Key values keep only the first one. For example, "Fever;\r\n Cough" gives
    /// ["Fever", "Cough"].
    /// </summary>
    List<string> DiagnosisEntries() =>
        DiagnosisBox.Text.Split(new[] { '\n', '\r', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(entry => entry.Trim())
            .Where(entry => entry != "")
            .DistinctBy(VisitText.Key)
            .ToList();

    /// <summary>
    /// Matches by VisitText.Key rather than by exact text, and parses the box again on every call.
    /// </summary>
    bool HasDiagnosis(string name) =>
        DiagnosisEntries().Any(entry => VisitText.Key(entry) == VisitText.Key(name));

    void AddDiagnosis(string name)
    {
        name = name.Trim();
        // Blank names and names already present by key are ignored, so adding never creates a
        // duplicate.
        if (name == "" || HasDiagnosis(name))
        {
            return;
        }
        // An empty box gets the name alone. Otherwise trailing whitespace is trimmed and the name
        // goes on a new line, so "Fever \n" plus "Cough" gives "Fever\nCough".
        DiagnosisBox.Text = DiagnosisBox.Text.Trim() == "" ? name : DiagnosisBox.Text.TrimEnd() + "\n" + name;
        // Clears the search and its suggestion list, and disables Add because the query is now
        // empty.
        DiagnosisSearch.Text = "";
        DiagnosisSearch.ItemsSource = null;
        DiagnosisAdd.IsEnabled = false;
    }

    void RemoveDiagnosis(string name)
    {
        // Works line by line, then by semicolon piece inside each line. A line with no matching
        // piece is kept exactly as written. Otherwise the matching pieces are dropped, the rest
        // are trimmed and rejoined with "; ", and a line left empty disappears. Removing Cough
        // from "Fever; Cough\nMalaria" gives "Fever\nMalaria".
        var lines = DiagnosisBox.Text.ReplaceLineEndings("\n").Split('\n').SelectMany(IEnumerable<string> (line) =>
        {
            var pieces = line.Split(';');
            if (!pieces.Any(piece => VisitText.Key(piece) == VisitText.Key(name)))
            {
                return [line];
            }
            var kept = pieces
                .Where(piece => VisitText.Key(piece) != VisitText.Key(name))
                .Select(piece => piece.Trim())
                .Where(piece => piece != "")
                .ToList();
            if (kept.Count <= 0)
            {
                return [];
            }
            return new[] { string.Join("; ", kept) };
        });
        // Line endings come out as "\n", and the whole text is trimmed so no blank first or last
        // line remains.
        DiagnosisBox.Text = string.Join("\n", lines).Trim();
    }

    /// <summary>
    /// After any edit to the box, the chips are rebuilt first, then the differential panel, alerts
    /// and dengue section are refreshed from the new text.
    /// </summary>
    void DiagnosisBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ShowDiagnosis();
        differential?.InputsChanged();
        ShowAlerts();
        ShowDengue();
    }

    void ShowDiagnosis()
    {
        var entries = DiagnosisEntries();
        // Chips are matched to entries by VisitText.Key, the same key used for de-duplication.
        // Each chip shows the entry with a small icon and turns red on hover or press to signal
        // removal.
        Motion.Sync<string>(DiagnosisChips, entries, entry =>
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            content.Children.Add(new TextBlock
            {
                Text = entry, FontSize = 12, FontWeight = FontWeights.SemiBold, MaxWidth = 320,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            content.Children.Add(new LucideIcon { Glyph = "\uE711", FontSize = 9 });
            var chip = new Button
            {
                Content = content, Padding = new Thickness(10, 3, 7, 4), MinHeight = 0,
                Background = Ui.Brush("#F1F5F9"), BorderBrush = Ui.Brush("#00FFFFFF"), Foreground = Ui.Brush("#334155"),
                Resources =
                {
                    ["ButtonBackgroundPointerOver"] = Ui.Brush("#FEF2F2"),
                    ["ButtonBackgroundPressed"] = Ui.Brush("#FEE2E2"),
                    ["ButtonForegroundPointerOver"] = Ui.Brush("#B91C1C"),
                    ["ButtonForegroundPressed"] = Ui.Brush("#B91C1C"),
                    ["ButtonBorderBrushPointerOver"] = Ui.Brush("#00FFFFFF"),
                    ["ButtonBorderBrushPressed"] = Ui.Brush("#00FFFFFF"),
                },
            };
            ToolTipService.SetToolTip(chip, "Remove " + entry);
            AutomationProperties.SetName(chip, "Remove " + entry);
            // Removes the entry by its own text; RemoveDiagnosis matches by key.
            chip.Click += (_, _) => RemoveDiagnosis(entry);
            return chip;
        }, entry => VisitText.Key(entry), false);
        DiagnosisChips.Visibility = entries.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        DiagnosisQuick.Children.Clear();
        // Shows the first QuickPicksShown common diagnoses unless expanded. Each pick toggles: it
        // removes the diagnosis if present and adds it otherwise.
        foreach (var name in allDiagnosisPicks ? VisitText.CommonDiagnoses : VisitText.CommonDiagnoses.Take(QuickPicksShown))
        {
            DiagnosisQuick.Children.Add(VisitUi.PickChip(name, HasDiagnosis(name), () =>
            {
                if (HasDiagnosis(name))
                {
                    RemoveDiagnosis(name);
                    return;
                }
                AddDiagnosis(name);
            }));
        }
        // The link shows the hidden count: with 20 common diagnoses and 8 shown, it reads "12
        // more". When expanded it reads "Fewer".
        var more = new HyperlinkButton
        {
            Content = allDiagnosisPicks ? "Fewer" : $"{VisitText.CommonDiagnoses.Length - QuickPicksShown} more",
            FontSize = 12, FontWeight = FontWeights.SemiBold, Padding = new Thickness(8, 3, 8, 4),
            Foreground = Ui.Brush("#185791"),
        };
        // Flips the expanded flag and rebuilds the panel. Every call clears DiagnosisQuick first,
        // so links and picks never pile up.
        more.Click += (_, _) =>
        {
            allDiagnosisPicks = !allDiagnosisPicks;
            ShowDiagnosis();
        };
        DiagnosisQuick.Children.Add(more);
    }

    /// <summary>
    /// Add is enabled whenever the trimmed query is non-empty. Suggestions are recomputed only for
    /// user typing, so code that clears the text, such as AddDiagnosis, does not reopen the list.
    /// </summary>
    void DiagnosisSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        var query = sender.Text.Trim();
        DiagnosisAdd.IsEnabled = query != "";
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
        {
            return;
        }
        // Uses the loaded diagnosisSuggestions when there are any, and otherwise the built-in
        // common diagnoses and conditions.
        var names = diagnosisSuggestions.Count > 0
            ? diagnosisSuggestions
            : VisitText.CommonDiagnoses.Concat(VisitText.CommonConditions).ToList();
        // Prefix matches come first, then other substring matches, all case-insensitive. Names
        // already in the box are excluded and at most 10 are kept. For the query "fe", "Fever"
        // comes before "Typhoid fever".
        sender.ItemsSource = query == "" ? null : names
            .Where(name => name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            .Concat(names.Where(name => !name.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                && name.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .Where(name => !HasDiagnosis(name))
            .Take(10)
            .ToList();
    }

    void DiagnosisSearch_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // Uses the picked suggestion when there is one, otherwise the typed text.
        AddDiagnosis(args.ChosenSuggestion as string ?? args.QueryText);
    }

    void DiagnosisAdd_Click(object sender, RoutedEventArgs e)
    {
        AddDiagnosis(DiagnosisSearch.Text);
    }

    void AddMedicine_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // The hint is shown and hidden through opacity, so it keeps its place in the layout.
        AddMedicineHint.Opacity = 1;
    }

    void AddMedicine_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        AddMedicineHint.Opacity = 0;
    }

    void AddMedicine_Click(object sender, RoutedEventArgs e)
    {
        AddMedicine(true);
    }

    void Medicines_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // The Shift state is read from the current thread's keyboard source.
        var shift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);
        // Only Shift+Enter adds a medicine. Plain Enter, other keys, and any key while reading is
        // set pass through untouched.
        if (e.Key != VirtualKey.Enter || !shift || reading)
        {
            return;
        }
        // Marking the key handled stops the focused control from processing this Shift+Enter
        // itself.
        e.Handled = true;
        AddMedicine(true);
    }
}
