/*
 * Checks the text generators for readings, yearly, monthly and daily fortunes, compatibility and
 * the complete report against the embedded master data. It also checks the premium library's
 * entries and the effect of its static switch.
 */
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;
using ZhouyiPro.Text;
using ZhouyiPro.Text.Library;

namespace ZhouyiPro.Tests.Text;

/// <summary>
/// PremiumReadingLibrary.Enabled is static state flipped by one test, so this collection turns off
/// parallel runs to keep other tests from seeing it mid-change.
/// </summary>
[Collection(nameof(PremiumLibraryCollection))]
public class TextGeneratorTests
{
    private readonly EmbeddedHexagramMasterProvider _master = new();

    [Fact]
    public void ReadingTextForAThemeUsesTheChangingLine()
    {
        // 地天泰 with its fifth line changing: 六五 帝乙歸妹.
        var reading = TestReadings.Manual("777868", theme: "恋愛・結婚");
        var text = new ZhouyiReadingTextGenerator().Generate(reading, "恋愛・結婚");

        var headings = ReadingTextSections.Split(text).Select(s => s.Heading).ToList();
        // The headings must match in exact order, with the theme in brackets on the first and
        // sixth.
        Assert.Equal(new[] { "総論（恋愛・結婚）", "本卦の意味", "変爻と焦点爻辞", "五卦の構造（之卦・互卦・錯卦・綜卦）", "爻位論", "テーマ別の深掘り（恋愛・結婚）", "開運のヒント", "鑑定にあたって" }, headings);
        Assert.Contains("サンプル 花子様", text);
        Assert.Contains("第11卦「地天泰", text);
        Assert.Contains(_master.FindLineText(11, 5)!.Original, text);
        Assert.Contains(_master.FindCategoryReading(11, "恋愛・結婚")!, text);
        // "979777" changes lines one and three, and the text must refer to the upper changing
        // line. An empty theme is also accepted.
        Assert.Contains("上の変爻", new ZhouyiReadingTextGenerator().Generate(TestReadings.Manual("979777"), ""));
    }

    [Fact]
    public void QianWithAllLinesChangingReadsUseNine()
    {
        var text = new ZhouyiReadingTextGenerator().Generate(TestReadings.Manual("999999"), "総合");

        Assert.Contains("用九", text);
        Assert.Contains(_master.FindLineText(1, 7)!.Original, text);
    }

    [Fact]
    public void FortuneTextsForYearMonthAndDay()
    {
        var generator = new ZhouyiFortuneTextGenerator();
        var months = _master.GetMonthlyHexagrams();
        // Months 1 to 12 each get a reading seeded with their month number.
        var points = Enumerable.Range(1, 12).Select(m => new MonthlyFortunePoint(m, TestReadings.Seeded(m))).ToList();

        var annual = generator.GenerateAnnual(TestReadings.Seeded(2026), 2026, months[2]);
        // points[4] holds month 5, and passing all twelve points is what lets the monthly text
        // include the yearly trend section.
        var monthly = generator.GenerateMonthly(points[4].Reading, 2026, 5, months[6], points);
        var daily = generator.GenerateDaily(TestReadings.Seeded(20260614), new DateOnly(2026, 6, 14));

        Assert.StartsWith("【2026年の年運（年筮）】", annual);
        Assert.Contains("地天泰", annual);
        Assert.StartsWith("【2026年5月の月運（月筮）】", monthly);
        Assert.Contains("【年間の推移】", monthly);
        Assert.StartsWith("【2026年6月14日の一卦（日運）】", daily);
        Assert.All(new[] { annual, monthly, daily }, t => Assert.DoesNotContain("エラー", t));
    }

    [Fact]
    public void CompatibilityText()
    {
        // "777777" is 乾 (No. 1) and "888888" is 坤 (No. 2); the result marks them as an opposite
        // pair.
        var a = TestReadings.Manual("777777", "サンプル 花子");
        var b = TestReadings.Manual("888888", "サンプル 次郎");
        var result = new ZhouyiCompatibilityResult("サンプル 花子", "サンプル 次郎", a, b,
            "下卦・上卦とも五行は金で、同気が重なる比和の関係です。", IsOppositeHexagramPair: true, IsInvertedHexagramPair: false, 72, "互いを補い合う組み合わせです。",
            [new("総合", 72, "B", "補い合う関係"), new("恋愛・結婚", 80, "A", "惹かれ合う")], ["錯卦の対"]);

        var text = new CompatibilityReadingTextGenerator().Generate(result);

        Assert.Contains("サンプル 花子様とサンプル 次郎様", text);
        Assert.Contains("第1卦「乾為天", text);
        Assert.Contains("第2卦「坤為地", text);
        Assert.Contains("【テーマ別の傾向】", text);
    }

    [Fact]
    public void CompleteReportText()
    {
        // A 9 at the bottom under five 8s gives 地雷復 (No. 24) with line one changing.
        var reading = TestReadings.Manual("988888", theme: "総合");
        var text = new ZhouyiCompleteReportTextGenerator().Generate(reading, "総合");

        var headings = ReadingTextSections.Split(text).Select(s => s.Heading).ToList();
        Assert.Contains("立筮の要約", headings);
        Assert.Contains("五卦一望完全解説", headings);
        Assert.Contains("十二消息・季節", headings);
        Assert.Contains("テーマ別指針（総合）", headings);
        Assert.Contains(_master.FindLineText(24, 1)!.Original, text);
    }

    [Fact]
    public void PremiumDeepDivesOnlyWhenEnabled()
    {
        var reading = TestReadings.Manual("777868", theme: "仕事・転職");
        try
        {
            // The finally block puts the flag back to false whatever happens.
            PremiumReadingLibrary.Enabled = false;
            var plain = new ZhouyiReadingTextGenerator().Generate(reading, "仕事・転職");
            PremiumReadingLibrary.Enabled = true;
            var premium = new ZhouyiReadingTextGenerator().Generate(reading, "仕事・転職");

            string[] deepDives = ["【立筮法の深読み】", "【上下卦の組み合わせ深読み】", "【卦のキーワード深読み】", "【変爻数の深読み】", "【互卦・錯卦・綜卦の読み筋深読み】", "【爻位×八卦の深読み】", "【爻位論完全ガイド】", "【卦とテーマの深読み】"];
            Assert.All(deepDives, h => Assert.DoesNotContain(h, plain));
            Assert.All(deepDives, h => Assert.Contains(h, premium));
            // For 地天泰 (No. 11) the fifth line sits in the upper trigram 坤, so the premium text
            // must hold the "work" domain entry and the position-5 entry for 坤.
            Assert.Contains(HexagramDomainLibrary.Find(11, "work")!.Body, premium);
            Assert.Contains(LinePositionLibrary.Find(5, "坤")!.Body, premium);
        }
        finally
        {
            PremiumReadingLibrary.Enabled = false;
        }
    }

    [Fact]
    public void EveryLibraryAnswersEachOfItsKeys()
    {
        // Every trigram name from the master data is used as a key in the per-trigram libraries
        // below.
        var trigrams = _master.GetTrigrams().Select(t => t.Name).ToList();
        var hexagrams = Enumerable.Range(1, 64).ToList();

        Assert.All(hexagrams, no =>
        {
            Assert.NotNull(HexagramDomainLibrary.Find(no, "love"));
            Assert.NotNull(HexagramDomainLibrary.Find(no, "work"));
            Assert.NotNull(TrigramPairLibrary.Find(no));
            Assert.NotNull(HexagramKeywordLibrary.Find(no));
        });
        Assert.All(trigrams, t =>
        {
            Assert.All(Enumerable.Range(1, 6), p => Assert.NotNull(LinePositionLibrary.Find(p, t)));
            Assert.All(new[] { "mutual", "opposite", "inverted" }, k => Assert.NotNull(DerivedReadingLibrary.Find(k, t)));
        });
        Assert.All(new[] { "bihe", "sheng", "ke", "cuogua", "zonggua", "none" }, kind =>
            Assert.All(new[] { "総合", "恋愛・結婚", "対人", "仕事・転職", "金運" }, theme => Assert.NotNull(CompatLibrary.Find(kind, theme))));
        Assert.All(Enum.GetValues<CastMethod>(), m =>
            Assert.All(new[] { "feature", "situation", "practice", "depth" }, a => Assert.NotNull(RisshiGuideLibrary.Find(m, a))));
        // A hexagram number above 64 or a line position above 6 gets null rather than an
        // exception.
        Assert.Null(HexagramDomainLibrary.Find(65, "love"));
        Assert.Null(LinePositionLibrary.Find(7, "乾"));

        // The entry total must be exactly 439, so adding or dropping any entry breaks this test.
        Assert.Equal(128 + 12 + 21 + 64 + 48 + 24 + 30 + 24 + 24 + 64, PremiumReadingLibrary.AllEntries().Count());
    }
}

[CollectionDefinition(nameof(PremiumLibraryCollection), DisableParallelization = true)]
public class PremiumLibraryCollection;
