/*
 * Shared tables and small helpers for the visit page, used by its other parts. The tables fix the
 * order and wording of the examination signs, the patient-record sections, the four steps and the
 * panels. The helpers format dates, read strings from JSON, build labelled text, wire measurement
 * fields and handle lab search. Drafts is static, so it outlives any one page instance and is
 * shared by all of them for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;

namespace Ixralio.Windows.Pages;

/// <summary>
/// The visit flow for a patient: visit details, diagnosis, medicines and review.
/// </summary>
public sealed partial class VisitPage : Page
{
    private static readonly string[] SignNames = { "Pallor", "Cyanosis", "Dyspnea", "Icterus", "Edema" };

    private static readonly (string Key, string Title)[] RecordSections =
    {
        ("alerts", "Alerts"),
        ("sent", "Sent by patient"),
        ("calls", "Phone calls"),
        ("history", "History"),
        ("notes", "Notes"),
        ("labs", "Lab values"),
        ("reports", "Reports"),
        ("visits", "Past visits"),
    };

    // British English for every date on this page: "d MMM yyyy".
    private static readonly CultureInfo British = CultureInfo.GetCultureInfo("en-GB");

    private static readonly string[] StepNames =
        {
            "Visit details", "Diagnosis",
            "Medicines", "Review",
        };

    private static readonly string[] Parts = { "complaint", "examination", "tests" };

    private static readonly Dictionary<string, Draft> Drafts = new();

    /// <summary>
    /// The first three entries repeat Parts in the same order.
    /// </summary>
    private static readonly string[] PanelOrder = { "complaint", "examination", "tests", "2", "3", "4" };

    private void SyncComplaint()
    {
        // Once the complaint has been edited, it is no longer rewritten here, so typed text is not
        // overwritten.
        if (!complaintEdited) WriteComplaint();
    }

    private (Grid View, TextBox Box) MeasureField(string unit, string placeholder, int maxLength)
    {
        var shape = VisitUi.Measure(unit, placeholder, maxLength);
        // Each keystroke in a measurement box runs ShowExamination again.
        shape.Item2.TextChanged += (_, _) => ShowExamination();
        return shape;
    }

    /// <summary>
    /// An empty argument list gives false, and null entries count as blank.
    /// </summary>
    internal static bool AnyFilled(params string[] values) =>
        values.Any(value => !string.IsNullOrWhiteSpace(value));

    private void LabFinder_QuerySubmitted(AutoSuggestBox box, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // If Enter is pressed without choosing a suggestion, the first of up to eight finder
        // results for the typed text is used. Otherwise, the match is taken from the chosen
        // element's Tag.
        var match = args.ChosenSuggestion == null
            ? LabCatalogue.FindTests(args.QueryText, 8).FirstOrDefault()
            : (args.ChosenSuggestion as FrameworkElement)?.Tag as LabCatalogue.FinderMatch;
        // When nothing matches, the box is left as it is.
        if (match == null) return;
        box.Text = "";
        box.ItemsSource = null;
        GoToLabTest(match.GroupId, match.Key, null);
    }

    private bool IsCurrentReproductiveStatus((string, string) option) =>
        option.Item1 == patient.ReproductiveStatus;

    internal static string FormatDate(string date) =>
        DateOnly.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None)
            .ToString("d MMM yyyy", British);

    internal static string StringOf(JsonNode node) =>
        node is JsonValue value && value.TryGetValue(out string text) ? text : "";

    internal static TextBlock LabelledText(string label, string text, string labelColour = "#1E293B")
    {
        var block = new TextBlock
        {
            FontSize = 12,
            LineHeight = 19,
            Foreground = Ui.Brush("#475569"),
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        };
        // The trailing space separates the bold label from the body text in the same block.
        var head = new Run { Text = label + " " };
        head.FontWeight = FontWeights.SemiBold;
        head.Foreground = Ui.Brush(labelColour);
        block.Inlines.Add(head);
        block.Inlines.Add(new Run { Text = text });
        return block;
    }

    internal sealed partial record LabEntry(
        string Key, string Name, string Value, string Unit, string MeasuredOn, int? ServerId = null);
}
