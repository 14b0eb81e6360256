/*
 * The mail reading pack as a PDF: the customer, category and character counts, then the letter as
 * it is sent (greeting, the drafted reading with its 【…】 sections, closing), the disclaimer and
 * the practitioner's signature. Greeting, closing and disclaimer come filled in from the mail
 * templates. A failure returns an empty OutputPath and the reason.
 */
using QuestPDF.Fluent;
using ZhouyiPro.Application.Operations;

namespace ZhouyiPro.Pdf;

/// <summary>メール鑑定パック（挨拶・鑑定本文・結び・免責）を PDF にする。</summary>
public sealed class MailReadingPdfExporter : IMailReadingPdfExporter
{
    public MailReadingPdfResult Export(MailReadingPdfRequest request)
    {
        var charCount = request.DraftBody.Length;
        try
        {
            var (path, bytes, pages) = SimplePdfReport.Write(request.OutputDirectory,
                $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_メール鑑定.pdf", request.Profile, request.IsTrial,
                (container, ctx) => SimplePdfReport.AddPage(container, ctx, "メール鑑定", $"テーマ「{request.CategoryLabel}」", column =>
                {
                    SimplePdfReport.AddKeyValues(column, ctx,
                        ("お名前", $"{request.CustomerName}　様"),
                        ("テーマ", request.CategoryLabel),
                        ("字数", $"{charCount:N0}字（目安 {request.TargetChars:N0}字）"),
                        ("作成日", $"{DateTime.Now:yyyy年M月d日}"));
                    column.Item().PaddingTop(10);
                    SimplePdfReport.AddParagraphs(column, ctx, request.Greeting);
                    column.Item().PaddingTop(8);
                    SimplePdfReport.AddParagraphs(column, ctx, request.DraftBody);
                    column.Item().PaddingTop(8);
                    SimplePdfReport.AddParagraphs(column, ctx, request.Closing);
                    SimplePdfReport.AddBox(column, ctx, "免責事項", request.Disclaimer.Trim(), caution: true);
                    column.Item().PaddingTop(24).AlignCenter().Text(ctx.Profile.StoreName).FontSize(12).SemiBold().FontColor(ctx.Palette.Navy);
                }));
            return new MailReadingPdfResult(path, bytes, pages, charCount, DateTimeOffset.Now,
                $"メール鑑定PDF（{charCount:N0}字・{pages}頁）を作成しました。");
        }
        catch (Exception ex)
        {
            return new MailReadingPdfResult("", 0, 0, charCount, DateTimeOffset.Now, $"メール鑑定PDFを作成できませんでした：{ex.Message}");
        }
    }
}
