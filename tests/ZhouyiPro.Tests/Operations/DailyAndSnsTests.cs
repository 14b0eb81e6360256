/*
 * Checks that the daily hexagram depends only on the date, and that SNS content built from it
 * matches the reading. It also checks the week-intro order, the first trigram's fields and the
 * card file-name pattern.
 */
using ZhouyiPro.Application.Operations;

namespace ZhouyiPro.Tests.Operations;

public class DailyAndSnsTests
{
    [Fact]
    public void DailyHexagramDependsOnTheDateAlone()
    {
        var date = new DateOnly(2026, 6, 14);
        var first = DailyHexagramService.Compute(TestReadings.Engine, date);
        var again = DailyHexagramService.Compute(TestReadings.Engine, date);

        // Computing the same date twice gives the same seed and the same cast signature.
        Assert.Equal((first.Seed, first.Reading.CastSignatureValue), (again.Seed, again.Reading.CastSignatureValue));
        Assert.Equal(date, first.Date);
        var week = Enumerable.Range(0, 7).Select(i => DailyHexagramService.Compute(TestReadings.Engine, date.AddDays(i)).Seed);
        // Seven consecutive dates give seven distinct seeds.
        Assert.Equal(7, week.Distinct().Count());
    }

    [Fact]
    public void SnsCardsAndFileNames()
    {
        var date = new DateOnly(2026, 6, 14);
        var daily = DailyHexagramService.Compute(TestReadings.Engine, date);

        var today = SnsContentBuilder.BuildTodayHexagram(daily);
        Assert.Equal((daily.Reading.Primary.No, daily.Reading.Primary.Keyword), (today.HexagramNo, today.Keyword));
        Assert.Equal(daily.Reading.HasNoChangingLine ? "変爻なし" : $"変爻 {daily.Reading.ChangingLinePositions.Count}本", today.ChangingLineSummary);

        // The days are passed in reverse order; the week intro must list them in ascending date
        // order.
        var days = Enumerable.Range(0, 7).Reverse().Select(i => (date.AddDays(i), DailyHexagramService.Compute(TestReadings.Engine, date.AddDays(i)))).ToList();
        var week = SnsContentBuilder.BuildWeekIntro(date, days);
        Assert.Equal(Enumerable.Range(0, 7).Select(i => date.AddDays(i)), week.Days.Select(d => d.Date));

        // Index 0 of the embedded trigram list is 乾.
        var trigram = SnsContentBuilder.BuildTrigramKeyword(daily, new ZhouyiPro.Core.Services.EmbeddedHexagramMasterProvider().GetTrigrams()[0]);
        Assert.Equal((date, "乾", "けん", "健"), (trigram.Date, trigram.TrigramName, trigram.TrigramReading, trigram.Nature));

        // The names follow sns_{template}_{yyyyMMdd}_{size}_{theme}.png.
        Assert.Equal("sns_week-intro_20260614_portrait_navy.png",
            SnsCardFileNaming.BuildFileName(SnsCardTemplateKind.WeekIntro, date, SnsCardSizeKind.Portrait, SnsCardColorThemeKind.Navy));
        Assert.Equal("sns_advanced_20260614_square_white.png",
            SnsCardFileNaming.BuildFileName(SnsCardTemplateKind.Advanced, date, SnsCardSizeKind.Square, SnsCardColorThemeKind.White));
    }
}
