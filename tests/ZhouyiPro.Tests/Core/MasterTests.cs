using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;

namespace ZhouyiPro.Tests.Core;

public class MasterTests
{
    private readonly EmbeddedHexagramMasterProvider _master = new();

    [Fact]
    public void LooksUpTrigramsHexagramsAndMonths()
    {
        Assert.Equal("乾兌離震巽坎艮坤", string.Concat(_master.GetTrigrams().Select(t => t.Name)));
        Assert.Equal(64, _master.GetHexagrams().Count);
        var fu = _master.FindByLines("100000");
        Assert.NotNull(fu);
        Assert.Equal(("地雷復", "坤", "震", "地", "雷"), (fu.Name, fu.UpperTrigramName, fu.LowerTrigramName, fu.UpperElement, fu.LowerElement));
        Assert.Equal(Hexagram.SymbolFor(24), _master.GetHexagram(24).Symbol);
        Assert.Null(_master.FindByLines("1000"));
        Assert.Throws<ArgumentOutOfRangeException>(() => _master.GetHexagram(65));

        var months = _master.GetMonthlyHexagrams();
        Assert.Equal(new[] { 24, 19, 11, 34, 43, 1, 44, 33, 12, 20, 23, 2 }, months.Select(m => m.HexagramNo));
        Assert.Equal("1月", months[2].LunarMonthLabel);
        Assert.False(string.IsNullOrWhiteSpace(_master.FindMonthlyHexagramMeaning(11)));
        Assert.Null(_master.FindMonthlyHexagramMeaning(12));
        Assert.False(string.IsNullOrWhiteSpace(_master.FindLineStageMeaning(6)));
        Assert.Null(_master.FindLineStageMeaning(7));
    }

    [Fact]
    public void IntegrityOfTheHexagramData()
    {
        var report = new ZhouyiEngine().VerifyMaster();

        Assert.Equal((64, 64, 8), (report.HexagramCount, report.UniqueLinesCount, report.TrigramCount));
        Assert.All(report.Issues, issue => Assert.Contains("爻辞", issue));
    }
}
