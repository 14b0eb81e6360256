/*
 * Validates a request holding twelve monthly readings and twelve seasonal contexts, registers the
 * bundled fonts, builds one QuestPDF document and writes it to the output directory. Readings are
 * sorted by month, and the engine analyses each month's primary hexagram once, so the overview
 * table and the month pages share one list matched by index. Seasonal contexts are not sorted;
 * they are looked up by month number minus one. Pages are added in a fixed order (cover, year
 * overview, one page per month, closing), and all of them take fonts, palette and profile from one
 * shared report context. The page count and file size are read back from the written file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;

namespace ZhouyiPro.Pdf;

/// <summary>
/// Keeps no state besides the engine, so every styling choice for one export comes from the context
/// built in Export.
/// </summary>
public sealed class MonthlyDeepReportPdfExporter : IMonthlyDeepReportPdfExporter
{
    /// <summary>
    /// Family name under which the bundled font files are registered; the same name goes into the
    /// report context so every page can resolve the family.
    /// </summary>
    private const string FontName = "ZhouyiMincho";
    /// <summary>
    /// Three weights of one family, loaded from the resources/fonts folder under the application
    /// base directory.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    ];
    private const bool IsPremiumBuild = true;
    /// <summary>
    /// Row background that marks the month's changing lines in the line-position table; other rows
    /// stay white.
    /// </summary>
    private const string ChangingLineHighlightBg = "#FBF3DC";

    /// <summary>
    /// Used only in Export, to run one line-position analysis per month on that month's primary
    /// hexagram.
    /// </summary>
    private IZhouyiEngine engine;

    public MonthlyDeepReportPdfExporter(IZhouyiEngine engine)
    {
        this.engine = engine;
    }

    /// <summary>
    /// Fails fast on bad input before touching the file system, then registers fonts, builds the
    /// pages, writes the PDF and reports its path, size and page count.
    /// </summary>
    public MonthlyDeepReportPdfResult Export(MonthlyDeepReportPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
            throw new ArgumentException("Customer name is required.", nameof(request));

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
            throw new ArgumentException("Output directory is required.", nameof(request));

        // Only the counts are checked, not the month values. A Month outside 1 to 12 later throws
        // when it is used as an index into the seasonal contexts. Duplicate months are not
        // rejected, and each entry still gets its own page.
        if (request.MonthlyReadings.Count != 12)
            throw new ArgumentException("Monthly readings must contain exactly 12 entries.", nameof(request));

        if (request.MonthlySeasonalContexts.Count != 12)
            throw new ArgumentException("Monthly seasonal contexts must contain exactly 12 entries.", nameof(request));

        // Has no effect when the folder already exists. It must run before the PDF is written into
        // the folder.
        Directory.CreateDirectory(request.OutputDirectory);

        // Registration must come before rendering, because every text style refers to the family
        // by FontName.
        PdfFonts.EnsureRegistered(
            FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        // A missing profile falls back to the default branding. The theme id is resolved into a
        // palette, and the trial flag travels with two sample-marking strings to the shared page
        // components.
        PdfReportContext ctx = new PdfReportContext(
            request.Profile ?? ZhouyiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            ZhouyiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版　SAMPLE",
            "【体験版・SAMPLE】 ");

        // Sorting fixes page order whatever order the caller supplied. The result is materialised
        // once, so later index lookups all see the same order.
        var monthly = request.MonthlyReadings.OrderBy(p => p.Month).ToList();
        // Built from the sorted list, so analyses[i] always belongs to monthly[i]. Building it
        // from the unsorted request would pair each month with another month's analysis.
        var analyses = monthly.Select(p => engine.Analyze(p.Reading.Primary)).ToList();

        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request, monthly);
            AddYearOverviewPage(container, ctx, request, monthly, analyses);
            // One month page per reading. With twelve readings and no overflow, the document is
            // cover, overview, 12 month pages and closing, so 15 pages in all.
            for (int i = 0; i < monthly.Count; i++)
            {
                // The seasonal context is chosen by calendar month, not by loop position. For
                // example, Month 3 reads index 2, so the caller must store January's context
                // first.
                AddMonthPage(container, ctx, request.Year, monthly[i],
                    request.MonthlySeasonalContexts[monthly[i].Month - 1], analyses[i]);
            }
            AddClosingPage(container, ctx, request);
        });

        // The local timestamp is taken to the second. Two exports for the same customer and year
        // within one second would produce the same name.
        string fileName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{request.Year}年_月運深掘りレポート_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        string path = Path.Combine(request.OutputDirectory, fileName);

        document.GeneratePdf(path);

        // Counted from the written file, because content that overflows one page descriptor flows
        // onto extra pages. The total can therefore be more than 15.
        int pageCount = PdfPageCounter.Count(path);
        long size = new FileInfo(path).Length;

        // The completion time is read separately from the timestamp in the file name, so the two
        // can differ slightly.
        return new MonthlyDeepReportPdfResult(
            path,
            size,
            pageCount,
            DateTimeOffset.Now,
            $"{request.Year}年の月運深掘りレポートを作成しました（{pageCount}頁）。");
    }

    /// <summary>
    /// Draws the title page: the year large, the customer name, a summary table and an explanatory
    /// box.
    /// </summary>
    private static void AddCoverPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        MonthlyDeepReportPdfRequest request,
        IReadOnlyList<MonthlyFortunePoint> monthly)
    {
        PdfPalette p = ctx.Palette;
        // Counts months with at least one changing line. For example, seven such months print as
        // "7 か月／12か月".
        int changingMonths = monthly.Count(m => !m.Reading.HasNoChangingLine);

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "月運深掘りレポート", $"{request.Year}年　{ctx.Profile.StoreName}");

                column.Item().PaddingTop(24).AlignCenter()
                    .Text($"{request.Year}").FontSize(44).Bold().FontColor(p.Navy);

                column.Item().PaddingTop(4).AlignCenter()
                    .Text("年の月運を1か月ずつ深掘り").FontSize(12).FontColor(p.SubInk);

                column.Item().PaddingTop(34).AlignCenter()
                    .Text(request.CustomerName + "　様").FontSize(20).Bold().FontColor(p.Navy);

                // A 220-point gold rule separates the name block from the summary table.
                column.Item().PaddingTop(24).AlignCenter().Width(220)
                    .LineHorizontal(0.8f).LineColor(p.Gold);

                column.Item().PaddingTop(18).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The fixed 160-point key column keeps the labels aligned, and the value
                        // column takes the remaining width.
                        columns.ConstantColumn(160);
                        columns.RelativeColumn();
                    });

                    PdfReportComponents.AddKeyValueRow(table, ctx, "対象", $"{request.Year}年1月〜12月（暦月）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "収録内容", "各月の本卦・変爻・爻位論（得位/中/正応/比の全爻展開）・互卦錯卦綜卦の読み");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "変爻のある月", $"{changingMonths} か月／12か月");
                    // The creation date comes from its own read of the local clock, separate from
                    // the one used for the file name.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });

                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("本レポートは、年間卦手帳とは別に、月運（月筮）の本卦について、爻位論（得位・中・正応・比）と" +
                          "互卦・錯卦・綜卦の読みまで1か月ずつ深く展開した資料です。" +
                          "周易の枠内の既存計算のみを扱い、吉凶を断定するものではありません。")
                    .FontSize(9.6f).LineHeight(1.65f);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Draws one table row per month, in sorted order, using the analysis at the same index.
    /// </summary>
    private static void AddYearOverviewPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        MonthlyDeepReportPdfRequest request,
        IReadOnlyList<MonthlyFortunePoint> monthly,
        IReadOnlyList<LinePositionAnalysis> analyses)
    {
        PdfPalette p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "年間概観", $"{request.Year}年の12か月一覧");

                column.Item().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Short values get fixed widths. The hexagram name and the
                        // derived-hexagram text share the remaining width in the ratio 1.3 : 1.4 :
                        // 1.6.
                        columns.ConstantColumn(34);
                        columns.ConstantColumn(46);
                        columns.RelativeColumn(1.3f);
                        columns.ConstantColumn(44);
                        columns.RelativeColumn(1.4f);
                        columns.RelativeColumn(1.6f);
                    });

                    table.Header(header =>
                    {
                        string[] heads = ["月", "卦番号", "卦名", "変爻", "得位の爻数", "互卦・錯卦・綜卦"];
                        foreach (string h in heads)
                        {
                            header.Cell().Background(p.Navy).Padding(4).Text(h)
                                .FontColor(Colors.White).FontSize(8.2f).SemiBold();
                        }
                    });

                    for (int i = 0; i < monthly.Count; i++)
                    {
                        var point = monthly[i];
                        Hexagram primary = point.Reading.Primary;
                        // Counts the primary hexagram's lines in proper position. Four such lines
                        // print as "4 / 6爻".
                        int proper = analyses[i].Lines.Count(l => l.IsProperPosition);
                        // Only the numbers of the three derived hexagrams appear here; their names
                        // and texts are on the month page.
                        string relations = $"互:第{point.Reading.Mutual.No}卦／" +
                                           $"錯:第{point.Reading.Opposite.No}卦／" +
                                           $"綜:第{point.Reading.Inverted.No}卦";
                        // Odd indices get the palette's washi colour, so the first row (January
                        // after sorting) is white and the second is shaded.
                        string bg = i % 2 == 1 ? p.Washi : "#FFFFFF";

                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text($"{point.Month}月").FontSize(8.4f);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text($"第{primary.No}卦").FontSize(8.4f);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text(primary.Name).FontSize(8.4f).SemiBold().FontColor(p.Navy);
                        // A reading without changing lines prints "なし". Otherwise the number of
                        // positions is printed, so positions 2 and 5 give "2本".
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text(point.Reading.HasNoChangingLine ? "なし" : $"{point.Reading.ChangingLinePositions.Count}本")
                            .FontSize(8.2f);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text($"{proper} / 6爻").FontSize(8.2f);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text(relations).FontSize(7.6f).FontColor(p.SubInk);
                    }
                });

                column.Item().PaddingTop(10)
                    .Text("「得位の爻数」は本卦6爻のうち、陽爻が奇数位・陰爻が偶数位に居る（得位・当位）爻の数です。" +
                          "各月の詳細は次ページ以降をご覧ください。")
                    .FontSize(8.6f).FontColor(p.SubInk);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Draws one month's detail: heading, changing-line sentence, line-position table,
    /// derived-hexagram table and seasonal note.
    /// </summary>
    private static void AddMonthPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        int year,
        MonthlyFortunePoint point,
        MonthlyHexagram seasonal,
        LinePositionAnalysis analysis)
    {
        PdfPalette p = ctx.Palette;
        HexagramReading reading = point.Reading;
        Hexagram primary = reading.Primary;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(
                    column,
                    ctx,
                    $"{year}年 {point.Month}月の深掘り",
                    $"第{primary.No}卦 {primary.Name}（{primary.Reading}）／{primary.Keyword}");

                // The transformed hexagram is named only when there are changing lines. The
                // positions are listed in the order the reading holds them.
                column.Item().PaddingTop(8)
                    .Text(reading.HasNoChangingLine
                        ? "変爻はありません。本卦の卦辞をこの月の指針として読みます。"
                        : $"変爻：{ChangingLineLabel(reading)}。之卦は第{reading.Transformed.No}卦「{reading.Transformed.Name}」です。")
                    .FontSize(9.4f).LineHeight(1.55f);

                // 爻位論（全爻展開）
                column.Item().PaddingTop(10)
                    .Text("爻位論（全爻展開）").FontSize(10.5f).SemiBold().FontColor(p.Navy);

                // A tighter default line height keeps the six rows compact.
                column.Item().PaddingTop(4).DefaultTextStyle(x => x.LineHeight(1.25f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(36);
                        columns.ConstantColumn(26);
                        columns.ConstantColumn(34);
                        columns.ConstantColumn(26);
                        columns.RelativeColumn(1.3f);
                        columns.RelativeColumn(1.2f);
                    });

                    table.Header(header =>
                    {
                        string[] heads = ["爻位", "陰陽", "得位", "中", "正応", "比"];
                        foreach (string h in heads)
                        {
                            header.Cell().Background(p.Navy).Padding(3).Text(h)
                                .FontColor(Colors.White).FontSize(7.8f).SemiBold();
                        }
                    });

                    // Rows run from the bottom line (1) up to the top line (6), whatever order the
                    // analysis returns.
                    foreach (LinePosition l in analysis.Lines.OrderBy(l => l.Position))
                    {
                        // A line is highlighted and marked when its position appears among the
                        // reading's changing-line positions.
                        bool changing = reading.ChangingLinePositions.Contains(l.Position);
                        string bg = changing ? ChangingLineHighlightBg : "#FFFFFF";
                        string correspondingLabel = PositionLabel(l.CorrespondingPosition);
                        string correspondenceLabel = l.IsCorresponding
                            ? $"{correspondingLabel}・正応"
                            : $"{correspondingLabel}・不応";
                        // Joins the supportive neighbour positions. Neighbours 1 and 3 print
                        // "初爻・三爻", and an empty list prints "なし".
                        string relationLabel = l.SupportiveAdjacentPositions.Count > 0
                            ? string.Join("・", l.SupportiveAdjacentPositions.Select(PositionLabel))
                            : "なし";

                        // The ※ after the position label repeats the row highlight, so the mark
                        // remains visible where the background colour does not.
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3)
                            .Text($"{PositionLabel(l.Position)}{(changing ? "※" : "")}")
                            .FontSize(7.8f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3)
                            .Text(l.IsYang ? "陽" : "陰").FontSize(7.8f);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3)
                            .Text(l.IsProperPosition ? "得位" : "失位").FontSize(7.8f);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3)
                            .Text(l.IsCentral ? "中" : "―").FontSize(7.8f);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3)
                            .Text(correspondenceLabel).FontSize(7.6f);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3)
                            .Text(relationLabel).FontSize(7.6f);
                    }
                });

                column.Item().PaddingTop(4)
                    .Text("※＝変爻。得位＝陽爻が奇数位・陰爻が偶数位。中＝二爻五爻。" +
                          "正応＝初四／二五／三上で陰陽が異なること。比＝隣り合う爻のうち陰陽が異なるもの。")
                    .FontSize(7.4f).FontColor(p.SubInk);

                // 互卦・錯卦・綜卦の読み
                column.Item().PaddingTop(10)
                    .Text("互卦・錯卦・綜卦の読み").FontSize(10.5f).SemiBold().FontColor(p.Navy);

                column.Item().PaddingTop(4).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(38);
                        columns.RelativeColumn(1.5f);
                        columns.RelativeColumn(1.1f);
                        columns.RelativeColumn(2.6f);
                    });

                    table.Header(header =>
                    {
                        string[] heads = ["種別", "卦", "キーワード", "卦辞要旨"];
                        foreach (string h in heads)
                        {
                            header.Cell().Background(p.Navy).Padding(3.5f).Text(h)
                                .FontColor(Colors.White).FontSize(7.8f).SemiBold();
                        }
                    });

                    // The row index only drives the striping: 0 and 2 are white and 1 is shaded.
                    AddDerivedRow(table, p, "互卦", reading.Mutual, 0);
                    AddDerivedRow(table, p, "錯卦", reading.Opposite, 1);
                    AddDerivedRow(table, p, "綜卦", reading.Inverted, 2);
                });

                // 季節の文脈
                column.Item().PaddingTop(10)
                    .Text("季節の文脈（十二消息卦）").FontSize(10.5f).SemiBold().FontColor(p.Navy);

                // Takes the solar term, the hexagram number and name, and the month branch
                // straight from the seasonal context; no values are computed here.
                column.Item().PaddingTop(3)
                    .Text($"節気でいう「{seasonal.SolarTerm}」の頃にあたり、" +
                          $"十二消息卦では第{seasonal.HexagramNo}卦「{seasonal.HexagramName}」（月建 {seasonal.EarthlyBranch}）の時期です。")
                    .FontSize(9).LineHeight(1.5f).FontColor(p.SubInk);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Adds one four-cell row of the derived-hexagram table. The cells are filled left to right, so
    /// the four calls must match the four columns defined by the caller.
    /// </summary>
    private static void AddDerivedRow(TableDescriptor table, PdfPalette p, string role, Hexagram h, int rowIndex)
    {
        // Uses the same parity rule as the year overview, so the striping looks the same in both
        // tables.
        string bg = rowIndex % 2 == 1 ? p.Washi : "#FFFFFF";
        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
            .Text(role).FontSize(7.8f).SemiBold().FontColor(p.Navy);
        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
            .Text($"第{h.No}卦 {h.Name}（{h.Reading}）").FontSize(7.6f);
        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
            .Text(h.Keyword).FontSize(7.6f);
        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
            .Text(StatementBody(h)).FontSize(7.4f);
    }

    /// <summary>
    /// Draws a closing page that restates the customer and year, then the profile's disclaimer.
    /// </summary>
    private static void AddClosingPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        MonthlyDeepReportPdfRequest request)
    {
        PdfPalette p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                // Passes a null subtitle, so this heading has a title only.
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって", null);
                column.Item().PaddingTop(12)
                    .Text($"本レポートは、{request.CustomerName} 様の{request.Year}年の月運（月筮）について、爻位論（得位・中・正応・比）と" +
                          "互卦・錯卦・綜卦の読みを、周易（六十四卦）の既存の枠組みで機械的に整理したものです。" +
                          "将来を保証するものではなく、月ごとの過ごし方の目安としてご活用ください。")
                    .FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18)
                    .Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer comes first, and one fixed line about copying is added
                // after a newline.
                column.Item().PaddingTop(4)
                    .Text(ctx.Profile.Disclaimer + "\n" +
                          "・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Uses the hexagram-statement paraphrase when it has visible text. A null, empty or
    /// whitespace-only paraphrase falls back to the summary.
    /// </summary>
    private static string StatementBody(Hexagram h)
    {
        return !string.IsNullOrWhiteSpace(h.GuaCiParaphrase) ? h.GuaCiParaphrase! : h.Summary;
    }

    /// <summary>
    /// Joins the position labels with "・", keeping collection order. For example, positions 1 and 4
    /// give "初爻・四爻".
    /// </summary>
    private static string ChangingLineLabel(HexagramReading reading)
    {
        return string.Join("・", reading.ChangingLinePositions.Select(PositionLabel));
    }

    /// <summary>
    /// Maps positions 1 to 6 to their traditional line names: the bottom line is "初爻" and the top
    /// line is "上爻". Any other value falls back to the number, so 7 gives "7爻".
    /// </summary>
    private static string PositionLabel(int position)
    {
        return position switch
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
}
