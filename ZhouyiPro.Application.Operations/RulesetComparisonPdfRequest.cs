using FortuneKit.Application.Operations;

namespace ZhouyiPro.Application.Operations;

/// <summary>
/// Input bundle for ruleset comparison PDF rendering. Combines the multi-ruleset row
/// list with the output directory and an optional practitioner profile.
/// </summary>
public sealed record RulesetComparisonPdfRequest(
    IReadOnlyList<RulesetComparisonPdfRow> Rows,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>
/// Outcome of ruleset comparison PDF rendering.
/// </summary>
public sealed record RulesetComparisonPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
