/*
 * Builds Zhouyi divination reports with QuestPDF, either writing them to a PDF file or rasterizing
 * them to PNG page images for preview. Both entry points check the request, register the bundled
 * fonts and build a PdfReportContext from the request's profile, trial flag and theme, then share
 * one document builder chosen by report kind. Standard and complete reports are assembled from
 * keyed chapter descriptors that saved layout settings can reorder or hide, and they may gain a
 * user-written message chapter before the closing page. Chart pages pick SVGs by fixed index from
 * ChartSvgs and are skipped when their SVG is absent. Narrative chapters filter or select sections
 * of the shared reading text by heading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using ZhouyiPro.Application.Operations;
using static FortuneKit.Pdf.PdfReportComponents;

namespace ZhouyiPro.Pdf;

/// <summary>
/// 易占鑑定書の PDF 出力（FortuneKit.Pdf の共通部品で構成）。
/// </summary>
public sealed class ZhouyiPdfReportExporter : IReadingReportExporter, IReadingReportPreviewer
{
    /// <summary>
    /// Name the bundled font files are registered under; it reaches every page through
    /// PdfReportContext, so it must match the name used at registration.
    /// </summary>
    private const string FontName = "ZhouyiMincho";

    /// <summary>
    /// Font files looked up under resources/fonts beside the application base directory and
    /// registered together under FontName.
    /// </summary>
    private static readonly string[] BundledFontFiles = new[]
    {
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    };

    private const bool IsPremiumBuild = true;

    /// <summary>
    /// Closing-page headings: summary, standard and hexagram-detail reports close with the first,
    /// complete reports with the second, and compatibility reports with the third.
    /// </summary>
    private const string PersonalSummaryHeading = "総論";
    private const string CompleteSummaryHeading = "立筮の要約";
    private const string CompatibilitySummaryHeading = "総合所見";

    /// <summary>
    /// Group value that splits SummaryLines: rows with exactly this group, compared ordinally, go
    /// only to the line-texts page, and all other rows go to the overview fact table.
    /// </summary>
    private const string LineTextGroup = "爻辞";

    /// <summary>
    /// Optional source of saved chapter order, hidden chapters and the custom message chapter; when
    /// it is null every report uses the built-in order and gets no custom chapter.
    /// </summary>
    private readonly IReportLayoutStore? _layoutStore;

    /// <summary>
    /// Passing no store is allowed; LoadLayoutSettings then yields null and layout customization is
    /// skipped entirely.
    /// </summary>
    public ZhouyiPdfReportExporter(IReportLayoutStore? layoutStore = null)
    {
        _layoutStore = layoutStore;
    }

    /// <summary>
    /// Does all its work synchronously on the calling thread and returns an already completed task;
    /// cancellation is observed only once, before any file or font work starts.
    /// </summary>
    public Task<ReportExportResultDto> ExportAsync(
        ReportExportRequest request,
        CancellationToken cancellationToken = default)
    {
        // Both checks run before the output directory is created, so an invalid request leaves
        // nothing on disk.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // Once past this point the export cannot be cancelled; PDF generation itself does not take
        // the token.
        cancellationToken.ThrowIfCancellationRequested();

        // Picks the completion-message title and the file-name label; any kind not listed,
        // including Standard, falls back to the standard labels, which matches BuildDocument's
        // default branch.
        var (titleLabel, fileLabel) = request.Kind switch
        {
            ReportExportKind.Summary => ("要約鑑定書", "要約版"),
            ReportExportKind.Complete => ("完全鑑定書", "完全版"),
            ReportExportKind.HexagramDetail => ("卦象詳解鑑定書", "卦象詳解"),
            ReportExportKind.Compatibility => ("相性鑑定書", "相性"),
            _ => ("標準鑑定書", "標準"),
        };

        // Creates the directory and any missing parents; an existing directory is left as is.
        Directory.CreateDirectory(request.OutputDirectory);
        // The customer name is user input, so the whole name is passed through MakeSafeFileName;
        // the second-resolution local timestamp keeps repeated exports for the same customer and
        // kind apart, e.g. a standard report saved at 14:05:09 ends in _標準_<date>_140509.pdf.
        var fileName = MakeSafeFileName($"{request.CustomerName}_易占鑑定_{fileLabel}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        var outputPath = Path.Combine(request.OutputDirectory, fileName);

        // Fonts must be registered before GeneratePdf lays out any text, since pages refer to them
        // only by FontName.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        // Falls back to the default branding profile when the request has none; the last two
        // arguments are the trial labels handed to the context together with IsTrial.
        var ctx = new PdfReportContext(
            request.Profile ?? ZhouyiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            ZhouyiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版\u3000SAMPLE",
            "【体験版・SAMPLE】 ");

        // Layout is read from the store on every export, so settings saved between exports take
        // effect on the next one.
        var layoutSettings = LoadLayoutSettings();
        var document = BuildDocument(request, ctx, layoutSettings);
        document.GeneratePdf(outputPath);

        // Reads the size back from the written file rather than from the generator, so the
        // reported byte count is what actually landed on disk.
        var sizeBytes = new FileInfo(outputPath).Length;
        var result = new ReportExportResultDto(
            outputPath,
            sizeBytes,
            DateTimeOffset.Now,
            $"{titleLabel}（PDF）を作成しました。");

        return Task.FromResult(result);
    }

    /// <summary>
    /// Produces the same document as ExportAsync but returns one PNG byte array per page and writes
    /// nothing, which is why it does not require an output directory.
    /// </summary>
    public Task<IReadOnlyList<byte[]>> RenderPagesAsync(
        ReportExportRequest request,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        // Like ExportAsync, the token is checked only here; rendering itself runs synchronously
        // without it.
        cancellationToken.ThrowIfCancellationRequested();

        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        var ctx = new PdfReportContext(
            request.Profile ?? ZhouyiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            ZhouyiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版\u3000SAMPLE",
            "【体験版・SAMPLE】 ");

        // 150 DPI PNG at high quality; an A4-sized page comes out at roughly 1240 by 1754 pixels.
        var settings = new ImageGenerationSettings
        {
            RasterDpi = 150,
            ImageFormat = ImageFormat.Png,
            ImageCompressionQuality = ImageCompressionQuality.High,
        };

        // ToList forces every page to be rendered before the task is returned, so callers get a
        // complete, indexable list.
        var document = BuildDocument(request, ctx, LoadLayoutSettings());
        var images = document.GenerateImages(settings).ToList();
        return Task.FromResult<IReadOnlyList<byte[]>>(images);
    }

    /// <summary>
    /// Only standard and complete reports receive layout settings; summary, hexagram-detail and
    /// compatibility reports always use their fixed page order and never get the custom chapter.
    /// </summary>
    private Document BuildDocument(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings) =>
        request.Kind switch
        {
            ReportExportKind.Summary => BuildSummary(request, ctx),
            ReportExportKind.HexagramDetail => BuildHexagramDetail(request, ctx),
            ReportExportKind.Compatibility => BuildCompatibility(request, ctx),
            ReportExportKind.Complete => BuildComplete(request, ctx, layoutSettings),
            _ => BuildStandard(request, ctx, layoutSettings),
        };

    /// <summary>
    /// 保存済みの <see cref="ReportLayoutSettings"/>。ストア未指定時は <see langword="null"/>。
    /// </summary>
    private ReportLayoutSettings? LoadLayoutSettings() => _layoutStore?.Load();

    /// <summary>
    /// Returns chapters in the saved order, drops disabled ones, ignores unknown or repeated keys,
    /// and appends chapters the settings never mention in their default order. Example: defaults
    /// [overview, board, map, narrative] with settings [narrative on, board off, narrative on, x
    /// on] give [narrative, overview, map]: board is hidden, the second narrative and x are
    /// ignored, overview and map are appended.
    /// </summary>
    private static List<ChapterDescriptor> ApplyChapterLayout(
        List<ChapterDescriptor> all,
        IReadOnlyList<ReportChapterSetting>? settings)
    {
        // No saved settings means the default list itself is returned, not a copy.
        if (settings is null || settings.Count == 0)
        {
            return all;
        }

        // Keys within one descriptor list must be unique or ToDictionary throws; both built-in
        // lists keep them unique.
        var byKey = all.ToDictionary(d => d.Key);
        var seen = new HashSet<string>();
        var ordered = new List<ChapterDescriptor>();

        // First pass follows the user's order exactly.
        foreach (var s in settings)
        {
            // Every listed key is marked seen, enabled or not, so a later duplicate cannot re-add
            // or re-hide a chapter.
            if (!seen.Add(s.Key))
            {
                continue;
            }

            // A disabled chapter stays in seen, and that is what keeps the second pass from
            // bringing it back; enabled keys with no matching descriptor are silently dropped.
            if (s.Enabled && byKey.TryGetValue(s.Key, out var d))
            {
                ordered.Add(d);
            }
        }

        // Second pass appends chapters added to the defaults after the settings were saved, so new
        // chapters show up instead of being hidden by old layouts.
        foreach (var d in all)
        {
            if (seen.Add(d.Key))
            {
                ordered.Add(d);
            }
        }

        // The result holds only descriptors, which render when invoked inside Document.Create.
        return ordered;
    }

    /// <summary>
    /// Adds the message chapter only when both the title and the body are non-empty after trimming;
    /// a missing value counts as empty.
    /// </summary>
    private static void AppendCustomChapterIfPresent(IDocumentContainer container, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        if (layoutSettings is null)
        {
            return;
        }

        // Trimming here means a title or body of only spaces or newlines suppresses the chapter.
        var title = (layoutSettings.CustomChapterTitle ?? "").Trim();
        var body = (layoutSettings.CustomChapterBody ?? "").Trim();
        if (title.Length == 0 || body.Length == 0)
        {
            return;
        }

        AddCustomChapterPage(container, ctx, title, body);
    }

    /// <summary>
    /// Renders the user's message on a single page flow, one text item per non-blank line.
    /// </summary>
    private static void AddCustomChapterPage(IDocumentContainer container, PdfReportContext ctx, string title, string body)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, title, "鑑定士からのメッセージ");

                // Normalizes CRLF to LF and splits on LF, dropping blank and whitespace-only lines
                // and trimming the rest, e.g. "A\r\n\r\n  B" becomes two paragraphs "A" and "B",
                // each set 14pt below the previous one.
                var paragraphs = body.Replace("\r\n", "\n", StringComparison.Ordinal)
                    .Split(['\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (paragraphs.Length == 0)
                {
                    column.Item().PaddingTop(14)
                        .Text(body).FontSize(10.2f).LineHeight(1.62f).FontColor(p.Ink);
                    return;
                }

                // Each source line becomes its own paragraph item, so blank lines in the input
                // never create extra vertical space.
                foreach (var para in paragraphs)
                {
                    column.Item().PaddingTop(14)
                        .Text(para).FontSize(10.2f).LineHeight(1.62f).FontColor(p.Ink);
                }
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// 標準鑑定書・完全鑑定書の冒頭に共通して並ぶ章（鑑定の概要・卦象盤・五卦一望マップ）の定義。
    /// </summary>
    private List<ChapterDescriptor> BuildSharedIntroChapterDescriptors(ReportExportRequest request, PdfReportContext ctx) =>
    [
        new(
            "overview",
            c => AddOverviewPage(c, request, ctx)),
        new(
            "board",
            c => AddBoardPage(c, request, ctx)),
        new(
            "five-hexagram-map",
            c => AddFiveHexagramMapPage(c, request, ctx)),
    ];

    /// <summary>
    /// Standard chapters are the shared intro followed by the narrative and the two guide chapters;
    /// the keys are what StandardChapters settings refer to.
    /// </summary>
    private List<ChapterDescriptor> BuildStandardChapterDescriptors(ReportExportRequest request, PdfReportContext ctx)
    {
        var chapters = BuildSharedIntroChapterDescriptors(request, ctx);
        // The narrative strips the guide sections because the next two chapters pass exactly those
        // headings to AddReadingNarrativePages, so the text would otherwise appear twice.
        chapters.Add(
            new(
                "narrative",
                c => AddReadingNarrativePages(c, ctx, ExcludeGuideSections(request.ReadingText), "鑑定本文", "六十四卦が照らす、あなたへの言葉", null)));
        // This key and domain-reading also occur in the complete list, but each report kind has
        // its own settings list, so hiding one here does not affect the complete report.
        chapters.Add(
            new(
                "line-position-guide",
                c => AddReadingNarrativePages(
                    c,
                    ctx,
                    request.ReadingText,
                    "爻位論完全ガイド",
                    "得位/失位・中・正応/不応・比を六爻すべてで総覧し、爻位×八卦の深読みとあわせて掲載（プロプレミアム限定）",
                    "爻位論完全ガイド")));
        chapters.Add(
            new(
                "domain-reading",
                c => AddReadingNarrativePages(
                    c,
                    ctx,
                    request.ReadingText,
                    "領域リーディング",
                    "六爻位を人生領域・立場に対応づけて読み解きます（プロプレミアム限定・本製品独自の整理）",
                    "領域リーディング")));
        return chapters;
    }

    /// <summary>
    /// Complete chapters are the shared intro plus many heading-keyed narrative chapters and the
    /// line-position chart; all of them take the unfiltered reading text along with the heading of
    /// their section.
    /// </summary>
    private List<ChapterDescriptor> BuildCompleteChapterDescriptors(ReportExportRequest request, PdfReportContext ctx)
    {
        var chapters = BuildSharedIntroChapterDescriptors(request, ctx);
        // Uses the same heading that BuildComplete later passes to the closing page.
        chapters.Add(
            new(
                "cast-summary",
                c => AddReadingNarrativePages(c, ctx, request.ReadingText, CompleteSummaryHeading, "質問・立筮法・得卦の要約", CompleteSummaryHeading)));
        chapters.Add(
            new(
                "keyword-deep-dive",
                c => AddReadingNarrativePages(c, ctx, request.ReadingText, "卦のキーワード深読み", "本卦の核心概念を人生全般の視点で深読み（プロプレミアム限定・主要25卦のみ）", "卦のキーワード深読み")));
        chapters.Add(
            new(
                "five-hexagram-full",
                c => AddReadingNarrativePages(c, ctx, request.ReadingText, "五卦一望完全解説", "本卦・之卦・互卦・錯卦・綜卦のすべてを、卦辞・大象・現代語解説・読み筋まで掲載", "五卦一望完全解説")));
        chapters.Add(
            new(
                "trigram-pair-deep-dive",
                c => AddReadingNarrativePages(c, ctx, request.ReadingText, "上下卦の組み合わせ深読み", "本卦の上卦・下卦それぞれの性質と噛み合い方の深読み（プロプレミアム限定）", "上下卦の組み合わせ深読み")));
        chapters.Add(
            new(
                "derived-reading-deep-dive",
                c => AddReadingNarrativePages(c, ctx, request.ReadingText, "互卦・錯卦・綜卦の読み筋深読み", "本卦の上卦グループ別に見る、互卦・錯卦・綜卦の読み方の指針（プロプレミアム限定）", "互卦・錯卦・綜卦の読み筋深読み")));
        chapters.Add(
            new(
                "changing-line-deep-dive",
                c => AddReadingNarrativePages(c, ctx, request.ReadingText, "変爻深読み", "朱熹式の該当爻辞（原文・書き下し・現代語）と、全六爻の爻位論", "変爻深読み")));
        chapters.Add(
            new(
                "changing-count-deep-dive",
                c => AddReadingNarrativePages(c, ctx, request.ReadingText, "変爻数の深読み", "変爻の本数（0〜6本）別の読み方の指針・焦点・注意（プロプレミアム限定）", "変爻数の深読み")));
        // The only non-narrative chapter after the intro; it produces no page when ChartSvgs has
        // no SVG at index 1.
        chapters.Add(
            new(
                "line-position-chart",
                c => AddLinePositionPage(c, request, ctx)));
        chapters.Add(
            new(
                "line-position-guide",
                c => AddReadingNarrativePages(
                    c,
                    ctx,
                    request.ReadingText,
                    "爻位論完全ガイド",
                    "得位/失位・中・正応/不応・比を六爻すべてで総覧し、爻位×八卦の深読みとあわせて掲載（プロプレミアム限定）",
                    "爻位論完全ガイド")));
        chapters.Add(
            new(
                "seasonal",
                c => AddReadingNarrativePages(c, ctx, request.ReadingText, "十二消息・季節", "立筮時点の節気と十二消息卦が示す季節の巡り", "十二消息・季節")));
        chapters.Add(
            new(
                "seasonal-deep-dive",
                c => AddReadingNarrativePages(c, ctx, request.ReadingText, "十二消息卦の深読み", "十二消息卦12期それぞれの深読み解説（プロプレミアム限定）", "十二消息卦の深読み")));
        chapters.Add(
            new(
                "theme-guidance",
                c => AddReadingNarrativePages(c, ctx, request.ReadingText, "テーマ別指針", "ご相談テーマに沿った指針", "テーマ別指針")));
        chapters.Add(
            new(
                "theme-hexagram-deep-dive",
                c => AddReadingNarrativePages(c, ctx, request.ReadingText, "卦とテーマの深読み", "本卦とご相談テーマの組み合わせの深読み解説（プロプレミアム限定）", "卦とテーマの深読み")));
        chapters.Add(
            new(
                "domain-reading",
                c => AddReadingNarrativePages(
                    c,
                    ctx,
                    request.ReadingText,
                    "領域リーディング",
                    "六爻位を人生領域・立場に対応づけて読み解きます（プロプレミアム限定・本製品独自の整理）",
                    "領域リーディング")));
        return chapters;
    }

    /// <summary>
    /// Page order: cover, chapters after layout, optional custom chapter, then the closing page;
    /// cover and closing page are fixed and cannot be reordered or hidden.
    /// </summary>
    private Document BuildStandard(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        var all = BuildStandardChapterDescriptors(request, ctx);
        // A null layout or null StandardChapters keeps the default order.
        var ordered = ApplyChapterLayout(all, layoutSettings?.StandardChapters);

        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "標\u3000準\u3000鑑\u3000定\u3000書");
            foreach (var d in ordered)
            {
                d.Render(container);
            }

            // The custom chapter always sits after every reorderable chapter and before the
            // closing page.
            AppendCustomChapterIfPresent(container, ctx, layoutSettings);
            AddClosingPage(container, ctx, request.ReadingText, PersonalSummaryHeading);
        });
    }

    /// <summary>
    /// Fixed short report: cover, board chart, one narrative block and the closing page.
    /// </summary>
    private Document BuildSummary(ReportExportRequest request, PdfReportContext ctx)
    {
        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "要\u3000約\u3000鑑\u3000定\u3000書");
            AddBoardPage(container, request, ctx);
            // Unlike the other calls this passes three trailing headings rather than one or null.
            AddReadingNarrativePages(
                container,
                ctx,
                request.ReadingText,
                "占いの要点",
                "いま大切にしたい視点",
                PersonalSummaryHeading,
                "本卦の意味",
                "開運のヒント");
            AddClosingPage(container, ctx, request.ReadingText, PersonalSummaryHeading);
        });
    }

    /// <summary>
    /// Fixed report built around the hexagram structure; it has no deep-dive chapters, so those
    /// sections are removed from its narrative.
    /// </summary>
    private Document BuildHexagramDetail(ReportExportRequest request, PdfReportContext ctx)
    {
        // Strips sections whose headings contain 深読み or either guide heading, leaving the text
        // unchanged when none match.
        var narrativeText = ExcludePremiumDeepDiveSections(request.ReadingText);

        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "卦\u3000象\u3000詳\u3000解\u3000鑑\u3000定\u3000書");
            AddOverviewPage(container, request, ctx);
            AddBoardPage(container, request, ctx);
            AddLineTextsPage(container, request, ctx);
            AddLinePositionPage(container, request, ctx);
            AddReadingNarrativePages(container, ctx, narrativeText, "鑑定本文", "五卦の構造を踏まえた詳しい読み解き", null);
            AddClosingPage(container, ctx, request.ReadingText, PersonalSummaryHeading);
        });
    }

    /// <summary>
    /// Same assembly as BuildStandard but over the complete descriptor list and CompleteChapters
    /// settings.
    /// </summary>
    private Document BuildComplete(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        var all = BuildCompleteChapterDescriptors(request, ctx);
        var ordered = ApplyChapterLayout(all, layoutSettings?.CompleteChapters);

        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "完\u3000全\u3000鑑\u3000定\u3000書");
            foreach (var d in ordered)
            {
                d.Render(container);
            }

            AppendCustomChapterIfPresent(container, ctx, layoutSettings);

            // The closing page uses the complete-report summary heading rather than the personal
            // one.
            AddClosingPage(container, ctx, request.ReadingText, CompleteSummaryHeading);
        });
    }

    /// <summary>
    /// Fixed order: cover, overview table, chart and narrative; the chart page disappears when
    /// ChartSvgs has no SVG at index 2.
    /// </summary>
    private Document BuildCompatibility(ReportExportRequest request, PdfReportContext ctx)
    {
        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "相\u3000性\u3000鑑\u3000定\u3000書");
            AddCompatibilityOverviewPage(container, request, ctx);
            AddCompatibilityChartPage(container, request, ctx);
            AddReadingNarrativePages(container, ctx, request.ReadingText, "相性の読み解き", "二人の卦が示す関係の傾向", null);
            AddClosingPage(container, ctx, request.ReadingText, CompatibilitySummaryHeading);
        });
    }

    /// <summary>
    /// Every report shares the same cover text and differs only by the subtitle, whose characters
    /// are spaced with ideographic spaces.
    /// </summary>
    private static void AddCoverPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx, string subtitle)
    {
        AddClassicCoverPage(
            container,
            ctx,
            request.CustomerName,
            request.Theme,
            request.RuleSetName,
            new ClassicCoverContent(
                "易\u3000占\u3000鑑\u3000定\u3000書",
                "―\u3000六十四卦が照らす、いまの一手\u3000―",
                "易",
                subtitle,
                "本書は周易（六十四卦）に基づく鑑定の参考資料です。"));
    }

    /// <summary>
    /// Overview page: customer details, the fact table without line-text rows, and a fixed
    /// explanation of the method.
    /// </summary>
    private static void AddOverviewPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        // A null SummaryLines is treated as empty, which makes the fact table print its
        // placeholder row.
        var allLines = request.SummaryLines ?? [];
        // Line-text rows are excluded here because AddLineTextsPage shows them on their own page
        // in the hexagram-detail report.
        var nonLineTextFacts = allLines.Count == 0
            ? []
            : allLines
                .Where(l => !string.Equals(l.Group, LineTextGroup, StringComparison.Ordinal))
                .ToList();

        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, "鑑定の概要", "相談内容と立筮の構成");

                column.Item().PaddingTop(14).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });
                    AddKeyValueRow(table, ctx, "お名前", request.CustomerName + " 様");
                    AddKeyValueRow(table, ctx, "鑑定テーマ", string.IsNullOrWhiteSpace(request.Theme) ? "（未設定）" : request.Theme);
                    AddKeyValueRow(table, ctx, "採用流派", request.RuleSetName);
                    // Shows the local date at render time, not the time of the reading.
                    AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });

                column.Item().PaddingTop(18).Text("立筮・卦の内訳")
                    .FontSize(12).SemiBold().FontColor(p.Navy);

                // The fact table is drawn inside an Element callback so it can be placed as a
                // column item with its own padding.
                column.Item().PaddingTop(6)
                    .Element(e => AddFactTable(e, ctx, nonLineTextFacts));

                column.Item().PaddingTop(18).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("周易は、立筮によって得た六爻の陰陽（老陰・少陽・少陰・老陽）から本卦を定め、変化する爻（変爻）から之卦を導き、卦辞・爻辞に基づいて相談内容を読み解く占いです。本書では、実際に立てた卦と採用した流派（立筮法・変爻解釈規則）をそのまま掲載し、五卦一望（本卦・之卦・互卦・錯卦・綜卦）とあわせて鑑定文を構成しています。")
                    .FontSize(10.5f).LineHeight(1.5f);
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>立筮の基本項目＋卦体（SummaryLines）の表。鑑定の概要・相性鑑定の概要で共有（鑑定の概要では爻辞行を除外）。</summary>
    private static void AddFactTable(IContainer container, PdfReportContext ctx, IReadOnlyList<ReadingLineDto> rows)
    {
        // Four columns, two fixed and two sharing the remaining width equally; the header row
        // repeats when the table breaks across pages.
        var p = ctx.Palette;
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(70);
                columns.ConstantColumn(110);
                columns.RelativeColumn(1.0f);
                columns.RelativeColumn(1.0f);
            });

            table.Header(header =>
            {
                foreach (var h in new[] { "区分", "項目", "結果", "補足" })
                {
                    header.Cell().Background(p.Navy).Padding(5)
                        .Text(h).FontSize(9.5f).SemiBold().FontColor("#FFFFFF");
                }
            });

            // With no rows, one cell spanning all four columns prints a placeholder and the table
            // stops there.
            if (rows.Count == 0)
            {
                table.Cell().ColumnSpan(4).BorderBottom(1).BorderColor(p.Line).Padding(6)
                    .Text("該当データなし（鑑定実行後に出力されます）").FontSize(9.5f);
                return;
            }

            var rowIndex = 0;
            foreach (var row in rows)
            {
                // Zebra shading only applies on premium inner pages: the second, fourth and later
                // even rows get the washi tint, all others stay white.
                var bg = ctx.PremiumInnerPages && rowIndex % 2 == 1 ? p.Washi : "#FFFFFF";
                table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                    .Text(row.Group).FontSize(9.5f);
                table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                    .Text(row.Label).FontSize(9.5f).SemiBold();
                table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                    .Text(row.Value).FontSize(9.5f);
                table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                    .Text(row.Note).FontSize(9f).FontColor(p.Navy);
                rowIndex++;
            }
        });
    }

    /// <summary>
    /// Uses ChartSvgs[0]; when it is missing or blank the page is skipped, which also means the
    /// board chapter can render nothing.
    /// </summary>
    private static void AddBoardPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var chart = request.ChartSvgs;
        // The short-circuit order guards the index, so a null or empty list never reaches
        // chart[0].
        if (chart is null || chart.Count == 0 || string.IsNullOrWhiteSpace(chart[0]))
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, "卦象盤", "五卦一望（本卦・之卦・互卦・錯卦・綜卦）");

                column.Item()
                    .PaddingTop(10)
                    .Background(p.Washi)
                    .Border(1)
                    .BorderColor(p.Line)
                    .Padding(10)
                    .AlignCenter()
                    .Width(460)
                    .Svg(chart[0]);

                column.Item().PaddingTop(10)
                    .Text("※ 網掛けの爻位が今回の変爻です。丸印は老陽（陽が変じて陰へ）、バツ印は老陰（陰が変じて陽へ）を示します。")
                    .FontSize(9).FontColor(p.Navy);
            });

            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Uses ChartSvgs[3]; the Count &lt;= 3 check ensures that index exists before it is read.
    /// </summary>
    private static void AddFiveHexagramMapPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var chart = request.ChartSvgs;
        // A list with three or fewer entries, or a blank fourth entry, skips the page.
        if (chart is null || chart.Count <= 3 || string.IsNullOrWhiteSpace(chart[3]))
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, "五卦一望マップ", "本卦を中心に見る、之卦・互卦・錯卦・綜卦との対応関係（プロプレミアム限定）");

                column.Item()
                    .PaddingTop(10)
                    .Background(p.Washi)
                    .Border(1)
                    .BorderColor(p.Line)
                    .Padding(10)
                    .AlignCenter()
                    .Width(460)
                    .Svg(chart[3]);

                column.Item().PaddingTop(10)
                    .Text("※ 実線は本卦とその爻位の陰陽が一致、破線は異なることを示します。本図は本製品独自の可視化であり、特定流派固有の図法ではありません。")
                    .FontSize(9).FontColor(p.Navy);
            });

            AddFooter(page, ctx);
        });
    }

    /// <summary>六爻全爻辞（爻辞グループの SummaryLines）。卦象詳解鑑定書で使用。</summary>
    private static void AddLineTextsPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // Selects only the line-text group rows, in their original order; a null or empty
        // SummaryLines skips the page.
        var rows = request.SummaryLines is not { Count: > 0 }
            ? []
            : request.SummaryLines.Where(l => string.Equals(l.Group, LineTextGroup, StringComparison.Ordinal)).ToList();
        if (rows.Count == 0)
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, "六爻全爻辞", "本卦\u3000全爻の原文・書き下し・解説要旨");

                column.Item().PaddingTop(12).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(64);
                        columns.ConstantColumn(110);
                        columns.RelativeColumn(1.0f);
                    });
                    table.Header(header =>
                    {
                        foreach (var h in new[] { "爻位", "原文", "書き下し・解説" })
                        {
                            header.Cell().Background(p.Navy).Padding(5)
                                .Text(h).FontSize(9.5f).SemiBold().FontColor("#FFFFFF");
                        }
                    });

                    var rowIndex = 0;
                    foreach (var row in rows)
                    {
                        // Same premium-only zebra rule as AddFactTable.
                        var bg = ctx.PremiumInnerPages && rowIndex % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                            .Text(row.Label).FontSize(9.5f).SemiBold();
                        table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                            .Text(row.Value).FontSize(9.5f);
                        table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                            .Text(row.Note).FontSize(9f);
                        rowIndex++;
                    }
                });
            });

            AddFooter(page, ctx);
        });
    }

    /// <summary>爻位論図（卦象詳解鑑定書・完全鑑定書で共有）。得位・中・応・比の読み筋。</summary>
    private static void AddLinePositionPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // Uses ChartSvgs[1], shared by the hexagram-detail report and the complete report's
        // line-position-chart chapter.
        var chart = request.ChartSvgs;
        if (chart is null || chart.Count <= 1 || string.IsNullOrWhiteSpace(chart[1]))
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, "爻位論", "得位・中・応・比が示す各爻の構造的な根拠");

                column.Item()
                    .PaddingTop(10)
                    .Background(p.Washi)
                    .Border(1)
                    .BorderColor(p.Line)
                    .Padding(10)
                    .AlignCenter()
                    .Width(460)
                    .Svg(chart[1]);

                column.Item().PaddingTop(10)
                    .Text("※ 得位＝陽爻が奇数位・陰爻が偶数位。中＝二爻五爻。応＝初四／二五／三上で陰陽が異なること。比＝隣り合う爻の陰陽が異なること。")
                    .FontSize(9).FontColor(p.Navy);
            });

            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Unlike AddOverviewPage, this keeps every SummaryLines row, line-text group included.
    /// </summary>
    private static void AddCompatibilityOverviewPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        // Null becomes an empty list, so the fact table prints its placeholder row.
        var factRows = request.SummaryLines ?? [];

        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, "相性鑑定の概要", "お二人の本卦から読む関係性の傾向");

                column.Item().PaddingTop(14)
                    .Element(e => AddFactTable(e, ctx, factRows));

                column.Item().PaddingTop(18).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("周易における相性は、お二人それぞれの本卦の上卦・下卦の五行生剋、綜卦・錯卦の対応関係、テーマ別スコアから、関係性の傾向を読み解いたものです。優劣を断定するものではなく、対話や理解を深めるための参考としてお使いください。")
                    .FontSize(10.5f).LineHeight(1.5f);
            });

            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Uses ChartSvgs[2] at a slightly narrower width than the other charts and has no explanatory
    /// note.
    /// </summary>
    private static void AddCompatibilityChartPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var chart = request.ChartSvgs;
        // Skipped unless at least three SVGs exist and the third is non-blank.
        if (chart is null || chart.Count <= 2 || string.IsNullOrWhiteSpace(chart[2]))
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, "相性図", "お二人の本卦とテーマ別スコア");

                column.Item()
                    .PaddingTop(10)
                    .Background(p.Washi)
                    .Border(1)
                    .BorderColor(p.Line)
                    .Padding(10)
                    .AlignCenter()
                    .Width(440)
                    .Svg(chart[2]);
            });

            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Removes any section whose heading contains 深読み or either guide heading, so deep-dive and
    /// guide material stays out of the hexagram-detail narrative.
    /// </summary>
    internal static string ExcludePremiumDeepDiveSections(string readingText) =>
        RemoveSectionsByHeading(
            readingText,
            heading =>
                heading.Contains("深読み", StringComparison.Ordinal)
                || heading.Contains("爻位論完全ガイド", StringComparison.Ordinal)
                || heading.Contains("領域リーディング", StringComparison.Ordinal));

    /// <summary>
    /// Removes only the two guide sections, which the standard report renders as separate chapters.
    /// </summary>
    internal static string ExcludeGuideSections(string readingText) =>
        RemoveSectionsByHeading(
            readingText,
            heading =>
                heading.Contains("爻位論完全ガイド", StringComparison.Ordinal)
                || heading.Contains("領域リーディング", StringComparison.Ordinal));

    /// <summary>
    /// Filters the parsed (heading, body) sections and rebuilds the text; the original string is
    /// returned untouched when parsing finds no sections or nothing matches.
    /// </summary>
    private static string RemoveSectionsByHeading(string readingText, Func<string, bool> excludeHeading)
    {
        var sections = SplitReadingTextOrdered(readingText);
        if (sections.Count == 0)
        {
            // Text without recognizable sections passes through as is rather than being emptied.
            return readingText;
        }

        // Item1 is the section heading; the predicate receives it without the surrounding
        // brackets.
        var filtered = sections
            .Where(s => !excludeHeading(s.Item1))
            .ToList();

        // Returning the original string here keeps its exact formatting when nothing was removed.
        if (filtered.Count == sections.Count)
        {
            return readingText;
        }

        // Each kept section is written as a bracketed heading line, its body, then a blank line.
        // Example: [鑑定本文, 変爻深読み, 総論] with the deep-dive filter becomes "【鑑定本文】", its body, a blank
        // line, "【総論】" and its body.
        var sb = new StringBuilder();
        foreach (var (heading, body) in filtered)
        {
            sb.AppendLine($"【{heading}】");
            sb.AppendLine(body);
            sb.AppendLine();
        }

        // TrimEnd drops the trailing blank line and newline left by the last section.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Pairs a layout key with a deferred render action; the actions capture request and context
    /// and run only when the document body iterates the ordered chapters.
    /// </summary>
    private sealed record ChapterDescriptor(string Key, Action<IDocumentContainer> Render);
}
