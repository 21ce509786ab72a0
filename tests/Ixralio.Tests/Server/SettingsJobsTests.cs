/*
 * Exercises the staff, AI and stock-deletion server calls and the getting-started flag through a
 * PC linked with Linked.OpenAsync. Where sync matters, a second PC is opened on the same email to
 * check what the server carried across. PIN "1234" is accepted throughout and "0000" is refused as
 * wrong.
 */
using Ixralio.Core.Data;
using Ixralio.Core.Sync;

namespace Ixralio.Tests.Server;

/// <summary>Staff, AI credits, getting started and stock deletion, called as the Settings, Stockpile and
/// Getting Started pages call them, against the running stand-in server.</summary>
public class SettingsJobsTests
{
    [Fact]
    public async Task Staff_are_added_linked_given_permissions_and_removed_with_the_deletion_pin()
    {
        using var desk = await Linked.OpenAsync();
        var staff = new StaffApi(Linked.Server, desk.Link.Token);

        // The new account starts with no staff, so the Single after the add shows the add returns
        // the whole list holding just the new member.
        Assert.Empty((await staff.ListAsync("1234")).Staff);
        var added = Assert.Single((await staff.AddAsync("1234", "Kamala", true, false, null)).Staff);
        Assert.Equal(("Kamala", true, false), (added.Name, added.CanAddPatients, added.CanBookAppointments));

        // The new link lasts 15 minutes and marks the member as waiting, which the staff list
        // returned with it already reports.
        var linked = await staff.NewLinkAsync("1234", added.Id);
        Assert.Equal(("Kamala", 15), (linked.Link.StaffName, linked.Link.Minutes));
        Assert.True(Assert.Single(linked.Staff).LinkWaiting);
        // Passing true for both flips CanBookAppointments from the false it was created with.
        Assert.True(Assert.Single((await staff.SetPermissionsAsync("1234", added.Id, true, true, null)).Staff).CanBookAppointments);
        // Removal also returns the updated list, which is empty again.
        Assert.Empty((await staff.RemoveAsync("1234", added.Id)).Staff);
    }

    [Fact]
    public async Task A_wrong_pin_is_a_pin_problem_and_changes_nothing()
    {
        using var desk = await Linked.OpenAsync();
        var staff = new StaffApi(Linked.Server, desk.Link.Token);

        // A refused add throws StaffProblem rather than returning a list.
        var refused = await Assert.ThrowsAsync<StaffProblem>(() => staff.AddAsync("0000", "Kamala", true, true, null));

        // Only WrongPin is set, so a caller can tell a PIN error from being offline or from an
        // unsupported server.
        Assert.Equal((true, false, false), (refused.WrongPin, refused.Offline, refused.Unsupported));
        // Listing with the right PIN afterwards shows the refused add stored nothing.
        Assert.Empty((await staff.ListAsync("1234")).Staff);
    }

    [Fact]
    public async Task Ai_credits_and_what_is_waiting_are_read_and_switched_off_ai_says_so()
    {
        using var desk = await Linked.OpenAsync();
        var ai = new AiApi(Linked.Server, desk.Link.Token);
        // Available reads back as daily plus extra, 5 + 40 = 45, while LeftToday is just the daily
        // 5.
        await Linked.Control("/stub/account", new { email = desk.Email, dailyCredits = 5, extraCredits = 40 });

        var status = await ai.GetStatusAsync();
        Assert.True(status.Enabled);
        Assert.Equal((5, 45, false), (status.Credits.LeftToday, status.Credits.Available, status.Credits.Unlimited));
        // A fresh account has no messages or reports waiting.
        Assert.Equal((0, 0), ((await ai.GetAttentionAsync()).Messages, (await ai.GetAttentionAsync()).Reports));

        // Switching AI off on the account shows on the next status read, with no relinking.
        await Linked.Control("/stub/account", new { email = desk.Email, aiEnabled = false });
        Assert.False((await ai.GetStatusAsync()).Enabled);
    }

    [Fact]
    public async Task Getting_started_is_offered_until_its_setup_is_saved_and_then_on_no_other_pc()
    {
        using var desk = await Linked.OpenAsync();
        // Even after a first sync, a new account still needs getting started.
        await desk.Sync.SyncAsync();
        Assert.True(desk.Clinic.Store.NeedsGettingStarted());
        var settings = desk.Clinic.Store.GetSettings() with { PractitionerName = "Dr Perera", PractitionerRole = "GP", ClinicName = "Lake Clinic" };

        // Settings' own save leaves the offer standing; only the Getting Started save ends it.
        desk.Clinic.Store.UpdateSettings(settings, gettingStarted: false);
        Assert.True(desk.Clinic.Store.NeedsGettingStarted());
        // The positional true is the gettingStarted flag, which clears the offer.
        desk.Clinic.Store.UpdateSettings(settings, true);
        Assert.False(desk.Clinic.Store.NeedsGettingStarted());
        await desk.Sync.SyncAsync();

        // A second PC on the same email pulls both the saved settings and the finished
        // getting-started state.
        using var counter = await Linked.OpenAsync(desk.Email);
        await counter.Sync.SyncAsync();
        Assert.False(counter.Clinic.Store.NeedsGettingStarted());
        Assert.Equal("Lake Clinic", counter.Clinic.Store.GetSettings().ClinicName);
    }

    [Fact]
    public async Task A_medicine_is_deleted_on_the_site_only_with_the_right_pin()
    {
        using var desk = await Linked.OpenAsync();
        var store = desk.Clinic.Store;
        var wrong = store.AddStockItem(new StockDetails("Paracetamol", "500 mg", "BY_MOUTH", "TABLET", 2.5m, 10), 100);
        var right = store.AddStockItem(new StockDetails("Cetirizine", "10 mg", "BY_MOUTH", "TABLET", 4m, 10), 30);
        // Both items are synced first, so the deletions below reach the server as deletes of
        // records it already holds.
        await desk.Sync.SyncAsync();

        // Neither local delete throws; the PIN is only judged when the sync sends them.
        store.DeleteStockItem(wrong.LocalId, "0000");
        store.DeleteStockItem(right.LocalId, "1234");
        var report = await desk.Sync.SyncAsync();

        // Only the wrong-PIN deletion comes back as a problem, and its message names the PIN.
        Assert.Equal(1, report.NewProblems);
        Assert.Contains("PIN", Assert.Single(store.GetProblems()).Message);
        using var counter = await Linked.OpenAsync(desk.Email);
        await counter.Sync.SyncAsync();
        // The second PC still sees Paracetamol but not Cetirizine, so the server applied only the
        // right-PIN deletion.
        Assert.Equal(["Paracetamol"], counter.Clinic.Store.GetStockItems().Select(item => item.Medication));
    }
}
