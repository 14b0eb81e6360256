/*
 * Immutable summary of reference-data counts, the issues found, and an overall validity flag.
 */
namespace ZhouyiPro.Core.Domain;

public sealed record MasterIntegrityReport(
    bool IsValid,
    int HexagramCount,
    int UniqueLinesCount,
    int LineTextCount,
    int TrigramCount,
    IReadOnlyList<string> Issues);
