/*
 * Checks stock bookkeeping in the local store. An item's quantity is the sum of its movements,
 * each new item and movement is queued, bad input is refused with nothing saved, and deleting an
 * item that was never synced drops its queued changes.
 */
using Ixralio.Core.Data;

namespace Ixralio.Tests;

public sealed class StockTests : IDisposable
{
    private readonly Clinic clinic = new();

    public void Dispose() => clinic.Dispose();

    /// <summary>
    /// Route and price can be overridden for the refusal cases.
    /// </summary>
    private static StockDetails Amoxicillin(string route = "BY_MOUTH", decimal price = 12.50M) => new("Amoxicillin", "500 mg", route, "TABLET", price, 20);

    [Fact]
    public void StockIsTheSumOfItsMovementsAndEachIsQueued()
    {
        var item = clinic.Store.AddStockItem(Amoxicillin(), 30);
        // This leaves 30 - 12 = 18 at first; the edit below makes it 30 - 15 = 15.
        clinic.Store.AddStockMovement(item.LocalId, -12, clinic.Store.Today, "Expired");
        var expired = clinic.Store.GetStockItems().Single().Movements.Single(m => m.Note == "Expired");
        clinic.Store.UpdateStockMovement(expired.LocalId, -15, clinic.Store.Today, "Expired");

        var now = clinic.Store.GetStockItems().Single();
        // The 12.50 price is stored as 1250 cents.
        Assert.Equal((15, 1250, true), (now.Quantity, now.UnitPriceCents, now.IsLow));
        // Editing the movement changes its queued entry rather than adding a third change.
        Assert.Equal(["stock.create", "stock.movement.create"], clinic.Outbox().Select(o => o.Type));
        Assert.Equal(30, clinic.Outbox()[0].Payload["initialQuantity"]!.GetValue<int>());
        Assert.Equal(-15, clinic.Outbox()[1].Payload["quantityChange"]!.GetValue<int>());

        // The opening quantity is kept as an estimated movement, which cannot be edited.
        var opening = now.Movements.Single(m => m.Estimated);
        Assert.Throws<ArgumentException>(() => clinic.Store.UpdateStockMovement(opening.LocalId, 40, clinic.Store.Today, null));

        // An empty PIN is enough to delete this unsynced item, and its queued changes go with it.
        clinic.Store.DeleteStockItem(item.LocalId, "");
        Assert.Empty(clinic.Store.GetStockItems());
        Assert.Equal(0, clinic.Store.PendingChanges());
    }

    [Fact]
    public void BadStockDataIsRefusedAndLeavesNothing()
    {
        var item = clinic.Store.AddStockItem(Amoxicillin(), 3);
        // Refused here are an UNSPECIFIED route and a price finer than a cent.
        Assert.Throws<ArgumentException>(() => clinic.Store.AddStockItem(Amoxicillin(route: "UNSPECIFIED"), 1));
        Assert.Throws<ArgumentException>(() => clinic.Store.AddStockItem(Amoxicillin(price: 1.234M) with { Dosage = "250 mg" }, 1));
        Assert.Throws<ArgumentException>(() => clinic.Store.AddStockItem(new("amoxicillin", "500MG", "BY_MOUTH", "TABLET", 1, 0), 1));
        // Taking 4 from a stock of 3 would go below zero, and a zero change is refused too.
        Assert.Throws<ArgumentException>(() => clinic.Store.AddStockMovement(item.LocalId, -4, clinic.Store.Today, null));
        Assert.Throws<ArgumentException>(() => clinic.Store.AddStockMovement(item.LocalId, 0, clinic.Store.Today, null));

        // After all the refusals, only the first item remains, with its 3 units and one queued
        // change.
        Assert.Equal(3, Assert.Single(clinic.Store.GetStockItems()).Quantity);
        Assert.Equal(1, clinic.Store.PendingChanges());
    }
}
