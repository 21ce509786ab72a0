/*
 * Checks the sentence Greeting.Day builds for the dashboard and the opening Greeting.For picks by
 * hour. Day takes the current time, today's booked and seen counts, the next patient's name and
 * time, and tomorrow's booked count. Two fixed times on one day, one morning and one evening,
 * select the tense and which clauses appear.
 */
using Ixralio.Windows.Services;

namespace Ixralio.Tests;

/// <summary>The dashboard's greeting and its line on how the day stands.</summary>
public sealed class DashboardTests
{
    /// <summary>
    /// Same day, 09:00 and 19:00, so only the hour differs between the cases.
    /// </summary>
    private static readonly DateTime Morning = new(2026, 3, 5, 9, 0, 0);
    private static readonly DateTime Evening = new(2026, 3, 5, 19, 0, 0);

    [Fact]
    public void TheDayLineSaysHowManyAreSeenAndWhoIsNext()
    {
        // With patients already seen, the line gives the count and the next time. With none seen,
        // it names the first patient without a time. A count of 1 takes the singular noun.
        Assert.Equal("2 of 5 seen so far. Next is Ann Silva at 10:30 AM.", Greeting.Day(Morning, 5, 2, "Ann Silva", "10:30 AM", 0));
        Assert.Equal("3 appointments today, starting with Ann Silva.", Greeting.Day(Morning, 3, 0, "Ann Silva", "", 0));
        Assert.Equal("1 appointment today.", Greeting.Day(Morning, 1, 0, null, "", 0));
    }

    [Fact]
    public void AFinishedOrEmptyDayPointsToTomorrow()
    {
        // Once seen equals booked, the line turns to tomorrow. When tomorrow has 0 that clause is
        // dropped, and a single patient is written as "one".
        Assert.Equal("All 4 of today's patients have been seen. Tomorrow has 2 appointments booked.", Greeting.Day(Evening, 4, 4, null, "", 2));
        Assert.Equal("Today's one patient has been seen.", Greeting.Day(Evening, 1, 1, null, "", 0));
        // With nothing booked, the morning says walk-ins only, while the evening line is in the
        // past tense.
        Assert.Equal("Nothing is booked for today, so it is walk-ins only. Tomorrow has 1 appointment booked.", Greeting.Day(Morning, 0, 0, null, "", 1));
        Assert.Equal("Nothing was booked for today.", Greeting.Day(Evening, 0, 0, null, "", 0));
    }

    [Fact]
    public void TheGreetingFollowsThePartOfTheDay()
    {
        // For chooses among several openings, so each assertion accepts any one of its set. 02:00
        // falls in the late-night set.
        Assert.Contains(Greeting.For(Morning), new[] { "Good morning, ", "Morning, ", "Welcome back, " });
        Assert.Contains(Greeting.For(Evening), new[] { "Good evening, ", "Welcome back, ", "Evening, " });
        Assert.Contains(Greeting.For(new DateTime(2026, 3, 5, 2, 0, 0)), new[] { "Working late, ", "Still at it, ", "Welcome back, " });
    }
}
