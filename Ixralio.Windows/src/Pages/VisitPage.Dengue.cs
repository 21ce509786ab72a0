using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixralio.Core.Sync;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage : Microsoft.UI.Xaml.Controls.Page
{
    // ── Dengue watch ──
    // Fever in the complaint or diagnosis is offered a dengue watch here. An
    // open watch is shown instead in a yellow strip: the day of fever and the
    // latest counts, a tap away from the patient's record.

    private async Task LoadDengueAsync()
    {
        if (editing is not null || Records is not var (api, child)) return;
        try
        {
            if (!await App.Data(s => s.ServerTakes("dengue"))) return;
            (visitDengue, _) = await api.GetDengueAsync(child);
            // Until this point ShowDengue draws nothing. When the server check for "dengue" is
            // false, or either call throws, dengueReady stays false and no offer appears.
            dengueReady = true;
            ShowDengue();
        }
        catch (Exception e) when (e is RecordsProblem or Ixralio.Core.Sync.NotLinkedException)
        {
            // No account, or no connection: the strip stays where it is.
        }
    }

    /// <summary>
    /// The dengue strip: the followed watch, the offer to follow one, or nothing.
    /// Re-drawn only when the outcome changes, so the day box keeps what
    /// they wrote whenever the complaint is typed again.
    /// </summary>
    private void ShowDengue()
    {
        if (!dengueReady) return;
        if (visitDengue is { } watch)
        {
            // An open watch is drawn once. Later edits to the complaint leave it as it is.
            if (dengueShown == "watch") return;
            dengueShown = "watch";
            DengueStrip.Child = WatchStrip(watch);
            DengueStrip.Visibility = Visibility.Visible;
            return;
        }

        // The newline keeps the last word of the complaint from running into the first word of the
        // diagnosis.
        var about = ComplaintBox.Text + "\n" + DiagnosisBox.Text;
        if (!Dengue.MentionsFever(about))
        {
            // dengueShown is left as it is, so if fever is mentioned again the same offer comes
            // back with its picked day.
            DengueStrip.Visibility = Visibility.Collapsed;
            return;
        }
        // The offer is built only when it isn't already showing. Rebuilding would make a new
        // picker and lose the day in it on every keystroke.
        if (dengueShown != "offer")
        {
            dengueShown = "offer";
            DengueStrip.Child = OfferStrip();
        }
        // Until a day is picked, guess when the fever began from what the
        // complaint and diagnosis say.
        if (!dengueChosen.HasValue && dengueOnset is not null)
        {
            // The flag is raised around this assignment so the DateChanged handler doesn't take
            // the guessed day as one they picked, which would stop the guessing.
            dengueSetting = true;
            dengueOnset.Date = At(Dengue.OnsetFromText(about, today) ?? today);
            dengueSetting = false;
        }
        ShowDengueDay();
        DengueStrip.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The day becomes midnight at the local offset, so taking .Date back gives the same day.
    /// </summary>
    private static DateTimeOffset At(DateOnly day) => new(
        day.ToDateTime(TimeOnly.MinValue));

    /// <summary>The day the fever began, as the offer strip shows it.</summary>
    private DateOnly DengueOnsetDay()
    {
        // Before the offer is built, or with the picker cleared, the onset is today.
        if (dengueOnset?.Date is { } picked)
            return DateOnly.FromDateTime(picked.Date);
        return today;
    }

    private void ShowDengueDay()
    {
        // The label exists only once the offer strip has been built.
        if (dengueDay is not null)
            dengueDay.Text = $"The fever began on (today is day {Dengue.FeverDay(DengueOnsetDay(), today)})";
    }

    private Border WatchStrip(DengueWatch watch)
    {
        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The counts can run to several lines: the summary takes what room is
        // between the icon and the button instead of crowding it off.
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = Glance.Icon("thermometer", 20, "#B45309"),
        });
        // The last row is taken as the latest. With no rows the summary says that no counts are on
        // the record yet.
        var latest = watch.Rows.LastOrDefault();
        // Counts that are missing are left out, so a row with only platelets and WBC reads
        // "platelets …, WBC …".
        var counts = latest is null
            ? Array.Empty<string>()
            : new[]
            {
                latest.Platelets is null ? null : $"platelets {latest.Platelets}",
                latest.Pcv is null ? null : $"PCV {latest.Pcv} %",
                latest.Wbc is null ? null : $"WBC {latest.Wbc}",
            }.OfType<string>().ToArray();

        var summary = new TextBlock
        {
            FontSize = 14,
            Foreground = Ui.Brush("#451A03"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        summary.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
        {
            Text = $"Dengue watch: day {watch.FeverDay} of fever",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        });
        summary.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
        {
            Text = $" (began {Dengue.ShortDay(watch.OnsetDay)}). " +
                (latest is null
                    ? "No counts on the record yet."
                    : $"Latest count, day {latest.FeverDay}: {string.Join(", ", counts)}."),
        });
        Grid.SetColumn(summary, 1);
        row.Children.Add(summary);

        // Into the patient's record, at the watch.
        var open = new HyperlinkButton
        {
            Content = new TextBlock { Text = "Open the watch", FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
            Foreground = Ui.Brush("#78350F"),
            Padding = new Thickness(6, 3, 6, 3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(open, "The patient's record, at the watch. This visit is kept to come back to.");
        // With no current shell, the click does nothing.
        open.Click += (_, _) => ShellPage.Current?.Open(typeof(PatientPage),
            new PatientPage.Place(patientLocalId!, "overview", "dengue-watch"));
        Grid.SetColumn(open, 2);
        row.Children.Add(open);

        return new Border
        {
            Background = Ui.Brush("#FFFBEB"),
            BorderBrush = Ui.Brush("#FDE68A"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12, 16, 12),
            Child = row,
        };
    }

    /// <summary>The offer, with the day the fever began and a Start button.</summary>
    private Border OfferStrip()
    {
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        grid.Children.Add(new Border
        {
            // Beside the title, where the eye goes: not dropped against the
            // floor of the card, where it read as part of the message instead.
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
            Child = Glance.Icon("thermometer", 20, "#B45309"),
        });
        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock
        {
            Text = "Follow this fever as a dengue watch?",
            FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Ui.Brush("#451A03"),
        });
        words.Children.Add(new TextBlock
        {
            Text = "Counts each day of fever, shows the blood counts by day, and gives the patient their count days and warning signs.",
            FontSize = 13.5, Foreground = Ui.Brush("#78350F"), TextWrapping = TextWrapping.Wrap,
        });
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);

        // The day is picked from the calendar, or guessed from the complaint
        // until one is picked; the label above it gives the day of fever.
        var when = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Bottom };
        dengueDay = new TextBlock
        {
            FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Ui.Brush("#78350F"),
        };
        when.Children.Add(dengueDay);
        // The onset can be today or up to 13 days back, so fourteen days can be picked. A fresh
        // picker starts at today.
        dengueOnset = new CalendarDatePicker
        {
            Width = 210,
            MinDate = At(today.AddDays(-13)),
            MaxDate = At(today),
            Date = At(today),
            DateFormat = "{dayofweek.abbreviated} {day.integer} {month.abbreviated} {year.full}",
        };
        AutomationProperties.SetName(dengueOnset, "The fever began on");
        dengueOnset.DateChanged += (_, _) =>
        {
            // Only a pick they make is recorded. A cleared picker leaves the last chosen day, and
            // the label is refreshed either way.
            if (!dengueSetting && dengueOnset.Date is { } d)
                dengueChosen = DateOnly.FromDateTime(d.Date);
            ShowDengueDay();
        };
        when.Children.Add(dengueOnset);
        Grid.SetColumn(when, 2);
        grid.Children.Add(when);

        dengueStart = new Button
        {
            Content = "Start the watch",
            Style = Ui.Style("PrimaryButton"),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        dengueStart.Click += async (_, _) => await StartDengueAsync();
        Grid.SetColumn(dengueStart, 3);
        grid.Children.Add(dengueStart);

        dengueProblem = new TextBlock
        {
            FontSize = 13.5, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = Ui.Brush("#B91C1C"), TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };
        Grid.SetRow(dengueProblem, 1);
        Grid.SetColumn(dengueProblem, 1);
        Grid.SetColumnSpan(dengueProblem, 3);
        grid.Children.Add(dengueProblem);

        return new Border
        {
            Background = Ui.Brush("#FFFDF5"),
            BorderBrush = Ui.Brush("#FCD34D"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12, 16, 12),
            Child = grid,
        };
    }

    private async Task StartDengueAsync()
    {
        if (Records is not var (api, child) || dengueStart is null || dengueProblem is null) return;
        // The button stays disabled while the request runs, so a second click can't start a second
        // watch.
        dengueStart.IsEnabled = false;
        dengueStart.Content = "Starting…";
        dengueProblem.Visibility = Visibility.Collapsed;
        try
        {
            // The day sent is whatever the picker shows, whether it was picked or guessed.
            await api.StartDengueAsync(child, Dengue.DayText(DengueOnsetDay()));
            (visitDengue, _) = await api.GetDengueAsync(child);
            ShowDengue();
        }
        catch (Exception e) when (e is RecordsProblem or Ixralio.Core.Sync.NotLinkedException)
        {
            dengueProblem.Text = e.Message;
            dengueProblem.Visibility = Visibility.Visible;
        }
        finally
        {
            dengueStart.IsEnabled = true;
            dengueStart.Content = "Start the watch";
        }
    }

    // ── Chief complaint ──

    // Complaints are picked or searched for, one at a time, and written as
    // text into the box below, which can be edited by hand.

    private bool HasComplaint(string name) =>
        complaints.Any(c => VisitText.Key(c.Name) == VisitText.Key(name));

    private void ShowQuickComplaints()
    {
        QuickAddPanel.Children.Clear();
        foreach (var name in VisitText.QuickComplaints)
            QuickAddPanel.Children.Add(VisitUi.PickChip(name,
                HasComplaint(name), () =>
                {
                    // A chip toggles its complaint, matching by VisitText.Key just as HasComplaint
                    // does.
                    if (complaints.FirstOrDefault(c => VisitText.Key(c.Name) == VisitText.Key(name)) is { } found)
                        RemoveComplaint(found);
                    else AddComplaint(name);
                }));
    }

    /// <summary>Add a complaint and write it into the box below at once.</summary>
    private void AddComplaint(string name)
    {
        name = name.Trim();
        // Blank text or a complaint already in the list by key is ignored, and the search box
        // keeps what was typed.
        if (name == "" || HasComplaint(name)) return;
        complaints.Add(new ComplaintItem { Name = name });
        ComplaintSearch.Text = "";
        ComplaintSearch.ItemsSource = null;
        ComplaintAdd.IsEnabled = false;
        // Adding always rewrites the box from the list, replacing hand edits. Removing keeps them.
        WriteComplaint();
        Motion.Reveal(ShowComplaints().LastOrDefault());
    }

    private void RemoveComplaint(ComplaintItem complaint)
    {
        complaints.Remove(complaint);
        // Keep whatever was typed by hand in the box.
        if (!complaintEdited) WriteComplaint();
        ShowComplaints();
    }

    /// <summary>Write the list as text into the box below, and show what is there.</summary>
    private void WriteComplaint()
    {
        // writtenComplaint is set before the box's text, so ComplaintBox_TextChanged finds the
        // text equal to what was written and doesn't count it as a hand edit.
        writtenComplaint = VisitText.ComposeComplaint(complaints);
        ComplaintBox.Text = writtenComplaint;
        complaintEdited = false;
        ShowComplaintFooter();
    }

    private void ShowComplaintFooter()
    {
        ComplaintCount.Text = complaints.Count switch
        {
            0 => "",
            1 => "1 complaint added",
            var n => $"{n} complaints added",
        };
        // Offer to rewrite the box from the list once it has been edited by hand.
        ResetComplaint.Visibility = complaintEdited && complaints.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ComplaintBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Once set, this stays true even if the text is typed back to match. Only WriteComplaint
        // clears it.
        if (ComplaintBox.Text != writtenComplaint) complaintEdited = true;
        ShowComplaintFooter();
        // Each edit rechecks whether fever is mentioned.
        ShowDengue();
    }

    private void ResetComplaint_Click(object sender, RoutedEventArgs e) => WriteComplaint();

    // ── Searching ──

    private void ComplaintSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        var query = sender.Text.Trim();
        ComplaintAdd.IsEnabled = query != "";
        // The Add button follows every text change. Suggestions are shown only for typing, so a
        // picked suggestion filling the box doesn't reopen the list.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        if (query == "") { sender.ItemsSource = null; return; }

        // At most eight matches are listed, leaving out complaints already added.
        var suggestions = VisitText.CommonComplaints
            .Where(name => name.Contains(query, StringComparison.OrdinalIgnoreCase) && !HasComplaint(name))
            .Take(8).ToList();
        // The custom entry is added only when something matched and the text isn't exactly a
        // common complaint, so the list can run to nine.
        if (suggestions.Count > 0
            && !VisitText.CommonComplaints.Any(name => name.Equals(query, StringComparison.OrdinalIgnoreCase)))
            suggestions.Add("Add custom: “" + query + "”");
        sender.ItemsSource = suggestions;
    }

    private void ComplaintSearch_QuerySubmitted(
        AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // With no suggestion chosen, the first common complaint containing the typed text and not
        // yet added is taken. Only when none matches is the raw text added.
        var chosen = args.ChosenSuggestion as string;
        var name = chosen is null
            ? VisitText.CommonComplaints.FirstOrDefault(
                known => args.QueryText.Trim() != ""
                    && known.Contains(args.QueryText.Trim(), StringComparison.OrdinalIgnoreCase) && !HasComplaint(known))
              ?? args.QueryText
            : chosen.StartsWith("Add custom: “", StringComparison.Ordinal)
                ? chosen["Add custom: “".Length..^1] : chosen;
        AddComplaint(name);
        sender.Text = "";
        sender.ItemsSource = null;
    }

    /// <summary>
    /// Unlike Enter, the Add button takes the typed text as it is, without matching it to a common
    /// complaint.
    /// </summary>
    private void ComplaintAdd_Click(object sender, RoutedEventArgs e) =>
        AddComplaint(ComplaintSearch.Text);

    private static ComboBox Select(IEnumerable<string> options, string label)
    {
        var box = new ComboBox { ItemsSource = options.ToList(), SelectedIndex = 0, FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(box, label);
        return box;
    }
}
