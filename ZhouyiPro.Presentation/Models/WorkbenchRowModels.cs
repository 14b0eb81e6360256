/*
 * Immutable positional records carry precomputed display rows to the workbench views; only the
 * dictionary entry derives anything, building one lowercase search string when it is constructed.
 */
using System.Globalization;

namespace ZhouyiPro.Presentation.Models;

public sealed record LinePositionRow(
    int Position,
    string PositionLabel,
    bool IsYang,
    bool IsProperPosition,
    bool IsCentral,
    int CorrespondingPosition,
    bool IsCorresponding,
    int SupportiveAdjacentCount);

public sealed record TrigramRow(
    string Name,
    string Reading,
    string Nature,
    string Wuxing,
    int BinaryValue,
    string Notes);

public sealed record MonthlyFortuneRow(
    int Month,
    int HexagramNo,
    string HexagramName,
    string Reading,
    int FortuneScore,
    bool HasChangingLines);

public sealed record DictionaryEntryRow(
    int No,
    string Symbol,
    string Name,
    string Reading,
    string UpperTrigramName,
    string LowerTrigramName,
    string Keyword,
    string Summary,
    string Overview,
    int FortuneScore)
{
    /// <summary>
    /// Number and text fields are space-joined, so entry 12 starts with "12"; Symbol and
    /// FortuneScore are left out, so searching on them finds nothing. A with expression copies this
    /// value rather than rebuilding it.
    /// </summary>
    public string SearchHaystack { get; } = string.Join(
            " ",
            No.ToString(CultureInfo.InvariantCulture),
            Name,
            Reading,
            UpperTrigramName,
            LowerTrigramName,
            Keyword,
            Summary,
            Overview)
        .ToLowerInvariant();
}
