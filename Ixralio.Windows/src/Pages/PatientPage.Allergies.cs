/*
 * Builds the allergy and visit-record parts of the patient page as WinUI elements created in code.
 * It makes a box for allergies the patient typed in, where each entry can be confirmed or
 * declined. It also makes one pill per allergy with a guarded remove button, and the visit list
 * with its sub-navigation. Every change follows the same order: the store call through App.Data,
 * then ShellPage.Current.Changed, then RefreshAsync, which rebuilds the page from fresh data. The
 * Also extension lets a panel be filled inside the expression that adds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixralio.Core;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Page, IRefreshable
{
    /// <summary>
    /// Builds the amber review box for patient-reported allergies and returns it wrapped and keyed
    /// by Mark. Confirm keeps the ticked entries and "Not allergies" keeps none, and both go
    /// through the local Settle function.
    /// </summary>
    private Border ReportedAllergiesBox(string patientLocalId, List<string> items)
    {
        // There is no "no allergies" here: this view only shows what needs deciding, and an empty
        // list of it is simply nothing to decide.
        var box = new StackPanel { Spacing = 8 };
        box.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }
            .Also(h =>
            {
                h.Children.Add(new LucideIcon
                {
                    Icon = "triangle-alert",
                    FontSize = 14,
                    Foreground = Ui.Brush("#92400E"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                h.Children.Add(new TextBlock
                {
                    Text = "Patient-reported",
                    FontSize = 13.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.Brush("#78350F"),
                });
            }));
        box.Children.Add(new TextBlock
        {
            Text = "Typed at the door sign, not confirmed. Tick what the patient confirms; the rest is dropped.",
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.Brush("#92400E"),
        });
        // Every entry starts ticked, so the patient's list is kept as typed unless someone unticks
        // entries; Confirm starts enabled to match.
        var checks = items.Select(item => new CheckBox
        {
            Content = item,
            IsChecked = true,
            MinWidth = 0,
            Padding = new Thickness(6, 0, 4, 0),
        }).ToList();
        var wrap = new WrapPanel { HorizontalSpacing = 12, VerticalSpacing = 4 };
        foreach (var check in checks)
        {
            wrap.Children.Add(check);
        }
        box.Children.Add(wrap);
        var confirm = new Button
        {
            Content = "Confirm",
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryButton"],
            Padding = new Thickness(14, 6, 14, 7),
        };
        var none = new Button { Content = "Not allergies", Padding = new Thickness(12, 6, 12, 7) };
        foreach (var check in checks)
        {
            // No confirming "nothing checked": that isn't a decision, it's just nothing chosen.
            check.Checked += (_, _) => confirm.IsEnabled = true;
            // Re-checks the whole list on each untick, so Confirm turns off only when the last
            // ticked box is cleared. Ticking any box turns it back on.
            check.Unchecked += (_, _) => confirm.IsEnabled = checks.Exists(c => c.IsChecked == true);
        }
        // "Not allergies" settles the same way with nothing kept, which clears the reported list.
        async void Settle(bool declineAll)
        {
            // With no patient loaded nothing is sent, and both buttons stay enabled.
            if (patient is null)
            {
                return;
            }
            // Disables both buttons before the await, so a second click can't start a second
            // settle while the first is still running.
            confirm.IsEnabled = none.IsEnabled = false;
            try
            {
                // Sends trimmed labels of the ticked boxes only. For example, ticked "Penicillin "
                // and unticked "Latex" give ["Penicillin"], while declineAll sends an empty array.
                var confirmed = declineAll ? [] : checks.Where(c => c.IsChecked == true)
                    .Select(c => ((string)c.Content).Trim())
                    .ToArray();
                await App.Data(store => store.SettleReportedAllergies(patientLocalId, confirmed));
                ShellPage.Current?.Changed();
                // The refresh rebuilds the page, which replaces this box; the buttons are not
                // re-enabled on success.
                await RefreshAsync();
            }
            catch (Exception error)
            {
                // Shows the exception's own text only for argument and invalid-operation errors.
                // Anything else, and any message over 160 characters, becomes the generic
                // sentence.
                var message = error is ArgumentException or InvalidOperationException ? error.Message : "Could not do that.";
                App.Current?.Window?.ShowError("Could not do that", message.Length > 160 ? "Could not do that." : message);
                // Re-enables both buttons after a failure so the user can try again.
                confirm.IsEnabled = none.IsEnabled = true;
            }
        }
        confirm.Click += (_, _) => Settle(false);
        none.Click += (_, _) => Settle(true);
        box.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }
            .Also(r =>
            {
                r.Children.Add(confirm);
                r.Children.Add(none);
            }));
        // The "allergy-reported" key marks this box as a single element on the page.
        return Mark("allergy-reported", new Border
        {
            Background = Ui.Brush("#FFFBEB"),
            BorderBrush = Ui.Brush("#FDE68A"),
            BorderThickness = new Thickness(Ui.Hair),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 12),
            Child = box,
        });
    }

    /// <summary>
    /// Builds one allergy pill. With a null allergy it is plain text keyed "allergy-unknown".
    /// Otherwise it can show a waiting mark and always gets a remove button, so the right padding
    /// narrows from 12 to 4 to sit against the button.
    /// </summary>
    private Border AllergyPill(string text, Allergy? allergy)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#7C2D12"),
            VerticalAlignment = VerticalAlignment.Center,
            IsTextSelectionEnabled = true,
        });
        if (allergy is not null)
        {
            // A pending allergy shows Ui.Waiting next to its name, and it can still be removed.
            if (allergy.Pending)
            {
                row.Children.Add(Ui.Waiting());
            }
            var remove = new Button
            {
                Content = Ui.Icon("\uE711", 9),
                Style = Ui.Style("GhostIconButton"),
                Width = 20,
                Height = 20,
                Foreground = Ui.Brush("#B45309"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTipService.SetToolTip(remove, "Remove this allergy");
            remove.Click += async (_, _) =>
            {
                // Close is the default button, so pressing Enter keeps the allergy rather than
                // removing it.
                var confirm = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "Remove this allergy?",
                    Content = $"“{allergy.Medication}” is marked as an allergy on this patient's record. "
                        + "If they are not, remove it — otherwise every prescription for them will warn "
                        + "that it conflicts. Anything that has already been issued stays as it is.",
                    PrimaryButtonText = "Remove allergy",
                    CloseButtonText = "Keep it",
                    DefaultButton = ContentDialogButton.Close,
                };
                // Anything but the primary button, or a patient unloaded while the dialog was
                // open, leaves the record untouched.
                if (await confirm.ShowAsync() != ContentDialogResult.Primary || patient is null)
                {
                    return;
                }
                try
                {
                    // Removes by the allergy's LocalId, not by the text shown on the pill.
                    await App.Data(store => store.RemoveAllergy(allergy.LocalId));
                    ShellPage.Current?.Changed();
                    await RefreshAsync();
                }
                catch (Exception error)
                {
                    // Same error rule as Settle: only argument and invalid-operation messages of
                    // up to 160 characters are shown as they are.
                    var message = error is ArgumentException or InvalidOperationException ? error.Message : "Could not remove that.";
                    App.Current?.Window?.ShowError("Could not remove that", message.Length > 160 ? "Could not remove that." : message);
                }
            };
            row.Children.Add(remove);
        }
        // Keys each real pill by its LocalId so two allergies with the same text stay distinct.
        return Mark(allergy is null ? "allergy-unknown" : "allergy-" + allergy.LocalId, new Border
        {
            Background = Ui.Brush("#FFF7EA"),
            BorderBrush = Ui.Brush("#FCD9A4"),
            BorderThickness = new Thickness(Ui.Hair),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 4, allergy is null ? 12 : 4, 5),
            Child = row,
        });
    }

    /// <summary>
    /// Fills SubNav with the Start visit action and one entry per visit, then shows the current
    /// visit or an empty state.
    /// </summary>
    private void RenderRecords(Record data)
    {
        var record = NavAction("Start visit", true, RecordVisit_Click);
        ToolTipService.SetToolTip(record, "Start visit (R)");
        SubNav.Children.Add(record);
        // Keyed by record id, not index: by id a row the list no longer has just falls back to the
        // newest, which is the same recovery this used to need a clamp for.
        var current = data.Visits.FirstOrDefault(visit => visit.LocalId == visitId)
            ?? data.Visits.FirstOrDefault();
        foreach (var visit in data.Visits)
        {
            SubNav.Children.Add(NavItem(
                Display.Date(visit.VisitDate),
                visit.Reason,
                null,
                visit == current,
                () =>
                {
                    // Stores the chosen visit's id and renders again; on that pass the lookup
                    // above marks this entry as current.
                    visitId = visit.LocalId;
                    Render(true);
                }));
        }
        // current is null only when the patient has no visits, because the fallback takes the
        // first visit whenever any exist.
        if (current is null)
        {
            Heading("Visit records", "Every visit you record for this patient is kept here.");
            Empty("\uE9F9", "No visits recorded yet", "Choose Start visit to write up the first one.");
            return;
        }
        // Passes the record's currency along so ShowVisit can display the visit's amounts.
        ShowVisit(current, data.Currency);
    }
}

/// <summary>
/// Holds Also, the helper used above to fill panels inside a Children.Add call.
/// </summary>
internal static class PageExtensions
{
    /// <summary>Does something to a new element and hands it on, for building in one expression.</summary>
    internal static T Also<T>(this T item, Action<T> act)
    {
        // Runs the action on the element first and then returns that same element, so the caller
        // gets back the object it passed in, already filled.
        act(item);
        return item;
    }
}
