/*
 * Builds the collapsible card that shows what the patient sent and which requests still wait for
 * an answer, and runs the slide-in record sheet. ShowSentCard reads serverRecord, hides the card
 * when there is nothing to show, and otherwise rebuilds the card's whole content. Its summary
 * button flips sentOpen and calls ShowSentCard again. When open, SentContent lists replies,
 * reports and waiting requests through ReplyView and SentReportView. OpenRecord fills and animates
 * the sheet, then queues a JumpTo to a section; CloseRecord animates it away, and the
 * recordClosing flag lets a reopen during that animation cancel the final collapse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixralio.Windows.Pages;

/// <summary>
/// One visit with a patient: the full medical record opens here, and the sent card
/// shows what the patient sent plus what is still waiting.
/// </summary>
public sealed partial class VisitPage : Page
{
    private void ShowSentCard()
    {
        // The field is read once, and every later step uses this local.
        ServerVisitRecord? record = serverRecord;
        // Replies and reports are counted together, so 2 replies and 1 report give 3.
        int sent = (record?.SentReports.Count ?? 0) + (record?.Replies.Count ?? 0);
        // The card stays visible when only waiting requests exist. It is hidden when there is no
        // record, or when nothing was sent and nothing waits.
        if (record is null || (sent == 0 && record.Waiting.Count == 0))
        {
            SentCard.Visibility = Visibility.Collapsed;
            return;
        }
        // The border turns red only for an alert in the "sent" section whose level is not "low".
        // Low alerts and alerts in other sections keep it green.
        bool needsAction = record.Alerts.Any(alert => alert.Section == "sent" && alert.Level != "low");
        SentCard.Visibility = Visibility.Visible;
        SentCard.BorderBrush = Ui.Brush(needsAction ? "#FECACA" : "#A7F3D0");
        var parts = new List<string>();
        if (sent > 0)
        {
            // Replies are named before reports, so 1 reply and 3 reports read "1 reply and 3
            // reports from the patient".
            string[] things = [];
            if (record.Replies.Count > 0) things = [.. things, record.Replies.Count == 1 ? "1 reply" : $"{record.Replies.Count} replies"];
            if (record.SentReports.Count > 0) things = [.. things, record.SentReports.Count == 1 ? "1 report" : $"{record.SentReports.Count} reports"];
            parts.Add(string.Join(" and ", things) + " from the patient");
        }
        // The parts are joined with " · ", giving for example "2 replies from the patient · 1
        // request not answered yet".
        if (record.Waiting.Count > 0)
            parts.Add(record.Waiting.Count == 1 ? "1 request not answered yet" : $"{record.Waiting.Count} requests not answered yet");

        Grid summary = new()
        {
            ColumnSpacing = 12,
            Background = new SolidColorBrush(Colors.Transparent),
        };
        // The three columns are the icon, the text filling the remaining width, and the chevron.
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        summary.ColumnDefinitions.Add(new ColumnDefinition());
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        summary.Children.Add(new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(4),
            Background = Ui.Brush(needsAction ? "#FEF2F2" : "#ECFDF5"),
            Child = Ui.Icon("\uE8BD", 17, Ui.Brush(needsAction ? "#DC2626" : "#047857")),
        });
        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = record.Since is not null ? $"Sent by the patient since the last visit ({DateText(record.Since)})" : "Sent by the patient recently", Style = Ui.Style("SectionTitle"), FontSize = 16 });
        text.Children.Add(new TextBlock { Text = string.Join(" · ", parts), Style = Ui.Style("SectionHint"), FontSize = 14 });
        Grid.SetColumn(text, 1);
        summary.Children.Add(text);
        // The chevron matches sentOpen because every toggle rebuilds the card.
        LucideIcon chevron = Ui.Icon(sentOpen ? "\uE70E" : "\uE70D", 16, Ui.Brush("#94A3B8"));
        chevron.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chevron, 2);
        summary.Children.Add(chevron);

        Button summaryButton = new()
        {
            Content = summary,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // Each rebuild creates a new button with its own handler, and the old button goes away
        // when SentCard.Child is replaced.
        summaryButton.Click += (_, _) => { sentOpen = !sentOpen; ShowSentCard(); };
        StackPanel column = new() { Spacing = 16 };
        column.Children.Add(summaryButton);
        if (sentOpen) column.Children.Add(SentContent(record));
        SentCard.Child = column;
    }

    private StackPanel SentContent(ServerVisitRecord record)
    {
        StackPanel stack = new() { Spacing = 8 };
        // This branch shows a single muted line, worded by whether Since is known, instead of an
        // empty list.
        if (record.Replies.Count == 0 && record.SentReports.Count == 0 && record.Waiting.Count == 0)
        {
            stack.Children.Add(Muted(record.Since is null ? "Nothing came from the patient in the last 90 days." : "Nothing came from the patient since the last visit."));
            return stack;
        }
        foreach (SentReply reply in record.Replies)
            stack.Children.Add(ReplyView(reply));
        foreach (SentReport report in record.SentReports)
            stack.Children.Add(SentReportView(report));
        // Waiting requests come after replies and reports. Overdue ones use amber for both icon
        // and text.
        foreach (WaitingRequest request in record.Waiting)
        {
            StackPanel line = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
            line.Children.Add(Ui.Icon("\uE823", 13, Ui.Brush(request.Overdue ? "#B45309" : "#64748B")));
            line.Children.Add(new TextBlock
            {
                Text = $"Waiting for an answer to “{request.Name}”, asked {DateText(request.SentAt)}" +
                    (request.DueAt is not null ? $", {(request.Overdue ? "was due" : "due")} {DateText(request.DueAt)}" : ""),
                FontSize = 14,
                Foreground = Ui.Brush(request.Overdue ? "#92400E" : "#475569"),
                TextWrapping = TextWrapping.Wrap,
            });
            stack.Children.Add(line);
        }
        return stack;
    }

    private Border ReplyView(SentReply reply)
    {
        // A reply is flagged when it has a flag, or when it is concerning and not yet reviewed. A
        // reviewed concerning reply without a flag is shown as normal.
        bool flagged = reply.Flag is not null || (reply.Concerning && !reply.Reviewed);
        StackPanel panel = new() { Spacing = 6 };
        StackPanel header = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(Ui.Icon("\uE8BD", 15, Ui.Brush(flagged ? "#DC2626" : "#059669")));
        header.Children.Add(new TextBlock { Text = reply.Name, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        Border? flag = FlagChip(reply.Flag);
        if (flag is not null) header.Children.Add(flag);
        if (reply.Concerning && !reply.Reviewed) header.Children.Add(Ui.Chip("Concerning, not reviewed", "red"));
        if (reply.Reviewed) header.Children.Add(Ui.Chip("Reviewed", "slate"));
        HyperlinkButton messages = new() { Content = "In Messages", FontSize = 13, Padding = new Thickness(4, 0, 4, 0) };
        // The patient's server id goes into the query. If patient is null, the interpolation
        // leaves the value empty.
        messages.Click += (_, _) => OpenWeb($"/messages?patient={patient?.ServerId}", "Messages");
        header.Children.Add(messages);
        panel.Children.Add(header);
        if (reply.AnsweredAt is { } answeredAt)
            panel.Children.Add(Muted("Answered " + DateTimeText(answeredAt)));
        foreach (ReplyAnswer answer in reply.Answers)
        {
            Grid row = new() { ColumnSpacing = 16 };
            // The label column has a fixed width of 240, and the answer wraps in the remaining
            // width.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(new TextBlock { Text = answer.Label, FontSize = 14, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap });
            TextBlock value = new()
            {
                FontSize = 14,
                FontWeight = answer.Concerning ? FontWeights.Bold : FontWeights.Medium,
                Foreground = Ui.Brush(answer.Concerning ? "#B91C1C" : "#0F172A"),
                TextWrapping = TextWrapping.Wrap,
            };
            // Concerning answers get a warning sign as well as bold red text.
            value.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = (answer.Concerning ? "⚠ " : "") + answer.Value });
            Grid.SetColumn(value, 1);
            row.Children.Add(value);
            panel.Children.Add(row);
        }
        if (reply.DoctorNote is { } note)
            panel.Children.Add(new TextBlock { Text = "Your note: " + note, FontSize = 14, FontStyle = global::Windows.UI.Text.FontStyle.Italic, Foreground = Ui.Brush("#475569"), TextWrapping = TextWrapping.Wrap });
        // The same flagged test colours the box red, or leaves it with a grey border on white.
        return Box(panel, flagged ? "#FECACA" : "#E2E8F0", flagged ? "#FEF2F2" : "#FFFFFF");
    }

    private Border SentReportView(SentReport report)
    {
        StackPanel panel = new() { Spacing = 6 };
        StackPanel header = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(Ui.Icon("\uE8A5", 15, Ui.Brush("#1D4ED8")));
        header.Children.Add(new TextBlock { Text = report.Title, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(StatusChip(report.Status));
        Border? flag = FlagChip(report.Flag);
        if (flag is not null) header.Children.Add(flag);
        // The "New" chip needs both conditions: the report is unseen and its status is still
        // "UNREVIEWED".
        if (!report.Seen && report.Status == "UNREVIEWED")
            header.Children.Add(Ui.Chip("New", "green"));
        // The open-file link appears only when the report has a file.
        if (report.HasFile) header.Children.Add(OpenFileLink(report.Id, report.Title));
        panel.Children.Add(header);
        panel.Children.Add(Muted($"Report dated {DateText(report.ReportDate)} · sent {DateTimeText(report.SentAt)}" + (report.RequestName is not null ? $" · answering “{report.RequestName}”" : "")));
        if (report.Results.Count > 0)
        {
            WrapPanel chips = new() { HorizontalSpacing = 6, VerticalSpacing = 6 };
            foreach (LabLine line in report.Results)
                chips.Children.Add(Ui.Chip(line.Text, line.Abnormal ? "red" : "slate"));
            panel.Children.Add(chips);
        }
        if (report.Conditions.Count > 0)
            panel.Children.Add(new TextBlock { Text = "Watching for: " + string.Join(", ", report.Conditions), FontSize = 14, Foreground = Ui.Brush("#991B1B"), TextWrapping = TextWrapping.Wrap });
        if (report.ReviewNote is { } note)
            panel.Children.Add(new TextBlock { Text = "Your note: " + note, FontSize = 14, FontStyle = global::Windows.UI.Text.FontStyle.Italic, Foreground = Ui.Brush("#475569"), TextWrapping = TextWrapping.Wrap });
        return Box(panel, "#E2E8F0", "#FFFFFF");
    }

    private void RecordButton_Click(object sender, RoutedEventArgs e) => OpenRecord("alerts");
    private void RecordClose_Click(object sender, RoutedEventArgs e) => CloseRecord();
    private void RecordOverlay_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) => CloseRecord();
    /// <summary>
    /// Marking taps on the sheet as handled keeps them from reaching RecordOverlay_Tapped, which
    /// would close the record.
    /// </summary>
    private void RecordSheet_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) => e.Handled = true;

    private void CloseRecord()
    {
        // Repeat closes during the animation, and closes when the overlay is already hidden, do
        // nothing.
        if (recordClosing || RecordOverlay.Visibility != Visibility.Visible) return;
        recordClosing = true;
        // The overlay ignores input while it fades out.
        RecordOverlay.IsHitTestVisible = false;
        // Focus goes back to the record button before the sheet disappears.
        RecordButton.Focus(FocusState.Programmatic);
        Motion.Fade(RecordOverlay, 0, 220);
        // The sheet slides out by its current rendered width. The callback restores hit testing,
        // then collapses the overlay only if recordClosing is still set. OpenRecord clears that
        // flag, so a reopen during the slide keeps the overlay visible.
        Motion.SlideOut(RecordSheet, (float)RecordSheet.ActualWidth, 220, () =>
        {
            RecordOverlay.IsHitTestVisible = true;
            if (!recordClosing) return;
            recordClosing = false;
            RecordOverlay.Visibility = Visibility.Collapsed;
        });
    }

    private void OpenRecord(string section)
    {
        FillRecord();
        // Clearing the flag cancels any close still animating.
        recordClosing = false;
        // Opacity is reset because a previous fade may have left it at 0.
        RecordOverlay.Opacity = 1;
        RecordOverlay.IsHitTestVisible = true;
        RecordOverlay.Visibility = Visibility.Visible;
        Motion.FadeIn(RecordOverlay, 240);
        Motion.Slide(RecordSheet, (float)RecordSheet.Width, 340, false);
        int index = 0;
        // Only the first six body children rise, with delays of 140, 180, 220 and so on up to 340
        // ms.
        foreach (UIElement element in RecordBody.Children.Take(6))
            Motion.Rise(element, 10, 420, 140 + index++ * 40, 1f);
        // Removing the handler before adding it keeps repeated opens from stacking KeyDown
        // handlers.
        RecordOverlay.KeyDown -= RecordOverlay_KeyDown;
        RecordOverlay.KeyDown += RecordOverlay_KeyDown;
        // The jump is queued at low priority so it runs after work already queued, such as laying
        // out the freshly filled body. The highlight is skipped for the "alerts" section.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
            () => JumpTo(section, animate: false, light: section != "alerts"));
    }

    private void RecordOverlay_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != global::Windows.System.VirtualKey.Escape) return;
        e.Handled = true;
        CloseRecord();
    }

    private void JumpTo(string section, bool animate = true, bool light = true)
    {
        // The target is the first body child whose Tag equals the section name. If none matches,
        // nothing happens.
        FrameworkElement? target = RecordBody.Children.OfType<FrameworkElement>().FirstOrDefault(child => Equals(child.Tag, section));
        if (target is null) return;
        // The offset is the target's top relative to RecordBody. The scroll leaves 8 pixels above
        // it, clamped at 0, so an offset of 5 scrolls to 0.
        double offset = target.TransformToVisual(RecordBody).TransformPoint(new global::Windows.Foundation.Point(0, 0)).Y;
        RecordScroller.ChangeView(null, Math.Max(0, offset - 8), null, disableAnimation: !animate);
        target.Focus(FocusState.Programmatic);
        // Only Border targets get the highlight flash, which lasts 1400 ms.
        if (light && target is Border block)
            Motion.Light(block, Ui.Brush("#3A86D8").Color, Ui.Brush("#EEF5FD").Color, 1400);
    }
}
