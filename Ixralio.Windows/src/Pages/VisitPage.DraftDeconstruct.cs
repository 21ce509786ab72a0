/*
 * Unpacks a visit draft by position, as in var (step, part, ...) = draft, into sixteen working
 * values, from the wizard step to the edited version.
 */
using Ixralio.Core.Data;
using Ixralio.Core.Safety;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using static Ixralio.Windows.Services.Clinical;
using static Ixralio.Windows.Services.History;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Ixralio.Windows.Pages;

/// <summary>Begin visit and past visits</summary>
public sealed partial class VisitPage : Page
{
    internal sealed partial record Draft
    {
        /// <summary>
        /// Requested is not among the deconstructed values, so code that unpacks a draft reads it
        /// from this property.
        /// </summary>
        public List<RequestedTest> Requested { get; init; }
        /// <summary>
        /// Callers bind by position, and seven of these outputs are strings, so swapping two string
        /// parameters would still compile yet mix up their values.
        /// </summary>
        public void Deconstruct(out int Step, out string Part, out bool Reviewed, out string VisitDate, out string Complaint, out bool ComplaintEdited, out List<ComplaintItem> Complaints, out Exam Exam, out string Tests, out List<LabEntry> LabEntries, out string Diagnosis, out string DiagnosisStatus, out string Notes, out double Charge, out List<MedicineDraft> Medicines, out long? EditedVersion)
        {
            Step = this.Step;
            Part = this.Part;
            Reviewed = this.Reviewed;
            VisitDate = this.VisitDate;
            Complaint = this.Complaint;
            ComplaintEdited = this.ComplaintEdited;
            // The lists are handed out as references, so changing Complaints, LabEntries or
            // Medicines afterwards also changes this draft.
            Complaints = this.Complaints;
            Exam = this.Exam;
            Tests = this.Tests;
            LabEntries = this.LabEntries;
            Diagnosis = this.Diagnosis;
            DiagnosisStatus = this.DiagnosisStatus;
            Notes = this.Notes;
            Charge = this.Charge;
            Medicines = this.Medicines;
            EditedVersion = this.EditedVersion;
        }
    }
}
