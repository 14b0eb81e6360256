/*
 * Checks a reading-comparison request, builds a four-page QuestPDF document, writes it to a
 * timestamped file and returns the file's path, size, page count and a status message. Export is
 * the only entry point. It builds one PdfReportContext holding the profile, trial flag, font,
 * palette and trial labels, and all four page builders share it. Each builder configures its page,
 * fills the content column and adds the common footer. When there is no prior reading, the
 * comparison page shows a notice instead of a table and the reading page leaves out the previous
 * reading.
 */
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZhouyiPro.Application.Operations;

namespace ZhouyiPro.Pdf;

/// <summary>
/// 同一ユーザーのリピーター差分レポートをQuestPDFで作成する出力アダプターです。
/// </summary>
public sealed class DiffReportPdfExporter : IDiffReportPdfExporter
{
    /// <summary>
    /// Passed both to PdfFonts.EnsureRegistered and to the report context, so the pages ask for the
    /// same family name the bundled files were registered under.
    /// </summary>
    private const string FontName = "ZhouyiMincho";

    private const bool IsPremiumBuild = true;

    /// <summary>
    /// Looked up in resources/fonts under the application base directory.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    {
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    };

    /// <summary>
    /// Validation runs first, so a bad request throws before any directory is created or any font
    /// is registered.
    /// </summary>
    public DiffReportPdfResult Export(DiffReportPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        // HasPriorReading makes PreviousReading and Diff mandatory; without the flag both may be
        // null, and the page builders then skip the parts that use them.
        if (request.HasPriorReading && (request.PreviousReading is null || request.Diff is null))
        {
            throw new ArgumentException("PreviousReading and Diff are required when HasPriorReading is true.", nameof(request));
        }

        // CreateDirectory does nothing if the folder already exists, and it ensures GeneratePdf
        // has a target folder.
        Directory.CreateDirectory(request.OutputDirectory);
        // Fonts are registered before Document.Create, so layout can resolve FontName when
        // GeneratePdf renders.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        // A null profile falls back to the default branding. The last two strings are the trial
        // labels the context carries together with IsTrial.
        var ctx = new PdfReportContext(
            request.Profile ?? ZhouyiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            ZhouyiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版　SAMPLE",
            "【体験版・SAMPLE】 ");

        // The call order fixes the page order: cover, comparison, current reading, closing.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request);
            AddComparisonPage(container, ctx, request);
            AddReadingPage(container, ctx, request);
            AddClosingPage(container, ctx, request);
        });

        // MakeSafeFileName is applied to the whole name, so characters in the customer name that
        // cannot appear in a path are handled before Path.Combine.
        var outputPath = Path.Combine(request.OutputDirectory,
            PdfReportComponents.MakeSafeFileName(
                $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_差分レポート.pdf"));
        document.GeneratePdf(outputPath);
        // The page count is read back from the written file rather than assumed to be four,
        // because long text or many diff lines can flow onto extra pages.
        var pageCount = PdfPageCounter.Count(outputPath);
        var fileSize = new FileInfo(outputPath).Length;
        // The Diff null-forgiving access only runs when HasPriorReading is true, which the
        // validation above ties to a non-null Diff; the message then reports whether the primary
        // hexagram changed.
        return new DiffReportPdfResult(
            outputPath,
            fileSize,
            pageCount,
            DateTimeOffset.Now,
            request.HasPriorReading
                ? $"差分レポートを作成しました（本卦{(request.Diff!.PrimaryChanged ? "変化あり" : "変化なし")}）。"
                : "初回鑑定として差分レポートを作成しました（比較対象なし）。");
    }

    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, DiffReportPdfRequest request)
    {
        var palette = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "リピーター差分レポート", $"テーマ「{request.Theme}」の立筮履歴の比較");

                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // A fixed 130-point label column, with the values taking the rest of the
                        // width.
                        columns.ConstantColumn(130);
                        columns.RelativeColumn();
                    });

                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", $"{request.CustomerName} 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "テーマ", request.Theme);
                    // With no prior reading, a not-identified note replaces the date, so
                    // PreviousDate is never formatted in that case.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "前回の立筮日", request.HasPriorReading ? $"{request.PreviousDate:yyyy年M月d日}" : "特定できず（初回鑑定として扱います）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "今回の立筮日", $"{request.CurrentDate:yyyy年M月d日}");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });

                // The status box is added only for non-blank text, so an empty or whitespace line
                // leaves no empty framed box.
                if (!string.IsNullOrWhiteSpace(request.CurrentStatusLine))
                {
                    column.Item().PaddingTop(16).Text("現在の状態").FontSize(11).SemiBold().FontColor(palette.Navy);
                    column.Item().PaddingTop(4).Background(palette.Washi).Border(1).BorderColor(palette.Line).Padding(10).Text(request.CurrentStatusLine).FontSize(10).LineHeight(1.6f);
                }

                column.Item().PaddingTop(20).Background(palette.Washi).Border(1).BorderColor(palette.Line).Padding(12)
                    .Text("本レポートは、同じ質問テーマについて別の機会に立てた2回の立筮結果（本卦・之卦・変爻）を機械的に並べたものです。"
                        + "吉凶を断定するものではなく、次回の鑑定でお話しする話題の目印としてご活用ください。")
                    .FontSize(9.8f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddComparisonPage(IDocumentContainer container, PdfReportContext ctx, DiffReportPdfRequest request)
    {
        var palette = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "本卦・之卦・変爻の比較");

                // Returning inside the column lambda ends only this page's content, so the footer
                // below is still added and the table and narrative are skipped.
                if (!request.HasPriorReading || request.Diff is null)
                {
                    column.Item().PaddingTop(14).Background(palette.Washi).Border(1).BorderColor(palette.Line).Padding(12)
                        .Text("前回の立筮履歴を特定できなかったため、比較表はありません。次回以降、同じテーマで改めて立筮すると、この位置に前回との比較が表示されます。")
                        .FontSize(10).LineHeight(1.6f);
                    return;
                }

                column.Item().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The label and change-flag columns have fixed widths, and the previous
                        // and current columns split the remaining width equally.
                        columns.ConstantColumn(70);   // 項目
                        columns.RelativeColumn();     // 前回
                        columns.RelativeColumn();     // 今回
                        columns.ConstantColumn(56);   // 変化
                    });

                    // Table header cells repeat at the top of each page if the table breaks across
                    // pages.
                    table.Header(header =>
                    {
                        foreach (var title in new[] { "項目", "前回", "今回", "変化" })
                        {
                            header.Cell().Background(palette.Navy).Padding(5)
                                .Text(title).FontColor(Colors.White).FontSize(9).SemiBold();
                        }
                    });

                    var rowIndex = 0;
                    foreach (var line in request.Diff.Lines)
                    {
                        // The post-increment makes the first line (index 0) white, the second
                        // washi-coloured, the third white again, and so on.
                        var zebra = rowIndex++ % 2 == 1 ? palette.Washi : "#FFFFFF";

                        // Each diff line fills exactly one row because four cells are added in
                        // order to a four-column table.
                        table.Cell().Background(zebra)
                            .BorderBottom(0.6f).BorderColor(palette.Line).Padding(4)
                            .Text(line.Label).FontSize(9).SemiBold().FontColor(palette.Navy);
                        table.Cell().Background(zebra)
                            .BorderBottom(0.6f).BorderColor(palette.Line).Padding(4)
                            .Text(line.Previous).FontSize(8.8f);
                        table.Cell().Background(zebra)
                            .BorderBottom(0.6f).BorderColor(palette.Line).Padding(4)
                            .Text(line.Current).FontSize(8.8f);
                        // Changed lines are marked in the accent colour, and unchanged ones in the
                        // subdued ink.
                        table.Cell().Background(zebra)
                            .BorderBottom(0.6f).BorderColor(palette.Line).Padding(4)
                            .Text(line.Changed ? "変化あり" : "同じ").FontSize(8.8f)
                            .FontColor(line.Changed ? palette.Enji : palette.SubInk);
                    }
                });

                // The narrative comes after the table and is only reached when a Diff exists.
                column.Item().PaddingTop(12).Text(request.Diff.Narrative)
                    .FontSize(10).LineHeight(1.65f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddReadingPage(IDocumentContainer container, PdfReportContext ctx, DiffReportPdfRequest request)
    {
        var palette = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "今回の一卦");

                var primary = request.CurrentReading.Primary;
                column.Item().PaddingTop(10).Text($"第{primary.No}卦「{primary.Name}（{primary.Reading}）」／{primary.Keyword}")
                    .FontSize(11).SemiBold().FontColor(palette.Navy);
                // The paraphrase is preferred, and the summary is used when the paraphrase is
                // null, empty or whitespace.
                column.Item().PaddingTop(6).Text(string.IsNullOrWhiteSpace(primary.GuaCiParaphrase) ? primary.Summary : primary.GuaCiParaphrase)
                    .FontSize(10.5f).LineHeight(1.7f);

                column.Item().PaddingTop(14).Background(palette.Washi).Border(1).BorderColor(palette.Line).Padding(10)
                    .Text(primary.Advice).FontSize(10).LineHeight(1.6f);

                // The flag check alone would allow a null PreviousReading here, so both are tested
                // before Primary is dereferenced.
                if (request.HasPriorReading && request.PreviousReading is not null)
                {
                    var previousPrimary = request.PreviousReading.Primary;
                    column.Item().PaddingTop(18).Text("前回の一卦（参考）").FontSize(10.5f).SemiBold().FontColor(palette.Navy);
                    column.Item().PaddingTop(4).Text($"第{previousPrimary.No}卦「{previousPrimary.Name}（{previousPrimary.Reading}）」／{previousPrimary.Keyword}")
                        .FontSize(9.8f);
                    column.Item().PaddingTop(4).Text(previousPrimary.Advice).FontSize(9.5f)
                        .FontColor(palette.SubInk).LineHeight(1.6f);
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, DiffReportPdfRequest request)
    {
        var palette = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって");
                column.Item().PaddingTop(12).Text(
                        $"本レポートは、{request.CustomerName} 様の「{request.Theme}」というテーマについて、"
                        + "複数回の立筮結果を機械的に並べたものです。周易の枠内での目安であり、"
                        + "将来を保証するものではありません。次回の鑑定・ご相談の参考としてご活用ください。")
                    .FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(palette.Enji);
                // The profile's disclaimer comes first, followed on a new line by a fixed note
                // that asks readers not to copy or reprint the report.
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });
            // Every page builder ends with the same footer call, so page footers stay consistent
            // across the report.
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
