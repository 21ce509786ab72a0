/*
 * Checks how visits work with stock and charges in the local store. With the stockpile on, a visit
 * takes stocked medicine and charges for it, and it gives that stock back when edited or deleted.
 * Allergies and future dates are refused. The visit's charges feed earnings and counter records.
 * The constructor gives every test patient Ann and 10 Paracetamol at 250 cents a unit.
 */
using Ixralio.Core.Data;

namespace Ixralio.Tests;

public sealed class VisitTests : IDisposable
{
    private readonly Clinic clinic = new();
    private readonly Patient ann;
    private readonly StockItem paracetamol;

    public VisitTests()
    {
        ann = clinic.AddPatient();
        clinic.Store.SetStockpileEnabled(true);
        paracetamol = clinic.Store.AddStockItem(new StockDetails("Paracetamol", "500 mg", "BY_MOUTH", "TABLET", 2.50M, 5), 10);
    }

    public void Dispose() => clinic.Dispose();

    /// <summary>
    /// The lower-case name and "500mg" without a space still match the stocked "Paracetamol 500
    /// mg".
    /// </summary>
    private static NewPrescription Paracetamol(int quantity) => new("paracetamol", "500mg", "BY_MOUTH", "tds", "3 days", "", quantity);

    private int Stock() => clinic.Store.GetStockItems().Single().Quantity;

    [Fact]
    public void AVisitTakesItsStockedMedicineAndChargesForIt()
    {
        // Paracetamol matches a stock item and is taken; Cetirizine has no stock item, so its line
        // is not from stock.
        var visit = clinic.AddVisit(ann.LocalId, "Fever", 500.00M, null, Paracetamol(4), new("Cetirizine", "10 mg", "BY_MOUTH", "nocte", "", "", 5));

        // 10 - 4 = 6 are left, and the removal is recorded as a -4 PRESCRIPTION movement.
        Assert.Equal(6, Stock());
        var taken = clinic.Store.GetStockItems().Single().Movements.Single(m => m.Source == "PRESCRIPTION");
        Assert.Equal(-4, taken.QuantityChange);
        Assert.Equal(new Dictionary<string, int> { [paracetamol.LocalId] = 4 }, clinic.Store.StockTakenBy(visit.LocalId));
        // The 500.00 charge is held as 50000 cents, and the medicine charge is 4 × 250 = 1000
        // cents.
        Assert.Equal(50000, visit.ChargeCents);
        Assert.Equal(1000, visit.MedicineChargeCents);
        Assert.Equal([true, false], visit.Prescriptions.Select(p => p.FromStock));

        var (type, record, payload) = clinic.Outbox().Last();
        Assert.Equal(("visit.create", visit.LocalId), (type, record));
        // The queued payload carries the charge as a decimal string and both prescription lines.
        Assert.Equal("500.00", payload["visit"]!["charge"]!.GetValue<string>());
        Assert.Equal(2, payload["visit"]!["prescriptions"]!.AsArray().Count);
    }

    [Fact]
    public void EditingOrDeletingAVisitGivesItsStockBack()
    {
        var visit = clinic.AddVisit(ann.LocalId, "Fever", 0, null, Paracetamol(4));
        // Raising the amount to 7 takes 3 more, leaving 3, and the medicine charge becomes 7 × 250
        // = 1750 cents.
        clinic.Store.UpdateVisit(visit.LocalId, new NewVisit(clinic.Today, "Fever", "", "", "", "", "", 0, [Paracetamol(7)], true));
        Assert.Equal(3, Stock());
        Assert.Equal(1750, clinic.Store.GetVisit(visit.LocalId)!.MedicineChargeCents);

        // Deleting the visit gives all 7 back, and because the visit was never synced, no visit
        // change is left queued.
        clinic.Store.DeleteVisit(visit.LocalId, "");
        Assert.Equal(10, Stock());
        Assert.DoesNotContain(clinic.Outbox(), o => o.Type.StartsWith("visit."));

        // Deleting the patient gives back what their visits took, too.
        clinic.AddVisit(ann.LocalId, "Fever", 0, null, Paracetamol(4));
        clinic.Store.DeletePatient(ann.LocalId, "");
        Assert.Equal(10, Stock());
    }

    [Fact]
    public void AllergiesAndFutureDatesAreRefusedAndStockThatCannotCoverALineIsNotTaken()
    {
        clinic.Store.AddAllergy(ann.LocalId, "Paracetamol");
        // An allergy match refuses the whole visit, so nothing is saved.
        Assert.Throws<ArgumentException>(() => clinic.AddVisit(ann.LocalId, "Fever", 0, null, Paracetamol(1)));
        Assert.Empty(clinic.Store.GetVisits(ann.LocalId));

        var bob = clinic.AddPatient("Bob", gender: "Male");
        // Asking for 11 against 10 in stock keeps the line but takes nothing, so the count stays
        // at 10.
        var visit = clinic.AddVisit(bob.LocalId, "Fever", 0, null, Paracetamol(11));
        Assert.Equal(10, Stock());
        Assert.False(visit.Prescriptions.Single().FromStock);
        // A visit dated tomorrow is refused.
        Assert.Throws<ArgumentException>(() => clinic.Store.CreateVisit(bob.LocalId,
            new NewVisit(clinic.Store.Today.AddDays(1).ToString("yyyy-MM-dd"), "Fever", "", "", "", "", "", 0, [], true)));
    }

    [Fact]
    public void EarningsCountEachVisitsChargesAndWhatTheCounterTook()
    {
        var walkIn = clinic.AddVisit(ann.LocalId, "Fever", 500.00M, null, Paracetamol(4));
        var counted = clinic.AddVisit(ann.LocalId, "Review", 300.00M);
        // What a sync brings back for a visit the counter has settled.
        clinic.Db.Execute("UPDATE visits SET counter_at = $2, counter_by = 'Nimal', counter_paid_cents = 25000 WHERE local_id = $1",
            counted.LocalId, DateTimeOffset.UtcNow);

        var earnings = clinic.Store.GetEarnings(clinic.Store.Today);
        var plain = earnings.Single(e => e.VisitLocalId == walkIn.LocalId);
        // The walk-in visit has no counter payment, so CounterPaidCents is null.
        Assert.Equal((50000, 1000, (int?)null), (plain.SessionFeeCents, plain.MedicineFeeCents, plain.CounterPaidCents));
        Assert.Equal(25000, earnings.Single(e => e.VisitLocalId == counted.LocalId).CounterPaidCents);
        // Earnings are read per day, and yesterday has none.
        Assert.Empty(clinic.Store.GetEarnings(clinic.Store.Today.AddDays(-1)));

        var record = CounterRecord.Of(clinic.Store.GetVisit(counted.LocalId)!)!;
        // ShortCents is 30000 - 25000 = 5000, the part of the charge the counter did not take.
        Assert.Equal(("Paid", "Nimal", 5000), (record.Words, record.By, record.ShortCents));
        // A visit the counter never settled has no record.
        Assert.Null(CounterRecord.Of(clinic.Store.GetVisit(walkIn.LocalId)!));
    }
}
