/*
 * Small helpers behind the shell's search results: adding a patient through the Add Patient
 * button's handler, recording a visit on an open patient page, and building result entries that
 * navigate when opened.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;

namespace Ixralio.Windows.Pages
{
    public sealed partial class ShellPage
    {
        /// <summary>
        /// Reuses the button handler, so a patient added from search opens on PatientPage.
        /// </summary>
        private void AddPatientFromSearch() => AddPatient_Click(AddPatientButton, new RoutedEventArgs());

        /// <summary>
        /// Does nothing unless the frame currently shows a PatientPage.
        /// </summary>
        private void RecordVisitOnPatient() => (ContentFrame.Content as PatientPage)?.RecordVisit();

        private bool IsOnPatientPage() => ContentFrame.Content is PatientPage;

        /// <summary>
        /// With an English provider, 1 gives "1 visit" and 1200 gives "1,200 visits".
        /// </summary>
        private static string VisitCount(int count, IFormatProvider english)
            => count.ToString("N0", english) + " " + (count == 1 ? "visit" : "visits");

        internal static SearchResults.Entry New(string title, string icon, Action open)
            => new("Go to", icon, title, null, null, open, "blue");

        /// <summary>
        /// Opening it passes the section to SettingsPage as the navigation parameter.
        /// </summary>
        SearchResults.Entry Setting(string title, string section)
            => new("Panels", "app-window", title, "Settings", null, () => Go(typeof(SettingsPage), section), "blue");

        private sealed partial record SearchAnswer(string Query, List<ClinicSearchHit> Hits, bool Failed, SmartSearchResult? Smart);
    }
}
