using FortuneKit.Application.Operations;
using ZhouyiPro.Core.Domain;

namespace ZhouyiPro.Application.Operations;

/// <summary>
/// A member of the family list rendered as a matrix row/column header. The display string is stored verbatim.
/// </summary>
public sealed record FamilyMatrixMember(string DisplayName);

/// <summary>
/// A pre-computed pairing result slotted into the matrix.
/// </summary>
/// <param name="NameA">Display string for the row-side person.</param>
/// <param name="NameB">Display string for the column-side person.</param>
/// <param name="Result">Domain-layer compatibility result (Core-side, raw).</param>
public sealed record FamilyMatrixPairEntry(
    string NameA,
    string NameB,
    ZhouyiCompatibilityResult Result);

/// <summary>
/// Input bundle for family matrix PDF rendering.
/// </summary>
public sealed record FamilyMatrixPdfRequest(
    string FamilyName,
    IReadOnlyList<FamilyMatrixMember> Members,
    IReadOnlyList<FamilyMatrixPairEntry> Pairs,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>
/// Outcome of family matrix PDF rendering.
/// <see cref="PairCount"/> is the number of pairs in the report.
/// </summary>
public sealed record FamilyMatrixPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int PairCount,
    DateTimeOffset CreatedAt,
    string Message);
