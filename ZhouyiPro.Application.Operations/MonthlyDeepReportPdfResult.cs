/*
 * Sealed positional record describing a written PDF; it lacks MaskedStepCount, and equality
 * compares all five members.
 */
using ZhouyiPro.Core;
using ZhouyiPro.Core.Domain;
using FortuneKit.Application.Operations;
using ZhouyiPro.Application.Readings;

namespace ZhouyiPro.Application.Operations;

public sealed record MonthlyDeepReportPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
