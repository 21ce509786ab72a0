/*
 * Checks the plain texts ClinicLetters builds: sick-leave and fitness certificates from their
 * separate facts, and a referral letter laid out from a ReferralFacts record.
 */
using Ixralio.Core.Data;

namespace Ixralio.Tests;

public sealed class LettersTests
{
    private static readonly DateOnly June10 = new(2026, 6, 10);

    [Fact]
    public void CertificatesCountTheDaysOffInclusively()
    {
        // Three days off run inclusively from the start day to two days later. The padded " work "
        // comes out trimmed.
        var sick = ClinicLetters.SickLeaveText("Jane Doe", 34, June10, "Viral fever.", June10, 3, " work ", "");
        Assert.Equal("I certify that I examined Jane Doe, aged 34 years, on 10 June 2026.\n\n"
            + "In my opinion Jane Doe is unfit for work for 3 days, from 10 June 2026 to 12 June 2026 inclusive, because of Viral fever.", sick);
        // A blank reason reads as medical grounds, and a single day is worded with "on" rather
        // than a range.
        Assert.Contains("for 1 day, on 10 June 2026, on medical grounds.", ClinicLetters.SickLeaveText("Jane Doe", null, June10, " ", June10, 1, "school", ""));
        // Zero days off is refused.
        Assert.Throws<ArgumentException>(() => ClinicLetters.SickLeaveText("Jane Doe", 34, June10, "", June10, 0, "work", ""));

        Assert.EndsWith("is fit to resume sports from 1 July 2026.\n\nNo contact sports.",
            ClinicLetters.FitnessText("Jane Doe", 1, June10, new DateOnly(2026, 7, 1), "sports", "No contact sports."));
    }

    [Fact]
    public void AReferralPutsTheAddresseeAndTheLastVisitFromTheRecord()
    {
        var text = ClinicLetters.ReferralText(new ClinicLetters.ReferralFacts
        {
            Name = "Jane Doe", Age = 34, Gender = "Female", PatientNumber = "P-12", To = "Dr A Fernando, Cardiology",
            Reason = "Palpitations.", Allergies = ["Penicillin", " "], AllergicToUnknown = true,
            LastVisit = June10, LastDiagnosis = "Sinus tachycardia.", LastPrescription = ["Propranolol 10 mg", ""],
        });

        // The To text is split at its comma onto separate lines, and the salutation uses the part
        // before the comma.
        Assert.StartsWith("Dr A Fernando\nCardiology\n\nDear Dr A Fernando,\n\nRe: Jane Doe, 34 years, female, patient number P-12\n\n", text);
        // Blank allergy and prescription entries are dropped. AllergicToUnknown adds its own
        // phrase after the named allergies, and with no regular medicines given the letter says
        // none recorded.
        Assert.Contains("Allergies: Penicillin; a medicine the patient can't name.\nRegular medicines: none recorded.", text);
        Assert.Contains("Last seen on 10 June 2026: Sinus tachycardia.\nPrescribed then: Propranolol 10 mg.", text);
        // With no addressee, the letter opens with a generic salutation.
        Assert.StartsWith("Dear Colleague,", ClinicLetters.ReferralText(new ClinicLetters.ReferralFacts { Name = "Jane Doe" }));
    }
}
