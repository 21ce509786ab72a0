/*
 * Builds the Messages section of the patient page: a heading with a summary and action buttons,
 * then cards for replies, one card of rows still waiting for an answer, and a folded list of other
 * sent messages. RenderMessages reads the shared thread, threadSaid and threadNote fields and
 * appends controls to Body, stopping early with an empty state while thread is null or has no
 * messages. ReplyCard builds each reply; its note box writes every edit into replyNotes, and that
 * dictionary is read before the stored note whenever the card is built again. The save button and
 * each flag menu entry call SetReplyAsync with a flag and the box's current text, and replies
 * listed in threadBusy show disabled controls. Sections are wrapped by Mark with ids prefixed
 * "message-" and "sent-", and Revealing("sent-") decides whether the folded list opens.
 */
using Ixralio.Core.Data;
using Ixralio.Core.Security;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Page, IRefreshable
{
    /// <summary>
    /// The button panel and heading are built before any early return, so the "New request" button
    /// and the heading appear even while loading or when nothing has been sent.
    /// </summary>
    private void RenderMessages()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Top,
        };

        // Everything that went out to this patient and how each one answered, on the
        // server, where the doctor read it and where they did not.
        if (thread is { Count: > 0 }
            && patient?.ServerId is { } serverId)
        {
            // Shown only when the thread has messages and the patient has a server id; the click
            // opens a WebPage at /messages/{serverId}, passing PatientPage, patientLocalId and the
            // patient's name as the WebArea's remaining arguments.
            var all = new Button { Content = IconLabel("message-circle", "Whole thread", "#64748B") };
            ToolTipService.SetToolTip(all, "Every message to and from this patient, as sent");
            all.Click += (_, _) => ShellPage.Current?.Open(typeof(WebPage),
                new WebArea($"/messages/{serverId}", "Messages", typeof(PatientPage),
                    patientLocalId, patient.FullName));
            panel.Children.Add(all);
        }

        var send = new Button
        {
            Content = IconLabel("send", "New request", "#FFFFFF"),
            Style = Ui.Style("PrimaryButton"),
            Padding = new Thickness(14, 8, 16, 9),
        };
        ToolTipService.SetToolTip(send, "Ask the patient something by WhatsApp or SMS: a check-in, or a report to send");
        send.Click += Message_Click;
        panel.Children.Add(send);

        // Joins only the non-empty parts with a middle dot; for example Attention 1, Replies 3 and
        // Waiting 0 give "1 reply needs a look · 3 replies". If all three counts are zero the
        // result is an empty string, and the subtitle below falls back.
        var awaiting = thread is null ? null : string.Join(" · ", new[]
        {
            thread.Attention > 0 ? $"{thread.Attention} {(thread.Attention == 1 ? "reply needs" : "replies need")} a look" : "",
            thread.Replies.Count > 0 ? thread.Replies.Count == 1 ? "1 reply" : $"{thread.Replies.Count} replies" : "",
            thread.Waiting.Count > 0 ? $"{thread.Waiting.Count} waiting" : "",
        }.Where(part => part != ""));
        // Subtitle choice: a null thread gets the generic line, a non-empty summary wins next,
        // then zero messages, and otherwise only other messages exist, so the reminders line is
        // used.
        Heading("Messages",
            thread is null ? "What the patient answered, and what is still waiting." :
                awaiting is { Length: > 0 } ? awaiting :
                thread.Count == 0 ? "Nothing sent to this patient yet." : "Reminders and confirmations sent to this patient.",
            panel);

        // threadSaid is shown whether or not the thread has loaded, above any empty state.
        if (threadSaid is not null)
            Body.Children.Add(new TextBlock
            { Text = threadSaid, FontSize = 13.5, Foreground = Ui.Brush("#B45309"), TextWrapping = TextWrapping.Wrap });

        if (thread is null)
        {
            // A null threadNote stands for the loading case; the final argument is true only then,
            // and when a note exists it becomes the explanation text.
            Empty("\uE715", threadNote is null ? "Loading the messages…" : "Messages are not on this PC",
                threadNote ?? "They are being read from ixralio.example.", threadNote is null);
            return;
        }
        if (thread.Count == 0)
        {
            Empty("\uE715", "No messages yet",
                "Send a request and the patient's answer appears here, ready to review. Reports they send go to Reports.", false);
            return;
        }

        // Each reply gets its own card, in the order the thread lists them.
        if (thread.Replies.Count > 0)
        {
            var replies = new StackPanel { Spacing = 10 };
            replies.Children.Add(PartTitle("Replies"));
            foreach (var reply in thread.Replies)
                replies.Children.Add(ReplyCard(reply));
            Body.Children.Add(replies);
        }

        if (thread.Waiting.Count > 0)
        {
            var waiting = new StackPanel { Spacing = 10 };
            waiting.Children.Add(PartTitle("Waiting for a reply"));
            var card = new StackPanel();
            // All waiting rows share one card; only the first row is built with true as its second
            // argument.
            for (var index = 0; index < thread.Waiting.Count; index++)
                card.Children.Add(WaitingRow(thread.Waiting[index], index == 0));
            waiting.Children.Add(new Border { Style = Ui.Style("Card"), Padding = new Thickness(0), Child = card });
            Body.Children.Add(waiting);
        }

        if (thread.Others.Count > 0)
        {
            // Closed as they were sent, now folded away beneath the liveliness.
            var history = new StackPanel();
            // Every row after the first gets a hairline top border, so the list has no line above
            // its first row.
            for (var index = 0; index < thread.Others.Count; index++)
            {
                var message = thread.Others[index];
                var row = new Grid { ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                // A CONFIRMATION kind gets the calendar icon; any other kind gets the bell.
                row.Children.Add(new LucideIcon
                {
                    Icon = message.Kind == "CONFIRMATION" ? "calendar-check" : "bell-ring",
                    FontSize = 14,
                    Foreground = Ui.Brush("#94A3B8"),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 0, 0),
                });
                var text = new StackPanel { Spacing = 2 };
                // The request name and outcome line appears only when RequestName is set.
                if (message.RequestName is { } ask)
                    text.Children.Add(new TextBlock { Text = ask + " · " + message.Outcome,
                        FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap });
                text.Children.Add(new TextBlock { Text = message.Body, FontSize = 13.5,
                    Foreground = Ui.Brush("#334155"), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
                // A status other than "SENT" is appended in lower case after a middle dot; sent
                // messages show only their date.
                text.Children.Add(new TextBlock
                {
                    Text = MessageDate(message.SentAt, true) + (message.Status != "SENT" ? " · " + message.Status.ToLowerInvariant() : ""),
                    FontSize = 12, Foreground = Ui.Brush("#64748B"),
                });
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                // Each row is marked "sent-{Id}", which is the prefix Revealing checks below to
                // open the expander.
                history.Children.Add(Mark(
                    $"sent-{message.Id}",
                    new Border
                    {
                        BorderBrush = Ui.Brush("#F1F5F9"),
                        BorderThickness = new Thickness(0, index == 0 ? 0 : Ui.Hair, 0, 0),
                        Padding = new Thickness(16, 11, 16, 12), Child = row,
                    }));
            }
            // The header reads "1 other message" or "N other messages" in semibold, followed by a
            // lighter run describing what is folded away.
            var toggle = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#334155"), TextWrapping = TextWrapping.Wrap };
            toggle.Inlines.Add(new Run
            {
                Text = thread.Others.Count == 1 ? "1 other message" : $"{thread.Others.Count} other messages",
            });
            toggle.Inlines.Add(new Run { Text = " · reminders, confirmations and closed requests", FontWeight = FontWeights.Normal, Foreground = Ui.Brush("#64748B") });
            // Folded unless Revealing("sent-") returns true.
            Body.Children.Add(new Expander
            {
                Header = toggle,
                Content = history, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0),
                IsExpanded = Revealing("sent-"),
            });
        }
    }

    /// <summary>
    /// The colour applies only to the icon; the text keeps the button's own foreground, which is
    /// why the primary button passes a light icon colour.
    /// </summary>
    private static StackPanel IconLabel(string icon, string text, string colour) =>
        new() { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new LucideIcon
        { Icon = icon, FontSize = 13, Foreground = Ui.Brush(colour), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = text } } };

    /// <summary>
    /// Builds one reply card: name and badges, asked and answered dates, the answers, a link to
    /// files, the doctor's note, and review controls while the reply is still open.
    /// </summary>
    private Border ReplyCard(ThreadReply reply)
    {
        var inner = new StackPanel { Spacing = 8 };

        var header = new WrapPanel { HorizontalSpacing = 8, VerticalSpacing = 4 };
        header.Children.Add(new TextBlock
        {
            Text = reply.Name, Style = Ui.Style("RowTitle"), FontSize = 14.5,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Only URGENT and FOLLOW_UP produce a flag badge; any other value shows none.
        if (reply.Flag == "URGENT")
            header.Children.Add(Glance.Badge("Urgent", "bad", "triangle-alert"));
        else if (reply.Flag == "FOLLOW_UP")
            header.Children.Add(Glance.Badge("Needs follow-up", "warn", "clock"));
        // A concerning reply keeps its badge after review but in a neutral tone; a reviewed reply
        // that is not concerning gets a plain Reviewed badge, and one that is neither gets no
        // badge.
        if (reply.Concerning)
            header.Children.Add(Glance.Badge(reply.Reviewed ? "Concerning, reviewed" : "Concerning answer",
                reply.Reviewed ? "neutral" : "bad", "triangle-alert"));
        else if (reply.Reviewed)
            header.Children.Add(Glance.Badge("Reviewed", "good", "circle-check"));
        inner.Children.Add(header);

        inner.Children.Add(new TextBlock
        {
            Text = "Asked " + MessageDate(reply.SentAt, true) + " · answered " + MessageDate(reply.AnsweredAt, true),
            FontSize = 12.5, Foreground = Ui.Brush("#64748B"),
        });

        if (reply.Answers.Count > 0)
        {
            var facts = new StackPanel { Spacing = 6 };
            foreach (var answer in reply.Answers)
            {
                var line = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, IsTextSelectionEnabled = true };
                // Label and value sit on one selectable line; a concerning answer colours its
                // value and adds a note that the highlight was automatic.
                line.Inlines.Add(new Run { Text = answer.Label + "  ", Foreground = Ui.Brush("#64748B") });
                line.Inlines.Add(new Run
                {
                    Text = answer.Value, FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.Brush(answer.Concerning ? "#B91C1C" : "#1E293B"),
                });
                if (answer.Concerning)
                    line.Inlines.Add(new Run
                    { Text = "  (highlighted automatically)", FontSize = 12, Foreground = Ui.Brush("#B91C1C") });
                facts.Children.Add(line);
            }
            inner.Children.Add(new Border
            {
                Background = Ui.Brush("#F8FAFC"), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 9, 12, 10), Child = facts,
            });
        }

        // The files themselves live in Reports, shared with the web; a reply does not
        // carry its own copies, so someone here is one click from the actual page.
        if (reply.Files.Count > 0)
        {
            // One file shows its title; several show a count.
            var link = new HyperlinkButton
            {
                Content = (reply.Files.Count == 1
                    ? "Sent “" + reply.Files[0].Title + "”"
                    : $"Sent {reply.Files.Count} files") + " · in Reports",
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(0, 2, 6, 2),
            };
            // The route uses the reply's id, not a file's id, so every file of the reply opens
            // through the same page.
            link.Click += (_, _) => ShellPage.Current?.Open(typeof(WebPage),
                new WebArea($"/files/{reply.Id}", "Reports", typeof(PatientPage),
                    patientLocalId, patient?.FullName));
            inner.Children.Add(link);
        }

        // A stored note is shown as text only once the reply is reviewed; before that it appears
        // in the note box instead.
        if (reply.DoctorNote is { } note && reply.Reviewed)
            inner.Children.Add(new TextBlock
            {
                Text = "Your note: " + note, FontSize = 13.5, FontStyle = global::Windows.UI.Text.FontStyle.Italic,
                Foreground = Ui.Brush("#475569"), TextWrapping = TextWrapping.Wrap,
            });

        // Controls appear while the reply needs a look or is unreviewed, so a reviewed reply that
        // needs no look has none.
        if (reply.NeedsLook || !reply.Reviewed)
        {
            var busy = threadBusy.Contains(reply.Id);
            var actions = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 4, 0, 0) };
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var noteBox = new TextBox
            {
                PlaceholderText = "Private note (optional)", MaxLength = 1000, FontSize = 13.5, IsEnabled = !busy,
                Text = replyNotes.TryGetValue(reply.Id, out var typed) ? typed : reply.DoctorNote ?? "",
            };
            AutomationProperties.SetName(noteBox, "Note on " + reply.Name);
            // Every edit is kept by reply id, so the text is not lost when the section is rebuilt.
            noteBox.TextChanged += (_, _) => replyNotes[reply.Id] = noteBox.Text;
            actions.Children.Add(noteBox);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

            // The label is "Saving…" while busy, "Save note" once reviewed, and "Mark reviewed"
            // otherwise; the click keeps the current flag, sending "" when there is none.
            var save = new Button
            {
                Content = busy ? "Saving…" : reply.Reviewed ? "Save note" : "Mark reviewed",
                Style = Ui.Style("PrimaryButton"), Padding = new Thickness(14, 6, 14, 7), IsEnabled = !busy,
            };
            save.Click += async (_, _) => await SetReplyAsync(reply, reply.Flag ?? "", noteBox.Text);
            buttons.Children.Add(save);

            var flag = new DropDownButton
            {
                Content = new LucideIcon { Icon = "triangle-alert", FontSize = 13, Foreground = Ui.Brush("#64748B") },
                Padding = new Thickness(10, 6, 8, 7), IsEnabled = !busy,
            };
            ToolTipService.SetToolTip(flag, reply.Flag is null ? "Flag this reply" : "Change the flag");
            AutomationProperties.SetName(flag, "Flag this reply");
            var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
            foreach (var (label, value) in new[]
                         { ("Urgent", "URGENT"), ("Needs follow-up", "FOLLOW_UP"), ("No flag", (string?)null) })
            {
                // The menu omits the option matching the current flag; "No flag" carries null and
                // is sent as "", so an unflagged reply offers only Urgent and Needs follow-up.
                if (value == reply.Flag) continue;
                var entry = new MenuFlyoutItem { Text = label };
                entry.Click += async (_, _) => await SetReplyAsync(reply, value ?? "", noteBox.Text);
                menu.Items.Add(entry);
            }
            flag.Flyout = menu;
            buttons.Children.Add(flag);

            Grid.SetColumn(buttons, 1);
            actions.Children.Add(buttons);
            inner.Children.Add(actions);
        }

        // A reply that needs a look gets a thicker 1.5 border in a different colour; the card is
        // marked "message-{Id}".
        return Mark(
            $"message-{reply.Id}",
            new Border
            {
                Style = Ui.Style("Card"), Padding = new Thickness(16, 13, 16, 14), Child = inner,
                BorderBrush = Ui.Brush(reply.NeedsLook ? "#FCA5A5" : "#E2E8F0"),
                BorderThickness = new Thickness(reply.NeedsLook ? 1.5 : Ui.Hair),
            });
    }
}
