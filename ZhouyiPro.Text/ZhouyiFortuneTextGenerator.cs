/*
 * Produces annual, monthly and daily fortune texts from a cast reading, each built by appending
 * shared sections to a StringBuilder and trimming the trailing newline. Annual and monthly texts
 * add a seasonal chapter from the supplied monthly hexagram. When PremiumReadingLibrary.Enabled is
 * true, they also add premium deep dives labelled annual or monthly; the daily text gets neither.
 * The monthly text also summarizes earlier monthly readings, comparing months by the primary
 * hexagram's fortune score.
 */
using System.Linq;
using System.Text;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;
using ZhouyiPro.Text.Library;

namespace ZhouyiPro.Text;

public sealed class ZhouyiFortuneTextGenerator : IZhouyiFortuneTextGenerator
{
    private readonly IHexagramMasterProvider _master;

    public ZhouyiFortuneTextGenerator(IHexagramMasterProvider master)
    {
        ArgumentNullException.ThrowIfNull(master);
        _master = master;
    }

    public ZhouyiFortuneTextGenerator()
        : this(new EmbeddedHexagramMasterProvider())
    {
    }

    public string GenerateAnnual(HexagramReading reading, int year, MonthlyHexagram seasonalContext)
    {
        ArgumentNullException.ThrowIfNull(reading);
        ArgumentNullException.ThrowIfNull(seasonalContext);

        var sb = new StringBuilder();
        sb.AppendLine($"【{year}年の年運（年筮）】");
        AppendCastHexagram(sb, reading, $"{year}年の年筮で立てた本卦");
        AppendSeasonalContext(sb, seasonalContext, $"{year}年");

        if (PremiumReadingLibrary.Enabled)
        {
            PremiumDeepDiveAppender.AppendShousokuDeepDive(sb, seasonalContext);
            PremiumDeepDiveAppender.AppendNenUnKatsuyouDeepDive(sb, "annual", seasonalContext);
        }

        AppendFocus(sb, reading);

        sb.AppendLine("【今年のテーマ別ヒント】");
        sb.AppendLine(ReadingMaster.ThemeFraming("総合"));
        // Theme hints are fixed to the overall theme. Resolved category text is used first,
        // otherwise text synthesized from the primary hexagram.
        sb.AppendLine(ReadingMaster.ResolveCategoryText(_master, reading.Primary.No, "総合") ?? ReadingMaster.SynthesizeThemeText(reading.Primary, "総合"));
        sb.AppendLine();

        AppendAdvice(sb, reading);
        AppendClosing(sb, "年運は1年間を通じた大きな流れの目安です。月運・日運とあわせてご覧いただくと、より具体的な行動の参考になります。");
        return sb.ToString().TrimEnd();
    }

    public string GenerateMonthly(
        HexagramReading reading,
        int year,
        int month,
        MonthlyHexagram seasonalContext,
        IReadOnlyList<MonthlyFortunePoint> yearOverview)
    {
        ArgumentNullException.ThrowIfNull(reading);
        ArgumentNullException.ThrowIfNull(seasonalContext);
        // A null overview is treated as empty, which makes the trend section print its
        // not-enough-data message.
        yearOverview ??= Array.Empty<MonthlyFortunePoint>();

        var sb = new StringBuilder();
        sb.AppendLine($"【{year}年{month}月の月運（月筮）】");
        AppendCastHexagram(sb, reading, $"{month}月の月筮で立てた本卦");
        AppendSeasonalContext(sb, seasonalContext, $"{month}月");

        if (PremiumReadingLibrary.Enabled)
        {
            PremiumDeepDiveAppender.AppendShousokuDeepDive(sb, seasonalContext);
            PremiumDeepDiveAppender.AppendNenUnKatsuyouDeepDive(sb, "monthly", seasonalContext);
        }

        AppendFocus(sb, reading);
        sb.AppendLine("【年間の推移】");
        sb.AppendLine(BuildYearTrendNarrative(yearOverview));
        sb.AppendLine();

        AppendAdvice(sb, reading);
        AppendClosing(sb, "月運は該当月を代表する一卦であり、月の途中で状況が変わることもあります。気になる変化があれば、日運や個別鑑定で改めて立筮することをおすすめします。");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The daily text has no seasonal chapter, premium sections or theme text; its hint is only the
    /// primary hexagram's advice.
    /// </summary>
    public string GenerateDaily(HexagramReading reading, DateOnly date)
    {
        ArgumentNullException.ThrowIfNull(reading);

        var sb = new StringBuilder();
        sb.AppendLine($"【{date:yyyy年M月d日}の一卦（日運）】");
        AppendCastHexagram(sb, reading, "今日の一卦");
        AppendFocus(sb, reading);

        sb.AppendLine("【今日のヒント】");
        sb.AppendLine(reading.Primary.Advice);
        sb.AppendLine();

        AppendClosing(sb, "日運は一日ごとに立て直す短い目安です。数日〜1ヶ月単位の判断には、月運・年運もあわせてご覧ください。");
        return sb.ToString().TrimEnd();
    }

    private static void AppendCastHexagram(StringBuilder sb, HexagramReading reading, string label)
    {
        var primary = reading.Primary;
        sb.AppendLine($"{label}は、第{primary.No}卦「{primary.Name}（{primary.Reading}）」／{primary.Keyword}。");
        sb.AppendLine(ReadingMaster.HexagramStatementBody(primary));
        sb.AppendLine(ReadingMaster.FortuneScoreNote(primary));
        sb.AppendLine();
    }

    /// <summary>
    /// Follows the same trend rule as the complete report: index 5 or lower reads as rising yang,
    /// higher as rising yin. The meaning line is added only when the provider returns non-blank
    /// text.
    /// </summary>
    private void AppendSeasonalContext(StringBuilder sb, MonthlyHexagram seasonal, string periodLabel)
    {
        sb.AppendLine("【季節の文脈（十二消息卦）】");
        var trend = seasonal.SequenceIndex <= 5 ? "陽気が増していく" : "陰気が増していく";
        sb.AppendLine($"{periodLabel}は節気でいう「{seasonal.SolarTerm}」の頃にあたり、十二消息卦では" +
                      $"第{seasonal.HexagramNo}卦「{seasonal.HexagramName}」（陽爻{seasonal.YangLineCount}、月建は{seasonal.EarthlyBranch}）" +
                      $"の時期です。一年の流れの中では{trend}局面にあたります。");

        var meaning = _master.FindMonthlyHexagramMeaning(seasonal.SequenceIndex);
        if (!string.IsNullOrWhiteSpace(meaning))
        {
            sb.AppendLine(meaning);
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Turns the resolved focus material into bullet lines. Newlines in line text become spaces so
    /// each line text fits on a single bullet, and missing line data prints a not-found message.
    /// </summary>
    private void AppendFocus(StringBuilder sb, HexagramReading reading)
    {
        var material = FocusResolver.Resolve(reading, _master);
        sb.AppendLine("【変爻と焦点】");
        sb.AppendLine(material.RuleNote);
        foreach (var s in material.Statements)
        {
            sb.AppendLine($"・{s.RoleLabel}：第{s.Hexagram.No}卦「{s.Hexagram.Name}」。{ReadingMaster.HexagramStatementBody(s.Hexagram)}");
        }
        foreach (var line in material.Lines)
        {
            sb.AppendLine($"・{line.PositionLabel}（{line.RoleLabel}）：" + (line.Line is null ? "該当する爻辞データが見つかりませんでした。" : ReadingMaster.LineTextBody(line.Line).Replace("\n", " ")));
        }
        sb.AppendLine();
    }

    private static void AppendAdvice(StringBuilder sb, HexagramReading reading)
    {
        sb.AppendLine("【開運のヒント】");
        sb.AppendLine(reading.Primary.Advice);
        sb.AppendLine();
    }

    private static void AppendClosing(StringBuilder sb, string periodNote)
    {
        sb.AppendLine("【鑑定にあたって】");
        sb.AppendLine(Application.Operations.ZhouyiBranding.DefaultProfile.Disclaimer);
        sb.AppendLine(periodNote);
    }

    /// <summary>
    /// At least two months are needed to compare; fewer returns a fixed message. Months are sorted
    /// by number, and every month tied at the highest or lowest score is listed, but only the first
    /// tied month's hexagram name is shown. For example, scores Jan 3, Feb 5, Mar 5, Apr 1 give
    /// best 2月・3月 with February's hexagram and lowest 4月.
    /// </summary>
    private static string BuildYearTrendNarrative(IReadOnlyList<MonthlyFortunePoint> yearOverview)
    {
        if (yearOverview.Count < 2)
        {
            return "年間の推移データはまだ十分ではありません。毎月の一卦を重ねることで、山や谷の傾向が見えてきます。";
        }

        var ordered = yearOverview.OrderBy(p => p.Month).ToList();
        var maxScore = ordered.Max(p => p.Reading.Primary.FortuneScore);
        var minScore = ordered.Min(p => p.Reading.Primary.FortuneScore);
        var best = ordered.Where(p => p.Reading.Primary.FortuneScore == maxScore).ToList();
        var lowest = ordered.Where(p => p.Reading.Primary.FortuneScore == minScore).ToList();

        var sb = new StringBuilder();
        sb.Append($"これまでに立てた{ordered.Count}ヶ月分の月筮を並べると、傾向がもっとも高く出ているのは" +
                  $"{string.Join("・", best.Select(p => $"{p.Month}月"))}（{best[0].Reading.Primary.Name}）、");
        sb.Append($"もっとも低めに出ているのは{string.Join("・", lowest.Select(p => $"{p.Month}月"))}（{lowest[0].Reading.Primary.Name}）です。");
        // When the highest and lowest scores are equal, every month appears in both lists, so the
        // text reports a flat year instead of explaining a gap.
        sb.Append(maxScore == minScore
            ? "年間を通じて大きな高低差はなく、比較的落ち着いた推移です。"
            : "この差は本製品独自の傾向指標によるもので、低い月が悪い月と決まっているわけではありません。備えの意識を高める月として捉えてください。");
        return sb.ToString();
    }
}
