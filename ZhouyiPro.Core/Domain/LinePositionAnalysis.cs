/*
 * Pairs a hexagram number with its per-line LinePosition records.
 */
namespace ZhouyiPro.Core.Domain;

public sealed record LinePositionAnalysis(
    int HexagramNo,
    IReadOnlyList<LinePosition> Lines);
