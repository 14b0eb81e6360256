/*
 * Tests the reading diff and the table that compares cast methods and rule sets.
 */
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Core.Domain;

namespace ZhouyiPro.Tests.Operations;

public class ReadingComparisonTests
{
    [Fact]
    public void DiffShowsWhatChanged()
    {
        var previous = TestReadings.Manual("988888");   // 地雷復, first line changing
        var current = TestReadings.Manual("777779");    // 乾為天, top line changing

        // Both the primary and the transformed hexagram differ, and so do the changing lines, so
        // all four rows are marked changed.
        var diff = ReadingDiffBuilder.Build(previous, current);

        Assert.True(diff.PrimaryChanged && diff.TransformedChanged && diff.ChangingLinesChanged && diff.FocusChanged && diff.HasAnyChange);
        Assert.Equal(new[] { "本卦", "之卦", "変爻", "焦点" }, diff.Lines.Select(l => l.Label));
        // Row 2 compares the positions of the changing lines.
        Assert.Equal(("初爻", "上爻"), (diff.Lines[2].Previous, diff.Lines[2].Current));
        Assert.Equal("変爻（上爻）の爻辞", diff.Lines[3].Current);
        Assert.Contains("第24卦「地雷復」", diff.Narrative);

        // An identical cast gives no changes, and the narrative says so.
        var same = ReadingDiffBuilder.Build(current, TestReadings.Manual("777779"));
        Assert.False(same.HasAnyChange);
        Assert.All(same.Lines, l => Assert.False(l.Changed));
        Assert.Contains("変わっていません", same.Narrative);
    }

    [Fact]
    public void RulesetComparisonCoversEveryMethodAndRuleSet()
    {
        var rows = RulesetComparisonBuilder.Build(TestReadings.Engine);

        // Six cast methods times three rule sets gives 18 rows. The rows are grouped by method,
        // and each group lists the rule sets in a fixed order.
        Assert.Equal(18, rows.Count);
        Assert.Equal(new[] { "三枚銅貨法", "本筮法", "中筮法", "略筮法", "サイコロ", "手動入力" }, rows.Select(r => r.CastMethodLabel).Distinct());
        Assert.Equal(new[] { "朱熹式", "全変爻を読む", "之卦の卦辞を主とする" }, rows.Take(3).Select(r => r.ChangingLineRuleSetLabel));
        Assert.All(rows.Where(r => r.ChangingLineRuleSetLabel == "之卦の卦辞を主とする"), r => Assert.Equal("之卦の卦辞", r.FocusLabel));
        Assert.All(rows.Where(r => r.CastMethodLabel is "略筮法" or "サイコロ" && r.ChangingLineRuleSetLabel == "朱熹式"), r => Assert.StartsWith("変爻（", r.FocusLabel));
        // The first three rows (三枚銅貨法) and the last three rows (手動入力) have the same primary
        // hexagram and the same focus.
        Assert.Equal(rows.Take(3).Select(r => r.PrimaryLabel + r.FocusLabel), rows.TakeLast(3).Select(r => r.PrimaryLabel + r.FocusLabel));
        // The manual-entry rows are not digital.
        Assert.All(rows.TakeLast(3), r => Assert.False(r.IsDigital));
    }
}
