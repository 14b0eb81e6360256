/*
 * Builds a family compatibility PDF from a request that lists members and already-scored pairs,
 * writes it to the requested folder, and reports what was produced. Export checks the request,
 * prepares the output folder and font, and builds one shared PdfReportContext that every page
 * builder reads for palette, font and footer. The four Add*Page methods are called in a fixed
 * order inside Document.Create, and that order is the page order: cover, matrix, one page per pair
 * up to fifteen, then the closing page. No state is kept between calls, so each Export works only
 * from its own request.
 */
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Core.Domain;

namespace ZhouyiPro.Pdf;

/// <summary>家族相性マトリクスPDF出力（3〜6名対象）。</summary>
public sealed class FamilyMatrixPdfExporter : IFamilyMatrixPdfExporter
{
    private const string FontName = "ZhouyiMincho";
    /// <summary>
    /// These font files are passed with FontName to PdfFonts.EnsureRegistered. The context passes
    /// the same FontName on to the page builders, so the name and the files must stay in step.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    ];

    private const bool IsPremiumBuild = true;
    /// <summary>
    /// Three to six members form at most 6×5/2 = 15 pairs. With a valid member count, this cap only
    /// trims detail pages when the request carries more pair entries than the members can form.
    /// </summary>
    private const int MaxPairDetails = 15; // 6名以下なので最大15組

    /// <summary>
    /// Checks run in order (family name, output folder, member count), and the first failure throws
    /// before anything touches the disk. The pair list is not checked against the members. With
    /// zero pairs the document still has a cover, a matrix and a closing page.
    /// </summary>
    public FamilyMatrixPdfResult Export(FamilyMatrixPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.FamilyName))
            throw new ArgumentException("Family name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
            throw new ArgumentException("Output directory is required.", nameof(request));
        // Both bounds are inclusive: 3 and 6 pass, while 2 or 7 throw ArgumentOutOfRangeException
        // with the given count in the message.
        if (request.Members.Count < 3 || request.Members.Count > 6)
            throw new ArgumentOutOfRangeException(nameof(request),
                $"家族相性マトリクスは3〜6名に対応しています（{request.Members.Count}名が指定されました）。");

        // Creating the folder first lets GeneratePdf write into a folder that did not exist yet.
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(request.OutputDirectory);
        // This runs before Document.Create so the font is registered by the time pages are laid
        // out. The font folder is resolved from the application's base directory, not the working
        // directory.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        // A null Profile falls back to ZhouyiBranding.DefaultProfile. The closing page reads its
        // disclaimer from whichever profile ends up here.
        var ctx = new PdfReportContext(
            request.Profile ?? ZhouyiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            ZhouyiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版　SAMPLE",
            "【体験版・SAMPLE】 ");

        var members = request.Members;
        var pairs = request.Pairs;

        // Every page builder gets the same ctx, so the design theme and trial flag apply to all
        // pages alike.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request, members, pairs);
            AddMatrixPage(container, ctx, members, pairs);
            AddPairDetailPages(container, ctx, pairs);
            AddClosingPage(container, ctx, request);
        });

        // The timestamp has second resolution, so two exports for the same family within one
        // second produce the same path.
        var fileName = PdfReportComponents.MakeSafeFileName(
            $"{request.FamilyName}_{DateTime.Now:yyyyMMdd_HHmmss}_家族相性マトリクス.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(path);
        // The page count is read back from the written file rather than computed, because the
        // layout decides how many pages each builder's content actually fills.
        var pageCount = PdfPageCounter.Count(path);
        var fileSize = new FileInfo(path).Length;
        // The pair figure is the full pairs.Count, not the number of detail pages, which
        // Take(MaxPairDetails) may have cut.
        return new FamilyMatrixPdfResult(path, fileSize, pageCount, pairs.Count, DateTimeOffset.Now,
            $"家族相性マトリクスPDF（{members.Count}名・{pairs.Count}組）を作成しました。");
    }

    // ────────────────────────────────────────
    // 表紙ページ
    // ────────────────────────────────────────

    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx,
        FamilyMatrixPdfRequest request,
        IReadOnlyList<FamilyMatrixMember> members,
        IReadOnlyList<FamilyMatrixPairEntry> pairs)
    {
        var p = ctx.Palette;
        // Average throws on an empty sequence, so zero pairs gives 0 here. Math.Round uses
        // banker's rounding by default: scores 60 and 65 average 62.5 and show as 62, while 61 and
        // 66 average 63.5 and show as 64.
        int avg = pairs.Count == 0 ? 0 : (int)Math.Round(pairs.Average(x => x.Result.OverallScore));

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, request.FamilyName + "　家族相性マトリクス",
                    "ご家族間の相性筮（周易）による関係性の傾向まとめ");

                column.Item().PaddingTop(16).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(120);
                        c.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "対象人数", $"{members.Count} 名");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "組み合わせ数", $"{pairs.Count} 組");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "平均スコア", $"{avg} 点");
                    // This date comes from its own DateTime.Now read, separate from the timestamp
                    // in the file name.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });

                column.Item().PaddingTop(16).Text("メンバー一覧").FontSize(11).SemiBold().FontColor(p.Navy);
                // Members are listed in request order, which is also the order of the matrix rows
                // and columns.
                column.Item().PaddingTop(6).Text(string.Join("　／　", members.Select(m => m.DisplayName))).FontSize(10).LineHeight(1.6f);

                column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("本レポートは、ご家族間の相性筮（周易）による関係性の傾向を機械的にまとめたものです。優劣を断定するものではなく、互いの理解を深めるための参考としてご活用ください。")
                    .FontSize(9.8f).LineHeight(1.6f);
            });
            // The footer is added after the content on every page, always through the same ctx.
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ────────────────────────────────────────
    // マトリクス表ページ
    // ────────────────────────────────────────

    private static void AddMatrixPage(IDocumentContainer container, PdfReportContext ctx,
        IReadOnlyList<FamilyMatrixMember> members,
        IReadOnlyList<FamilyMatrixPairEntry> pairs)
    {
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "相性マトリクス一覧", "◎（65点以上）／○（50点以上）／▲（50点未満）");

                column.Item().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        // One wider column holds the row names, followed by one equal column per
                        // member. This gives a square grid of members.Count × members.Count score
                        // cells.
                        c.RelativeColumn(1.4f); // 行ヘッダ
                        for (int j = 0; j < members.Count; j++)
                            c.RelativeColumn(1);
                    });

                    // ヘッダ行
                    table.Header(header =>
                    {
                        // The empty corner cell keeps each member name above its own column.
                        header.Cell().Background(p.Navy).Padding(4)
                            .Text("").FontSize(8).FontColor(Colors.White);
                        foreach (var m in members)
                        {
                            header.Cell().Background(p.Navy).Padding(4)
                                .Text(m.DisplayName).FontSize(8).FontColor(Colors.White).SemiBold();
                        }
                    });

                    // データ行
                    for (int i = 0; i < members.Count; i++)
                    {
                        // Row 0 is white and odd rows get Washi, so the stripes alternate from the
                        // first member.
                        var bg = i % 2 == 1 ? p.Washi : "#FFFFFF";

                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4)
                            .Text(members[i].DisplayName).FontSize(8.6f).SemiBold().FontColor(p.Navy);

                        for (int j = 0; j < members.Count; j++)
                        {
                            // A member paired with themselves has no score, so the diagonal shows
                            // a dash.
                            if (i == j)
                            {
                                table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4)
                                    .Text("―").FontSize(8.6f).FontColor(p.SubInk);
                                continue;
                            }

                            // Pairs are matched by display name in either order, so cells (i, j)
                            // and (j, i) show the same entry. If a name repeats, the first
                            // matching entry wins. A pair with no entry shows "-".
                            var pair = pairs.FirstOrDefault(x =>
                                (x.NameA == members[i].DisplayName && x.NameB == members[j].DisplayName) ||
                                (x.NameA == members[j].DisplayName && x.NameB == members[i].DisplayName));

                            // For example, a score of 70 shows as "◎ 70" and 55 shows as "○ 55".
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4)
                                .Text(pair is null ? "-" : $"{GradeSymbol(pair.Result.OverallScore)} {pair.Result.OverallScore}")
                                .FontSize(8.6f);
                        }
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Arms are tried top to bottom: 65 and above is ◎, 50 to 64 is ○, and anything lower,
    /// negatives included, is ▲. These limits must match the legend in the matrix heading.
    /// </summary>
    private static string GradeSymbol(int overallScore) => overallScore switch
    {
        >= 65 => "◎",
        >= 50 => "○",
        _ => "▲",
    };

    // ────────────────────────────────────────
    // 組み合わせごとの詳細ページ（最大15組）
    // ────────────────────────────────────────

    private static void AddPairDetailPages(IDocumentContainer container, PdfReportContext ctx,
        IReadOnlyList<FamilyMatrixPairEntry> pairs)
    {
        var p = ctx.Palette;

        // Detail pages follow the order of pairs in the request. Entries beyond the fifteenth
        // still count on the cover and in the matrix, but they get no page.
        foreach (var pair in pairs.Take(MaxPairDetails))
        {
            // r is declared inside the loop, so each page's lambda works on its own pair.
            var r = pair.Result;
            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    // The heading takes names from the Result, while the matrix matches on the
                    // entry's own NameA and NameB. The two can therefore differ when those fields
                    // disagree.
                    PdfReportComponents.AddHeading(column, ctx, r.NameA + " × " + r.NameB,
                        $"総合スコア {r.OverallScore} 点");

                    column.Item().PaddingTop(8).Text(r.Headline).FontSize(10.5f).LineHeight(1.65f);

                    column.Item().PaddingTop(14).Text("五行の関係").FontSize(11).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(4).Text(r.ElementRelation).FontSize(10).LineHeight(1.6f);

                    column.Item().PaddingTop(14).Text("テーマ別の傾向").FontSize(11).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(4).Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(1.3f);
                            c.ConstantColumn(50);
                            c.ConstantColumn(70);
                            c.RelativeColumn(2.5f);
                        });

                        table.Header(header =>
                        {
                            foreach (var h in new[] { "テーマ", "点", "評価", "コメント" })
                            {
                                header.Cell().Background(p.Navy).Padding(4)
                                    .Text(h).FontSize(8.6f).SemiBold().FontColor(Colors.White);
                            }
                        });

                        int i = 0;
                        foreach (var t in r.Themes)
                        {
                            // i++ reads the value before incrementing, so the first theme row is
                            // white and the stripes match the matrix page.
                            var bg = i++ % 2 == 1 ? p.Washi : "#FFFFFF";
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                                .Text(t.Theme).FontSize(8.6f);
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                                .Text(t.Score.ToString()).FontSize(8.6f);
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                                .Text(t.Grade).FontSize(8.6f);
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                                .Text(t.Comment).FontSize(8.3f).FontColor(p.SubInk);
                        }
                    });

                    // The notes box is left out when there are no notes. Otherwise each note goes
                    // on its own line.
                    if (r.Notes.Count > 0)
                    {
                        column.Item().PaddingTop(14).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                            .Text(string.Join("\n", r.Notes)).FontSize(9.5f).LineHeight(1.6f);
                    }
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        }
    }

    // ────────────────────────────────────────
    // 末尾ページ（ご利用にあたって／免責）
    // ────────────────────────────────────────

    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx,
        FamilyMatrixPdfRequest request)
    {
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // The subtitle is null, so this heading has only a title line.
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって", null);

                column.Item().PaddingTop(12).Text(
                    $"本レポートは、{request.FamilyName}様のご家族間の相性筮（周易）による関係性の傾向を機械的にまとめたものです。優劣の断定ではなく、日々のコミュニケーションの参考としてご活用ください。企業・組織内の人事評価等の目的にはご利用いただけません。")
                    .FontSize(10.5f).LineHeight(1.65f);

                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer comes first, and a fixed line about copying is appended
                // after it.
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
