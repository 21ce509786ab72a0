/*
 * Calls the pages' static helpers directly: stock levels against a warning threshold, filter
 * matches, the Monday a week starts on, and sums past int.
 */
using Ixralio.Core.Data;
using Ixralio.Windows.Pages;

namespace Ixralio.Tests;

/// <summary>The stockpile's levels and filters, and where the earnings page's three-month range starts, and what a chart column adds up.</summary>
public sealed class StockAndEarningsPageTests
{
    private static StockItem Item(int quantity, int warnAt) =>
        new() { LocalId = "s1", Medication = "Paracetamol", Quantity = quantity, LowStockThreshold = warnAt };

    /// <summary>
    /// Zero or less is out, and anything up to and including the threshold is low; a threshold of 0
    /// makes any positive stock ok.
    /// </summary>
    [Theory]
    [InlineData(0, 10, "out")]
    [InlineData(-2, 10, "out")]
    [InlineData(10, 10, "low")]
    [InlineData(1, 10, "low")]
    [InlineData(11, 10, "ok")]
    [InlineData(1, 0, "ok")]
    public void AMedicineIsOutLowOrOkAgainstItsWarningLevel(int quantity, int warnAt, string level) =>
        Assert.Equal(level, StockpilePage.Level(Item(quantity, warnAt)));

    [Fact]
    public void RestockTakesLowAndOutAndAllTakesEverything()
    {
        // One item at each level: out, low and ok.
        StockItem[] items = [Item(0, 5), Item(3, 5), Item(50, 5)];

        Assert.Equal([true, true, false], items.Select(item => StockpilePage.Matches(item, "restock")));
        Assert.Equal([true, true, true], items.Select(item => StockpilePage.Matches(item, "all")));
        Assert.Equal([false, true, false], items.Select(item => StockpilePage.Matches(item, "low")));
    }

    /// <summary>
    /// A Sunday goes back six days, a Wednesday two, and a Monday stays.
    /// </summary>
    [Theory]
    [InlineData("2026-03-08", "2026-03-02")]
    [InlineData("2026-03-02", "2026-03-02")]
    [InlineData("2026-03-04", "2026-03-02")]
    public void ThreeMonthColumnsAreWeeksStartingOnMonday(string day, string monday) =>
        Assert.Equal(DateOnly.Parse(monday), EarningsPage.WeekStart(DateOnly.Parse(day)));

    [Fact]
    public void AYearColumnAddsFeesPastTheIntRange()
    {
        // Each fee fits in an int, but two visits add to 4,000,000,000 and 5,000,000,000, past
        // int.MaxValue, so the bucket must sum as long.
        var visit = new EarningVisit("v", "p", "Nimal", "Fever", "2026-03-02", 2_000_000_000, 500_000_000, false, false);

        var year = new EarningsPage.Bucket("2026", "2026", [visit, visit]);

        Assert.Equal(4_000_000_000L, year.Session);
        Assert.Equal(5_000_000_000L, year.Total);
    }
}
