/*
 * Checks, stores and serialises a visit's medicines for both saving a new visit and replacing an
 * existing one. CheckVisit validates the form and refuses allergic medicines, returning only the
 * rows that name a medicine. MatchStock, in the main file, pairs each of those rows with a stock
 * decision, and AddMedicines writes the two lists together by index. When a visit is edited,
 * HandedOverBy must read the hand-over counts before RemoveMedicines clears the old prescriptions
 * and their stock deductions. VisitPayload and VisitFields build the JSON that is queued for the
 * website.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Ixralio.Core.Safety;

namespace Ixralio.Core.Data;

public sealed partial class ClinicStore
{
    /// <summary>Validates a visit and returns its date and the medicines actually named, refusing
    /// any medicine the patient is recorded as allergic to.</summary>
    private (DateOnly Date, List<NewPrescription> Medicines) CheckVisit(string patientLocalId, NewVisit visit)
    {
        // A reason made only of whitespace counts as empty.
        if (visit.Reason.Trim() == "")
            throw new ArgumentException("Enter the presenting complaint.");
        // The exact pattern needs a four-digit year and two-digit month and day, so a single-digit
        // month or day is refused.
        if (!DateOnly.TryParseExact(visit.VisitDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            throw new ArgumentException("The visit date is invalid.");
        // Today is the date in the saved server time zone, so "future" is judged by the clinic's
        // calendar and not by this PC's clock.
        if (date > Today)
            throw new ArgumentException("Visit history cannot be dated in the future.");
        // Rounding to two places must leave the charge unchanged: 12.345 rounds to 12.35 and is
        // refused, while 12.30 passes. This also makes the later multiplication by 100 exact.
        if (visit.Charge < 0 || decimal.Round(visit.Charge, 2) != visit.Charge)
            throw new ArgumentException("Enter a valid session charge with up to two decimal places.");
        // Rows whose medication is blank are dropped without any error, so empty editor rows never
        // count toward the limit or face the field checks below.
        var medicines = visit.Prescriptions.Where(p => p.Medication.Trim() != "").ToList();
        // Only the rows that name a medicine count, so 31 filled rows fail while 30 filled rows
        // plus several blank ones pass.
        if (medicines.Count > 30)
            throw new ArgumentException("A visit can have up to 30 medicines.");
        // Route is required here even though reads default it to UNSPECIFIED. A quantity of zero
        // or less is refused.
        if (medicines.Any(p => p.Dosage.Trim() == "" || p.Frequency.Trim() == "" || p.Route.Trim() == "" || p.Quantity < 1))
            throw new ArgumentException("Every prescription must include a dosage, route, frequency, and valid quantity.");
        // Allergy names are lower-cased into a set, so the comparison ignores case. The
        // prescription side is only trimmed at the ends, so its inner spacing must match the
        // stored allergy name exactly.
        var allergies = GetAllergies(patientLocalId).Select(a => a.Medication.ToLowerInvariant()).ToHashSet();
        // Only the first allergic medicine found, in form order, is named in the message.
        var allergic = medicines.FirstOrDefault(p => allergies.Contains(p.Medication.Trim().ToLowerInvariant()));
        if (allergic is not null)
            throw new ArgumentException("This patient is recorded as allergic to " + allergic.Medication.Trim() + ".");
        // The returned list keeps the form order. AddMedicines and the payload depend on it lining
        // up index for index with MatchStock's result.
        return (date, medicines);
    }

    /// <summary>
    /// medicines and stocked are parallel lists, and stocked[i] decides the price, fee and stock
    /// deduction for medicines[i]. MatchStock returns one entry per medicine for this reason, even
    /// when the stockpile is off.
    /// </summary>
    private void AddMedicines(string visitLocalId, List<NewPrescription> medicines, List<StockMatch> stocked, DateTimeOffset now)
    {
        for (var i = 0; i < medicines.Count; i++)
        {
            var prescription = medicines[i];
            var match = stocked[i];
            // from_stock is true only when a stock item matched. handed_over stays null unless
            // hand-over counts were carried over from an earlier version of the visit.
            db.Execute(
                """
                INSERT INTO prescriptions (local_id, visit_local_id, medication, dosage, route, frequency, duration, instructions, quantity, created_at,
                  unit_price_cents, medicine_fee_cents, from_stock, handed_over)
                VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14)
                """,
                NewId(), visitLocalId, prescription.Medication.Trim(), prescription.Dosage.Trim(), prescription.Route, prescription.Frequency.Trim(),
                Blank(prescription.Duration), Blank(prescription.Instructions), prescription.Quantity, now, match.UnitPriceCents, match.FeeCents,
                match.StockLocalId is not null, match.HandedOver);
            // What this dispensing takes from the stockpile, recorded against this visit.
            if (match.StockLocalId is not null && match.Taken > 0)
                db.Execute(
                    "INSERT INTO stock_movements (local_id, stock_local_id, visit_local_id, quantity_change, recorded_at, note, source, created_at)"
                    + " VALUES ($1, $2, $3, $4, $5, 'Dispensed for this visit', 'PRESCRIPTION', $5)",
                    NewId(), match.StockLocalId, visitLocalId, -match.Taken, now);
        }
        // The visit's medicine charge is the sum of the per-row fees. Unmatched rows add 0, so two
        // matched rows at 250 cents × 4 and 100 cents × 2 give 1200.
        db.Execute("UPDATE visits SET medicine_charge_cents = $2 WHERE local_id = $1",
            visitLocalId, stocked.Sum(match => match.FeeCents));
    }

    /// <summary>What's already been handed over for this visit's medicines, by the same identity
    /// MatchStock uses — taken before the visit's medicines are replaced.</summary>
    private Dictionary<string, int> HandedOverBy(string visitLocalId)
    {
        // Keyed by MedicineIdentity, so rows that differ only in case, spacing or dose spacing
        // share one entry.
        var result = new Dictionary<string, int>();
        foreach (var (name, amount) in db.Query(
            "SELECT medication, dosage, route, handed_over FROM prescriptions WHERE visit_local_id = $1 AND handed_over IS NOT NULL ORDER BY created_at, rowid",
            row => (Name: MedicineIdentity(row.TextOr("medication", ""), row.TextOr("dosage", ""), row.TextOr("route", "UNSPECIFIED")), Amount: row.Int("handed_over") ?? 0), visitLocalId))
            result.TryAdd(name, amount);
        return result;
    }

    /// <summary>Removes a visit's prescriptions and the stock deductions recorded against the visit
    /// or its prescriptions.</summary>
    private void RemoveMedicines(string visitLocalId)
    {
        // Movements tied to the visit directly, or to its prescriptions through their server ids,
        // are removed. This must run before the prescriptions are deleted, because the subquery
        // reads them.
        db.Execute("DELETE FROM stock_movements WHERE visit_local_id = $1"
            + " OR prescription_server_id IN (SELECT server_id FROM prescriptions WHERE visit_local_id = $1 AND server_id IS NOT NULL)", visitLocalId);
        // Deleting the prescriptions afterwards leaves the visit row itself in place for the
        // caller to update or delete.
        db.Execute("DELETE FROM prescriptions WHERE visit_local_id = $1", visitLocalId);
    }

    private static JsonObject VisitPayload(string patientLocalId, NewVisit visit, List<NewPrescription> medicines)
    {
        // VisitFields builds the body that creation and update share. Only the optional tests
        // block is added here.
        var payload = VisitFields(patientLocalId, visit, medicines);
        // The requested tests are sent only when they were given.
        if (visit.TestsRequested is not null)
            payload["visit"]!["testsRequested"] = RequestedTests.ToJson(visit.TestsRequested);
        return payload;
    }

    /// <summary>
    /// Null text fields are sent as empty strings rather than omitted. The charge is written with
    /// the invariant culture, so 1500.5 is always sent as "1500.5" and never with a comma.
    /// </summary>
    private static JsonObject VisitFields(string patientLocalId, NewVisit visit, List<NewPrescription> medicines) => new()
    {
        ["patientLocalId"] = patientLocalId,
        ["safetyChecked"] = visit.SafetyChecked,
        ["visit"] = new JsonObject
        {
            ["visitDate"] = visit.VisitDate, ["reason"] = visit.Reason.Trim(), ["investigation"] = visit.Investigation ?? "",
            ["investigationFindings"] = visit.InvestigationFindings ?? "", ["diagnosis"] = visit.Diagnosis ?? "", ["diagnosisStatus"] = visit.DiagnosisStatus ?? "", ["notes"] = visit.Notes ?? "",
            ["charge"] = visit.Charge.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["prescriptions"] = new JsonArray(medicines.Select(p => (JsonNode)new JsonObject
            {
                // These values are trimmed the same way as the stored rows, so what is sent
                // matches what AddMedicines wrote. The route is passed through as given.
                ["medication"] = p.Medication.Trim(), ["dosage"] = p.Dosage.Trim(), ["route"] = p.Route, ["frequency"] = p.Frequency.Trim(),
                ["duration"] = p.Duration ?? "", ["instructions"] = p.Instructions ?? "", ["quantity"] = p.Quantity,
            }).ToArray()),
        },
    };

    /// <summary>Clears a visit's Safety Check review on this PC.</summary>
    public void DismissSafetyReview(string visitLocalId) =>
        db.Execute("UPDATE visits SET safety_review = NULL WHERE local_id = $1", visitLocalId);
}
