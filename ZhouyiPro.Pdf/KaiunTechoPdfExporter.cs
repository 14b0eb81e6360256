/*
 * Builds a yearly fortune booklet PDF from one request and reports where the file went, how big it
 * is and how many pages it has. Export checks the request, registers the bundled fonts, builds one
 * shared PdfReportContext, and sorts the monthly readings once. The sorted list feeds the cover
 * grid, the trend table and the twelve monthly pages. The page builders only add QuestPDF pages to
 * the container, in the order Export calls them. The file is fully written before it is read back
 * for the page count and file size.
 */
namespace ZhouyiPro.Pdf;

using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Domain;

/// <summary>
/// 周易の年運と、1〜12月それぞれの月運（月ごとの一卦）をまとめた年間卦手帳をPDF出力します。
/// 表紙、年運の解説、年間の推移一覧、12ヶ月分の月運ページ、ご利用にあたってのページで構成します。
/// </summary>
public sealed class KaiunTechoPdfExporter : IKaiunTechoPdfExporter
{
    /// <summary>
    /// Family name given to the bundled font files at registration and carried by the context, so
    /// the same name must be used in both places for the Japanese text to render.
    /// </summary>
    private const string FontName = "ZhouyiMincho";
    private const bool IsPremiumBuild = true;

    // Bundled fonts registered so QuestPDF can shape Japanese text.
    private static readonly string[] BundledFontFiles = ["ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf"];

    /// <summary>
    /// Runs the whole pipeline: validate, register fonts, build the context, compose the pages,
    /// write the PDF, then measure the written file; any failure in these steps surfaces as an
    /// exception, not a failed result.
    /// </summary>
    public KaiunTechoPdfResult Export(KaiunTechoPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        // Exactly twelve entries are required on both lists because every month gets its own page
        // and the seasonal list is indexed by month; the counts alone do not check that the months
        // are distinct.
        if (request.MonthlyReadings.Count != 12) throw new ArgumentException("Monthly readings must contain exactly 12 entries.", nameof(request));
        if (request.MonthlySeasonalContexts.Count != 12) throw new ArgumentException("Monthly seasonal contexts must contain exactly 12 entries.", nameof(request));

        // Does nothing if the directory already exists; it must run before GeneratePdf, which
        // writes into it.
        Directory.CreateDirectory(request.OutputDirectory);
        // Registration must happen before any page is composed, because every page uses FontName
        // through the context.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        // A null profile falls back to the default branding profile; the design theme is resolved
        // from the request's id, and the trial flag and two sample label strings are handed to the
        // context, which every page helper receives.
        var ctx = new PdfReportContext(request.Profile ?? ZhouyiBranding.DefaultProfile, request.IsTrial, FontName, ZhouyiPremiumDesignThemes.Resolve(request.DesignThemeId), "体験版　SAMPLE", "【体験版・SAMPLE】 ");
        // Sorting by Month makes the cover grid, trend table and monthly pages run January to
        // December whatever order the request lists them in.
        var monthly = request.MonthlyReadings.OrderBy(p => p.Month).ToList();

        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request, monthly);
            AddAnnualOverviewPage(container, ctx, request);
            AddYearTrendPage(container, ctx, monthly);
            foreach (var point in monthly)
                AddMonthlyPage(container, ctx, request.Year, point, request.MonthlySeasonalContexts[point.Month - 1]);

            AddClosingPage(container, ctx, request);
        });

        // The second-resolution timestamp keeps repeated exports for the same customer and year
        // from sharing a name, and the whole name is passed through MakeSafeFileName because the
        // customer name goes into it verbatim.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{request.Year}年_年間卦手帳_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        var filePath = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(filePath);
        // The page count is read back from the written file rather than derived from the twelve
        // months, so it includes whatever pages the layout actually produced.
        var pageCount = PdfPageCounter.Count(filePath);

        // CreatedAt is taken after writing, so it can differ slightly from the timestamp in the
        // file name and from the creation date printed on the cover.
        return new KaiunTechoPdfResult(
            OutputPath: filePath,
            BytesWritten: new FileInfo(filePath).Length,
            PageCount: pageCount,
            CreatedAt: DateTimeOffset.Now,
            Message: $"{request.Year}年の年間卦手帳を作成しました（{pageCount}頁）。");
    }

    /// <summary>表紙ページ。お名前・対象年・年運の本卦と、12ヶ月の一覧を載せます。</summary>
    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, KaiunTechoPdfRequest request, IReadOnlyList<MonthlyFortunePoint> monthly)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{request.Year}年　年間卦手帳", "年運・月運12ヶ月の一卦をまとめた携帯用の手帳です");

                column.Item().PaddingTop(20).Table(table =>
                {
                    // A fixed 120-point label column, with the value column taking the rest of the
                    // width.
                    table.ColumnsDefinition(columns => { columns.ConstantColumn(120); columns.RelativeColumn(); });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", request.CustomerName + " 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "対象年", $"{request.Year}年（1月〜12月）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "年運の本卦", $"第{request.AnnualReading.Primary.No}卦 {request.AnnualReading.Primary.Name}（{request.AnnualReading.Primary.Keyword}）");
                    // This date is read when the page is rendered, separately from the file-name
                    // timestamp.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });

                column.Item().PaddingTop(16).Text("この手帳の見方").FontSize(11).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Text(
                    "年運（1年間の大きな流れ）を表紙の次のページに、1〜12月それぞれの月運（月ごとの一卦）を1ページずつ掲載しています。月運は暦月（西暦の1〜12月）を単位とし、月の途中で状況が変わることもあります。日々の指針は「今日の一卦」画面もあわせてご活用ください。")
                    .FontSize(9.8f).LineHeight(1.6f);

                column.Item().PaddingTop(16).Text("12ヶ月の一覧").FontSize(11).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(6).Table(table =>
                {
                    // Six equal columns mean the twelve month cells fill exactly two rows,
                    // January–June and July–December, because cells are placed left to right in
                    // the sorted order.
                    table.ColumnsDefinition(columns => { for (var i = 0; i < 6; i++) columns.RelativeColumn(); });
                    foreach (var point in monthly)
                    {
                        var h = point.Reading.Primary;
                        table.Cell().Border(0.6f).BorderColor(p.Line).Padding(5).Column(cell =>
                        {
                            cell.Item().Text($"{point.Month}月").FontSize(8.5f).FontColor(p.SubInk);
                            cell.Item().Text($"第{h.No}卦").FontSize(9.5f).SemiBold();
                            cell.Item().Text(h.Name).FontSize(9f).FontColor(p.Ink);
                        });
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>年運（年筮）の詳細解説ページ。</summary>
    private static void AddAnnualOverviewPage(IDocumentContainer container, PdfReportContext ctx, KaiunTechoPdfRequest request)
    {
        var p = ctx.Palette;
        var reading = request.AnnualReading;
        var h = reading.Primary;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{request.Year}年の年運（年筮）", $"第{h.No}卦 {h.Name}（{h.Reading}）");

                // Uses the paraphrased hexagram statement when present, otherwise the summary.
                column.Item().PaddingTop(10).Text(StatementBody(h)).FontSize(10.5f).LineHeight(1.7f);

                column.Item().PaddingTop(14).Text("変爻と焦点").FontSize(11).SemiBold().FontColor(p.Navy);
                // Transformed is only read when there are changing lines; with none, the primary
                // hexagram's statement is presented as the guide for the year.
                column.Item().PaddingTop(4).Text(reading.HasNoChangingLine
                    ? "変爻はありません。本卦の卦辞を年間の指針として読みます。"
                    : $"変爻：{ChangingLineLabel(reading)}。之卦は第{reading.Transformed.No}卦「{reading.Transformed.Name}」です。")
                    .FontSize(10).LineHeight(1.6f);

                column.Item().PaddingTop(14).Text("季節の文脈（十二消息卦）").FontSize(11).SemiBold().FontColor(p.Navy);
                // The annual page uses the single AnnualSeasonalContext, not one of the twelve
                // monthly contexts.
                column.Item().PaddingTop(4).Text($"年頭は節気でいう「{request.AnnualSeasonalContext.SolarTerm}」の頃にあたり、十二消息卦では第{request.AnnualSeasonalContext.HexagramNo}卦「{request.AnnualSeasonalContext.HexagramName}」の時期です。")
                    .FontSize(10).LineHeight(1.6f);

                column.Item().PaddingTop(14).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .Text(h.Advice).FontSize(10).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>12ヶ月の月運を並べた年間推移ページ。</summary>
    private static void AddYearTrendPage(IDocumentContainer container, PdfReportContext ctx, IReadOnlyList<MonthlyFortunePoint> monthly)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "年間の推移一覧", "12ヶ月分の月運（月筮）を一覧表にまとめたものです");

                column.Item().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The short columns (month, number, score, changing lines) have fixed
                        // widths, and the name and keyword columns split the remaining width
                        // equally.
                        columns.ConstantColumn(48); columns.ConstantColumn(56);
                        columns.RelativeColumn(1.3f); columns.RelativeColumn(1.3f);
                        columns.ConstantColumn(60); columns.ConstantColumn(60);
                    });

                    // A QuestPDF table header is repeated at the top of each page if the table
                    // breaks across pages.
                    table.Header(header =>
                    {
                        foreach (var cap in new[] { "月", "卦番号", "卦名", "キーワード", "傾向指標", "変爻" })
                            header.Cell().Background(p.Navy).Padding(4).Text(cap).FontSize(8.8f).SemiBold().FontColor(Colors.White);
                    });

                    for (var i = 0; i < monthly.Count; i++)
                    {
                        var point = monthly[i];
                        var h = point.Reading.Primary;
                        // Zebra shading: odd indexes (February, April, …) get the washi colour and
                        // even indexes stay white; this follows sorted position, not the Month
                        // value.
                        var shaded = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(shaded).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text($"{point.Month}月").FontSize(8.6f);
                        table.Cell().Background(shaded).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text($"第{h.No}卦").FontSize(8.6f);
                        table.Cell().Background(shaded).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(h.Name).FontSize(8.6f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(shaded).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(h.Keyword).FontSize(8.3f).FontColor(p.SubInk);
                        // The score is printed as given, for example 4 becomes "4 / 5", with no
                        // range check here.
                        table.Cell().Background(shaded).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text($"{h.FortuneScore} / 5").FontSize(8.6f);
                        // Shows the number of changing lines, not their positions; positions [2,
                        // 5] print as "2本".
                        table.Cell().Background(shaded).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(point.Reading.HasNoChangingLine ? "なし" : $"{point.Reading.ChangingLinePositions.Count}本").FontSize(8.6f);
                    }
                });

                column.Item().PaddingTop(8).Text("※ 傾向指標（1〜5）は本製品独自の目安であり、伝統的な吉凶を断定するものではありません。")
                    .FontSize(8.6f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>月運ページ（12ヶ月分それぞれ1ページ）。</summary>
    private static void AddMonthlyPage(IDocumentContainer container, PdfReportContext ctx, int year, MonthlyFortunePoint point, MonthlyHexagram seasonal)
    {
        var p = ctx.Palette;
        var reading = point.Reading;
        var h = reading.Primary;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{year}年{point.Month}月の月運（月筮）", $"第{h.No}卦 {h.Name}（{h.Reading}）／{h.Keyword}");

                column.Item().PaddingTop(10).Text(StatementBody(h)).FontSize(10.5f).LineHeight(1.7f);

                column.Item().PaddingTop(12).Text("変爻と焦点").FontSize(10.5f).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(3).Text(reading.HasNoChangingLine
                    ? "変爻はありません。本卦の卦辞をこの月の指針として読みます。"
                    : $"変爻：{ChangingLineLabel(reading)}。之卦は第{reading.Transformed.No}卦「{reading.Transformed.Name}」です。")
                    .FontSize(9.8f).LineHeight(1.6f);

                column.Item().PaddingTop(12).Text("季節の文脈（十二消息卦）").FontSize(10.5f).SemiBold().FontColor(p.Navy);
                // Unlike the annual page, the monthly seasonal line also shows the earthly branch.
                column.Item().PaddingTop(3).Text($"節気でいう「{seasonal.SolarTerm}」の頃にあたり、十二消息卦では第{seasonal.HexagramNo}卦「{seasonal.HexagramName}」（月建 {seasonal.EarthlyBranch}）の時期です。")
                    .FontSize(9.8f).LineHeight(1.6f);

                column.Item().PaddingTop(12).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .Text(h.Advice).FontSize(10).LineHeight(1.6f);

                column.Item().PaddingTop(10).Text("月運は該当月を代表する一卦であり、月の途中で状況が変わることもあります。気になる変化があれば、個別鑑定で改めて立筮することをおすすめします。")
                    .FontSize(8.6f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>ご利用にあたってのページ。</summary>
    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, KaiunTechoPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // Passing null gives a heading with no subtitle.
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって", null);
                column.Item().PaddingTop(12).Text(
                    $"本手帳は、{request.CustomerName} 様の{request.Year}年の年運・月運を、周易（六十四卦）の枠組みで機械的にまとめたものです。" +
                    "将来を保証するものではなく、日々の心構えの参考としてご活用ください。")
                    .FontSize(10.5f).LineHeight(1.65f);

                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer comes first, and the newline puts the fixed
                // no-reproduction notice on a line of its own.
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>卦辞の言い換えがあればそれを、なければ要約を本文とします。</summary>
    private static string StatementBody(Hexagram h) =>
        !string.IsNullOrWhiteSpace(h.GuaCiParaphrase) ? h.GuaCiParaphrase : h.Summary;

    /// <summary>
    /// Labels are joined in the order the reading lists them; [1, 6] becomes "初爻・上爻".
    /// </summary>
    private static string ChangingLineLabel(HexagramReading reading) =>
        string.Join("・", reading.ChangingLinePositions.Select(PositionLabel));

    /// <summary>
    /// Positions 1 and 6 have traditional names and 2–5 use numerals; any other value falls back to
    /// the number followed by 爻, so 7 gives "7爻".
    /// </summary>
    private static string PositionLabel(int position) => position switch
    {
        1 => "初爻",
        2 => "二爻",
        3 => "三爻",
        4 => "四爻",
        5 => "五爻",
        6 => "上爻",
        _ => $"{position}爻"
    };
}
