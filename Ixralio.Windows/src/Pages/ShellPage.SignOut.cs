/*
 * Asks the user to confirm signing out or switching account, counting local changes not yet synced
 * so the dialog can warn they would be lost, then passes a closing message to the window's
 * sign-out.
 */
using Microsoft.UI.Xaml.Controls;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;

namespace Ixralio.Windows.Pages;

public sealed partial class ShellPage : Page
{
    private sealed record AiReading(string Query, string Status, SmartSearchResult? Smart = null, string? Message = null);

    // Signing out (or switching account) erases this PC's copy, so say what unsynced work would go.
    private async Task ConfirmSignOut(bool switching)
    {
        // Counted before the dialog is built: zero selects the reassuring wording, while any
        // positive count names the number lost.
        var pending = await App.Data(store => store.PendingChanges());
        // Danger styling covers every case except switching with nothing pending.
        var result = await new AppDialog
        {
            XamlRoot = XamlRoot,
            Title = switching ? "Switch to another account?" : "Sign out and erase this PC's copy?",
            Content = (pending == 0
                    ? "Your records stay on ixralio.com. Signing in again downloads them again."
                    : $"{pending} change(s) made on this PC haven't reached ixralio.com yet and will be lost. Sync first if you can.")
                + (switching ? " This PC then shows the other account's records." : ""),
            PrimaryButtonText = switching ? "Switch account" : "Sign out",
            CloseButtonText = "Cancel",
            Glyph = "\uF3B1",
            Danger = pending > 0 || !switching,
        }.ShowAsync();
        // Cancel or dismissing leaves everything untouched.
        if (result != ContentDialogResult.Primary) return;
        App.Current?.Window?.SignOut(switching
            ? "Signed out. Choose Sign in, then “Use a different account” in your browser."
            : "Signed out. This PC's copy of your records was erased.");
    }
}
