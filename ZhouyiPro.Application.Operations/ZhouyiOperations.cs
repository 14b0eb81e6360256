/*
 * Turns a daily hexagram result into flat card records for social-media posts: one card for the
 * day's primary hexagram, a weekly intro with one entry per day, and a trigram card. Each builder
 * only copies fields from its inputs into a new record and shares no state, so the calls can run
 * in any order.
 */
using System.Linq;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;

namespace ZhouyiPro.Application.Operations;

/// <summary>本日の六十四卦カード。</summary>
public sealed record SnsTodayHexagramCard(
    System.DateOnly Date,
    int HexagramNo,
    string HexagramName,
    string Reading,
    string Keyword,
    bool HasChangingLine,
    string ChangingLineSummary);

/// <summary>週間イントロカード（冒頭＋曜日別キーワード）。</summary>
public sealed record SnsWeekIntroCard(
    System.DateOnly WeekStart,
    IReadOnlyList<SnsWeekIntroDayCard> Days);

/// <summary>週間の曜日別カード（1日分の卦）。</summary>
public sealed record SnsWeekIntroDayCard(
    System.DateOnly Date,
    int HexagramNo,
    string HexagramName,
    string Keyword);

/// <summary>八卦カード（本日の上卦など）。</summary>
public sealed record SnsTrigramKeywordCard(
    System.DateOnly Date,
    string TrigramName,
    string TrigramReading,
    string Element,
    string Nature);

/// <summary>
/// SNS 発信コンテンツの文案生成器。純粋関数。
/// </summary>
public static class SnsContentBuilder
{
    /// <summary>本日の六十四卦情報から SNS 向けカードを作る。</summary>
    public static SnsTodayHexagramCard BuildTodayHexagram(DailyHexagramResult daily)
    {
        ArgumentNullException.ThrowIfNull(daily);
        var p = daily.Reading.Primary;
        // HasNoChangingLine sets both the summary text and HasChangingLine, its negation, so the
        // two fields always agree. Changing lines are reduced to a count: two changing positions
        // give 変爻 2本.
        var line = daily.Reading.HasNoChangingLine
            ? "変爻なし"
            : $"変爻 {daily.Reading.ChangingLinePositions.Count}本";
        return new SnsTodayHexagramCard(
            Date: daily.Date,
            HexagramNo: p.No,
            HexagramName: p.Name,
            Reading: p.Reading,
            Keyword: p.Keyword,
            HasChangingLine: !daily.Reading.HasNoChangingLine,
            ChangingLineSummary: line);
    }

    /// <summary>週間イントロカードを作る（日付昇順に並べる）。</summary>
    public static SnsWeekIntroCard BuildWeekIntro(
        System.DateOnly weekStart,
        IReadOnlyList<(System.DateOnly Date, DailyHexagramResult Result)> days)
    {
        ArgumentNullException.ThrowIfNull(days);
        // Days are sorted by date, so callers may pass them in any order. Nothing checks that the
        // dates fall in the week of weekStart or are unique. Duplicates give repeated day cards,
        // and an empty list gives a card with no days.
        var dayCards = days
            .OrderBy(d => d.Date)
            .Select(d => new SnsWeekIntroDayCard(
                d.Date,
                d.Result.Reading.Primary.No,
                d.Result.Reading.Primary.Name,
                d.Result.Reading.Primary.Keyword))
            .ToArray();
        return new SnsWeekIntroCard(weekStart, dayCards);
    }

    /// <summary>八卦カード（本日の上卦など）。</summary>
    public static SnsTrigramKeywordCard BuildTrigramKeyword(
        DailyHexagramResult daily,
        Trigram trigram)
    {
        // The date comes from the daily result and every other field from the trigram, so the
        // caller chooses which trigram goes on the card.
        ArgumentNullException.ThrowIfNull(daily);
        ArgumentNullException.ThrowIfNull(trigram);
        return new SnsTrigramKeywordCard(
            Date: daily.Date,
            TrigramName: trigram.Name,
            TrigramReading: trigram.Reading,
            Element: trigram.Element,
            Nature: trigram.Nature);
    }
}
