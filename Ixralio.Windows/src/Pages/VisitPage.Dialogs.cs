using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;

using Microsoft.UI.Xaml.Controls;

namespace Ixralio.Windows.Pages
{
    public sealed partial class VisitPage : Microsoft.UI.Xaml.Controls.Page
    {
        /// <summary>A confirmation dialog; a remove or delete action gets the bin glyph.</summary>
        private async Task<bool> ConsentAsync(string title, string message,
            string action = "Save", string cancel = "Cancel")
        {
            var dialog = new AppDialog
            {
                XamlRoot = XamlRoot,
                Title = title,
                Content = message,
                PrimaryButtonText = action,
                CloseButtonText = cancel,
                DefaultButton = ContentDialogButton.Primary,
                Glyph = action == "Remove" || action == "Delete" ? "\uE74D" : "\uE9CE",
            };
            // Close, Escape or any non-primary result counts as declined.
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }

        /// <summary>
        /// Back: a reviewed visit returns to its summary, an edited one goes back to the patient's
        /// records, and anything else leaves for the patient, asking first when it would be lost.
        /// </summary>
        private async void GoBack()
        {
            ErrorBar.IsOpen = false;
            // A reviewed visit jumps back to the summary step instead of leaving the page.
            if (reviewed && step < 4)
            {
                step = 4;
                Render();
                return;
            }
            if (editing != null)
            {
                // Marked finished with its pending check cancelled so no check runs after
                // navigating away.
                finished = true;
                pendingCheck?.Cancel();
                ShellPage.Current?.Open(typeof(PatientPage), new PatientPage.Place(patientLocalId, "records", editing.LocalId));
                return;
            }
            // An untouched visit leaves without asking; declining keeps everything on the page.
            if (step == 4 || HasEnteredData)
            {
                var dialog = new AppDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "Discard this visit?",
                    Content = "Nothing has been saved yet, so everything you entered will be lost.",
                    PrimaryButtonText = "Discard visit",
                    CloseButtonText = "Keep editing",
                    Glyph = "\uE74D",
                    Danger = true,
                };
                if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                    return;
            }
            finished = true;
            pendingCheck?.Cancel();
            ShellPage.Current?.Open(typeof(PatientPage), patientLocalId);
        }

        /// <summary>Save the current medicines as the usual for a diagnosis, showing why if the store refuses.</summary>
        private async Task SaveUsualAsync(string diagnosis, List<UsualMedicine> current)
        {
            // The old error is cleared first; only ArgumentException is shown, and the usual list
            // reloads on success or refusal.
            usualError = "";
            try
            {
                await App.Data(store => store.SaveUsual(diagnosis, usualBand, current));
                ShellPage.Current?.Changed();
            }
            catch (ArgumentException error)
            {
                usualError = error.Message;
            }
            usualFor = null;
            LoadUsual();
        }
    }
}
