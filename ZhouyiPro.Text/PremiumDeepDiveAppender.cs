/*
 * Appends optional premium deep-reading sections to a StringBuilder. Each section is built from
 * lookups in its own reading library, keyed by changing-line count, seasonal hexagram index,
 * hexagram number with theme domain, line position with trigram, casting method or compatibility
 * kind. Most methods gather their entries first, and only when at least one was found do they
 * write a 【…】 header, each entry's Body on its own line, and a closing blank line. Callers can
 * therefore invoke every method unconditionally, and missing data leaves no trace. The two guide
 * methods always write their section, combining LinePositionAnalysis with ReadingMaster labels.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZhouyiPro.Text.Library;

namespace ZhouyiPro.Text;

/// <summary>
/// 変爻数・十二消息卦・卦×テーマ・上下卦組み合わせ・爻位×八卦などの深読みを
/// プレミアム向けプレーンテキストに追記する。
/// </summary>
internal static class PremiumDeepDiveAppender
{
    /// <summary>
    /// The order of these keys fixes the print order of derived readings: mutual, then opposite,
    /// then inverted.
    /// </summary>
    private static readonly string[] DerivedReadingTypeKeys = ["mutual", "opposite", "inverted"];
    /// <summary>
    /// The order of these keys fixes the print order of the casting-method aspects, from feature to
    /// depth.
    /// </summary>
    private static readonly string[] RisshiGuideAspectKeys = ["feature", "situation", "practice", "depth"];
    private static readonly string[] CompatRelKindKeys = ["bihe", "sheng", "ke", "cuogua", "zonggua", "none"];
    private static readonly string[] CompatMirrorKindKeys = ["cuogua", "zonggua", "none"];

    public static void AppendChangingCountDeepDive(StringBuilder sb, int changingCount)
    {
        // Three independent lookups use the same count. Any of them may be missing, and whatever
        // exists is printed as guide, then focus, then caution.
        PremiumReadingEntry? guide = HenkouCountLibrary.Find(changingCount, "guide");
        PremiumReadingEntry? focus = HenkouCountLibrary.Find(changingCount, "focus");
        PremiumReadingEntry? caution = HenkouCountLibrary.Find(changingCount, "caution");
        // The header is written only when at least one of the three entries exists.
        if (guide is null && focus is null && caution is null) return;
        sb.AppendLine("【変爻数の深読み】");
        if (guide is not null) sb.AppendLine(guide.Body);
        if (focus is not null) sb.AppendLine(focus.Body);
        if (caution is not null) sb.AppendLine(caution.Body);
        sb.AppendLine();
    }

    public static void AppendShousokuDeepDive(StringBuilder sb, Core.Domain.MonthlyHexagram seasonal)
    {
        // The lookup is keyed by the seasonal hexagram's SequenceIndex, not by a hexagram number.
        PremiumReadingEntry? entry = ShousokuLibrary.Find(seasonal.SequenceIndex);
        if (entry is null) return;
        sb.AppendLine("【十二消息卦の深読み】");
        sb.AppendLine(entry.Body);
        sb.AppendLine();
    }

    public static void AppendHexagramDomainDeepDive(StringBuilder sb, int hexagramNo, string themeLabel)
    {
        // Only love and work themes have domain entries, so any other theme, including 総合, returns
        // here before any library lookup.
        string? domain = DomainForHexagramTheme(themeLabel);
        if (domain is null) return;
        PremiumReadingEntry? entry = HexagramDomainLibrary.Find(hexagramNo, domain);
        if (entry is null) return;
        sb.AppendLine("【卦とテーマの深読み】");
        sb.AppendLine(entry.Body);
        sb.AppendLine();
    }

    /// <summary>「恋愛・結婚」「仕事・転職」は HexagramDomainLibrary のキー（love/work）へ読み替える。その他は対象なし。</summary>
    private static string? DomainForHexagramTheme(string themeLabel) => themeLabel switch
    {
        "恋愛・結婚" or "恋愛" => "love",
        "仕事・転職" or "仕事" => "work",
        _ => null,
    };

    public static void AppendTrigramPairDeepDive(StringBuilder sb, int hexagramNo)
    {
        PremiumReadingEntry? entry = TrigramPairLibrary.Find(hexagramNo);
        if (entry is null) return;
        sb.AppendLine("【上下卦の組み合わせ深読み】");
        sb.AppendLine(entry.Body);
        sb.AppendLine();
    }

    public static void AppendLinePositionDeepDive(StringBuilder sb, Core.Domain.HexagramReading reading)
    {
        // With no changing lines the whole section is omitted.
        if (reading.ChangingLinePositions.Count == 0) return;
        var entries = new List<PremiumReadingEntry>();
        foreach (int position in reading.ChangingLinePositions)
        {
            // Positions 1–3 take the lower trigram and anything above 3 the upper, the same split
            // as ReadingMaster.TrigramNameAtPosition. For example, changing lines {2, 5} look up
            // (2, lower name) and (5, upper name).
            string trigramName = position <= 3 ? reading.Primary.LowerTrigramName : reading.Primary.UpperTrigramName;
            PremiumReadingEntry? e = LinePositionLibrary.Find(position, trigramName);
            if (e is not null) entries.Add(e);
        }
        // Every changing line may lack an entry, and in that case no header is written.
        if (entries.Count == 0) return;
        sb.AppendLine("【爻位×八卦の深読み】");
        foreach (var e in entries) sb.AppendLine(e.Body);
        sb.AppendLine();
    }

    public static void AppendDerivedReadingDeepDive(StringBuilder sb, string upperTrigramName)
    {
        // The upper trigram name alone is the key for all three derived types. Missing entries are
        // filtered out, and the null-forgiving Select only narrows the element type.
        var entries = DerivedReadingTypeKeys
            .Select(typeKey => DerivedReadingLibrary.Find(typeKey, upperTrigramName))
            .Where(e => e is not null)
            .Select(e => e!)
            .ToList();
        if (entries.Count == 0) return;
        sb.AppendLine("【互卦・錯卦・綜卦の読み筋深読み】");
        foreach (var e in entries) sb.AppendLine(e.Body);
        sb.AppendLine();
    }

    public static void AppendHexagramKeywordDeepDive(StringBuilder sb, int hexagramNo)
    {
        PremiumReadingEntry? entry = HexagramKeywordLibrary.Find(hexagramNo);
        if (entry is null) return;
        sb.AppendLine("【卦のキーワード深読み】");
        sb.AppendLine(entry.Body);
        sb.AppendLine();
    }

    /// <summary>
    /// 本卦六爻すべてについて、位の記号論（得位/失位・中・正応/不応・比）を1爻ずつ総覧し、
    /// 各爻の爻位×八卦の本文を添える（既存の判定結果のみ使用）。
    /// </summary>
    public static void AppendLinePositionGuide(StringBuilder sb, Core.Domain.HexagramReading reading, Core.Domain.LinePositionAnalysis analysis)
    {
        int hexagramNo = reading.Primary.No;
        sb.AppendLine("【爻位論完全ガイド】");
        sb.AppendLine("得位/失位・中・正応/不応・比の4観点から、本卦六爻すべてを1爻ずつ総覧します。変爻のみを扱う通常の爻位論・爻位×八卦の深読みに対して、こちらは全爻を対象にした完全版です。");
        // Unlike AppendLinePositionDeepDive, every analysed line is listed here in position order,
        // and changing lines are only marked.
        foreach (var line in analysis.Lines.OrderBy(l => l.Position))
        {
            string label = ReadingMaster.PositionLabel(hexagramNo, line.Position);
            string changedMark = reading.ChangingLinePositions.Contains(line.Position) ? "（変爻）" : "";
            string properNote = line.IsProperPosition ? "得位" : "失位";
            string centralNote = line.IsCentral ? "・中" : "・中ではない";
            string correspondingLabel = ReadingMaster.PositionLabel(hexagramNo, line.CorrespondingPosition);
            string correspondingNote = line.IsCorresponding ? $"{correspondingLabel}と正応" : $"{correspondingLabel}とは不応";
            // Each supportive neighbour is labelled and joined with 、. For example, neighbours {1,
            // 3} give "初爻、三爻と比".
            string adjacencyNote = line.SupportiveAdjacentPositions.Count > 0
                ? string.Join("、", line.SupportiveAdjacentPositions.Select(p => ReadingMaster.PositionLabel(hexagramNo, p))) + "と比"
                : "隣接する爻との比は成立していません";
            // For a yin line at 2 that is proper, central, corresponds with 5 and has no
            // supportive neighbours, this prints "■ 二爻：陰・得位・中／五爻と正応／隣接する爻との比は成立していません。".
            sb.AppendLine($"■ {label}{changedMark}：{(line.IsYang ? "陽" : "陰")}・{properNote}{centralNote}／{correspondingNote}／{adjacencyNote}。");
            string trigramName = ReadingMaster.TrigramNameAtPosition(reading.Primary, line.Position);
            // The position-by-trigram body is added only when the library has an entry, so some
            // lines print just the summary row.
            PremiumReadingEntry? entry = LinePositionLibrary.Find(line.Position, trigramName);
            if (entry is not null) sb.AppendLine(entry.Body);
        }
        sb.AppendLine();
    }

    /// <summary>
    /// 爻位論の位を六つの人生領域・立場（始まり/現場/中間/岐路/責任/引退）に読み替えた対応表を、
    /// 全爻について提示し、変爻の出ている領域を示す。
    /// </summary>
    public static void AppendDomainReading(StringBuilder sb, Core.Domain.HexagramReading reading, Core.Domain.LinePositionAnalysis analysis)
    {
        int hexagramNo = reading.Primary.No;
        sb.AppendLine("【領域リーディング】");
        sb.AppendLine("六つの爻位を「始まり・現場・中間・岐路・責任・引退」という人生領域・立場に見立てて読み解く、本製品独自の整理です（既存の爻位論・変爻の判定結果のみを組み合わせています）。");
        foreach (var line in analysis.Lines.OrderBy(l => l.Position))
        {
            string positionLabel = ReadingMaster.PositionLabel(hexagramNo, line.Position);
            // Each line's domain label and description come from fixed tables in ReadingMaster, so
            // they depend only on position, not on the hexagram.
            string domainLabel = ReadingMaster.LineDomainLabel(line.Position);
            string domainDescription = ReadingMaster.LineDomainDescription(line.Position);
            bool isChanging = reading.ChangingLinePositions.Contains(line.Position);
            sb.AppendLine($"■ {positionLabel}（領域：{domainLabel}）");
            sb.AppendLine(domainDescription);
            if (isChanging)
                sb.AppendLine($"今回はこの「{domainLabel}」の爻が変爻です。{domainLabel}の局面において、変化・動きが生じていることを示します。");
        }
        if (reading.ChangingLinePositions.Count == 0)
            sb.AppendLine("今回は変爻が無いため、六つの領域すべてが今の状態のまま安定していることを示します。");
        else
        {
            // Active domains are listed in ascending position order. For example, changing lines
            // {5, 2} print 「現場」「責任」.
            var activeDomains = reading.ChangingLinePositions.OrderBy(p => p)
                .Select(ReadingMaster.LineDomainLabel).ToArray();
            sb.AppendLine($"今回、動きが出ている領域は「{string.Join("」「", activeDomains)}」です。");
        }
        sb.AppendLine();
    }

    public static void AppendRisshiGuideDeepDive(StringBuilder sb, Core.Domain.CastMethod method)
    {
        // Entries are keyed by the casting method and printed in aspect-key order, with missing
        // aspects skipped.
        var entries = RisshiGuideAspectKeys
            .Select(aspect => RisshiGuideLibrary.Find(method, aspect))
            .Where(e => e is not null)
            .Select(e => e!)
            .ToList();
        if (entries.Count == 0) return;
        sb.AppendLine("【立筮法の深読み】");
        foreach (var e in entries) sb.AppendLine(e.Body);
        sb.AppendLine();
    }

    public static void AppendNenUnKatsuyouDeepDive(StringBuilder sb, string scope, Core.Domain.MonthlyHexagram seasonal)
    {
        // scope is passed to the library unchanged, and the seasonal hexagram's SequenceIndex is
        // the second key.
        PremiumReadingEntry? entry = NenUnKatsuyouLibrary.Find(scope, seasonal.SequenceIndex);
        if (entry is null) return;
        sb.AppendLine("【年運月運活用の深読み】");
        sb.AppendLine(entry.Body);
        sb.AppendLine();
    }

    /// <summary>
    /// 五行×相性テーマ／卦対関係×相性テーマの深読みを追記する。
    /// </summary>
    public static void AppendCompatibilityDeepDive(StringBuilder sb, Core.Domain.ZhouyiCompatibilityResult compatibility)
    {
        // A null relKind skips the element entries, but the mirror entries are still looked up.
        string? relKind = ResolveWuxingKind(compatibility.ElementRelation);
        // Opposite is tested first, so a pair flagged as both opposite and inverted reads as
        // cuogua. A pair with neither flag uses "none", which is still a valid lookup key.
        string mirrorKind = compatibility.IsOppositeHexagramPair ? "cuogua"
            : compatibility.IsInvertedHexagramPair ? "zonggua" : "none";
        var entries = new List<PremiumReadingEntry>();
        // Entries are grouped by theme, and within each theme the element entry precedes the
        // mirror entry.
        foreach (var theme in compatibility.Themes)
        {
            if (relKind is not null)
            {
                var rel = CompatLibrary.Find(relKind, theme.Theme);
                if (rel is not null) entries.Add(rel);
            }
            var mirror = CompatLibrary.Find(mirrorKind, theme.Theme);
            if (mirror is not null) entries.Add(mirror);
        }
        if (entries.Count == 0) return;
        sb.AppendLine("【相性深読み】");
        foreach (var e in entries) sb.AppendLine(e.Body);
        sb.AppendLine();
    }

    private static string? ResolveWuxingKind(string elementRelation)
    {
        // The phrases are tested as substrings in the order 比和, 相生, 剋する, and the first match wins.
        // Both directions of overcoming contain 剋する and map to ke.
        if (elementRelation.Contains("比和", StringComparison.Ordinal)) return "bihe";
        if (elementRelation.Contains("相生", StringComparison.Ordinal)) return "sheng";
        if (elementRelation.Contains("剋する", StringComparison.Ordinal)) return "ke";
        return null;
    }
}
