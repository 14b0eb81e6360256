/*
 * The lecturer kit as a PDF for a class: an overview (sample customer, level, counts), the steps
 * from the cast to what is read, in which a masked step shows only its title and an empty box for
 * the students to fill in, then the quiz (questions with their answers) and the glossary FAQ. A
 * failure returns an empty OutputPath and the reason.
 */
using QuestPDF.Fluent;
using ZhouyiPro.Application.Learning;
using ZhouyiPro.Application.Operations;

namespace ZhouyiPro.Pdf;

/// <summary>講師キット（手順・確認クイズ・用語 FAQ）を PDF にする。</summary>
public sealed class LecturerKitPdfExporter : ILecturerKitPdfExporter
{
    /// <summary>
    /// Never throws: a failure becomes a result with an empty path and zero size and pages, and
    /// still carries the masked count.
    /// </summary>
    public LecturerKitPdfResult Export(LecturerKitPdfRequest request)
    {
        // The masked count is taken before the try so that both the success and the failure result
        // can report it.
        var masked = request.Steps.Count(s => s.IsMasked);
        // Any level other than Intermediate is labelled 速習.
        var level = request.Level == LecturerKitLevel.Intermediate ? "中級" : "速習";
        try
        {
            // The timestamp to the second keeps repeated exports from sharing a name, unless two
            // run within the same second.
            var (path, bytes, pages) = SimplePdfReport.Write(request.OutputDirectory,
                $"{request.Title}_{level}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf", request.Profile, false, (container, ctx) =>
                {
                    var p = ctx.Palette;
                    SimplePdfReport.AddPage(container, ctx, request.Title, $"{request.CustomerName}様の鑑定を題材に（{level}）", column =>
                    {
                        SimplePdfReport.AddKeyValues(column, ctx,
                            ("題材", $"{request.CustomerName}　様"),
                            ("レベル", level),
                            ("手順", $"{request.Steps.Count}手順（うち空欄 {masked}）"),
                            ("確認クイズ", $"{request.Quiz.Count}問"),
                            ("講師", ctx.Profile.StoreName));
                        // Steps are printed in Order sequence whatever their list order, and the
                        // heading shows Order itself, so gaps or repeats in Order appear as they
                        // are.
                        foreach (var step in request.Steps.OrderBy(s => s.Order))
                        {
                            column.Item().PaddingTop(14).BorderBottom(0.6f).BorderColor(p.Line).PaddingBottom(2)
                                .Text($"手順{step.Order}　{step.Title}").FontSize(12).SemiBold().FontColor(p.Navy);
                            // A masked step's Body is never printed: a single space inside a
                            // bordered box padded by 22 leaves an empty area to write in.
                            if (step.IsMasked)
                            {
                                column.Item().PaddingTop(4).Text("（空欄：受講者が書き込みます）").FontSize(9).FontColor(p.Enji);
                                column.Item().PaddingTop(2).Border(0.8f).BorderColor(p.Line).Padding(22).Text(" ");
                            }
                            else
                            {
                                column.Item().PaddingTop(5).Text(step.Body).FontSize(10.5f).LineHeight(1.7f);
                            }
                        }
                    });
                    // The quiz page is added even when Quiz is empty, leaving only its heading.
                    SimplePdfReport.AddPage(container, ctx, "確認クイズ", "答えは各問の下にあります。", column =>
                    {
                        // Numbering comes from a pre-incremented counter, so questions are
                        // numbered 1, 2, 3… in list order.
                        var n = 0;
                        foreach (var item in request.Quiz)
                        {
                            column.Item().PaddingTop(12).Text($"問{++n}　{item.Question}").FontSize(10.5f).SemiBold();
                            column.Item().PaddingTop(4).Background(p.Washi).Padding(6).Text($"答　{item.Answer}").FontSize(10).FontColor(p.SubInk);
                        }
                    });
                    // Unlike the quiz, the FAQ page is left out entirely when there are no
                    // entries.
                    if (request.Faqs.Count > 0)
                    {
                        SimplePdfReport.AddPage(container, ctx, "用語 FAQ", "講座でよく尋ねられる言葉", column =>
                        {
                            foreach (var faq in request.Faqs)
                            {
                                column.Item().PaddingTop(10).Text(faq.Question).FontSize(10.5f).SemiBold().FontColor(p.Navy);
                                column.Item().PaddingTop(3).Text(faq.Answer).FontSize(10).LineHeight(1.6f);
                            }
                        });
                    }
                });
            return new LecturerKitPdfResult(path, bytes, pages, masked, DateTimeOffset.Now,
                $"講師キットPDF（{level}・{request.Steps.Count}手順・空欄{masked}）を作成しました（{pages}頁）。");
        }
        catch (Exception ex)
        {
            // The message carries the exception text as the reason.
            return new LecturerKitPdfResult("", 0, 0, masked, DateTimeOffset.Now, $"講師キットPDFを作成できませんでした：{ex.Message}");
        }
    }
}
