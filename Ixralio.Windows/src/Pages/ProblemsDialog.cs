/*
 * Loads the problem list once through App.Data, then builds one card per problem with a heading,
 * message, kind label with local time, and a Dismiss link, and shows them in a scrolling dialog.
 * Each Dismiss handler removes only its own card.
 */
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixralio.Windows.Pages;

/// <summary>
/// Lists the sync problems held in the local store: changes that were not
/// accepted or that conflicted with a change made on another device.
/// Dismissing a problem removes it from the local store and from the list.
/// </summary>
public static class ProblemsDialog
{
    public static async Task ShowAsync(XamlRoot root)
    {
        var problems = await App.Data(store => store.GetProblems());

        var list = new StackPanel { Spacing = 10, Width = 520 };
        foreach (var problem in problems)
        {
            var card = new Border
            {
                Style = (Style)Application.Current.Resources["Card"],
                Padding = new Thickness(14),
            };
            var body = new StackPanel { Spacing = 4 };
            body.Children.Add(new TextBlock
            {
                Text = problem.Detail ?? problem.Kind,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            });
            body.Children.Add(Ui.Text(problem.Message, "Body"));
            body.Children.Add(new TextBlock
            {
                Text = (problem.Kind == "conflict" ? "Changed on another device · " : "Not accepted · ")
                    + problem.CreatedAt.ToLocalTime().ToString("d MMM HH:mm"),
                Style = Ui.Style("Caption"),
            });

            var dismiss = new HyperlinkButton { Content = "Dismiss", Padding = new Thickness(0) };
            // The handler captures this iteration's problem and card. The card is removed only
            // after the store call finishes.
            dismiss.Click += async (_, _) =>
            {
                await App.Data(store => store.DismissProblem(problem.Id));
                list.Children.Remove(card);
            };
            body.Children.Add(dismiss);

            card.Child = body;
            list.Children.Add(card);
        }

        // This empty-list message is added only at build time; dismissing every card does not
        // bring it back.
        if (problems.Count == 0)
            list.Children.Add(Ui.Text("Nothing to show. Every change made on this PC was accepted.", "Muted"));

        // The list sits in a ScrollViewer capped at 480 pixels, so long lists scroll.
        await new AppDialog
        {
            XamlRoot = root,
            Title = "Changes that weren't saved",
            Glyph = "\uE7BA",
            Tone = "amber",
            MaxDialogWidth = 620,
            Content = new ScrollViewer { Content = list, MaxHeight = 480 },
            CloseButtonText = "Close",
        }.ShowAsync();
    }
}
