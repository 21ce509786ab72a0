using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
namespace Ixralio.Windows.Pages;
public sealed partial class VisitPage
{
    /// <summary>
    /// Being a record, two entries are equal only if every field matches, ServerId included.
    /// </summary>
    internal sealed partial record LabEntry
    {
        public string Text => VisitText.EnteredValueText(Name, Value, Unit);
    }

    private sealed class CustomLab
    {
        public string Name = "";
        public string Unit = "";
        public string Value = "";
    }

    /// <summary>The entered values of one medicine row.</summary>
    internal sealed record MedicineValues(string Name, string Dose, string Route, string Frequency, string Duration, string Advice);

    /// <summary>A medicine row's controls and state.</summary>
    private sealed class MedicineRow
    {
        /// <summary>The trimmed drug name the row was last filled with.</summary>
        public string Settled { get; set; } = "";

        /// <summary>Whether this row is showing a recognised drug.
        /// Null until there is a verdict to show.</summary>
        public bool? HasCard { get; set; }

        public bool CardOpen { get; set; }

        /// <summary>Whether the drug's card just could not be got.</summary>
        public bool CardFailed { get; set; }

        /// <summary>The drug guide's card for this row's drug.</summary>
        public Services.DrugGuide.Card Card { get; set; }

        public string CardKey { get; set; } = "";

        /// <summary>The quantity and values this row was saved with, if any.</summary>
        public (int Amount, MedicineValues Picked)? Kept { get; set; }

        public required AutoSuggestBox Name { get; init; }
        public required AutoSuggestBox Advice { get; init; }
        public required TextBlock QuantityNote { get; init; }
        public required TextBlock Title { get; init; }
        public required ComboBox Route { get; init; }
        public required Grid Fields { get; init; }
        public required Border StockStatus { get; init; }
        public required Grid UnlistedNote { get; init; }
        public required UnitBox Dose { get; init; }
        public required UnitBox Duration { get; init; }
        public required Border View { get; init; }
        public required FrequencyBox Frequency { get; init; }

        /// <summary>Where a medicine found in the drug guide is presented.</summary>
        public ContentControl CardHost { get; } = new()
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsTabStop = false,
            Visibility = Visibility.Collapsed,
        };

        /// <summary>
        /// CheckId is built from this, so Id 3 gives "rx-3" and rows that share an Id share a key.
        /// </summary>
        public required int Id { get; init; }

        /// <summary>The row's key, built from its id.</summary>
        public string CheckId => $"rx-{Id}";

        /// <summary>The route option's value -- a row whose Route widget was
        /// never opened reads back as the first option.</summary>
        public string RouteValue => Clinical.Routes[Math.Max(0, Route.SelectedIndex)].Value;

        /// <summary>Name + dose + route + frequency + duration + advice.</summary>
        public MedicineValues Values
            => new(Name.Text, Dose.Text, RouteValue, Frequency.Text, Duration.Text, Advice.Text);

        /// <summary>Puts the given values onto the row's fields and settles its name.</summary>
        public void Fill(string name, string dose, string route, string frequency, string duration, string advice)
        {
            Name.Text = name;
            Dose.SetText(dose);
            // A route not found in Clinical.Routes gives an index of -1, which is clamped to 0, so
            // the row shows the first option and RouteValue then reads that option back, not the
            // given route.
            Route.SelectedIndex = Math.Max(0, Array.FindIndex(Clinical.Routes, option => option.Value == route));
            Frequency.Set(frequency);
            Duration.SetText(duration);
            Advice.Text = advice;
            // Settled is set only after every field is written, and is trimmed, so " Amoxicillin "
            // settles as "Amoxicillin" while the Name box keeps the spaces.
            Settled = name.Trim();
        }

        /// <summary>The same, from one value.</summary>
        public void Fill(MedicineValues values) =>
            Fill(values.Name, values.Dose, values.Route, values.Frequency, values.Duration, values.Advice);
    }

    private sealed class ReportDraft
    {
        public List<string> Conditions = [];
        /// <summary>
        /// Holds default(DateOnly) until it is assigned.
        /// </summary>
        public DateOnly ReportDate;
        public string Note = "";
        /// <summary>
        /// A new draft starts as "NORMAL" until another status is chosen.
        /// </summary>
        public string Status = "NORMAL";
        public string Title = "";
    }
    public sealed record EditVisit(string PatientLocalId, string VisitLocalId);

    internal sealed record MedicineDraft(
                string Name,
                string Dose,
                string Route,
                string Frequency,
                string Duration,
                string Advice,
                (int serverId, MedicineValues values)? Kept);
    /// <summary>
    /// Record equality compares the lists by reference, so two drafts holding equal items in
    /// different list instances are not equal.
    /// </summary>
    internal sealed partial record Draft(
                int Step,
                string Part,
                bool Reviewed,
                string VisitDate,
                string Complaint,
                bool ComplaintEdited,
                List<ComplaintItem> Complaints,
                Clinical.Exam Exam,
                string Tests,
                List<LabEntry> LabEntries,
                string Diagnosis,
                string DiagnosisStatus,
                string Notes,
                double Charge,
                List<MedicineDraft> Medicines,
                long? EditedVersion)
    {
        /// <summary>
        /// This sits outside the positional parameters, so a Draft built with only the constructor
        /// gets an empty list unless an initializer sets it.
        /// </summary>
        public List<RequestedTest> RequestedTests { get; init; } = [];
    }

}
