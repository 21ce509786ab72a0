namespace Ixralio.Core.Data;

/// <summary>
/// What the counter did for a visit: what was done, by whom, when, and what was paid.
/// </summary>
public sealed record CounterRecord(
    string Words,
    string By,
    DateTimeOffset At,
    int PaidCents,
    int ShortCents)
{
    /// <summary>
    /// What the nurses' counter book shows for a visit: who sorted it out, for
    /// what, and whether the patient paid all of it. Null until the visit has
    /// been through the counter.
    /// </summary>
    public static CounterRecord? Of(Visit visit)
    {
        // A visit that has not reached the counter has no record at all, rather than an empty one.
        if (visit.CounterAt is not { } at) return null;

        var charged = visit.ChargeCents + visit.MedicineChargeCents;
        // With no amount recorded, the patient is taken to have paid the whole charge, so nothing
        // is short. For example, a 1500 charge with 1000 paid is 500 short, while an overpayment
        // is never shown as a negative shortfall.
        var paid = visit.CounterPaidCents ?? charged;

        // A single prescription dispensed from stock is enough to say "Dispensed", and a zero
        // charge drops "paid" from the words.
        var words = visit.Prescriptions.Any(prescription => prescription.FromStock)
            ? charged > 0 ? "Dispensed and paid" : "Dispensed"
            : charged > 0 ? "Paid" : "Done at the counter";

        var by = visit.CounterByName;

        return new CounterRecord(
            Words: words,
            By: by is { Length: > 0 } ? by : "staff",
            At: at,
            PaidCents: paid,
            ShortCents: Math.Max(0, charged - paid));
    }

    /// <summary>
    /// How many of a run are at the desk, in the dispenser's own words — null once
    /// everything has been handed over, since nothing then needs saying.
    /// </summary>
    public static string? HandedOver(Prescription prescription) => prescription.HandedOver switch
    {
        null => null,
        { } all when all == prescription.Quantity => null,
        0 => "None handed over",
        { } some => $"{some} of {prescription.Quantity} handed over"
    };

    /// <summary>h:mm tt, the way the rest of the book spells the time of day.</summary>
    public string Time => At.ToLocalTime().ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant();
}
