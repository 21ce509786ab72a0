using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;

namespace Ixralio.Windows.Services;

/// <summary>
/// The time-series behind the patient chart rings and the summary bar.
/// Each reading still on file gives one point: blood pressure and pulse
/// from the examination card, weight from the visits, and lab results from
/// both the examination card and any stored report.
/// </summary>
public sealed record PatientTrends(
    List<(string Date, int Systolic, int Diastolic)> BloodPressure,
    List<TrendPoint> Pulse,
    List<TrendPoint> Weight,
    (string Value, string Date)? Bmi,
    List<LabTrend> Labs,
    List<(string Month, int Count)> VisitsByMonth,
    int TotalVisits,
    List<Share> Diagnoses,
    List<Share> Medicines)
{
    /// <summary>How many readings a summary bar carries for its sparkline.</summary>
    private const int SparkPoints = 12;

    /// <summary>Whether there is anything at all worth charting.</summary>
    public bool Any => BloodPressure.Count > 0 || Pulse.Count > 0 || Weight.Count > 0 || Labs.Count > 0 || TotalVisits > 1;

    /// <summary>
    /// Every value worth a summary bar: the newest blood pressure, each lab
    /// that has been recorded, weight, and pulse. Values with more than one
    /// reading come first, and a reading flagged high or low takes an early
    /// place; ties go to the newest. Trimmed to <paramref name="limit" /> and
    /// shown in their set order.
    /// </summary>
    public List<SummaryMeasure> SummaryMeasures(int limit = 3)
    {
        var found = new List<(SummaryMeasure Measure, int Rank, int Order)>();

        // Points must be oldest first, because the newest is taken from the end and the change is
        // measured against the one before it.
        void Single(string key, string label, string tone, List<TrendPoint> points, int rank, int order)
        {
            if (points.Count == 0) return;
            var latest = points[^1];
            // A trailing "(High)", "(Low)" or "(Normal)" marker is cut from the shown value and
            // used as the flag when the point has none of its own.
            var marked = Regex.Match(latest.Label, @"\s*\((High|Low|Normal)\)\s*$", RegexOptions.IgnoreCase);
            var body = (marked.Success ? latest.Label[..marked.Index] : latest.Label).Trim();
            // Splits the value from its unit, keeping a leading comparison sign: "<0.5 ng/mL"
            // gives "<0.5" and "ng/mL". With no number, the whole body stays as the value and the
            // unit is empty.
            var parts = Regex.Match(body, @"^([<>≤≥]?\s*-?[\d.,]*\d)\s*(.*)$");
            // An explicit flag on the point wins over the marker in its label.
            var flag = latest.Flag != "" ? latest.Flag : marked.Success ? marked.Groups[1].Value.ToUpperInvariant() : "";
            (double Delta, string Date)? change = points.Count > 1
                ? (Math.Round(latest.Value - points[^2].Value, 4), points[^2].Date)
                : null;
            // A flagged reading drops to rank 0 and so outranks every unflagged one, blood
            // pressure included, which never carries a flag.
            found.Add((new SummaryMeasure(key, label, tone,
                parts.Success ? parts.Groups[1].Value : body,
                parts.Success ? parts.Groups[2].Value.Trim() : "",
                latest.Date,
                flag,
                change,
                [(label, points.TakeLast(SparkPoints).ToList())]),
                flag is "HIGH" or "LOW" ? Math.Min(rank, 0) : rank, order));
        }

        var bp = BloodPressure.TakeLast(SparkPoints).ToList();
        if (bp.Count > 0)
        {
            var (date, systolic, diastolic) = bp[^1];
            found.Add((new SummaryMeasure("bp", "Blood pressure", "bp",
                $"{systolic}/{diastolic}", "mmHg", date, "", null,
                [
                    ("Systolic", bp.Select(e => new TrendPoint(e.Date, e.Systolic, e.Systolic.ToString(CultureInfo.InvariantCulture), "")).ToList()),
                    ("Diastolic", bp.Select(e => new TrendPoint(e.Date, e.Diastolic, e.Diastolic.ToString(CultureInfo.InvariantCulture), "")).ToList()),
                ]), Rank: 1, Order: 0));
        }
        for (var index = 0; index < Labs.Count; index++)
        {
            var lab = Labs[index];
            // The key keeps the full label, but the shown label drops a trailing parenthesised
            // note.
            Single("lab:" + lab.Label.ToLowerInvariant(),
                Regex.Replace(lab.Label, @"\s*\([^)]*\)\s*$", ""), lab.Group, lab.Points, 2, 1 + index);
        }
        // Orders 1000 and 1001 keep weight and pulse after any number of labs in set order.
        Single("weight", "Weight", "weight", Weight, 3, 1000);
        Single("pulse", "Pulse", "pulse", Pulse, 4, 1001);

        // Four keys decide which bars survive the cut. Measures with more than one reading come
        // first. A HIGH or LOW flag comes next, because its rank 0 beats blood pressure's 1. Then
        // the newest date wins, compared ordinally on yyyy-MM-dd text, and then set order. The
        // second OrderBy puts the survivors back in set order: blood pressure, labs in catalogue
        // order, weight, pulse.
        return found
            .OrderBy(e => e.Measure.Lines[0].Values.Count <= 1 ? 1 : 0)
            .ThenBy(e => e.Rank)
            .ThenByDescending(e => e.Measure.Date, StringComparer.Ordinal)
            .ThenBy(e => e.Order)
            .Take(limit)
            .OrderBy(e => e.Order)
            .Select(e => e.Measure)
            .ToList();
    }

    /// <summary>Builds the trends for one patient's visits and stored reports.</summary>
    public static PatientTrends Build(IReadOnlyList<Visit> visits, DateOnly today,
        IReadOnlyList<PatientReport>? reports = null, IReadOnlyList<LabValue>? labValues = null)
    {
        var bloodPressure = new List<(string Date, int Systolic, int Diastolic)>();
        var pulse = new List<TrendPoint>();
        var weight = new List<TrendPoint>();
        (string Value, string Date)? bmi = null;
        var labs = new Dictionary<string, LabTrend>();

        foreach (var visit in visits)
        {
            var date = visit.VisitDate;
            if (Exam(visit.Investigation) is { } exam)
            {
                // Takes the first "nn/nn" to "nnn/nnn" pair in the text. Anything else leaves no
                // blood pressure point.
                var reading = Regex.Match(Text(exam["cvs"]?["bloodPressure"]), @"(\d{2,3})\s*/\s*(\d{2,3})");
                if (reading.Success)
                    bloodPressure.Add((date, int.Parse(reading.Groups[1].Value), int.Parse(reading.Groups[2].Value)));

                // Zero, or text without a number, adds no pulse point.
                if (Number(Text(exam["cvs"]?["pulseBpm"])) is { } beat && beat > 0)
                    pulse.Add(new TrendPoint(date, beat, Format(beat) + " bpm", ""));

                var kilos = Number(Text(exam["general"]?["weightKg"]));
                if (kilos is > 0) weight.Add(new TrendPoint(date, kilos.Value, Format(kilos.Value) + " kg", ""));
                var centimetres = Number(Text(exam["general"]?["heightCm"]));
                // Takes BMI from the latest-dated visit with both weight and height. A strictly
                // later date replaces it, so a second visit on the same day does not. 70 kg at 175
                // cm gives 70 / 1.75² = 22.857, shown as "22.9".
                if (kilos is > 0 && centimetres is > 0 && (bmi is null || string.CompareOrdinal(date, bmi.Value.Date) > 0))
                    bmi = ((kilos.Value / Math.Pow(centimetres.Value / 100, 2)).ToString("0.0", CultureInfo.InvariantCulture), date);
            }

            ReadLabs(visit, labs);
        }

        // Then the stored reports; a value already read off a visit card for
        // the same day and test is not added twice.
        foreach (var report in reports ?? [])
            foreach (var entry in report.Results)
                AddStored(labs, entry.Key, entry.Value, entry.Unit, report.ReportDate, entry.Flag, entry.Range);
        // Then whatever was recorded outside a visit or report: chips typed
        // beside an encounter and measurements taken at home. An exact copy of
        // a reading already on file is dropped, but two genuine readings on
        // the same day both chart.
        foreach (var stored in labValues ?? [])
        {
            if (stored.Key == "custom:Blood pressure")
            {
                // One item carries both halves, split into the chart's lines.
                var reading = Regex.Match(stored.Value, @"^(\d{2,3})\s*/\s*(\d{2,3})$");
                // The first ten characters of MeasuredAt are the day, so a shorter stamp is
                // skipped.
                if (reading.Success && stored.MeasuredAt.Length >= 10)
                {
                    var entry = (stored.MeasuredAt[..10],
                        int.Parse(reading.Groups[1].Value, CultureInfo.InvariantCulture),
                        int.Parse(reading.Groups[2].Value, CultureInfo.InvariantCulture));
                    // Only an exact copy, meaning the same day and both halves equal, is dropped.
                    if (!bloodPressure.Contains(entry)) bloodPressure.Add(entry);
                }
            }
            else AddStored(labs, stored.Key, stored.Value, stored.Unit, stored.MeasuredAt);
        }

        // Oldest first within each test, and groups and a group's tests in
        // their catalogue order, so a row's rings match its headline chips.
        List<string> groupOrder = [.. VisitText.LabGroups.Select(group => group.Item1), "Other tests"];
        List<string> testOrder = [.. VisitText.LabGroups.SelectMany(group => group.Item2.Select(test => test.Item1.ToLowerInvariant()))];
        var labList = labs.Values
            .Select(lab => lab with { Points = lab.Points.OrderBy(p => p.Date, StringComparer.Ordinal).ToList() })
            .OrderBy(lab => groupOrder.IndexOf(lab.Group))
            .ThenBy(lab =>
            {
                // Tests outside the catalogue sort after every catalogue test in their group.
                var position = testOrder.IndexOf(lab.Label.ToLowerInvariant());
                return position < 0 ? testOrder.Count : position;
            })
            .ToList();

        var byMonth = new List<(string, int)>();
        for (var back = 11; back >= 0; back--)
        {
            // Twelve months ending with the current one, oldest first: a March today gives April
            // of the previous year through March. Visits count by the "yyyy-MM" prefix of their
            // date string.
            var monthStart = new DateOnly(today.Year, today.Month, 1).AddMonths(-back);
            var month = monthStart.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            byMonth.Add((month, visits.Count(visit => visit.VisitDate.StartsWith(month, StringComparison.Ordinal))));
        }

        var diagnoses = TopShares(visits.Select(visit => visit.Diagnosis ?? ""));
        var missing = visits.Count(visit => string.IsNullOrWhiteSpace(visit.Diagnosis));
        // Blank diagnoses are skipped by TopShares and added back here after any "Other" share, so
        // the list can run one past limit + 1.
        if (missing > 0) diagnoses.Add(new Share("Not recorded", missing, "none"));

        return new PatientTrends(
            BloodPressure: [.. bloodPressure.OrderBy(e => e.Date, StringComparer.Ordinal)],
            Pulse: [.. pulse.OrderBy(p => p.Date, StringComparer.Ordinal)],
            Weight: [.. weight.OrderBy(p => p.Date, StringComparer.Ordinal)],
            Bmi: bmi,
            Labs: labList,
            VisitsByMonth: byMonth,
            TotalVisits: visits.Count,
            Diagnoses: diagnoses,
            Medicines: TopShares(visits.SelectMany(visit => visit.Prescriptions.Select(p => p.Medication))));
    }

    private static List<Share> TopShares(IEnumerable<string> names, int limit = 5)
    {
        // Case-blind, but each spelling shown the way it was first entered.
        var counts = new Dictionary<string, (string Name, int Count)>();
        foreach (var raw in names)
        {
            var name = Regex.Replace(raw, @"\s+", " ").Trim();
            if (name == "") continue;
            var key = name.ToLowerInvariant();
            // The first spelling seen is kept, with only its first letter raised.
            var held = counts.GetValueOrDefault(key, (Name: char.ToUpperInvariant(name[0]) + name[1..], Count: 0));
            counts[key] = (held.Name, held.Count + 1);
        }
        var all = counts.Values
            .OrderByDescending(e => e.Count)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .Select(e => new Share(e.Name, e.Count, null))
            .ToList();
        // With the default 5, six names are shown whole rather than five plus an "Other" holding
        // one. Seven or more become the top five plus "Other" summing the rest.
        if (all.Count <= limit + 1) return all;
        return new List<Share>(all.Take(limit))
        {
            new("Other", all.Skip(limit).Sum(e => e.Count), "other"),
        };
    }

    /// <summary>
    /// Reads the lab results rendered into a visit's investigation findings,
    /// one "Group (date): Test value unit" line per banner.
    /// </summary>
    private static void ReadLabs(Visit visit, Dictionary<string, LabTrend> labs)
    {
        foreach (var line in (visit.InvestigationFindings ?? "").ReplaceLineEndings("\n").Split('\n'))
        {
            // Matches "Group (when): items", where the group runs up to the first colon or
            // parenthesis and the date part is optional.
            var match = Regex.Match(line.Trim(), @"^(?<group>[^:(]+?)(?:\s*\((?<when>[^)]*)\))?:\s*(?<items>.+)$");
            if (!match.Success) continue;
            var groupName = match.Groups["group"].Value.Trim();
            var group = LabCatalogue.FindGroup(groupName);
            var isOther = groupName.Equals("Other tests", StringComparison.OrdinalIgnoreCase);
            // A banner whose group is neither in the catalogue nor "Other tests" is ignored.
            if (group is null && !isOther) continue;
            // A banner date that does not parse falls back to the visit's own date.
            var date = When(match.Groups["when"].Value) ?? visit.VisitDate;
            // Items split on comma plus space, so a thousands comma such as "1,200" stays inside
            // its item.
            foreach (var item in match.Groups["items"].Value.Split(", "))
            {
                string? name, rest;
                if (isOther)
                {
                    // The name runs up to the first space followed by a number: "Vitamin D 32
                    // ng/mL" gives "Vitamin D" and "32 ng/mL".
                    var split = Regex.Match(item.Trim(), @"^(.+?)\s+(-?\d.*)$");
                    if (!split.Success) continue;
                    name = split.Groups[1].Value;
                    rest = split.Groups[2].Value;
                }
                else
                {
                    // The longest label is tried first, so a label that starts another label
                    // cannot take its match. A space must follow the label.
                    var test = group!.Tests.OrderByDescending(candidate => candidate.Label.Length)
                        .FirstOrDefault(candidate => item.Trim().StartsWith(candidate.Label + " ", StringComparison.OrdinalIgnoreCase));
                    if (test is null) continue;
                    name = test.Label;
                    rest = item.Trim()[test.Label.Length..].Trim();
                }
                if (Number(rest) is not { } value) continue;
                var labKey = name.ToLowerInvariant();
                if (!labs.TryGetValue(labKey, out var lab))
                    labs[labKey] = lab = new LabTrend(name, isOther ? "Other tests" : group!.Label, []);
                // A repeat of the same day and value under the same test is not added again.
                if (!lab.Points.Any(point => point.Date == date && point.Value == value))
                    lab.Points.Add(new TrendPoint(date, value, rest, ""));
            }
        }
    }

    /// <summary>Files one value by its catalogue key. Values without a date or a number are dropped.</summary>
    private static void AddStored(Dictionary<string, LabTrend> labs, string key, string raw, string unit,
        string when, string flag = "", string range = "")
    {
        if (when.Length < 10 || Number(raw) is not { } value) return;
        var date = when[..10];
        // A recorded reading is filed like any by its catalogue test, one
        // unknown to the catalogue by its own name under the Other group.
        var test = LabCatalogue.Find(key);
        var name = LabCatalogue.Label(key);
        if (name.Trim() == "") return;
        var groupName = test is null ? "Other tests" : LabCatalogue.Groups.First(entry => entry.Id == test.GroupId).Label;
        // An empty unit falls back to the catalogue unit for the test.
        if (unit == "") unit = test?.Unit ?? "";
        var point = new TrendPoint(date, value, unit == "" ? raw.Trim() : raw.Trim() + " " + unit, flag);
        var labKey = name.ToLowerInvariant();
        if (!labs.TryGetValue(labKey, out var lab)) labs[labKey] = lab = new LabTrend(name, groupName, []);
        // Only text that reads as a range is kept, and a same-day or newer one replaces the held
        // range.
        if (ReadsAsRange(range) && string.CompareOrdinal(date, lab.RangeDate) >= 0)
        {
            lab.Range = range.Trim();
            lab.RangeDate = date;
        }
        // Tests are keyed by lower-cased label, so a report value for a test already read off the
        // visit card on that day with the same value lands here and is skipped.
        if (!lab.Points.Any(held => held.Date == date && held.Value == value)) lab.Points.Add(point);
    }

    /// <summary>
    /// Whether recorded text reads as a numeric reference range rather than a
    /// comment: a span with both ends ("13.5-17.5", "0 to 10", a dashed minus
    /// on a signed low, an en dash) or a comparison ("<5", "up to 40",
    /// "less than 30", "below 99"). Text without such a number pair or
    /// comparison stays out.
    /// </summary>
    private static bool ReadsAsRange(string text)
    {
        // Commas go first so that "1,000-2,000" reads as a span.
        var clean = text.Replace(",", "").Trim();
        if (clean == "") return false;
        return Regex.IsMatch(clean, @"-?\d+(?:\.\d+)?\s*(?:-|–|to)\s*-?\d+(?:\.\d+)?", RegexOptions.IgnoreCase) ||
            Regex.IsMatch(clean, @"(?:<|≤|>|≥|up to|less than|below|more than|above)\s*=?\s*-?\d+(?:\.\d+)?", RegexOptions.IgnoreCase);
    }

    /// <summary>A "d MMM yyyy" banner date read back, or null.</summary>
    private static string? When(string text)
    {
        if (text.Trim() == "") return null;
        // en-GB is tried first, so a slashed numeric date reads day-first. The result is
        // yyyy-MM-dd so it compares ordinally with visit dates.
        foreach (var culture in new[] { CultureInfo.GetCultureInfo("en-GB"), CultureInfo.GetCultureInfo("en-US"), CultureInfo.InvariantCulture })
        {
            if (DateTime.TryParse(text, culture, DateTimeStyles.None, out var parsed))
                return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        return null;
    }

    private static JsonObject? Exam(string? stored)
    {
        // Text that is not a JSON object is turned away before parsing.
        if (string.IsNullOrWhiteSpace(stored) || !stored.TrimStart().StartsWith('{')) return null;
        try
        {
            var exam = JsonNode.Parse(stored) as JsonObject;
            return exam is not null && Text(exam["type"]) == "physical-examination" ? exam : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Only string values are read. A number, object or missing node yields "".
    /// </summary>
    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    private static double? Number(string text)
    {
        // Commas are stripped and only the first number counts: "1,250" gives 1250 and "120/80"
        // gives 120.
        var match = Regex.Match(text.Replace(",", ""), @"-?\d+(?:\.\d+)?");
        return match.Success && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;
    }

    /// <summary>A reading without a trailing ".0" until it reads finer.</summary>
    public static string Format(double value)
        => value % 1 == 0 ? value.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : value.ToString(value < 10 ? "0.##" : "0.#", System.Globalization.CultureInfo.InvariantCulture);
}
