/*
 * Immutable input record for one monthly deep report, holding readings and seasonal contexts as
 * separate lists.
 */
using ZhouyiPro.Core;
using ZhouyiPro.Core.Domain;
using FortuneKit.Application.Operations;
using ZhouyiPro.Application.Readings;

namespace ZhouyiPro.Application.Operations;

/// <summary>
/// Only the first five values must be given; Profile, IsTrial and DesignThemeId default to null,
/// false and null.
/// </summary>
public sealed record MonthlyDeepReportPdfRequest(
    string CustomerName,
    int Year,
    IReadOnlyList<MonthlyFortunePoint> MonthlyReadings,
    IReadOnlyList<MonthlyHexagram> MonthlySeasonalContexts,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);
