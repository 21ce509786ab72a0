/*
 * Shows the AI's alternative diagnoses and the questions that would tell them apart, for the
 * patient set through Show. Each check reads the current inputs through the supplied delegate and
 * sends them to the API, together with every question returned so far and every answer typed. The
 * result is then kept until the next check. InputsChanged only flags a shown result as out of
 * date, and the doctor decides when to check again. Every state change calls Render, which
 * rebuilds the whole content from the fields, so anything drawn has to be reproducible from them.
 */
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixralio.Windows.Pages;

/// <summary>
/// The AI's second look at the diagnosis: other diagnoses worth weighing and questions that would
/// tell them apart. It asks only when the doctor presses the button, since each check costs credits.
/// </summary>
public sealed class DifferentialPanel : UserControl
{
    public sealed record Inputs(string Complaint, List<string> Findings, string Diagnosis, string Status);

    /// <summary>
    /// Handed to AiKit.Thinking while a check is running.
    /// </summary>
    static readonly string[] Stages = ["Reading the complaint and findings…", "Weighing other diagnoses…", "Choosing questions to ask…"];

    /// <summary>
    /// Called at the moment of each check, so the request carries the inputs as they stand then
    /// rather than when the panel was built.
    /// </summary>
    readonly Func<Inputs> read;
    int? patientId;
    /// <summary>
    /// working is set for the length of a request. stale is only ever true while a result exists; a
    /// successful check clears it.
    /// </summary>
    bool working, stale;
    string? error;
    DifferentialResult? result;
    /// <summary>
    /// answers holds at most one entry per question text. asked grows with every successful check,
    /// and both go out with each later request.
    /// </summary>
    readonly List<DifferentialAnswer> answers = [];
    readonly List<string> asked = [];
    /// <summary>
    /// The source of the latest check. Starting a new check cancels the one before it.
    /// </summary>
    CancellationTokenSource? running;

    public DifferentialPanel(Func<Inputs> read)
    {
        this.read = read;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
    }

    public void Show(int? patientServerId)
    {
        patientId = patientServerId;
        Render();
    }

    /// <summary>A result read from other inputs is marked as such, not thrown away.</summary>
    public void InputsChanged()
    {
        // Nothing to flag without a result, and a result already flagged needs no second redraw
        // for further edits.
        if (result is null || stale) return;
        stale = true;
        Render();
    }

    async Task CheckAsync()
    {
        // With no patient on the server or no API available, the button does nothing at all.
        if (patientId is not int id || AiService.Api is not { } api) return;
        var inputs = read();
        // Both fields are compared after trimming, so a complaint of only spaces with an empty
        // diagnosis shows the error and sends nothing.
        if (inputs.Complaint.Trim() == "" && inputs.Diagnosis.Trim() == "")
        {
            error = "Write the complaint or a diagnosis first.";
            Render();
            return;
        }
        running?.Cancel();
        // Keeping this check's own source in mine lets it notice, after the await, that a newer
        // check has replaced it.
        var mine = running = new CancellationTokenSource();
        working = true; error = null;
        Render();
        try
        {
            // asked and answers are passed as copies made by ToList, so the doctor can go on
            // typing answers while the request is out without changing what was sent.
            var found = await api.CheckDifferentialAsync(new DifferentialRequest(id, inputs.Complaint.Trim(), inputs.Findings,
                inputs.Diagnosis.Trim(), inputs.Status, asked.ToList(), answers.ToList()), mine.Token);
            // A superseded check returns without touching working, because the newer check now
            // owns that flag.
            if (mine.IsCancellationRequested) return;
            result = found; stale = false;
            // The returned questions are recorded so the next check is told what has already been
            // put to the patient.
            asked.AddRange(found.Questions.Select(question => question.Question));
            AiService.Used(found.Credits);
        }
        catch (OperationCanceledException) { return; }
        catch (AiProblem problem)
        {
            error = problem.Message;
            if (problem.Kind == AiProblemKind.NoCredits) AiService.OutOfCredits();
        }
        catch (NotLinkedException problem) { error = problem.Message; }
        // Reached after success or a handled error. Cancellation has already returned above, and
        // any other exception leaves working set.
        working = false;
        AiService.Safely(Render);
    }

    void Render()
    {
        // Hidden when no patient is set or AiService.Enabled equals false.
        Visibility = patientId is null || AiService.Enabled == false ? Visibility.Collapsed : Visibility.Visible;
        var body = new StackPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var check = AiKit.Button(result is null ? "Check the diagnosis" : "Check again", AiKit.Sparkle(15, Ui.Brush("#FFFFFF")), async (_, _) => await CheckAsync());
        // Disabled while working, so the button cannot start overlapping checks.
        check.IsEnabled = !working && AiService.Ready;
        actions.Children.Add(check);
        body.Children.Add(AiKit.Header(new AiKit.Orb(42, true) { State = working ? AiKit.OrbState.Thinking : AiKit.OrbState.Idle },
            "Differential diagnosis",
            new TextBlock
            {
                Text = AiService.Ready ? "Other diagnoses to weigh, and questions that tell them apart. Uses " + AiService.CostLabel("differential") + "."
                    : "Needs a connection to Ixralio.",
                TextWrapping = TextWrapping.Wrap,
            },
            actions));
        if (error is not null) body.Children.Add(AiKit.Error(error));
        // While working, the stages replace the result, which stays in the field and shows again
        // once the check ends.
        if (working) body.Children.Add(new Border { Padding = new Thickness(20, 0, 20, 20), Child = AiKit.Thinking(Stages) });
        else if (result is { } found)
        {
            var list = new StackPanel { Spacing = 10, Padding = new Thickness(20, 0, 20, 20) };
            if (stale) list.Children.Add(AiKit.Quota("Read before the latest changes. Check again to include them.", true));
            if (found.Alternatives.Count > 0) list.Children.Add(AiKit.SectionTitle("Also consider", "\uE9D9"));
            foreach (var idea in found.Alternatives) list.Children.Add(Idea(idea));
            if (found.Questions.Count > 0) list.Children.Add(AiKit.SectionTitle("Ask the patient", "\uE9CE"));
            // Each question gets the check's LogId so that its "Not useful" report is tied to that
            // check.
            foreach (var question in found.Questions) list.Children.Add(Question(question, found.LogId));
            if (AiService.Notice(found.Credits) is { } notice) list.Children.Add(AiKit.Quota(notice));
            body.Children.Add(list);
        }
        Content = AiKit.Panel(body);
    }

    static Border Idea(DifferentialIdea idea)
    {
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        title.Children.Add(new TextBlock { Text = idea.Diagnosis, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#0F172A") });
        title.Children.Add(AiKit.Tag(idea.Fit, "#EEF2F6", "#475569"));
        if (idea.DontMiss) title.Children.Add(AiKit.Tag("Don't miss", "#FEE2E2", "#991B1B", "\uE7BA"));
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(title);
        stack.Children.Add(new TextBlock { Text = idea.Reason, FontSize = 13, Foreground = Ui.Brush("#475569"), TextWrapping = TextWrapping.Wrap });
        return AiKit.Section(stack, idea.DontMiss);
    }

    /// <summary>An answer typed here goes with the next check; a skipped question is reported back.</summary>
    Border Question(DifferentialQuestion question, int? logId)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock { Text = question.Question, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#0F172A"), TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(new TextBlock { Text = question.Why, FontSize = 12, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap });
        // Prefilled from answers by matching question text, so a typed answer survives the redraw
        // after each check.
        var answer = new TextBox { PlaceholderText = "The patient's answer", FontSize = 14, Text = answers.FirstOrDefault(given => given.Question == question.Question)?.Answer ?? "" };
        answer.LostFocus += (_, _) =>
        {
            // Removing before adding keeps one answer per question, and clearing the box deletes
            // that question's answer.
            answers.RemoveAll(given => given.Question == question.Question);
            if (answer.Text.Trim() != "") answers.Add(new DifferentialAnswer(question.Question, answer.Text.Trim()));
        };
        var skip = new HyperlinkButton { Content = "Not useful", FontSize = 12 };
        skip.Click += async (_, _) =>
        {
            // Disabled before the await, so one render allows one report. No report is sent
            // without a log id or an API, and the next render draws the link enabled again.
            skip.IsEnabled = false;
            if (logId is int log && AiService.Api is { } api) await api.SkipQuestionAsync(log, question.Question);
        };
        stack.Children.Add(answer);
        stack.Children.Add(skip);
        return AiKit.Section(stack);
    }
}
