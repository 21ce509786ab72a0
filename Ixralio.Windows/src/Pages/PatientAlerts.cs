/*
 * Builds a patient's alert bullets from locally held record data and renders them as WinUI header
 * chips. Local gathers allergy, reproductive, important-note, history, vaccine and age alerts and
 * sorts them by LevelRank; with forHeader it stops after the notes. WithoutRepeats, MergedChips
 * and WithStatus each take a list of alerts and return a new, trimmed or combined list for the
 * header. Chip and StatusChip turn one alert into a button through ChipButton, which colours it by
 * level; StatusChip attaches the menu from StatusMenu. Every alert's Level must be a key of
 * LevelRank, because the sorts index it directly.
 */
#nullable enable annotations

using System.Text.RegularExpressions;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using History = Ixralio.Windows.Services.History;

namespace Ixralio.Windows.Pages;

/// <summary>
/// A clinician's own record of a patient, turned into <see cref="RecordAlert"/> bullets, the
/// same bullets that appear once a record has synced.
/// </summary>
internal static class PatientAlerts
{
    /// <summary>
    /// Sort key for alerts: a lower rank comes first, so high sorts before medium before low. Any
    /// other Level string throws KeyNotFoundException in the OrderBy calls below.
    /// </summary>
    public static readonly Dictionary<string, int> LevelRank = new()
    {
        ["high"] = 0,
        ["medium"] = 1,
        ["low"] = 2,
    };

    /// <summary>
    /// A clinician's bare allergy note (<i>"Note: allergy"</i>), which says no more than the
    /// Allergies row that names the allergy and its drug.
    /// </summary>
    private static readonly Regex AllergyNote = new(
        @"^(important )?note:\W*(drug |medicine |medication )?allerg(y|ies)\W*$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Builds alerts in a fixed order and returns them sorted by level. With forHeader it returns
    /// after the important notes, so header chips never include other allergies, medicines,
    /// conditions, vaccines or age.
    /// </summary>
    public static List<RecordAlert> Local(
        Patient patient,
        IReadOnlyList<Allergy> allergies,
        IReadOnlyList<ClinicalNote> notes,
        DateOnly today,
        bool forHeader = false)
    {
        var alerts = new List<RecordAlert>();

        // One bullet covers every allergy row, with the medication names joined by commas. For
        // example, rows for Penicillin and Aspirin give "Allergic to Penicillin, Aspirin".
        if (allergies.Count > 0)
        {
            alerts.Add(new RecordAlert(
                "allergies",
                "high",
                "Allergic to " + string.Join(", ", allergies.Select(allergy => allergy.Medication)),
                "These medicines cannot be prescribed.",
                "history"));
        }

        if (patient.AllergicToUnknownDrugs)
        {
            alerts.Add(new RecordAlert(
                "allergy-unknown", "high", "Allergic to an unknown drug",
                "The patient reports a drug allergy but cannot name the drug. Ask before prescribing.",
                "history"));
        }

        // Whitespace-only text adds no alert; any other text is shown exactly as typed.
        if (!string.IsNullOrWhiteSpace(patient.ReportedAllergies))
        {
            alerts.Add(new RecordAlert(
                "allergy-reported", "high",
                "Says allergic to " + patient.ReportedAllergies + " (patient-reported)",
                "Typed by the patient when taking a number at the door. Not checked against "
                + "prescriptions until you confirm it on their record.",
                "history"));
        }

        // Needs a non-null status other than "NONE" and a Gender of exactly "Female". Any status
        // starting with PREGNANT is high; others, such as BREASTFEEDING, are medium. WithStatus
        // repeats this test, so the two must change together.
        if (patient.ReproductiveStatus is {} reproductive
            && reproductive != "NONE"
            && patient.Gender == "Female")
        {
            alerts.Add(new RecordAlert(
                "reproductive",
                reproductive.StartsWith("PREGNANT", StringComparison.Ordinal) ? "high" : "medium",
                ReproductiveLabel(reproductive),
                null,
                "history"));
        }

        // Only important notes are used, in the order given: at most three for the header and four
        // otherwise. Content over 300 characters is cut to its first 300 plus an ellipsis, so a
        // 301-character note loses one character.
        foreach (var note in notes.Where(note => note.Important).Take(forHeader ? 3 : 4))
        {
            alerts.Add(new RecordAlert(
                "note-" + note.LocalId, "medium",
                (forHeader ? "Note" : "Important note") + ": " + note.Title,
                note.Content.Length <= 300 ? note.Content : note.Content[..300] + "…",
                "notes"));
        }

        if (forHeader)
        {
            return alerts.OrderBy(alert => LevelRank[alert.Level]).ToList();
        }

        // The History helpers below read their lists from the patient object itself, not from the
        // allergy and note arguments.
        var otherAllergies = History.OtherAllergies(patient);

        if (otherAllergies.Count > 0)
        {
            // Names with reactions next to them: "Peanut: anaphylaxis · Shellfish: swelling" says
            // more in one breath than three bullets.
            var detail = otherAllergies.Any(entry => entry.Reaction != "")
                ? " " + string.Join(" · ", otherAllergies.Select(entry =>
                    entry.Reaction != "" ? entry.Allergen + ": " + entry.Reaction : entry.Allergen))
                : "";

            // The detail always starts with "Not medicines.". Reactions follow only when at least
            // one entry has one, and entries without a reaction then appear by name alone.
            alerts.Add(new RecordAlert(
                "other-allergies",
                "medium",
                "Allergic to " + string.Join(", ", otherAllergies.Select(entry => entry.Allergen)),
                "Not medicines." + detail,
                "history"));
        }

        var medications = History.Medications(patient);

        // With one medicine the text names it; with three it reads "Takes 3 regular medicines".
        // The detail always lists every name. MergedChips relies on the "Takes " prefix.
        if (medications.Count > 0)
        {
            alerts.Add(new RecordAlert(
                "regular-medicines",
                "low",
                medications.Count == 1
                    ? "Takes " + medications[0].Primary
                    : $"Takes {medications.Count} regular medicines",
                string.Join(" · ", medications.Select(entry => entry.Primary)),
                "history"));
        }

        var conditions = History.Diseases(patient);

        // One to three conditions are listed by name; four or more become "4 conditions on
        // record", with no detail.
        if (conditions.Count > 0)
        {
            alerts.Add(new RecordAlert(
                "conditions",
                "low",
                conditions.Count <= 3
                    ? string.Join(", ", conditions.Select(entry => entry.Primary))
                    : $"{conditions.Count} conditions on record",
                null,
                "history"));
        }

        // Zero-padded yyyy-MM-dd strings sort in date order, so string.CompareOrdinal below can
        // tell whether a date falls before another.
        static string Iso(DateOnly day) => day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        // The date passed to VaccinationsDue is today plus 14 days, in the same ISO form.
        var vaccinations = History.VaccinationsDue(History.Vaccinations(patient), Iso(today.AddDays(14)));

        if (vaccinations.Count > 0)
        {
            // A dose whose NextDue sorts before today's string is overdue; one due today counts as
            // due. ShortDate needs NextDue in yyyy-MM-dd form.
            var now = Iso(today);

            alerts.Add(new RecordAlert(
                "vaccines-due",
                "low",
                vaccinations.Count == 1
                    ? vaccinations[0].Vaccine + ": next dose "
                        + (string.CompareOrdinal(vaccinations[0].NextDue, now) < 0 ? "overdue" : "due")
                    : $"{vaccinations.Count} vaccine doses due",
                string.Join(" · ", vaccinations.Select(entry =>
                    entry.Vaccine + ", due " + ShortDate(entry.NextDue) + (string.CompareOrdinal(entry.NextDue, now) < 0 ? " (overdue)" : ""))),
                "history"));
        }

        // A null age adds nothing. Age 0 gives "Infant", 7 gives "Child, 7 years", 70 gives "70
        // years old", and ages 12 to 64 give no alert.
        if (patient.AgeOn(today) is {} age && (age < 12 || age >= 65))
        {
            alerts.Add(new RecordAlert(
                "age", "low",
                age < 1 ? "Infant" : age < 12 ? $"Child, {age} years" : $"{age} years old",
                "Check doses for age.",
                "history"));
        }

        // OrderBy is stable, so alerts of the same level keep the order in which they were added
        // above.
        return alerts.OrderBy(alert => LevelRank[alert.Level]).ToList();
    }

    /// <summary>
    /// Removes a clinician's bare allergy note when an allergy row is already present, since
    /// the row names the same "allergic to" finding and the note would only add to the
    /// header's <i>"+N more"</i> count.
    /// </summary>
    public static List<RecordAlert> WithoutRepeats(IEnumerable<RecordAlert> alerts)
    {
        // Materialised once, so Any and Where below do not each enumerate the caller's sequence.
        var all = alerts.ToList();

        // With no allergy alert present, even bare allergy notes stay, since they are then the
        // only record of the allergy.
        if (!all.Any(alert => alert.Id is "allergies" or "other-allergies" or "allergy-unknown" or "allergy-reported"))
        {
            return all;
        }

        // Only alerts whose id starts with "note-" and whose Text fully matches AllergyNote are
        // dropped. "Important note: Allergies!" matches; "Note: allergy to penicillin" does not,
        // because words follow the allergy.
        return all.Where(alert => !alert.Id.StartsWith("note-", StringComparison.Ordinal) || !AllergyNote.IsMatch(alert.Text)).ToList();
    }

    /// <summary>
    /// Combines the reported abnormal results with the lab findings, and the conditions with
    /// the regular medicines, into single header chips. The header's "+N more" count is the
    /// number of chips not shown, so each pair cost an extra chip; <see cref="Local"/>'s
    /// details list keeps the bullets separate.
    /// </summary>
    public static List<RecordAlert> MergedChips(IEnumerable<RecordAlert> alerts)
    {
        var list = alerts.ToList();

        // Mutates the captured list: it replaces the first alert in place, keeping its id, level
        // and position, and removes the second. If either id is absent, the list is unchanged.
        void Merge(string firstId, string secondId, Func<string, string> first, Func<string, string> second)
        {
            var one = list.FirstOrDefault(alert => alert.Id == firstId);
            var other = list.FirstOrDefault(alert => alert.Id == secondId);

            if (one is null || other is null)
            {
                return;
            }

            // The single bullet names both details ("Patient reported three low blood sugars
            // · Six low blood sugars in care this year").
            var detail = string.Join(" · ", new[] { one.Detail, other.Detail }.Where(text => !string.IsNullOrEmpty(text)));

            // Empty or null details are skipped in the join; when both are empty, Detail becomes
            // null rather than "".
            list[list.IndexOf(one)] = one with
            {
                Text = first(one.Text) + " · " + second(other.Text),
                Detail = detail == "" ? null : detail,
            };
            list.Remove(other);
        }

        // The year window is stated once, after both counts, rather than per finding.
        Merge("reports-abnormal", "labs",
            text => text.EndsWith(" this year", StringComparison.Ordinal) ? text[..^" this year".Length] : text,
            text => text);

        // Same for the lists: conditions and regular medicines read as one sentence.
        Merge("conditions", "regular-medicines",
            text => text,
            text => text.StartsWith("Takes ", StringComparison.Ordinal) ? "takes " + text["Takes ".Length..] : text);

        return list;
    }

    /// <summary>
    /// The exact trimester codes are matched before the PREGNANT prefix guard, so only other
    /// PREGNANT codes read "trimester not recorded". Unknown codes are shown as they stand.
    /// </summary>
    public static string ReproductiveLabel(string status) => status switch
    {
        "BREASTFEEDING" => "Breastfeeding",
        "NONE" => "Not pregnant or breastfeeding",
        "PREGNANT_T1" => "Pregnant — first trimester",
        "PREGNANT_T2" => "Pregnant — second trimester",
        "PREGNANT_T3" => "Pregnant — third trimester",
        _ when status.StartsWith("PREGNANT", StringComparison.Ordinal) => "Pregnant — trimester not recorded",
        _ => status,
    };

    /// <summary>
    /// Replaces the status chips with one built from the patient's current status; the sync
    /// adds its own reproductive alert the moment it lands, and the two
    /// sets repeated the same chip.
    /// </summary>
    public static List<RecordAlert> WithStatus(IEnumerable<RecordAlert> alerts, Patient patient)
    {
        // Drops both reproductive ids and then adds at most one, so the result never holds more
        // than one reproductive chip.
        var list = alerts.Where(alert => alert.Id is not ("reproductive" or "reproductive-stale")).ToList();

        if (patient.ReproductiveStatus is {} reproductive
            && reproductive != "NONE"
            && patient.Gender == "Female")
        {
            list.Add(new RecordAlert(
                "reproductive",
                reproductive.StartsWith("PREGNANT", StringComparison.Ordinal) ? "high" : "medium",
                ReproductiveLabel(reproductive),
                null,
                "history"));
        }

        return list.OrderBy(alert => LevelRank[alert.Level]).ToList();
    }

    /// <summary>
    /// ParseExact throws FormatException for anything but yyyy-MM-dd. The output is the day without
    /// a leading zero and the British abbreviated month.
    /// </summary>
    internal static string ShortDate(string date) => DateOnly.ParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("d MMM", System.Globalization.CultureInfo.GetCultureInfo("en-GB"));

    public static Microsoft.UI.Xaml.Controls.Button Chip(RecordAlert alert, bool onDark, Action open)
    {
        // A plain chip has no chevron and calls open on each click.
        var button = ChipButton(alert, onDark, menu: false);
        button.Click += (_, _) => open();
        return button;
    }

    /// <summary>
    /// Chip that opens a picker instead of the details pane, for the status chip.
    /// </summary>
    public static Microsoft.UI.Xaml.Controls.Button StatusChip(RecordAlert alert, bool onDark, string current, Func<string, Task> choose)
    {
        var button = ChipButton(alert, onDark, menu: true);

        // Overwrites the detail-only tooltip that ChipButton set, adding the hint that the chip
        // changes the status.
        ToolTipService.SetToolTip(button, !string.IsNullOrEmpty(alert.Detail)
            ? alert.Detail + "\nChange the pregnancy / breastfeeding status"
            : "Change the pregnancy / breastfeeding status");
        button.Flyout = StatusMenu(current, choose);
        return button;
    }

    /// <summary>
    /// The pregnancy and breastfeeding choices.
    /// </summary>
    public static MenuFlyout StatusMenu(string current, Func<string, Task> choose)
    {
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };

        // A disabled item that serves as the menu's heading.
        menu.Items.Add(new MenuFlyoutItem { Text = "Pregnancy / breastfeeding", IsEnabled = false, FontSize = 12 });

        // Each option becomes a radio item in one group, checked when its value equals current.
        foreach (var (value, label) in ReproductiveStatus.Options)
        {
            var item = new RadioMenuFlyoutItem { Text = label, GroupName = "reproductive-status", IsChecked = value == current };

            item.Click += async (_, _) =>
            {
                // Choosing the option that is already current does nothing; choose runs only for a
                // real change.
                if (value != current)
                {
                    await choose(value);
                }
            };
            menu.Items.Add(item);
        }

        return menu;
    }

    private static Microsoft.UI.Xaml.Controls.Button ChipButton(RecordAlert alert, bool onDark, bool menu)
    {
        // Colours are hex strings given to Ui.Brush, with separate variants on a dark background.
        // Any level other than high or medium gets the low style.
        var (background, foreground, border, icon, accent) = alert.Level switch
        {
            "high" => (onDark ? "#FECACA" : "#FEF2F2", onDark ? "#450A0A" : "#991B1B", onDark ? "#F87171" : "#FECACA", "\uEA18", "#DC2626"),
            "medium" => (onDark ? "#FDE68A" : "#FFFBEB", onDark ? "#451A03" : "#92400E", onDark ? "#FBBF24" : "#FDE68A", "\uE7BA", "#D97706"),
            _ => onDark
                ? ("#4D5FB3FF", "#E3F1FF", "#B36CBAFF", "\uE946", "#8CC8FF")
                : ("#F1F5F9", "#334155", "#E2E8F0", "\uE946", "#64748B"),
        };

        // The reproductive chip keeps its level's icon but always uses the purple colours,
        // whatever its level.
        if (alert.Id == "reproductive")
        {
            (background, foreground, border, accent) = onDark
                ? ("#DDD6FE", "#2E1065", "#A78BFA", "#7C3AED")
                : ("#F5F3FF", "#5B21B6", "#DDD6FE", "#7C3AED");
        }

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        content.Children.Add(Ui.Icon(icon, 12, Ui.Brush(accent)));
        content.Children.Add(new TextBlock
        {
            Text = alert.Text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush(foreground),
            MaxWidth = 560,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        // The chevron marks chips that open a menu rather than the details pane.
        if (menu)
        {
            content.Children.Add(new LucideIcon { Icon = "chevron-down", FontSize = 11, Foreground = Ui.Brush(foreground), Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center });
        }

        var button = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = content,
            Background = Ui.Brush(background),
            BorderBrush = Ui.Brush(border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 3, 10, 4),
        };

        // A tooltip is set only when there is detail text.
        if (!string.IsNullOrEmpty(alert.Detail))
        {
            ToolTipService.SetToolTip(button, alert.Detail);
        }

        // Screen readers hear the chip text, with ", change the status" added for menu chips.
        AutomationProperties.SetName(button, menu ? alert.Text + ", change the status" : alert.Text);
        return button;
    }

}
