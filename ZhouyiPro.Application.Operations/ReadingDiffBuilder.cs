/*
 * Compares two hexagram readings and packages the result as change flags, a four-row before/after
 * table and a short Japanese narrative. Build works out the four flags once and reuses them for
 * both the table rows and the narrative, so every output agrees on what changed. ChangingLineLabel
 * and PositionLabel format line positions the same way for the table and the narrative.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZhouyiPro.Core.Domain;

namespace ZhouyiPro.Application.Operations;

/// <summary>2つの鑑定（過去の保存記録＋最新の鑑定など）を並べて、何がどう変わったかを中立的に整理したもの。</summary>
public sealed record ReadingDiffResult(
    bool PrimaryChanged,
    bool TransformedChanged,
    bool ChangingLinesChanged,
    bool FocusChanged,
    bool HasAnyChange,
    IReadOnlyList<ReadingDiffLine> Lines,
    string Narrative);

/// <summary>本卦・之卦・変爻・焦点のそれぞれで、前回と今回に差があるかだけを機械的に比較する（細かい採点・予測はしない、本製品の方針どおり）。</summary>
public static class ReadingDiffBuilder
{
    public static ReadingDiffResult Build(HexagramReading previous, HexagramReading current)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);

        // Hexagrams are compared only by number, so a difference in name or keyword alone does not
        // count as a change.
        var primaryChanged = previous.Primary.No != current.Primary.No;
        var transformedChanged = previous.Transformed.No != current.Transformed.No;
        // The comparison depends on order: [2,5] against [5,2] counts as changed, while two empty
        // lists count as unchanged.
        var changingLinesChanged = !previous.ChangingLinePositions.SequenceEqual(current.ChangingLinePositions);
        // Focus counts as changed if either the rule or the ordered target list differs, so the
        // same rule with targets [3] against [4] is still a change.
        var focusChanged = previous.FocusRule != current.FocusRule || !previous.FocusTargets.SequenceEqual(current.FocusTargets);
        var hasAnyChange = primaryChanged || transformedChanged || changingLinesChanged || focusChanged;

        // The rows always come out in the fixed order primary, transformed, changing lines, focus,
        // and each row carries its own flag. Readings with no changing line show a fixed label in
        // the transformed row in place of the hexagram.
        var lines = new List<ReadingDiffLine>
        {
            new("本卦", $"第{previous.Primary.No}卦 {previous.Primary.Name}（{previous.Primary.Keyword}）", $"第{current.Primary.No}卦 {current.Primary.Name}（{current.Primary.Keyword}）", primaryChanged),
            new("之卦", previous.HasNoChangingLine ? "（変爻なし＝本卦と同じ）" : $"第{previous.Transformed.No}卦 {previous.Transformed.Name}", current.HasNoChangingLine ? "（変爻なし＝本卦と同じ）" : $"第{current.Transformed.No}卦 {current.Transformed.Name}", transformedChanged),
            new("変爻", ChangingLineLabel(previous), ChangingLineLabel(current), changingLinesChanged),
            new("焦点", FocusDescription(previous), FocusDescription(current), focusChanged),
        };

        var narrative = BuildNarrative(previous, current, primaryChanged, transformedChanged, changingLinesChanged);
        return new ReadingDiffResult(primaryChanged, transformedChanged, changingLinesChanged, focusChanged, hasAnyChange, lines, narrative);
    }

    private static string ChangingLineLabel(HexagramReading reading)
        => reading.HasNoChangingLine ? "変爻なし" : string.Join("・", reading.ChangingLinePositions.Select(PositionLabel));

    /// <summary>
    /// Positions count upward from 1; 1 and 6 use their own names instead of numerals. A value
    /// outside 1–6 falls back to the number plus 爻, so 7 gives "7爻".
    /// </summary>
    internal static string PositionLabel(int position) => position switch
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
    /// The two line-based rules list their FocusTargets through PositionLabel, and any rule not
    /// listed here is shown by its enum name.
    /// </summary>
    internal static string FocusDescription(HexagramReading reading)
        => reading.FocusRule switch
        {
            FocusRule.PrimaryHexagramStatement => "本卦の卦辞",
            FocusRule.TransformedHexagramStatement => "之卦の卦辞",
            FocusRule.ChangingLines => "変爻（" + string.Join("・", reading.FocusTargets.Select(PositionLabel)) + "）の爻辞",
            FocusRule.UnchangedLines => "之卦側の不変爻（" + string.Join("・", reading.FocusTargets.Select(PositionLabel)) + "）の爻辞",
            FocusRule.QianUseNine => "乾為天の用九",
            FocusRule.KunUseSix => "坤為地の用六",
            _ => reading.FocusRule.ToString(),
        };

    private static string BuildNarrative(HexagramReading previous, HexagramReading current, bool primaryChanged, bool transformedChanged, bool changingLinesChanged)
    {
        // Focus is not passed in here, so a change in focus alone still produces the "nothing
        // changed" text.
        if (!primaryChanged && !transformedChanged && !changingLinesChanged)
        {
            return $"前回・今回とも本卦は第{current.Primary.No}卦「{current.Primary.Name}」で変わっていません。"
                + "同じテーマについて、状況が引き続き同じ卦の局面にあることを示しています。";
        }

        var parts = new System.Text.StringBuilder();
        parts.Append($"前回は第{previous.Primary.No}卦「{previous.Primary.Name}」、今回は第{current.Primary.No}卦「{current.Primary.Name}」でした。");

        // When only the transformed hexagram or the changing lines differ, the primary-unchanged
        // branch runs. The line sentence is added only if the changing lines actually differ.
        if (primaryChanged)
        {
            parts.Append("本卦が変わっており、同じテーマでも局面が入れ替わったことを示しています。");
        }
        else
        {
            parts.Append("本卦は同じですが、");
        }

        if (changingLinesChanged)
        {
            parts.Append($"変爻の構成も前回（{ChangingLineLabel(previous)}）から今回（{ChangingLineLabel(current)}）へ変わっています。");
        }

        return parts.ToString();
    }
}
