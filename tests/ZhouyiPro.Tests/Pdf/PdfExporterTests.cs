/*
 * Exercises the PDF exporters end to end: each test builds a request from sample readings, writes
 * a real file into a per-instance temporary folder, and reads it back with PdfPig to look for
 * names, hexagram titles and the trial mark. ReadPdf is the shared checker, and the presentation
 * tests call it too. The collection attribute keeps these tests from running in parallel with the
 * tests that flip the global PremiumReadingLibrary.Enabled switch.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using UglyToad.PdfPig;
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;
using ZhouyiPro.Pdf;
using ZhouyiPro.Text;

namespace ZhouyiPro.Tests.Pdf;

[Collection(nameof(Text.PremiumLibraryCollection))]
public sealed class PdfExporterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _dir = TestReadings.TempDir();
    /// <summary>
    /// Monthly hexagram master data, which the yearly notebook and monthly deep-report requests
    /// need.
    /// </summary>
    private readonly IReadOnlyList<MonthlyHexagram> _months = new EmbeddedHexagramMasterProvider().GetMonthlyHexagrams();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Checks the written file (and its page count, when given) and returns its text, read back with a PDF reader.</summary>
    internal static string ReadPdf(string path, int? pageCount = null)
    {
        Assert.True(File.Exists(path));
        using var document = PdfDocument.Open(path);
        // Both page counters must agree on every file read, so a disagreement in PdfPageCounter
        // fails any test that calls ReadPdf.
        Assert.Equal(document.NumberOfPages, PdfPageCounter.Count(path));
        if (pageCount is not null)
        {
            Assert.Equal(pageCount, document.NumberOfPages);
        }

        // NFKC folds full-width characters to their plain forms, so callers can assert on ordinary
        // text. For example, a greeting written "（総合）" is found as "(総合)". Pages are joined with
        // no separator.
        return string.Concat(document.GetPages().Select(p => p.Text)).Normalize(System.Text.NormalizationForm.FormKC);
    }

    private ReportExportRequest ReadingRequest(ReportExportKind kind, bool isTrial = false, string? theme = null)
    {
        var reading = TestReadings.Manual("777868");
        // Complete reports take their text from the complete-report generator, and every other
        // kind uses the ordinary reading text.
        var text = kind == ReportExportKind.Complete
            ? new ZhouyiCompleteReportTextGenerator().Generate(reading, reading.Subject.Theme)
            : new ZhouyiReadingTextGenerator().Generate(reading, reading.Subject.Theme);
        // These fixed detail lines carry the 地天泰 title that ReadingReportOfEachKind looks for in
        // every kind of report.
        ReadingLineDto[] lines = [new("本卦", "卦名", "第11卦 地天泰", ""), new("爻辞", "五爻（焦点）", "六五。帝乙妹を帰がしむ。", "")];
        return new ReportExportRequest("サンプル 花子", reading.Subject.Theme, "標準（三枚銅貨法）", text, lines, _dir, kind, null, null, isTrial, theme);
    }

    [Theory]
    [InlineData(ReportExportKind.Standard)]
    [InlineData(ReportExportKind.Summary)]
    [InlineData(ReportExportKind.HexagramDetail)]
    [InlineData(ReportExportKind.Complete)]
    public async Task ReadingReportOfEachKind(ReportExportKind kind)
    {
        // Goes through the use case rather than the bare exporter, so the returned SizeBytes can
        // be checked against the file actually on disk.
        var result = await new ExportPdfReportUseCase(new ZhouyiPdfReportExporter()).ExecuteAsync(ReadingRequest(kind));

        var text = ReadPdf(result.OutputPath);
        Assert.Equal(new FileInfo(result.OutputPath).Length, result.SizeBytes);
        Assert.Contains("サンプル", text);
        Assert.Contains("地天泰", text);
        // isTrial defaults to false here, so the trial mark must be absent.
        Assert.DoesNotContain("体験版", text);
    }

    [Fact]
    public async Task CompatibilityReportAndTrialMarking()
    {
        var a = TestReadings.Manual("777777", "サンプル 花子");
        var b = TestReadings.Manual("888888", "サンプル 次郎");
        var compatibility = new ZhouyiCompatibilityResult("サンプル 花子", "サンプル 次郎", a, b, "下卦・上卦とも五行は金で、同気が重なる比和の関係です。",
            true, false, 72, "互いを補い合う組み合わせです。", [new("総合", 72, "B", "補い合う")], []);
        // The with expression keeps the rest of the reading request and swaps in the compatibility
        // text. isTrial true requires the trial mark in the output.
        var request = ReadingRequest(ReportExportKind.Compatibility, isTrial: true) with
        {
            ReadingText = new CompatibilityReadingTextGenerator().Generate(compatibility),
        };

        var result = await new ZhouyiPdfReportExporter().ExportAsync(request);

        var text = ReadPdf(result.OutputPath);
        Assert.Contains("坤為地", text);
        Assert.Contains("体験版", text);
    }

    [Fact]
    public async Task PreviewPagesArePngImagesOfTheReport()
    {
        var exporter = new ZhouyiPdfReportExporter();
        var request = ReadingRequest(ReportExportKind.Summary, theme: "kinari-kon");

        // Preview and export use the same request, so the number of rendered images must equal the
        // exported file's page count.
        var pages = await exporter.RenderPagesAsync(request);
        var exported = await exporter.ExportAsync(request);

        Assert.Equal(PdfPageCounter.Count(exported.OutputPath), pages.Count);
        // Each page image has to begin with the first four bytes of the PNG signature.
        Assert.All(pages, png => Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png[..4]));
    }

    [Fact]
    public void DesignThemeIdResolvesToItsPalette()
    {
        // The lookup ignores case: the upper-case id resolves to the theme whose id is lower-case.
        var kinari = ZhouyiPremiumDesignThemes.Resolve("KINARI-KON");
        Assert.Equal("kinari-kon", kinari!.Id);
        // A context built with the theme carries that theme's palette.
        Assert.Equal(kinari.Palette, new PdfReportContext(ZhouyiBranding.DefaultProfile, false, "ZhouyiMincho", kinari, "", "").Palette);
        Assert.Equal(ZhouyiPremiumDesignThemes.EkiSumi, ZhouyiPremiumDesignThemes.Resolve("eki-sumi"));

        // An unknown id still yields a usable context, and its palette is the standard design's.
        var unknown = new PdfReportContext(ZhouyiBranding.DefaultProfile, false, "ZhouyiMincho", ZhouyiPremiumDesignThemes.Resolve("no-such-theme"), "", "");
        Assert.Equal(ReportDesignThemes.Standard.Palette, unknown.Palette);
    }

    [Fact]
    public void KaiunTechoPdf()
    {
        // Twelve monthly points, each with a reading seeded by its month number, 1 to 12.
        var points = Enumerable.Range(1, 12).Select(m => new MonthlyFortunePoint(m, TestReadings.Seeded(m))).ToList();
        // _months[2] is the third monthly entry. IsTrial requires the trial mark.
        var result = new KaiunTechoPdfExporter().Export(new KaiunTechoPdfRequest(
            "サンプル 花子", 2026, TestReadings.Manual("777868"), _months[2], points, _months, _dir, IsTrial: true));

        // Passing the exporter's own page count makes ReadPdf check that count against the file.
        var text = ReadPdf(result.OutputPath, result.PageCount);
        Assert.Contains("サンプル", text);
        Assert.Contains("地天泰", text);
        Assert.Contains("体験版", text);
    }

    [Fact]
    public void DiffReportPdf()
    {
        var previous = TestReadings.Manual("988888");
        var current = TestReadings.Manual("777868");
        // The diff is built from the same previous and current readings that are passed alongside
        // it.
        var result = new DiffReportPdfExporter().Export(new DiffReportPdfRequest(
            "サンプル 花子", "仕事・転職", new DateOnly(2026, 1, 5), new DateOnly(2026, 6, 14), true, previous, current,
            ReadingDiffBuilder.Build(previous, current), "今回の本卦は地天泰です。", _dir));

        var text = ReadPdf(result.OutputPath, result.PageCount);
        Assert.Contains("地雷復", text);
        Assert.Contains("地天泰", text);
        Assert.Contains("サンプル", text);
    }

    [Fact]
    public void RulesetComparisonPdf()
    {
        var rows = RulesetComparisonBuilder.Build(TestReadings.Engine);
        var result = new RulesetComparisonPdfExporter().Export(new RulesetComparisonPdfRequest(rows, _dir));

        var text = ReadPdf(result.OutputPath, result.PageCount);
        Assert.Contains("三枚銅貨法", text);
        // Takes the second space-separated word of the first row's label, so that label must
        // contain at least one space.
        Assert.Contains(rows[0].PrimaryLabel.Split(' ')[1], text);
    }

    [Fact]
    public void FamilyMatrixPdf()
    {
        string[] names = ["サンプル 花子", "サンプル 次郎", "サンプル 三郎"];
        var readings = names.Select((n, i) => TestReadings.Seeded(100 + i, n)).ToList();
        var pairs = new List<FamilyMatrixPairEntry>();
        // Builds each unordered pair once. For three members that is (0,1), (0,2) and (1,2), which
        // is why PairCount must be 3.
        for (var i = 0; i < 3; i++)
            for (var j = i + 1; j < 3; j++)
                pairs.Add(new(names[i], names[j], new ZhouyiCompatibilityResult(names[i], names[j], readings[i], readings[j], "五行の対応が判定できませんでした。", false, false, 60, $"{readings[i].Primary.Name}と{readings[j].Primary.Name}の組み合わせです。", [new("総合", 60, "B", "")], [])));

        var result = new FamilyMatrixPdfExporter().Export(new FamilyMatrixPdfRequest("サンプル家", names.Select(n => new FamilyMatrixMember(n)).ToList(), pairs, _dir));

        var text = ReadPdf(result.OutputPath, result.PageCount);
        Assert.Equal(3, result.PairCount);
        Assert.Contains("次郎", text);
        Assert.Contains(readings[0].Primary.Name, text);
    }

    [Fact]
    public void MonthlyDeepReportPdf()
    {
        var points = Enumerable.Range(1, 12).Select(m => new MonthlyFortunePoint(m, TestReadings.Seeded(m))).ToList();
        // Unlike the other exporters here, this one is built with the engine.
        var result = new MonthlyDeepReportPdfExporter(TestReadings.Engine).Export(new MonthlyDeepReportPdfRequest("サンプル 花子", 2026, points, _months, _dir));

        var text = ReadPdf(result.OutputPath, result.PageCount);
        Assert.Contains("サンプル", text);
        Assert.Contains(points[0].Reading.Primary.Name, text);
    }
}
