/*
 * The follow-up center as a PDF: a dashboard page (the window, customers, letters, events by kind
 * and the customers skipped for lack of a birth date), then one letter page per customer
 * (greeting, this month's hexagram, the coming milestones, closing, disclaimer, signature). A
 * failure returns an empty OutputPath and the reason.
 */
using QuestPDF.Fluent;
using ZhouyiPro.Application.Operations;

namespace ZhouyiPro.Pdf;

/// <summary>フォローセンター（集計とお便り）を PDF にする。</summary>
public sealed class FollowUpCenterPdfExporter : IFollowUpCenterPdfExporter
{
    /// <summary>
    /// Never throws: any exception inside the try, from the directory, fonts, layout or file write,
    /// comes back as a result with an empty path, zero bytes and zero pages, and the exception
    /// message.
    /// </summary>
    public FollowUpCenterPdfResult Export(FollowUpCenterPdfRequest request)
    {
        try
        {
            // Events from every letter are flattened once and reused for both the dashboard counts
            // and the result message. For example, letters holding 2, 0 and 4 events give 8.
            var events = request.Letters.SelectMany(l => l.Events).ToList();
            // The file name comes only from From and Months, so two exports with the same window
            // target the same path. The trial flag is fixed to false here.
            var (path, bytes, pages) = SimplePdfReport.Write(request.OutputDirectory,
                $"フォローセンター_{request.From:yyyyMMdd}_{request.Months}か月.pdf", request.Profile, false, (container, ctx) =>
                {
                    var p = ctx.Palette;
                    SimplePdfReport.AddPage(container, ctx, "フォローセンター",
                        $"{request.From:yyyy年M月d日}〜{request.Until:yyyy年M月d日}（{request.Months}か月）の節目", column =>
                        {
                            // The spread adds one row per kind in ZhouyiFollowUpKinds.All,
                            // including 0件 rows. An event whose Kind is not in All still counts
                            // toward the 節目 total but gets no row of its own.
                            SimplePdfReport.AddKeyValues(column, ctx,
                                [
                                    ("顧客数", $"{request.CustomerCount}名"),
                                    ("お便りの対象", $"{request.Letters.Count}名"),
                                    ("節目", $"{events.Count}件"),
                                    .. ZhouyiFollowUpKinds.All.Select(kind => ($"　{kind}", $"{events.Count(e => e.Kind == kind)}件")),
                                    ("生年月日が未登録", $"{request.SkippedCustomerNames.Count}名"),
                                ]);
                            // The skipped-customer row always appears, even as 0名, but the box
                            // listing their names appears only when at least one customer was
                            // skipped.
                            if (request.SkippedCustomerNames.Count > 0)
                            {
                                SimplePdfReport.AddBox(column, ctx, "生年月日が未登録のため対象外とした顧客",
                                    string.Join("、", request.SkippedCustomerNames.Select(n => $"{n}様")));
                            }
                        });
                    // Each letter is a separate AddPage, so every customer starts on a new page.
                    // An empty Letters list gives a dashboard-only document.
                    foreach (var letter in request.Letters)
                    {
                        SimplePdfReport.AddPage(container, ctx, $"{letter.CustomerName}　様", "フォローセンターからのお便り", column =>
                        {
                            SimplePdfReport.AddParagraphs(column, ctx, letter.Greeting);
                            SimplePdfReport.AddBox(column, ctx, "今月の卦", letter.MonthlyOverview);
                            column.Item().PaddingTop(16).Text("これからの節目").FontSize(11).SemiBold().FontColor(p.Navy);
                            foreach (var e in letter.Events)
                            {
                                // A birthday's detail is its date again, so only a monthly change shows its detail.
                                var detail = e.Kind == ZhouyiFollowUpKinds.Birthday ? "" : $"（{e.Detail}）";
                                column.Item().PaddingTop(5).Text($"{e.Date:M月d日}　{e.Title}{detail}").FontSize(10.5f);
                            }

                            // This empty padded item only adds space between the event list and
                            // the closing.
                            column.Item().PaddingTop(10);
                            SimplePdfReport.AddParagraphs(column, ctx, letter.Closing);
                            SimplePdfReport.AddBox(column, ctx, "免責事項", request.Disclaimer.Trim(), caution: true);
                            column.Item().PaddingTop(20).AlignCenter().Text(ctx.Profile.StoreName).FontSize(12).SemiBold().FontColor(p.Navy);
                        });
                    }
                });
            // The page count is read back from the written file, so it includes pages that content
            // flowed onto.
            return new FollowUpCenterPdfResult(path, bytes, pages, DateTimeOffset.Now,
                $"フォローセンターPDF（お便り{request.Letters.Count}通・節目{events.Count}件）を作成しました（{pages}頁）。");
        }
        catch (Exception ex)
        {
            return new FollowUpCenterPdfResult("", 0, 0, DateTimeOffset.Now, $"フォローセンターPDFを作成できませんでした：{ex.Message}");
        }
    }
}
