using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Safety = Ixralio.Core.Safety;

namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage
{
    private async void ShowDrugCards()
    {
        SyncCards();
        // Iterates a copy, because the list can change during an await.
        foreach (var row in medicines.ToList())
        {
            var name = row.Name.Text.Trim();
            var key = DrugGuide.Normalize(name);

            // HasCard null means the lookup never finished, so the row is looked up again even
            // when its name is unchanged.
            if (key == row.CardKey && row.HasCard is not null) continue;
            row.CardKey = key;
            // Everything from the previous name is cleared before the await, so the old drug's
            // card is never shown under the new name.
            row.HasCard = null;
            row.CardOpen = false;
            row.CardFailed = false;
            row.Card = null;

            // An empty name skips the lookup and counts as having no card, which hides the host.
            var has = key != "" && await DrugGuide.HasCardAsync(name);
            // A later pass has moved this row to another name while the lookup ran, so this answer
            // belongs to the old name and is dropped.
            if (row.CardKey != key) continue;
            row.HasCard = has;
            DrawCard(row);
            if (focusedRow == row.Id && has) FocusCard(row);
        }

        if (reading) ShowIndex();
    }

    // Make one row's card the thing on screen and open it
    private async void FocusCard(MedicineRow row)
    {
        // Set before the HasCard check, so a row whose lookup is still pending gets opened later
        // by ShowDrugCards once its card turns out to exist.
        focusedRow = row.Id;
        if (reading) ShowIndex();
        // Covers both a pending lookup (null) and a drug with no card (false).
        if (row.HasCard != true) return;

        await OpenCardAsync(row);
        // Scroll once the opened card has been laid out
        _ = row.CardHost.DispatcherQueue.TryEnqueue(() =>
        {
            // In the reading size or a narrow window the card sits in the main flow. The -16
            // leaves 16 px above it.
            if (reading || Scroller.ActualWidth < TwoColumnWidth)
                row.CardHost.StartBringIntoView(new BringIntoViewOptions
                {
                    AnimationDesired = true, VerticalAlignmentRatio = 0, VerticalOffset = -16
                });
            else
            {
                // The card lives in the sidebar, so what needs to reach the
                // top is where it sits within the sidebar, which is not
                // where it sits in the window once the worksheet scrolls
                var y = row.CardHost.TransformToVisual(AsideContent)
                    .TransformPoint(new global::Windows.Foundation.Point(0, 0)).Y;
                // Clamped at 0 so a card near the top of the sidebar does not ask for a negative
                // offset.
                AsideScroller.ChangeView(null, Math.Max(0, y - 16), null);
            }
        });
    }

    private async Task OpenCardAsync(MedicineRow row)
    {
        // Kept so the check after the fetch can tell whether the name changed while it ran.
        var key = row.CardKey;
        row.CardOpen = true;
        row.CardFailed = false;
        DrawCard(row);
        // An already loaded card is reused. After a failure Card stays null, so closing and
        // reopening fetches again, as the failure message says.
        if (row.Card is not null) return;

        var card = await DrugGuide.CardAsync(row.Name.Text);

        // The name may have changed while the card was fetched, and drawing
        // would then show a different drug's dose and warning under the
        // current one's name
        if (row.CardKey != key) return;
        row.Card = card;
        // A null card from the guide is shown as a failure, not as endless loading.
        row.CardFailed = card is null;
        DrawCard(row);
    }

    // The card's header toggles it open and closed; the body shows loading,
    // a failure, or the card's details in the current size
    private void DrawCard(MedicineRow row)
    {
        if (row.HasCard != true)
        {
            row.CardHost.Content = null;
            row.CardHost.Visibility = Visibility.Collapsed;
            return;
        }

        var roomy = reading;
        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new LucideIcon { Glyph = "\uE946", FontSize = 14, Foreground = Ui.Brush("#1F6DB5"), VerticalAlignment = VerticalAlignment.Center });

        var title = new TextBlock
        {
            Text = row.Card?.Drug ?? row.Name.Text.Trim(), FontSize = roomy ? 16 : 14, FontWeight = FontWeights.Bold,
            Foreground = Ui.Brush("#0F172A"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 1);
        header.Children.Add(title);

        var chevron = new LucideIcon
        {
            Glyph = row.CardOpen ? "\uE70E" : "\uE70D", FontSize = 11,
            Foreground = Ui.Brush("#94A3B8"), VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(chevron, 2);
        header.Children.Add(chevron);

        var toggle = new Button
        {
            Content = header, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Ui.Brush("#00FFFFFF"), BorderBrush = Ui.Brush("#00FFFFFF"),
            Padding = roomy ? new Microsoft.UI.Xaml.Thickness(20, 15, 20, 16) : new Microsoft.UI.Xaml.Thickness(16, 11, 16, 12)
        };
        // Closing redraws at once, while opening may have to fetch first.
        toggle.Click += async (_, _) =>
        {
            if (row.CardOpen)
            {
                row.CardOpen = false;
                DrawCard(row);
            }
            else
                await OpenCardAsync(row);
        };

        var stack = new StackPanel();
        stack.Children.Add(toggle);
        if (row.CardOpen)
        {
            var body = new StackPanel
            {
                Padding = roomy ? new Microsoft.UI.Xaml.Thickness(20, 16, 20, 20) : new Microsoft.UI.Xaml.Thickness(16, 12, 16, 16)
            };
            if (row.CardFailed)
            {
                body.Children.Add(new TextBlock
                {
                    Text = "The details could not be loaded. Close and open this again to retry.",
                    FontSize = 14, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap
                });
            }
            else if (row.Card is null)
            {
                var loading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                loading.Children.Add(new LoadingDots { Size = 6, VerticalAlignment = VerticalAlignment.Center });
                loading.Children.Add(new TextBlock { Text = "Loading…", FontSize = 14, Foreground = Ui.Brush("#64748B"), VerticalAlignment = VerticalAlignment.Center });
                body.Children.Add(loading);
            }
            else
                CardDetails(body, row.Card, roomy);
            stack.Children.Add(body);
        }

        row.CardHost.Content = new Border
        {
            Background = Ui.Brush("#F8FAFC"), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4), Child = stack
        };
        row.CardHost.Visibility = Visibility.Visible;
        Stick();
    }

    // Everything a card offers once it has loaded, in the user's chosen size:
    // the description, then the dose tables and warnings, then everything
    // else, and last where the entry comes from
    private static void CardDetails(StackPanel body, DrugGuide.Card card, bool roomy)
    {
        var size = roomy ? 15 : 14;
        body.Children.Add(new TextBlock
        {
            Text = card.Description, FontSize = roomy ? 18 : 15, LineHeight = roomy ? 28 : 24,
            FontWeight = FontWeights.Medium, Foreground = Ui.Brush("#1E293B"), TextWrapping = TextWrapping.Wrap,
            MaxWidth = roomy ? 768 : double.PositiveInfinity, HorizontalAlignment = HorizontalAlignment.Left
        });
        // "specialist" has its own wording. Any other status except "active" gets the generic
        // reference note.
        if (card.GpStatus != "active")
        {
            body.Children.Add(new TextBlock
            {
                Text = card.GpStatus == "specialist" ? "Specialist medicine." : "Not routine GP prescribing; shown for reference.",
                FontSize = 12, Foreground = Ui.Brush("#64748B"), Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        var doses = card.Doses.ToList();
        var warnings = card.Warnings.ToList();
        var boxes = new List<FrameworkElement>();
        if (doses.Count > 0) boxes.Add(SectionBox(doses, "#F3F8FD", "#133F68", null, roomy, size));
        if (warnings.Count > 0) boxes.Add(SectionBox(warnings, "#FFFBEB", "#78350F", "\uE7BA", roomy, size));
        if (boxes.Count > 0)
        {
            // Side by side only in the reading size and only when both dose and warning boxes
            // exist. Otherwise they stack.
            if (roomy && boxes.Count == 2)
            {
                var pair = Columns(2, 16, boxes.ToArray());
                pair.Margin = new Microsoft.UI.Xaml.Thickness(0, 16, 0, 0);
                foreach (var box in boxes) box.VerticalAlignment = VerticalAlignment.Top;
                body.Children.Add(pair);
            }
            else
            {
                foreach (var box in boxes)
                {
                    box.Margin = new Microsoft.UI.Xaml.Thickness(0, roomy ? 16 : 12, 0, 0);
                    body.Children.Add(box);
                }
            }
        }

        var others = card.Others.ToList();
        if (others.Count > 0)
        {
            var parts = others.Select(s => SectionBlock(s, "#1E293B", "#334155", null, size)).ToArray();
            FrameworkElement content;
            if (roomy)
            {
                var grid = Columns(2, 16, parts);
                grid.ColumnSpacing = 32;
                content = grid;
            }
            else
            {
                var list = new StackPanel();
                for (var i = 0; i < parts.Length; i++)
                {
                    // The first entry has no top border or top padding, and the last has no bottom
                    // padding. With three entries the paddings run (0,0,0,10), (0,10,0,10),
                    // (0,10,0,0). A single entry gets neither border nor padding.
                    list.Children.Add(new Border
                    {
                        BorderBrush = Ui.Brush("#E2E8F0"),
                        BorderThickness = new Microsoft.UI.Xaml.Thickness(0, i == 0 ? 0 : Ui.Hair, 0, 0),
                        Padding = new Microsoft.UI.Xaml.Thickness(0, i == 0 ? 0 : 10, 0, i == parts.Length - 1 ? 0 : 10),
                        Child = parts[i]
                    });
                }
                content = list;
            }
            body.Children.Add(new Border
            {
                Background = Ui.Brush("#FFFFFF"), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4),
                Padding = roomy ? new Microsoft.UI.Xaml.Thickness(16) : new Microsoft.UI.Xaml.Thickness(12, 10, 12, 10),
                Margin = new Microsoft.UI.Xaml.Thickness(0, roomy ? 16 : 12, 0, 0), Child = content
            });
        }

        // The date in parentheses appears only when CheckedOn is not empty.
        body.Children.Add(new TextBlock
        {
            Text = (card.Draft ? "Draft entry, not yet checked against the drug's monograph. " : "")
                + card.SourceNote + (card.CheckedOn == "" ? "" : " (" + card.CheckedOn + ")"),
            FontSize = 11, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 12, 0, 0)
        });
    }

    /// <summary>A tinted box of guide sections, such as the doses or the warnings, headed in the box's own colour.</summary>
    private static Border SectionBox(List<DrugGuide.Section> sections, string back, string fore, string? glyph, bool roomy, int size)
    {
        var stack = new StackPanel { Spacing = roomy ? 14 : 10 };
        foreach (var section in sections) stack.Children.Add(SectionBlock(section, fore, fore, glyph, size));
        return new Border
        {
            Background = Ui.Brush(back), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4), Child = stack,
            Padding = roomy ? new Microsoft.UI.Xaml.Thickness(16) : new Microsoft.UI.Xaml.Thickness(12, 10, 12, 10)
        };
    }

    /// <summary>Each alternative with what the check said of it; one that is not to be avoided can take the drug's place.</summary>
    private void ShowAlternatives(StackPanel host, List<Safety.AlternativeResult> results, string drugId)
    {
        host.Children.Clear();
        var row = medicines.FirstOrDefault(medicine => medicine.CheckId == drugId);
        foreach (var result in results)
        {
            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition());
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var words = new StackPanel();
            words.Children.Add(new TextBlock
            {
                Text = result.Name + (result.Status switch { "clear" => " · no warnings", "caution" => " · use with care", "avoid" => " · avoid", _ => " · not checked" }),
                FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                Foreground = Ui.Brush(result.Status switch { "clear" => "#065F46", "caution" => "#92400E", "avoid" => "#991B1B", _ => "#475569" })
            });
            foreach (var reason in result.Reasons)
                words.Children.Add(new TextBlock { Text = reason, FontSize = 12, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap });
            line.Children.Add(words);
            if (row is not null && result.Status != "avoid")
            {
                var use = new Button { Content = "Use instead", FontSize = 12, Padding = new Microsoft.UI.Xaml.Thickness(10, 3, 10, 4), VerticalAlignment = VerticalAlignment.Top };
                use.Click += (_, _) => Replace(row, result.Name);
                Grid.SetColumn(use, 1);
                line.Children.Add(use);
            }
            host.Children.Add(line);
        }
    }

    /// <summary>Asks which alternatives suit this patient and keeps the answer under its key; an answer for medicines
    /// checked in another order since is kept but not shown.</summary>
    private async void FetchAlternatives(StackPanel host, string key, List<string> order, List<(string Name, string Strength)> medications,
        Safety.SafetyDrug drug, List<string> candidates)
    {
        var sync = AppServices.Current.Sync;
        var results = await SafetyService.AlternativesAsync(patientLocalId, medications, drug.Id, candidates, sync.Api, !sync.WorkOffline, patient?.ServerId);
        if (results is not null) alternativeResults[key] = results;
        if (!checkedMedications.Select(m => m.Item1).SequenceEqual(order)) return;
        if (results is null)
        {
            host.Children.Clear();
            host.Children.Add(new TextBlock { Text = "The alternatives could not be checked on this PC. Check them yourself.", FontSize = 14, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap });
        }
        else ShowAlternatives(host, results, drug.Id);
    }

    // The override section for a flagged pair: alternatives for whichever
    // drug was chosen to be replaced, checked against this patient. Its
    // request key is the check key widened to the chosen drug: a different
    // chosen drug is a different question with a different answer.
    private Border Alternatives(string warningKey, Safety.SafetyPair pair)
    {
        var order = checkedMedications.Select(m => m.Item1).ToList();
        var drugs = new[] { (pair.A, pair.AlternativesForA), (pair.B, pair.AlternativesForB) }
            .Where(c => c.Item2.Count > 0).OrderByDescending(c => c.Item2.Count).ToList();
        // Null when neither drug has alternatives, so callers must allow for no section.
        if (drugs.Count == 0) return null;

        var chosen = replaceChoice.GetValueOrDefault(warningKey);
        // Each flag gets its own drug to replace, so a choice for one does
        // not open every other row onto the same different drug
        var side = drugs.Any(c => c.Item1.Name == chosen) ? drugs.First(c => c.Item1.Name == chosen) : drugs[0];
        // Null when only one drug has alternatives, and then no switch link is offered.
        var other = drugs.Select(c => c.Item1).FirstOrDefault(d => !ReferenceEquals(d, side.Item1));

        var outer = new StackPanel { Spacing = 6 };
        outer.Children.Add(new TextBlock
        {
            Text = "Instead of " + side.Item1.Name + ":",
            FontSize = 13, FontWeight = FontWeights.Bold,
            Foreground = Ui.Brush("#0F172A"), TextWrapping = TextWrapping.Wrap
        });
        var results = new StackPanel { Spacing = 6 };
        outer.Children.Add(results);
        if (other is not null)
        {
            var link = new HyperlinkButton
            {
                Content = "Replace " + other.Name + " instead", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Padding = new Microsoft.UI.Xaml.Thickness(0, 1, 4, 2), Foreground = Ui.Brush("#185791")
            };
            // The choice is stored per warning and the safety panel is redrawn, so the section
            // redraws for the other drug.
            link.Click += (_, _) => { replaceChoice[warningKey] = other.Name; ShowSafety(); };
            outer.Children.Add(link);
        }

        var medications = checkedMedications.ToList();
        // The key joins the medicines and doses, the chosen drug's id and alternatives, the
        // allergy count and the reproductive status. A change to any of these asks the checker
        // again.
        var requestKey = $"{CheckKeyFor(medications)}>{side.Item1.Id}>{string.Join("|", side.Item2)}>{allergies.Count}>{patient?.ReproductiveStatus}";
        // Answers already found for this exact question are shown again
        // instead of asking the checker a second time
        if (alternativeResults.TryGetValue(requestKey, out var found))
            ShowAlternatives(results, found, side.Item1.Id);
        else
        {
            results.Children.Add(new TextBlock
            { Text = "Checking the alternatives against this patient…", FontSize = 14, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap });
            FetchAlternatives(results, requestKey, order, medications, side.Item1, side.Item2);
        }

        return new Border
        {
            Background = Ui.Brush("#B3FFFFFF"), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4),
            Padding = new Microsoft.UI.Xaml.Thickness(12, 10, 12, 10), Margin = new Microsoft.UI.Xaml.Thickness(0, 6, 0, 2),
            Child = outer,
        };
    }

    // Medicines and their strengths, in order: a change to that order or to
    // any dose makes a different key
    private static string CheckKeyFor(IEnumerable<(string Name, string Dose)> medications) =>
        string.Join("|", medications.Select(m => m.Name + "=" + m.Dose.ToLowerInvariant()));

    private void SyncCards()
    {
        // Reorders and undos move the same widget instances, so change
        // children only when the order or count actually moved
        var want = medicines.Select(r => r.CardHost).Cast<UIElement>().ToList();
        // Compares instances, not contents, so an unchanged order leaves the panel untouched.
        if (!DrugCards.Children.SequenceEqual(want))
        {
            DrugCards.Children.Clear();
            foreach (var c in want) DrugCards.Children.Add(c);
        }
        ShowSafety();
        if (reading) ShowIndex();
    }
}
