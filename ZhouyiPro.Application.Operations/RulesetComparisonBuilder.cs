/*
 * Builds every comparison row from fixed inputs, so repeated runs give the same rows. Build casts
 * once per digital method with the fixed seed and derives that cast under each of the three rule
 * sets. It then reuses the Coin lines as a Manual cast without a seed and derives that under
 * the same rule sets. BuildRow turns each reading into display text, using the shared Subject and
 * the method and rule-set arrays. Rows come out grouped by method in array order, each group in
 * rule-set order, with the Manual group last.
 */
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;

namespace ZhouyiPro.Application.Operations;

/// <summary>
/// 流派比較PDFの行を組み立てる純粋ロジック（UI・ファイルI/Oに依存しない）。
/// </summary>
/// <remarks>
/// デジタル法5種（Coin/Honzei/Chuzei/Ryakuzei/Dice）×ルール3系に、
/// 先頭法（Coin）の爻をそのまま使う Manual×ルール3系を加えた計18通りを、
/// 決定論的な固定シードで再現可能に比較する。
/// </remarks>
public static class RulesetComparisonBuilder
{
    /// <summary>
    /// 比較に使う固定シード（テスト可能性のため公開）。
    /// </summary>
    public const long FixedSeed = 20260901L;

    /// <summary>
    /// デジタル法5種×ルール3系と Manual×ルール3系の計18通りを固定シードで算出する。
    /// Manual 行は Coin の爻を seed なしで再構成した結果を使う。
    /// </summary>
    public static IReadOnlyList<RulesetComparisonPdfRow> Build(IZhouyiEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        // Sized for every row up front: 5 methods × 3 rule sets plus 3 Manual rows gives 18.
        var rows = new List<RulesetComparisonPdfRow>(DigitalMethods.Length * RuleSets.Length + RuleSets.Length);
        CastResult? coinTossCast = null;
        foreach (var method in DigitalMethods)
        {
            var cast = engine.Cast(new CastRequest(method, "", "総合", FixedSeed));
            // The Coin cast is kept for the Manual rows, so Manual rows appear only while
            // Coin stays in DigitalMethods.
            if (method == CastMethod.Coin)
            {
                coinTossCast = cast;
            }

            foreach (var ruleSet in RuleSets)
            {
                rows.Add(BuildRow(engine, ZhouyiCodes.Label(method), isDigital: true, cast, ruleSet));
            }
        }

        // Manual 行は Coin の爻をそのまま使い、seed なしの CastResult として再構成する。
        if (coinTossCast is not null)
        {
            // Keeps the Coin lines and timestamp but drops the seed. The Manual rows therefore
            // share their lines with the Coin rows and differ in method label and digital
            // flag.
            var manualCast = new CastResult(CastMethod.Manual, coinTossCast.Lines, null, coinTossCast.Timestamp, "", "総合");
            foreach (var ruleSet in RuleSets)
            {
                rows.Add(BuildRow(engine, ZhouyiCodes.Label(CastMethod.Manual), isDigital: false, manualCast, ruleSet));
            }
        }

        return rows;
    }

    private static RulesetComparisonPdfRow BuildRow(
        IZhouyiEngine engine,
        string castMethodLabel,
        bool isDigital,
        CastResult cast,
        ChangingLineRuleSet ruleSet)
    {
        // Every row is derived with the same Subject, so only the cast and the rule set vary
        // between rows.
        var reading = engine.Derive(Subject, cast, ruleSet);
        var primary = reading.Primary;
        var transformed = reading.Transformed;
        // A reading with no changing line gets fixed texts in the transformed and positions
        // columns instead of a hexagram number and a list of positions.
        return new RulesetComparisonPdfRow(
            CastMethodLabel: castMethodLabel,
            IsDigital: isDigital,
            ChangingLineRuleSetLabel: ZhouyiCodes.Label(ruleSet),
            PrimaryLabel: $"第{primary.No}卦 {primary.Name}",
            TransformedLabel: reading.HasNoChangingLine
                ? "（変爻なし＝本卦と同じ）"
                : $"第{transformed.No}卦 {transformed.Name}",
            ChangingLinesLabel: reading.HasNoChangingLine
                ? "変爻なし"
                : string.Join("・", reading.ChangingLinePositions.Select(PositionLabel)),
            FocusLabel: FocusDescription(reading));
    }

    /// <summary>爻位の序数表記。</summary>
    private static string PositionLabel(int position) => position switch
    {
        1 => "初爻",
        2 => "二爻",
        3 => "三爻",
        4 => "四爻",
        5 => "五爻",
        6 => "上爻",
        _ => $"{position}爻",
    };

    /// <summary>
    /// <see cref="HexagramReading.FocusRule"/> を日本語に言い換える。
    /// </summary>
    private static string FocusDescription(HexagramReading reading) => reading.FocusRule switch
    {
        FocusRule.PrimaryHexagramStatement => "本卦の卦辞",
        FocusRule.TransformedHexagramStatement => "之卦の卦辞",
        FocusRule.ChangingLines =>
            $"変爻（{string.Join("・", reading.FocusTargets.Select(PositionLabel))}）の爻辞",
        FocusRule.UnchangedLines =>
            $"之卦側の不変爻（{string.Join("・", reading.FocusTargets.Select(PositionLabel))}）の爻辞",
        FocusRule.QianUseNine => "乾為天の用九",
        FocusRule.KunUseSix => "坤為地の用六",
        _ => reading.FocusRule.ToString(),
    };

    /// <summary>
    /// Shared by every Derive call in Build; its empty second argument matches the empty string
    /// passed in each CastRequest.
    /// </summary>
    private static readonly ReadingSubject Subject = new("流派比較サンプル", "", "総合");

    private static readonly CastMethod[] DigitalMethods =
    [
        CastMethod.Coin,
        CastMethod.Honzei,
        CastMethod.Chuzei,
        CastMethod.Ryakuzei,
        CastMethod.Dice,
    ];

    /// <summary>
    /// The order here sets the row order inside each method group.
    /// </summary>
    private static readonly ChangingLineRuleSet[] RuleSets =
    [
        ChangingLineRuleSet.ZhuXi,
        ChangingLineRuleSet.AllChangingLines,
        ChangingLineRuleSet.TransformedPrimary,
    ];
}
