using System;
using System.Threading.Tasks;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Ixralio.Windows.Pages;

/// <summary>
/// Signing in from the desktop signs this PC in, hands off to the browser to prove who
/// the account belongs to, and — on that link — downloads the account's records straight
/// away.
/// </summary>
/// <remarks>
/// The page listens while it's showing, because the link doesn't always come back
/// through the sign-in it started. Whichever gets it first finishes the sign-in.
/// </remarks>
public sealed partial class SignInPage : Page
{
    public SignInPage()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            // Subscribing before taking the held link means a link raised in between still reaches
            // Resume.
            App.Link.ResumedLink += Resume;

            // In case the link arrived while this page was away.
            if (App.Link.TakeHeld() is { } held)
            {
                Resume(held);
            }
        };

        // Unsubscribing when the page unloads keeps a page that is no longer showing from handling
        // a resumed link; Loaded subscribes again each time it returns.
        Unloaded += (_, _) => App.Link.ResumedLink -= Resume;
    }

    private async void Resume(LinkFlow.Resumed resumed)
    {
        Message.IsOpen = false;
        SignInButton.Visibility = Visibility.Collapsed;
        WaitingPanel.Visibility = Visibility.Visible;
        WaitingText.Text = "Linking this PC and downloading your records…";
        try
        {
            var result = await IxralioApi.RedeemLinkAsync(
                resumed.Server, resumed.Code, resumed.Verifier,
                LinkFlow.DeviceName);

            AppServices.Current.CompleteLink(resumed.Server, result, LinkFlow.DeviceName);

            // Everything that just came down is reconciled into place, so start
            // showing the lists rather than leaving them as they were.
            App.Current?.Window?.ShowStart();
        }
        catch (Exception ex)
        {
            // The button comes back below, so the user can start again.
            Show($"{ex.Message} Choose Sign in to try again.", InfoBarSeverity.Error);
            SignInButton.Visibility = Visibility.Visible;
            WaitingPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var typed = ServerBox.Text.Trim();

        if (!Uri.TryCreate(typed, UriKind.Absolute, out var server) ||
            server.Scheme is not ("https" or "http"))
        {
            Show("Enter the server's address, like https://ixralio.example.",
                InfoBarSeverity.Error);

            return;
        }

        // Anything but HTTPS to a real host risks the account on that link, so say
        // so rather than sign you in.
        if (server.Scheme == "http" && !server.IsLoopback)
        {
            Show("Use an https:// address, so your records travel encrypted.",
                InfoBarSeverity.Error);

            return;
        }

        Message.IsOpen = false;
        SignInButton.Visibility = Visibility.Collapsed;
        WaitingPanel.Visibility = Visibility.Visible;

        try
        {
            // This page can be away when the link comes back, so Resume is not
            // enough on its own. Whichever of the two gets the link first
            // finishes the sign-in.
            var code = await App.Link.StartAsync(server);

            // StartAsync has returned a code, so the browser step is over.
            WaitingText.Text = "Linking this PC and downloading your records…";

            var result = await IxralioApi.RedeemLinkAsync(
                server, code, App.Link.Verifier,
                LinkFlow.DeviceName);

            AppServices.Current.CompleteLink(server, result, LinkFlow.DeviceName);
            // Only reached once CompleteLink succeeded, so a failed redeem leaves the pending
            // state in place.
            LinkFlow.ClearPending();

            // Everything that just came down is reconciled into place, so start
            // showing the lists rather than leaving them as they were.
            App.Current?.Window?.ShowStart();
        }
        catch (TaskCanceledException)
        {
            // Cancel button or the window closed; either way, back to signing in.
        }
        catch (Exception ex)
        {
            Show(ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            // Runs on success, failure and cancel alike, restoring the browser instructions for
            // the next attempt.
            SignInButton.Visibility = Visibility.Visible;
            WaitingPanel.Visibility = Visibility.Collapsed;
            WaitingText.Text = "Finish signing in in your browser, then choose Link this PC. You'll come straight back here.";
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        App.Link.Cancel();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // An empty message opens no bar.
        if (e.Parameter is string message && message.Length > 0)
            Show(message, InfoBarSeverity.Warning);
    }

    private void Show(string text, InfoBarSeverity severity)
    {
        Message.Message = text;
        Message.Severity = severity;
        Message.IsOpen = true;
    }
}
