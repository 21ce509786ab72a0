/*
 * Checks the local store's settings, stockpile switch and prescription setup. Values are
 * validated, trimmed or clamped before saving, and repeated saves leave a single queued outbox
 * change that holds the latest values.
 */
using Ixralio.Core.Data;

namespace Ixralio.Tests;

/// <summary>
/// Each test gets its own Clinic, which is disposed after the test.
/// </summary>
public sealed class SettingsTests : IDisposable
{
    private readonly Clinic clinic = new();

    public void Dispose() => clinic.Dispose();

    [Fact]
    public void SettingsAreSavedTrimmedAndQueuedAsOneChange()
    {
        // The spaces around the name are trimmed, and the empty phone and address are saved as
        // null.
        var changed = new ClinicSettings(" Lake Clinic ", "", "desk@lake.lk", "", "Dr Perera", "GP", "LKR");
        clinic.Store.UpdateSettings(changed);
        // The second save replaces the first queued change, so the outbox holds one
        // settings.update carrying the new phone.
        clinic.Store.UpdateSettings(changed with { ClinicPhone = "011 222 3333" });

        var saved = clinic.Store.GetSettings();
        Assert.Equal(("Lake Clinic", "011 222 3333", null, true), (saved.ClinicName, saved.ClinicPhone, saved.ClinicAddress, saved.Pending));
        var (type, _, payload) = Assert.Single(clinic.Outbox());
        Assert.Equal("settings.update", type);
        Assert.Equal("011 222 3333", payload["clinicPhone"]!.GetValue<string>());

        // An unknown currency code is refused.
        Assert.Throws<ArgumentException>(() => clinic.Store.UpdateSettings(changed with { CurrencyCode = "XYZ" }));
        // The getting-started save refuses "My Clinic" as a name, and neither refusal changes the
        // stored name.
        Assert.Throws<ArgumentException>(() => clinic.Store.UpdateSettings(changed with { ClinicName = "My Clinic" }, gettingStarted: true));
        Assert.Equal("Lake Clinic", clinic.Store.GetSettings().ClinicName);
    }

    [Fact]
    public void StockpileSwitchKeepsOnlyTheLatestQueued()
    {
        // Switching on and then off leaves one queued settings.stockpile change with enabled
        // false.
        clinic.Store.SetStockpileEnabled(true);
        clinic.Store.SetStockpileEnabled(false);
        Assert.False(clinic.Store.GetSettings().StockpileEnabled);
        var (type, _, payload) = Assert.Single(clinic.Outbox());
        Assert.Equal(("settings.stockpile", false), (type, payload["enabled"]!.GetValue<bool>()));
    }

    [Fact]
    public void PrescriptionSetupClampsMarginsAndKeepsTheHeaderUnlessGiven()
    {
        Assert.Equal(PrescriptionSetup.Default, clinic.Store.GetPrescriptionSetup());
        // Top margin 2 is raised to 5 and right margin 50 is lowered to 40, so margins are held
        // between 5 and 40 mm.
        clinic.Store.SavePrescriptionSetup("A5", 2, 50, 20, 20, "<p>Lake</p>", "head.docx");
        var first = clinic.Store.GetPrescriptionSetup();
        Assert.Equal(("A5", 5, 40, true), (first.Paper, first.MarginTopMm, first.MarginRightMm, first.Pending));

        // The unknown paper "B7" falls back to A4, and a null header keeps the saved header and
        // source file.
        clinic.Store.SavePrescriptionSetup("B7", 10, 10, 10, 10, null);
        var second = clinic.Store.GetPrescriptionSetup();
        Assert.Equal(("A4", 10, "<p>Lake</p>", "head.docx"), (second.Paper, second.MarginTopMm, second.HeaderHtml, second.SourceFileName));
        // One template.update is queued, and it carries the kept header.
        var (type, _, payload) = Assert.Single(clinic.Outbox());
        Assert.Equal(("template.update", "<p>Lake</p>"), (type, payload["headerHtml"]!.GetValue<string>()));

        // An empty header clears the source file name, even when a name is given.
        clinic.Store.SavePrescriptionSetup("A4", 15, 15, 15, 15, "", "gone.docx");
        Assert.Null(clinic.Store.GetPrescriptionSetup().SourceFileName);
    }
}
