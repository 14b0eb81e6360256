/*
 * The reading-report ports (export to a file, render pages for the preview) and the use case the
 * shell calls to export.
 */
namespace FortuneKit.Application.Operations;

/// <summary>鑑定書をファイルに出力する。</summary>
public interface IReadingReportExporter
{
    Task<ReportExportResultDto> ExportAsync(ReportExportRequest request, CancellationToken cancellationToken = default);
}

/// <summary>鑑定書を出力と同じページの PNG 画像（1 ページ 1 枚）に描く。</summary>
public interface IReadingReportPreviewer
{
    Task<IReadOnlyList<byte[]>> RenderPagesAsync(ReportExportRequest request, CancellationToken cancellationToken = default);
}

/// <summary>鑑定書 PDF の出力。</summary>
public sealed class ExportPdfReportUseCase(IReadingReportExporter exporter)
{
    public Task<ReportExportResultDto> ExecuteAsync(ReportExportRequest request, CancellationToken cancellationToken = default) =>
        exporter.ExportAsync(request, cancellationToken);
}
