/*
 * Tests the follow-up detector and the prep-sheet builder on fixed dates. The detector produces
 * birthday and monthly-hexagram-change events within a window of months and returns them sorted by
 * date. The prep-sheet builder uses the customer match, the last session and a note, or produces a
 * note-only sheet when no customer matched.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Core.Services;

namespace ZhouyiPro.Tests.Operations;

public class FollowUpTests
{
    private readonly ZhouyiEngine _engine = TestReadings.Engine;

    [Fact]
    public void DetectsTheNextBirthdayAndMonthlyChangesInTheWindow()
    {
        var today = new DateOnly(2026, 3, 10);
        // The birthday is 2 April 1990, today is 10 March 2026, and the window is six months long.
        var events = ZhouyiFollowUpDetector.Detect(_engine, "C001", "サンプル 花子", new DateOnly(1990, 4, 2), today, months: 6);

        var birthday = Assert.Single(events, e => e.Kind == ZhouyiFollowUpKinds.Birthday);
        // 2026 - 1990 gives the title "36歳の誕生日".
        Assert.Equal((new DateOnly(2026, 4, 2), "36歳の誕生日"), (birthday.Date, birthday.Title));
        var changes = events.Where(e => e.Kind == ZhouyiFollowUpKinds.MonthlyHexagramChange).ToList();
        // Monthly changes are dated on the first of a month, from 1 March to 1 June.
        Assert.All(changes, e => Assert.InRange(e.Date, new DateOnly(2026, 3, 1), new DateOnly(2026, 6, 1)));
        Assert.Equal(events.OrderBy(e => e.Date), events);

        // Each reported month's hexagram differs from the month before it.
        var monthly = ZhouyiFollowUpDetector.DetectMonthlyChanges(_engine, "C001", "サンプル 花子", new DateOnly(2026, 1, 1), new DateOnly(2026, 12, 31));
        Assert.NotEmpty(monthly);
        // Compares fixed-offset slices of the title and the detail.
        Assert.All(monthly, e => Assert.NotEqual(e.Title[3..^6], e.Detail[3..^4]));

        // An end date before the start date gives no events.
        Assert.Empty(ZhouyiFollowUpDetector.DetectMonthlyChanges(_engine, "C001", "x", new DateOnly(2026, 5, 1), new DateOnly(2026, 4, 1)));
        // A birthday falling today is next year's.
        Assert.DoesNotContain(ZhouyiFollowUpDetector.Detect(_engine, "C001", "x", new DateOnly(1990, 3, 10), today, 3), e => e.Kind == ZhouyiFollowUpKinds.Birthday);
    }

    [Fact]
    public void PrepSheetForMatchedAndUnmatchedAppointments()
    {
        var day = new DateOnly(2026, 6, 15);
        var appointment = new AppointmentDto("A1", "サンプル 花子", new DateTimeOffset(2026, 6, 15, 14, 0, 0, TimeSpan.FromHours(9)), 5000, "仕事・転職", "予約", "初回");
        var session = new ReadingSessionDto("S1", "C001", new DateTimeOffset(2026, 5, 1, 10, 0, 0, TimeSpan.Zero), "STANDARD_COIN", "恋愛・結婚", "サンプル 花子", "", "", "本文", "{}");

        // A matched customer with a previous session and a 300-character note; the final false
        // means the match is not ambiguous.
        var matched = PrepSheetContentBuilder.Build(_engine, appointment, new("C001", "サンプル 花子"), day, session, new string('メ', 300), false);
        Assert.NotNull(matched.Reading);
        // The reading is seeded for that customer's month of the prep day, June 2026.
        Assert.Equal(ZhouyiSeedFactory.ForMonthly("C001", 2026, 6), matched.Reading.Cast.Seed);
        Assert.EndsWith("恋愛・結婚", matched.LastSessionSummary);
        // The 300-character note is cut to 221 characters.
        Assert.Equal(221, matched.LastFeeling!.Length);
        Assert.True(matched.UpcomingMonthlyEvents.Count <= 3);

        var unmatched = PrepSheetContentBuilder.Build(_engine, appointment, null, day, null, null, isAmbiguousMatch: true);
        Assert.Null(unmatched.Reading);
        Assert.Contains("同姓同名", unmatched.CustomerNote);
        // With no customer and no ambiguity flag, there is no customer note.
        Assert.Null(PrepSheetContentBuilder.Build(_engine, appointment, null, day, null, null).CustomerNote);
    }
}
