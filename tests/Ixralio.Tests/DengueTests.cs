/*
 * Checks that Dengue.OnsetFromText finds the fever's start from words written next to it, and that
 * FeverDay counts the onset day as day one.
 */
using Ixralio.Core.Data;

namespace Ixralio.Tests;

public sealed class DengueTests
{
    private static readonly DateOnly Today = new(2026, 3, 10);

    [Theory]
    [InlineData("viral fever for 3 days", 3)]
    [InlineData("A 40 year old, 5/7 fever with myalgia", 5)]
    [InlineData("febrile since yesterday", 2)]
    [InlineData("fever started today", 1)]
    public void TheOnsetIsCountedFromWhatIsWrittenNextToTheFever(string note, int feverDay)
    {
        var onset = Dengue.OnsetFromText(note, Today);
        Assert.NotNull(onset);
        // For example, "for 3 days" puts the onset two days before today. Today is then fever day
        // 3, and two days later is day 5.
        Assert.Equal(feverDay, Dengue.FeverDay(onset.Value, Today));
        Assert.Equal(feverDay + 2, Dengue.FeverDay(onset.Value, Today.AddDays(2)));
    }

    [Theory]
    [InlineData("fever for 15 days")]
    [InlineData("cough for 3 days")]
    public void NoOnsetWhenNothingIsSaidOrItIsTooFarBack(string note) =>
        Assert.Null(Dengue.OnsetFromText(note, Today));
}
