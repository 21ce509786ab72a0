using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ixralio.Windows.Services;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientSummaryPanel
{
    /// <summary>
    /// Draws the panel as it stands: away when AI is off or ixralio.com doesn't hold the patient yet,
    /// then the header with its actions, and under it the stages while working, the error, or the
    /// summary unless it is folded away.
    /// </summary>
    void Render()
    {
        bool had = HasSummary;
        Visibility = AiService.Enabled is false || patientId is null ? Visibility.Collapsed : Visibility.Visible;

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (result != null)
            actions.Children.Add(AiKit.IconButton(hidden ? "\uE70D" : "\uE70E", hidden ? "Show the summary" : "Hide the summary", Toggle));
        var make = AiKit.Button(loading ? "Summarising…" : result == null ? "Summarise" : "Refresh",
            loading ? AiKit.Working() : AiKit.Sparkle(14, Ui.Brush("#FFFFFF")), Generate);
        make.IsEnabled = !loading && AiService.Ready;
        ToolTipService.SetToolTip(make, "Reads the whole record. Uses " + AiService.CostLabel("summary") + ".");
        // A dot on the button when the record has moved on since the summary was written.
        actions.Children.Add(result != null && (!upToDate || localChanges) ? Attention(make) : make);

        string subtitle = loading ? "Reading the record…"
            : result == null ? "The whole record in a few lines, before the consultation."
            : hidden ? "Hidden. Show it again whenever it is wanted."
            : reused ? "Nothing had changed in the record, so the summary was kept and no credits were used."
            : !upToDate || localChanges ? "The record has changed since. Refresh to include the changes."
            : "Read from the whole record.";
        var body = new StackPanel();
        body.Children.Add(AiKit.Header(new AiKit.Orb(42, true)
        {
            State = loading ? AiKit.OrbState.Thinking : result != null ? AiKit.OrbState.Done : AiKit.OrbState.Idle,
        }, "Patient summary", new TextBlock { Text = subtitle }, actions));
        if (error != null) body.Children.Add(AiKit.Error(error));
        if (loading)
            body.Children.Add(new Border { Padding = new Thickness(20, 0, 20, 20), Child = AiKit.Thinking(Stages) });
        else if (result != null && !hidden)
            body.Children.Add(new Border { Padding = new Thickness(20, 0, 20, 16), Child = Answer(result) });
        if (!loading && AiService.Notice(credits) is { } notice)
            body.Children.Add(AiKit.Quota(notice, credits.LeftToday == 0));
        Content = AiKit.Panel(body);
        wasWorking = loading;
        if (HasSummary != had) HasSummaryChanged?.Invoke();
    }
}
