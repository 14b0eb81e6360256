/*
 * Holds the data for a PDF report that compares a previous and a current hexagram reading: the
 * request bundles the computed diff, the readings and display settings, and the result reports the
 * written file.
 */
using FortuneKit.Application.Operations;
using ZhouyiPro.Core.Domain;

namespace ZhouyiPro.Application.Operations;

/// <summary>
/// Has the same fields as KaiunTechoPdfResult; BytesWritten is a long, so a file size above the int
/// range still fits.
/// </summary>
public sealed record DiffReportPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>比較差分 PDF 生成要求。計算本体 <see cref="ReadingDiffResult"/> と表示用属性をまとめる。</summary>
public sealed record DiffReportPdfRequest(
    string CustomerName,
    string Theme,
    DateOnly PreviousDate,
    DateOnly CurrentDate,
    bool HasPriorReading,
    HexagramReading? PreviousReading,
    HexagramReading CurrentReading,
    ReadingDiffResult? Diff,
    string CurrentStatusLine,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);
