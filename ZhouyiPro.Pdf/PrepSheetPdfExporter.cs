/*
 * The preparation sheets of one day as a PDF: one page per appointment, in time order, with the
 * booking (time, theme, status, memo), the last session and an excerpt of its note, this month's
 * hexagram of a matched customer with up to three recent monthly changes, and the note why a
 * customer could not be matched. A day without appointments gives one page that says so. A failure
 * returns an empty OutputPath and the reason.
 */
using QuestPDF.Fluent;
using ZhouyiPro.Application.Operations;

namespace ZhouyiPro.Pdf;

/// <summary>鑑定準備シート（予約1件につき1枚）を PDF にする。</summary>
public sealed class PrepSheetPdfExporter : IPrepSheetPdfExporter
{
    public PrepSheetPdfResult Export(PrepSheetPdfRequest request)
    {
        try
        {
            var date = $"{request.TargetDate:yyyy年M月d日}";
            var (path, bytes, pages) = SimplePdfReport.Write(request.OutputDirectory,
                $"鑑定準備シート_{request.TargetDate:yyyyMMdd}.pdf", request.Profile, false, (container, ctx) =>
                {
                    if (request.Appointments.Count == 0)
                    {
                        SimplePdfReport.AddPage(container, ctx, "鑑定準備シート", date, column =>
                            column.Item().PaddingTop(16).Text("この日の予約はありません。").FontSize(11));
                    }

                    foreach (var a in request.Appointments.OrderBy(a => a.ScheduledAt))
                    {
                        SimplePdfReport.AddPage(container, ctx, $"{a.CustomerName}　様",
                            $"鑑定準備シート　{date} {a.ScheduledAt.LocalDateTime:HH:mm}", column =>
                            {
                                SimplePdfReport.AddKeyValues(column, ctx,
                                    ("予約日時", $"{a.ScheduledAt.LocalDateTime:yyyy年M月d日 HH:mm}"),
                                    ("相談テーマ", a.SessionTheme),
                                    ("状態", a.Status),
                                    ("予約メモ", string.IsNullOrWhiteSpace(a.Memo) ? "—" : a.Memo),
                                    ("前回の鑑定", a.LastSessionSummary ?? "記録なし"));
                                if (a.Reading is { } reading)
                                {
                                    var h = reading.Primary;
                                    SimplePdfReport.AddBox(column, ctx, "今月の月運",
                                        $"第{h.No}卦「{h.Name}」（{h.Keyword}）\n{h.Summary}");
                                    if (a.UpcomingMonthlyEvents.Count > 0)
                                    {
                                        SimplePdfReport.AddBox(column, ctx, "最近の月運の切り替わり",
                                            string.Join("\n", a.UpcomingMonthlyEvents.Select(e => $"{e.Date:yyyy年M月}　{e.Title}（{e.Detail}）")));
                                    }
                                }

                                if (a.LastFeeling is not null)
                                {
                                    SimplePdfReport.AddBox(column, ctx, "前回の鑑定メモ（抜粋）", a.LastFeeling);
                                }

                                if (a.CustomerNote is not null)
                                {
                                    SimplePdfReport.AddBox(column, ctx, "確認事項", a.CustomerNote, caution: true);
                                }
                            });
                    }
                });
            return new PrepSheetPdfResult(path, bytes, pages, DateTimeOffset.Now,
                $"{date}の鑑定準備シート（予約{request.Appointments.Count}件）を作成しました（{pages}頁）。");
        }
        catch (Exception ex)
        {
            return new PrepSheetPdfResult("", 0, 0, DateTimeOffset.Now, $"鑑定準備シートを作成できませんでした：{ex.Message}");
        }
    }
}
