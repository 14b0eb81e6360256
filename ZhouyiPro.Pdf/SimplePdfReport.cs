/*
 * What the mail reading, lecturer kit, follow-up center and preparation sheet exporters share:
 * writing one document (fonts registered, the standard design, the file read back for its size
 * and page count), a page with the common header, heading and footer, text paragraphs and a
 * shaded note box.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using ZhouyiPro.Application.Operations;

namespace ZhouyiPro.Pdf;

internal static class SimplePdfReport
{
    private const string FontName = "ZhouyiMincho";

    /// <summary>Where the bundled font files are looked for (resources/fonts beside the program).</summary>
    internal static readonly string FontDirectory = Path.Combine(AppContext.BaseDirectory, "resources", "fonts");

    internal static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    ];

    /// <summary>Builds the document and writes it as outputDirectory/fileName (made safe).</summary>
    public static (string Path, long Bytes, int Pages) Write(
        string outputDirectory, string fileName, PractitionerProfile? profile, bool isTrial, Action<IDocumentContainer, PdfReportContext> compose)
    {
        Directory.CreateDirectory(outputDirectory);
        PdfFonts.EnsureRegistered(FontName, FontDirectory, BundledFontFiles);
        var ctx = new PdfReportContext(profile ?? ZhouyiBranding.DefaultProfile, isTrial, FontName, null, "体験版　SAMPLE", "【体験版・SAMPLE】 ");
        var path = Path.Combine(outputDirectory, PdfReportComponents.MakeSafeFileName(fileName));
        Document.Create(container => compose(container, ctx)).GeneratePdf(path);
        return (path, new FileInfo(path).Length, PdfPageCounter.Count(path));
    }

    /// <summary>One page (more if the content flows over) with a chapter heading.</summary>
    public static void AddPage(IDocumentContainer container, PdfReportContext ctx, string title, string? subtitle, Action<ColumnDescriptor> content) =>
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, title, subtitle);
                content(column);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });

    /// <summary>One text item per non-blank line; 【…】 lines are set as subheadings.</summary>
    public static void AddParagraphs(ColumnDescriptor column, PdfReportContext ctx, string text)
    {
        foreach (var line in text.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0))
        {
            var isHeading = line.Trim().StartsWith('【') && line.Trim().EndsWith('】');
            var item = column.Item().PaddingTop(isHeading ? 12 : 5).Text(line.TrimEnd());
            if (isHeading)
            {
                item.FontSize(12).SemiBold().FontColor(ctx.Palette.Navy);
            }
            else
            {
                item.FontSize(10.5f).LineHeight(1.7f);
            }
        }
    }

    /// <summary>A caption and a shaded, bordered box of text (notes, disclaimers).</summary>
    public static void AddBox(ColumnDescriptor column, PdfReportContext ctx, string caption, string text, bool caution = false)
    {
        var p = ctx.Palette;
        column.Item().PaddingTop(16).Text(caption).FontSize(11).SemiBold().FontColor(caution ? p.Enji : p.Navy);
        column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
            .Text(text).FontSize(9.5f).LineHeight(1.6f);
    }

    /// <summary>A two-column key/value table.</summary>
    public static void AddKeyValues(ColumnDescriptor column, PdfReportContext ctx, params (string Key, string Value)[] rows) =>
        column.Item().PaddingTop(14).Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(120);
                columns.RelativeColumn();
            });
            foreach (var (key, value) in rows)
            {
                PdfReportComponents.AddKeyValueRow(table, ctx, key, value);
            }
        });
}
