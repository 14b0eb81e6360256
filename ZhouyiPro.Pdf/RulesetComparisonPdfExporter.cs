/*
 * Validates a comparison request, registers the bundled fonts, and builds a QuestPDF document with
 * a cover page, one table page per distinct casting-method label in the request rows, and a
 * closing notice. All three page builders share a single PdfReportContext built once in Export. It
 * carries the profile, trial flag, font name and palette, so every page is styled and watermarked
 * the same way. Export writes the PDF into the requested directory under a local-time-stamped
 * name. It then reads the saved file back for its byte size and page count and returns them with a
 * summary message.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using FortuneKit.Pdf;
using ZhouyiPro.Application.Operations;

namespace ZhouyiPro.Pdf;

public sealed class RulesetComparisonPdfExporter : IRulesetComparisonPdfExporter
{
    /// <summary>
    /// Family name under which the bundled fonts are registered; the same name goes into the report
    /// context, so text set in that family resolves to these files.
    /// </summary>
    private const string FontName = "ZhouyiMincho";
    private const bool IsPremiumBuild = true;
    /// <summary>
    /// Looked up in resources/fonts under the application's base directory.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    {
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    };

    /// <summary>
    /// Blank output directories and empty Rows are rejected with ArgumentException before anything
    /// touches the file system, so no empty report is ever written.
    /// </summary>
    public RulesetComparisonPdfResult Export(RulesetComparisonPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        if (request.Rows.Count == 0)
        {
            throw new ArgumentException("Rows must not be empty.", nameof(request));
        }

        // CreateDirectory does nothing when the folder already exists, so repeated exports into
        // one folder succeed.
        Directory.CreateDirectory(request.OutputDirectory);

        PdfFonts.EnsureRegistered(FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        // A null Profile falls back to the default branding profile, and the theme id is resolved
        // to the palette every page later reads through ctx.Palette.
        var ctx = new PdfReportContext(
            request.Profile ?? ZhouyiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            ZhouyiPremiumDesignThemes.Resolve(request.DesignThemeId),
            TrialWatermarkText: "体験版　SAMPLE",
            TrialHeaderText: "【体験版・SAMPLE】 ");

        // Pages appear in the order these builders add them: cover, then table pages, then the
        // closing page.
        var document = QuestPDF.Fluent.Document.Create(container =>
        {
            AddCoverPage(container, ctx, request);
            AddTablePages(container, ctx, request);
            AddClosingPage(container, ctx);
        });

        // The name embeds the local time formatted to the second, as yyyyMMdd_HHmmss.
        var pdfFileName = PdfReportComponents.MakeSafeFileName($"流派比較_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        var pdfPath = Path.Combine(request.OutputDirectory, pdfFileName);
        document.GeneratePdf(pdfPath);

        // Page count and size come from the file actually written, not from the layout.
        var pdfPages = PdfPageCounter.Count(pdfPath);
        var pdfSizeBytes = new FileInfo(pdfPath).Length;
        return new RulesetComparisonPdfResult(
            pdfPath,
            pdfSizeBytes,
            pdfPages,
            DateTimeOffset.Now,
            $"流派比較PDF（{request.Rows.Count}行）を作成しました（{pdfPages}頁）。");
    }

    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, RulesetComparisonPdfRequest request)
    {
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "流派比較レポート", "立筮法6種 × 変爻解釈3方式の組み合わせ比較");
                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Text("本レポートは、固定のシード（同一の疑似乱数の種）から、三枚銅貨法・本筮法・中筮法・略筮法・サイコロの5種のデジタル立筮法でそれぞれ立筮し、さらに手動入力（三枚銅貨法と同じ結果を手入力した場合の例）を加えた計6通りの立筮法について、朱熹式・全変爻を読む・之卦の卦辞を主とするの3種の変爻解釈規則を適用した結果を、同じ条件で機械的に並べたものです。立筮法によって確率テーブルが異なるため、同じシードでも実際の卦・変爻は立筮法ごとに異なります。流派・鑑定方針の説明資料としてご活用ください。").FontSize(9.8f).LineHeight(1.65f);
                column.Item().PaddingTop(16).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Fixed 120-point label column; the value column takes the rest of the
                        // width.
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "比較対象", "立筮法6種 × 変爻解釈規則3種＝18通り");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddTablePages(IDocumentContainer container, PdfReportContext ctx, RulesetComparisonPdfRequest request)
    {
        var p = ctx.Palette;

        // One header builder shared by every table page; QuestPDF repeats header cells at the top
        // of each page when a table spills over.
        Action<TableCellDescriptor> header = cell =>
        {
            foreach (var text in new[] { "変爻解釈規則", "本卦", "之卦", "変爻", "焦点" })
            {
                cell.Cell().Background(p.Navy).Padding(5).Text(text).FontColor(Colors.White).FontSize(9).SemiBold();
            }
        };

        // GroupBy yields groups in the order each label first appears in Rows and keeps the rows'
        // original order inside each group, so the caller's ordering decides both page order and
        // row order.
        foreach (var group in request.Rows.GroupBy(r => r.CastMethodLabel))
        {
            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    var first = group.First();
                    // The subtitle depends only on the group's first row; IsDigital on the other
                    // rows is never consulted.
                    PdfReportComponents.AddHeading(column, ctx, $"立筮法：{group.Key}", first.IsDigital ? "デジタル立筮（固定シード）" : "手動入力の代表例（三枚銅貨法と同じ6爻を手入力）");
                    column.Item().PaddingTop(10).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1.6f);
                            columns.RelativeColumn(1.6f);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1.8f);
                        });

                        table.Header(header);

                        // Alternating shading by position in the group: row 0 is white, row 1
                        // Washi, row 2 white again.
                        var i = 0;
                        foreach (var row in group)
                        {
                            var bg = i++ % 2 == 1 ? p.Washi : "#FFFFFF";

                            // Each row adds exactly five cells, and the table fills them left to
                            // right into the five columns, so the values stay aligned under the
                            // five header labels.
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(row.ChangingLineRuleSetLabel).FontSize(8.8f).SemiBold().FontColor(p.Navy);
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(row.PrimaryLabel).FontSize(8.6f);
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(row.TransformedLabel).FontSize(8.6f);
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(row.ChangingLinesLabel).FontSize(8.6f);
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(row.FocusLabel).FontSize(8.6f);
                        }
                    });
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        }
    }

    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx)
    {
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって", null);
                column.Item().PaddingTop(12).Text("本レポートは流派・鑑定方針の違いを機械的に比較する資料であり、いずれの立筮法・変爻解釈規則が優れているかを判定するものではありません。実際の鑑定では、鑑定士の流派方針に沿った立筮法・解釈規則を選んでご利用ください。").FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer comes first, followed by a newline and a fixed line
                // about reproduction.
                column.Item().PaddingTop(4).Text($"{ctx.Profile.Disclaimer}\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
