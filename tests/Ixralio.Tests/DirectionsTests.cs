/*
 * Checks Directions.For, which turns one prescription line into plain phrases, advice parts and a
 * morning, noon, evening and night chart in a chosen language. Any part it can't read or translate
 * is marked as English. The last test checks the embedded directions.json table: Sinhala and Tamil
 * must hold the same keys in the same order as English. Their phrases may use no Latin letters
 * except the {n} slot and ml.
 */
using System.Text.Json.Nodes;
using Ixralio.Core.Data;

namespace Ixralio.Tests;

public sealed class DirectionsTests
{
    [Fact]
    public void ALineReadsAsPlainDirectionsAndFillsTheChart()
    {
        // The trailing space on the name is ignored. b.d. reads as twice a day, "x 5/7" as five
        // days, and the advice splits at its full stop.
        var read = Directions.For(new DirectionsLine("Paracetamol ", "1 tab", "BY_MOUTH", "b.d.", "x 5/7", "After food. Avoid alcohol"), "en");

        Assert.Equal(["1 tablet", "twice a day", "for 5 days"], read.Line.Select(part => part.Text));
        Assert.Equal(["After food", "Avoid alcohol"], read.Advice.Select(part => part.Text));
        // Twice a day puts the dose in the morning and night slots and leaves noon and evening
        // null.
        Assert.Equal(("1", null, null, "1"), (read.Slots["morning"], read.Slots["noon"], read.Slots["evening"], read.Slots["night"]));
        Assert.False(read.AnyEnglish);
    }

    [Fact]
    public void APatternGivesEachSlotItsAmountAndAnInjectionItsRoute()
    {
        // The 1-0-2 pattern gives 1 to the morning, nothing at noon and 2 at night. With two slots
        // filled, it reads as twice a day.
        var read = Directions.For(new DirectionsLine("Insulin", "10 iu", "SUBCUTANEOUS", "1-0-2", "ongoing", ""), "en");

        Assert.Equal(["10 iu", "twice a day", "keep taking it", "by injection"], read.Line.Select(part => part.Text));
        Assert.Equal(("1", null, "2"), (read.Slots["morning"], read.Slots["noon"], read.Slots["night"]));
    }

    [Fact]
    public void WhatCannotBeReadIsShownAsWrittenAndMarkedEnglish()
    {
        // With si chosen, free-text timing and advice match no phrase. They pass through as
        // written and set AnyEnglish, while the dose is still read.
        var read = Directions.For(new DirectionsLine("Syrup", "2 tsp", "BY_MOUTH", "after lunch", "", "keep cool"), "si");

        Assert.Equal(("after lunch", true), (read.Often.Text, read.Often.English));
        Assert.Equal(("keep cool", true), (read.Advice.Single().Text, read.Advice.Single().English));
        Assert.False(read.Dose.English);
        Assert.True(read.AnyEnglish);
    }

    [Fact]
    public void SinhalaAndTamilSayEveryPhraseInTheirOwnWords()
    {
        using var stream = typeof(Directions).Assembly.GetManifestResourceStream("Ixralio.Core.directions.json")!;
        var text = JsonNode.Parse(stream)!["text"]!;
        // Flattens nested JSON into slash-joined key paths with their phrases, so two languages
        // can be compared key by key.
        IEnumerable<(string Key, string Phrase)> Leaves(JsonNode node, string key) => node is JsonObject block
            ? block.SelectMany(entry => Leaves(entry.Value!, key + "/" + entry.Key))
            : [(key, node.GetValue<string>())];

        foreach (var language in new[] { "si", "ta" })
        {
            Assert.Equal(Leaves(text["en"]!, "").Select(leaf => leaf.Key), Leaves(text[language]!, "").Select(leaf => leaf.Key));
            // Only the {n} slot and the ml unit may stay in Latin letters.
            Assert.All(Leaves(text[language]!, ""), leaf => Assert.DoesNotMatch("[A-Za-z]", leaf.Phrase.Replace("{n}", "").Replace("ml", "")));
        }
    }
}
