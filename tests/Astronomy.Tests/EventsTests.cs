/*
 * Checks the 2026 events for Stockholm against published times of equinoxes, a solstice, moon
 * phases, eclipses and planet oppositions. The whole year is computed once into a static list that
 * every test reads. Near picks the event with a given title prefix whose time is closest to a
 * published UTC time. It fails unless that event lies within an hour of the published time.
 */
using Astronomy.Astro;

namespace Astronomy.Tests;

public class EventsTests
{
    private static readonly List<AstroEvent> Year2026 = AstroEvents.Compute(
        new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        Cities.Find("Stockholm"));

    private static AstroEvent Near(string title, int month, int day, int hour, int minute)
    {
        var when = new DateTime(2026, month, day, hour, minute, 0, DateTimeKind.Utc);
        var e = Year2026.Where(e => e.Title.StartsWith(title)).MinBy(e => Math.Abs((e.Utc - when).TotalHours));
        // When no title matches, the test stops here or at the next check rather than failing
        // later on.
        Assert.NotNull(e);
        Assert.True(Math.Abs((e.Utc - when).TotalHours) < 1, $"{title}: {e.Utc:u}, published {when:u}");
        return e;
    }

    [Fact]
    public void SeasonsMoonPhasesAndEclipsesFallOnTheirPublishedDates()
    {
        Near("Vårdagjämning", 3, 20, 14, 46);
        Near("Sommarsolstånd", 6, 21, 8, 24);
        Near("Höstdagjämning", 9, 23, 0, 5);
        Near("Fullmåne", 1, 3, 10, 3);
        Near("Nymåne", 1, 18, 19, 52);
        Assert.Equal(EventCategory.Eclipse, Near("Månförmörkelse", 3, 3, 11, 33).Category);
        var solar = Near("Solförmörkelse", 8, 12, 17, 46);
        Assert.StartsWith("Syns från Stockholm", solar.Visibility);
        // 2026 has 13 full moons, one more than its months, so none may be dropped or doubled.
        Assert.Equal(13, Year2026.Count(e => e.Title.StartsWith("Fullmåne")));
        // Comparing the list with a time-sorted copy of itself requires Compute to return the
        // events in order.
        Assert.Equal(Year2026.OrderBy(e => e.Utc), Year2026);
    }

    [Fact]
    public void OuterPlanetsReachOppositionOnTheirPublishedDays()
    {
        foreach (var (planet, month, day) in new[] { ("Jupiter", 1, 10), ("Neptunus", 9, 26), ("Saturnus", 10, 4), ("Uranus", 11, 25) })
        {
            var e = Year2026.Single(e => e.Title == planet + " i opposition");
            // The window runs from midnight of the day before to midnight of the day after, two
            // days that end with the published day.
            Assert.InRange(e.Utc, new DateTime(2026, month, day - 1), new DateTime(2026, month, day + 1));
        }
    }

    [Fact]
    public void AnEclipseNotVisibleFromTheCityIsSaidSo()
    {
        // The total solar eclipse of 2026-02-17 is seen only from Antarctica.
        Assert.StartsWith("Syns inte", Near("Solförmörkelse", 2, 17, 12, 12).Visibility);
    }
}
